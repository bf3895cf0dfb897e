// Rules that act on the world: the charging station, upgrades lying around, the pocket cart, hauler caps, monster
// respawn speed, loot that never breaks, physics tuning and sleeping far loot.
using System.Linq;
using LobbyWarden;
using Photon.Pun;
using UnityEngine;

namespace Tests
{
    /// <summary>
    /// Each test builds a fresh world and switches one rule on through the menu, then checks the
    /// rule's effect on the level. Where the rule promises to undo itself, the test switches it off
    /// and checks that too. A finally block resets the rule's setting, so a failed assertion cannot
    /// carry it into the next test.
    /// </summary>
    public class RulesTests
    {
        static void Tab(string tab) { H.OpenMenu(); H.Click(tab); }

        /// <summary>
        /// Unity returns every loaded object of type T, in no particular order, so tests that take
        /// First or index into the array get an arbitrary instance.
        /// </summary>
        static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None);

        /// <summary>
        /// Spawns the stored prefab at the given spot with no rotation and returns the new
        /// GameObject, so each caller fetches the component it tests.
        /// </summary>
        static GameObject Make(string item, Vector3 at) => Object.Instantiate(StatsManager.instance.itemDictionary[item].prefab.Prefab, at, Quaternion.identity);

        /// <summary>
        /// Counts upgrade items wherever they are. A fresh world must hold none, so every count
        /// taken after a level load comes from the rule alone.
        /// </summary>
        static int Upgrades() => All<ItemAttributes>().Count(i => i.item.itemType == SemiFunc.itemType.player_upgrade);

        [Fact]
        public void ChargerNeverEmpties()
        {
            H.NewWorld();
            var st = All<ChargingStation>().Single();
            // Batteries that belong to a gun are skipped, so this is the first plain battery item.
            var bat = All<ItemBattery>().First(b => b.GetComponent<ItemGun>() == null);
            // With drain at zero, only charging can change batteryLife, so reaching 100 below is
            // the station's doing.
            bat.drainPerSecond = 0f;
            bat.batteryLife = 0f;
            // Placing the battery at the station's own position puts it where the station charges.
            bat.transform.position = st.transform.position;
            Tab("HOME");
            try
            {
                H.Click("Charger never empties");
                H.Frames(400);
                // The battery is full to within two decimals, yet the station is still at
                // chargeMax: with the rule on, charging cost the station nothing.
                Assert.Equal(100f, bat.batteryLife, 2);
                Assert.Equal(st.chargeMax, st.charge);
                // Off: charging the next battery drains the station.
                H.Click("Charger never empties");
                // Emptying the battery again forces a fresh charge, which must now come out of the
                // station.
                bat.batteryLife = 0f;
                H.Frames(60);
                Assert.True(st.charge < st.chargeMax);
            }
            finally { Rules.ChargeInfinite.Value = false; }
        }

        [Fact]
        public void ChargerHeals()
        {
            H.NewWorld();
            var me = Game.Me();
            var st = All<ChargingStation>().Single();
            // The rate is 5 and the radius 3 m. The player stands 1 m to the side, well inside the
            // radius.
            Cfg.ChargeHealRate.Value = 5;
            Cfg.ChargeHealRadius.Value = 3f;
            me.transform.position = st.transform.position + Vector3.right;
            // Starting at 50 leaves room for the gain to show.
            me.playerHealth.health = 50;
            Tab("HOME");
            try
            {
                H.Click("Heals players");
                H.Frames(120);
                // At a rate of 5, health goes from 50 to about 60. The range allows one point
                // either way for a tick that is only partly done.
                Assert.InRange(me.playerHealth.health, 59, 61);
                // Out of range: no more healing.
                me.transform.position = st.transform.position + Vector3.right * 5f;
                // At 5 m the player is outside the 3 m radius, so the health recorded here must
                // not change.
                int hp = me.playerHealth.health;
                H.Frames(60);
                Assert.Equal(hp, me.playerHealth.health);
            }
            finally { Rules.ChargeHeal.Value = false; }
        }

        [Fact]
        public void UpgradesLyingAround()
        {
            H.NewWorld();
            Assert.Equal(0, Upgrades());
            Tab("TEAM UPGRADES");
            try
            {
                // A fixed amount comes first, so the count on the next level must equal
                // UpgradesPerLevel exactly.
                Cfg.MapUpgradesRandom.Value = false;
                H.Click("Upgrades lying around");
                // The rule acts when a level loads, so each setting is checked by loading another
                // level.
                GameWorld.LoadLevel("Level 2");
                Assert.Equal(Rules.UpgradesPerLevel.Value, Upgrades());
                // Each upgrade must sit 0.6 m straight above some LevelPoint, within 1 cm, so they
                // are placed on the level's points and not at arbitrary spots.
                Assert.All(All<ItemAttributes>().Where(i => i.item.itemType == SemiFunc.itemType.player_upgrade),
                    u => Assert.Contains(All<LevelPoint>(), p => Vector3.Distance(p.transform.position + Vector3.up * 0.6f, u.transform.position) < 0.01f));
                H.Click("Random amount");
                GameWorld.LoadLevel("Level 3");
                // A random amount still gives at least one while the rule is on, and never more
                // than UpgradesPerLevel.
                Assert.InRange(Upgrades(), 1, Rules.UpgradesPerLevel.Value);
                // A second click switches the rule off, so the next level has no upgrades at all.
                H.Click("Upgrades lying around");
                GameWorld.LoadLevel("Level 1");
                Assert.Equal(0, Upgrades());
            }
            finally { Rules.UpgradesOnMap.Value = false; Cfg.MapUpgradesRandom.Value = false; }
        }

        // The pocket cart into the first extra slot (key 4), or back out of it.
        static void Pocket(bool inSlot)
        {
            // Only the way in grabs the cart; the way out presses key 4 with nothing grabbed.
            if (inSlot) Hands.Grab("Cart Pocket");
            H.Key(KeyCode.Alpha4);
        }

        [Fact]
        public void PocketCartKeepsItsLoad()
        {
            // The extra slots stay on for the whole test and are switched off in finally.
            Slots.Enabled.Value = true;
            H.NewWorld();
            var me = Game.Me();
            var cart = Make("Item Cart Pocket", new Vector3(0f, 0f, 8f)).GetComponent<PhysGrabCart>();
            var vo = All<ValuableObject>().First().GetComponent<PhysGrabObject>();
            // Moving the valuable onto the cart and letting two frames pass makes the cart count
            // it as loaded, and the assertion checks this before any rule is on.
            vo.transform.position = cart.transform.position;
            H.Frames(2);
            Assert.Contains(vo, cart.itemsInCart);
            Tab("CART OPTIONS");
            try
            {
                H.Click("Pocket cart");
                // The menu is closed again before the slot key is used.
                H.Key(Plugin.MenuKey.Value);
                Pocket(true);
                // With the rule on, the load is switched inactive while the cart is pocketed.
                Assert.False(vo.gameObject.activeSelf);
                // The player moves elsewhere, so the cart comes out far from where it went in.
                me.transform.position = new Vector3(6f, 0f, -8f);
                H.Frames(2);
                Pocket(false);
                // The load reappears within the cart's radius wherever the cart is taken out, and
                // the cart counts it as loaded again.
                Assert.True(Vector3.Distance(vo.transform.position, cart.transform.position) < cart.radius);
                Assert.Contains(vo, cart.itemsInCart);
                // Off: the load stays where the cart was pocketed.
                H.OpenMenu(); H.Click("Pocket cart"); H.Key(Plugin.MenuKey.Value);
                // The position is recorded before pocketing. With the rule off, the load must stay
                // on this spot and the cart must come out empty.
                Vector3 left = vo.transform.position;
                Pocket(true);
                me.transform.position = new Vector3(-6f, 0f, -8f);
                H.Frames(2);
                Pocket(false);
                Assert.Equal(left, vo.transform.position);
                Assert.Empty(cart.itemsInCart);
            }
            finally { Cfg.CartPocket.Value = false; Slots.Enabled.Value = false; }
        }

        /// <summary>
        /// Puts the valuable on the hauler's own position and gives it two frames to be taken in or
        /// refused.
        /// </summary>
        static void Load(ItemVehicle h, ValuableObject v) { v.transform.position = h.transform.position; H.Frames(2); }

        [Fact]
        public void HaulerNoCap()
        {
            H.NewWorld();
            var hauler = Make("Item Vehicle Hauler", new Vector3(8f, 0f, -6f)).GetComponent<ItemVehicle>();
            // Only valuables larger than Medium are kept, and the test indexes two of them, so the
            // level must hold at least two.
            var big = All<ValuableObject>().Where(v => v.volumeType > ValuableObject.Volume.Medium).ToList();
            Tab("CART OPTIONS");
            try
            {
                // A value cap of 0 still lets loads in, as the loads below show, so only size
                // decides here.
                Cfg.HaulerMaxK.Value = 0;
                H.Click("All sizes");
                H.Click("Hauler: no cap");
                Load(hauler, big[0]);
                Assert.Contains(big[0], hauler.stored);
                // Off: the vehicle's own limits are back at once.
                H.Click("Hauler: no cap");
                Load(hauler, big[1]);
                Assert.DoesNotContain(big[1], hauler.stored);
                // The refusal also shows as TOO BIG on the vehicle's screen.
                Assert.Equal("TOO BIG", hauler.screen);
            }
            finally { Cfg.HaulerUnlimited.Value = false; }
        }

        [Fact]
        public void HaulerModesAndValueCap()
        {
            H.NewWorld();
            var hauler = Make("Item Vehicle Hauler", new Vector3(8f, 0f, -6f)).GetComponent<ItemVehicle>();
            var vals = All<ValuableObject>().ToList();
            // Small loot is sorted cheapest first, so the slots + 1 loads below keep the stored
            // value as low as they can.
            var small = vals.Where(v => v.volumeType <= ValuableObject.Volume.Medium).OrderBy(v => v.dollarValueCurrent).ToList();
            var big = vals.Where(v => v.volumeType > ValuableObject.Volume.Medium).ToList();
            Tab("CART OPTIONS");
            try
            {
                Cfg.HaulerMaxK.Value = 0;
                H.Click("Hauler: no cap");
                H.Click("Small only");
                // The click stores the mode as text in the setting.
                Assert.Equal("SmallOnly", Cfg.HaulerMode.Value);
                Load(hauler, big[0]);
                // Small only refuses big loot even with no cap.
                Assert.Equal("TOO BIG", hauler.screen);
                // More small loot than the vehicle's own slots.
                foreach (var v in small.Take(hauler.slots + 1)) Load(hauler, v);
                // All slots + 1 loads are stored: with, say, 4 slots, 5 small items must all be
                // in, so the rule lifts the slot limit.
                Assert.Equal(hauler.slots + 1, hauler.stored.Count);
                H.Click("Big only");
                // small[slots + 1] is the next small item not yet loaded, and Big only refuses it.
                Load(hauler, small[hauler.slots + 1]);
                Assert.DoesNotContain(small[hauler.slots + 1], hauler.stored);
                Load(hauler, big[0]);
                Assert.Contains(big[0], hauler.stored);
                // A cap below what is already in: nothing more gets in.
                Cfg.HaulerMaxK.Value = 1;
                // What is already stored exceeds a cap of 1, so big[1] stays out.
                Load(hauler, big[1]);
                Assert.DoesNotContain(big[1], hauler.stored);
            }
            finally { Cfg.HaulerUnlimited.Value = false; Cfg.HaulerMode.Value = "All"; Cfg.HaulerMaxK.Value = 0; }
        }

        [Fact]
        public void MonstersRespawnFaster()
        {
            H.NewWorld();
            H.OpenMenu();
            H.Click("ROUND");
            H.Click("Monsters");
            try
            {
                var ep = EnemyDirector.instance.enemiesSpawned.First();
                // The 99999 damage is far beyond any health, so the monster dies and its respawn
                // wait begins.
                ep.Enemy.GetComponent<EnemyHealth>().Hurt(99999, Vector3.zero);
                Assert.False(ep.Spawned);
                // At normal speed it is still gone after 60 * 7 frames, the 7 s that leave the 53
                // s named below.
                H.Frames(60 * 7);
                Assert.False(ep.Spawned);
                // The 53 s left take 5.3 s at x10.
                H.Slide("Respawn speed (x)", 1f);
                // The slider's far end gives the top multiplier of 10, compared to one decimal.
                Assert.Equal(10f, Rules.RespawnSpeed.Value, 1);
                // Six seconds is more than the 5.3 s needed at x10, so the monster must be back.
                H.Frames(60 * 6);
                Assert.True(ep.Spawned);
            }
            finally { Rules.RespawnSpeed.Value = 1f; }
        }

        [Fact]
        public void LootNeverBreaks()
        {
            H.NewWorld();
            // The valuable nearest the player.
            var vo = All<ValuableObject>().OrderBy(v => Vector3.Distance(v.transform.position, Game.Me().transform.position)).First();
            Tab("RULES");
            try
            {
                H.Click("Loot never breaks");
                H.Frames(30);
                // A hit of 1000 breaks this valuable whenever the rule is off.
                Hands.Hit(vo.name, 1000);
                H.Frames(2);
                // Unity's == reports a destroyed object as null, so vo != null means the valuable
                // survived the hit.
                Assert.True(vo != null);
                // Off: the flag lapses within half a second, and loot breaks again.
                H.Click("Loot never breaks");
                // Forty frames is longer than the half second it takes the flag to lapse.
                H.Frames(40);
                Hands.Hit(vo.name, 1000);
                H.Frames(2);
                Assert.True(vo == null);
            }
            finally { Rules.UnbValuables.Value = false; }
        }

        [Fact]
        public void PhysicsTuningAndBack()
        {
            H.NewWorld();
            // The engine's values from before the rule, so the test can check that each one comes
            // back exactly when the rule is switched off.
            float step = Time.fixedDeltaTime, maxDt = Time.maximumDeltaTime, sleep = Physics.sleepThreshold;
            int iters = Physics.defaultSolverIterations, vIters = Physics.defaultSolverVelocityIterations;
            Tab("RULES");
            try
            {
                H.Click("Physics settings");
                H.Slide("Physics updates per second", 0.25f);
                Assert.Equal(Cfg.PhysSleepThreshold.Value, Physics.sleepThreshold);
                Assert.Equal(Cfg.PhysMaxDeltaTime.Value, Time.maximumDeltaTime);
                Assert.Equal(Cfg.PhysSolverIterations.Value, Physics.defaultSolverIterations);
                Assert.Equal(Cfg.PhysSolverVelocityIterations.Value, Physics.defaultSolverVelocityIterations);
                // The fixed step is the reciprocal of the tick rate, compared to five decimals;
                // for example, 30 updates per second give 0.03333.
                Assert.Equal(1f / Cfg.PhysTickRate.Value, Time.fixedDeltaTime, 5);
                // Fewer physics steps, same distance: a body at 1 m/s still moves 1 m a second.
                var rb = Make("Item Melee Bat", new Vector3(-8f, 0.5f, -8f)).GetComponent<Rigidbody>();
                // A speed of 1 m/s along x, starting from x = -8.
                rb.linearVelocity = Vector3.right;
                H.Frames(60);
                // After one second x is about -7, with 0.1 m of slack either way.
                Assert.InRange(rb.transform.position.x, -7.1f, -6.9f);
                H.Click("Physics settings");
                // Switching the rule off restores every value exactly, not just close to it.
                Assert.Equal(step, Time.fixedDeltaTime);
                Assert.Equal(maxDt, Time.maximumDeltaTime);
                Assert.Equal(sleep, Physics.sleepThreshold);
                Assert.Equal(iters, Physics.defaultSolverIterations);
                Assert.Equal(vIters, Physics.defaultSolverVelocityIterations);
            }
            finally { Rules.PhysicsTuning.Value = false; H.Frames(1); }
        }

        [Fact]
        public void FarLootSleeps()
        {
            H.NewWorld();
            var me = Game.Me();
            // Every valuable's grab object is kept, so all of them can be checked awake at the
            // end.
            var loot = All<ValuableObject>().Select(v => v.GetComponent<PhysGrabObject>()).ToList();
            var near = loot[0];
            // One valuable 1 m from the player, which must stay awake.
            near.transform.position = me.transform.position + Vector3.right;
            Tab("RULES");
            try
            {
                // The slider goes to its minimum, and everything farther from the player than the
                // setting's value counts as far.
                H.Slide("Sleep distance (m)", 0f);
                H.Click("Freeze far-away loot");
                H.Frames(40);
                Assert.False(near.rb.IsSleeping());
                // Far loot is measured against the value the slider actually set.
                var far = loot.Where(p => Vector3.Distance(p.transform.position, me.transform.position) > Cfg.PhysSleepDistance.Value).ToList();
                Assert.NotEmpty(far);
                Assert.All(far, p => Assert.True(p.rb.IsSleeping()));
                // A player coming near wakes it.
                me.transform.position = far[0].transform.position;
                H.Frames(40);
                Assert.False(far[0].rb.IsSleeping());
                // Off: everything it put to sleep wakes.
                H.Click("Freeze far-away loot");
                // No frames pass after the click, so the loot must wake at the moment the rule
                // goes off.
                Assert.All(loot, p => Assert.False(p.rb.IsSleeping()));
            }
            finally { Rules.SleepDistant.Value = false; H.Frames(1); }
        }
    }
}
