// Upgrades, carts, spawning and the world rules: what the host changes in the level.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LobbyWarden;
using Photon.Pun;
using UnityEngine;

namespace Tests
{
    /// <summary>
    /// Most tests first set the rule they use to a known value, then switch it on through the menu,
    /// and put it back at the end.
    /// </summary>
    public class WorldTests
    {
        /// <summary>
        /// Keys into the upgrade table: Me for the host, BobId for the player who joins.
        /// </summary>
        const string Me = "76561190000000001", BobId = "76561190000000003";

        /// <summary>
        /// The whole screen text goes into the failure message, so the missing line can be looked
        /// for.
        /// </summary>
        static void Sees(string text) => Assert.True(H.Screen().Contains(text), "not on screen: " + text + "\n" + H.Screen());
        static void Tab(string tab) { H.OpenMenu(); H.Click(tab); }
        static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None);
        /// <summary>
        /// Skips entries that are gone, which Unity reports as null, and matches on enemyName.
        /// </summary>
        static List<EnemyParent> Monsters(string name) => EnemyDirector.instance.enemiesSpawned.Where(e => e != null && e.enemyName == name).ToList();

        // The game's own upgrade table: StatsManager.dictionaryOfDictionaries["playerUpgrade" + name][steam id].
        static int Level(string upg, string id)
        {
            // The field is private, so it is read through reflection with NonPublic | Instance. If
            // the field were missing, GetField would return null and the test would throw.
            var d = (Dictionary<string, Dictionary<string, int>>)typeof(StatsManager).GetField("dictionaryOfDictionaries", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(StatsManager.instance);
            // A player with no entry counts as level 0. An upgrade name that is not a key throws
            // KeyNotFoundException.
            return d["playerUpgrade" + upg].TryGetValue(id, out int l) ? l : 0;
        }

        // A level where upgrades are neither shared nor capped.
        static void UpgradeWorld() { H.NewWorld(); Rules.SharedUpgrades.Value = false; Cfg.UpgradeCapsEnabled.Value = false; Rules.UpgradeCap.Value = 0; }

        [Fact]
        public void GiveAndClearUpgrades()
        {
            UpgradeWorld();
            H.Join("Bob", BobId);
            Tab("TEAM UPGRADES"); H.Click("Everyone");
            H.Click("Stamina"); H.Type("upgAmount", "3");
            H.Click("Give Stamina to everyone");
            // One gift of 3 to everyone reaches both the host and Bob.
            Assert.Equal(3, Level("Stamina", Me)); Assert.Equal(3, Level("Stamina", BobId));
            H.Click("Clear upgrades of everyone");
            // Clearing brings both back to 0, which Level also returns when no entry is left.
            Assert.Equal(0, Level("Stamina", Me)); Assert.Equal(0, Level("Stamina", BobId));
        }

        [Fact]
        public void MaxUpgradesKey()
        {
            UpgradeWorld();
            Cfg.MaxUpgradesKey.Value = KeyCode.U; Cfg.UpgradeAmount.Value = 4;
            H.Key(KeyCode.U);
            // One key press sets every upgrade to UpgradeAmount, here 4; two of the upgrades are
            // checked.
            Assert.Equal(4, Level("Speed", Me)); Assert.Equal(4, Level("DeathHeadBattery", Me));
            Cfg.MaxUpgradesKey.Value = KeyCode.None;
        }

        [Fact]
        public void TeamUpgradesAndExclusions()
        {
            UpgradeWorld();
            // Strength is shared while Throw is kept out of sharing.
            Cfg.SetShareExcluded("Strength", false); Cfg.SetShareExcluded("Throw", true);
            H.Join("Bob", BobId);
            Tab("TEAM UPGRADES"); H.Click("Team upgrades");
            // Bob uses two upgrades he picked up.
            PunManager.instance.UpgradePlayerGrabStrength(BobId, 1);
            PunManager.instance.UpgradePlayerThrowStrength(BobId, 1);
            // Bob's Strength reaches the host as well, but his Throw, being excluded, does not.
            Assert.Equal(1, Level("Strength", Me)); Assert.Equal(1, Level("Strength", BobId));
            Assert.Equal(0, Level("Throw", Me));
            // The host uses a health pickup.
            Object.Instantiate(StatsManager.instance.itemDictionary["Item Upgrade Player Health"].prefab.Prefab, Vector3.forward, Quaternion.identity);
            Hands.Grab("Upgrade Player Health"); Hands.Use();
            // Sharing works the other way too: the host's health pickup also raises Bob's Health.
            Assert.Equal(1, Level("Health", Me)); Assert.Equal(1, Level("Health", BobId));
            Rules.SharedUpgrades.Value = false; Cfg.SetShareExcluded("Throw", false);
        }

        [Fact]
        public void CapPerUpgrade()
        {
            // The Health cap starts at 0, so the two + clicks below raise it to 2.
            UpgradeWorld(); Cfg.SetLimit("Health", 0);
            Tab("TEAM UPGRADES"); H.Click("Everyone");
            H.Click("Use the caps below");
            H.Click("+"); H.Click("+");
            H.Click("Health"); H.Type("upgAmount", "5");
            H.Click("Give Health to everyone"); H.Click("Give Health to everyone");
            // Two gifts of 5 would come to 10, but the cap of 2 holds the level at 2.
            Assert.Equal(2, Level("Health", Me));
            Cfg.UpgradeCapsEnabled.Value = false; Cfg.SetLimit("Health", 0);
        }

        [Fact]
        public void MonsterInTheBinDies()
        {
            H.NewWorld(); Cfg.CartCrushInside.Value = false; Cfg.CartCrushImpact.Value = false;
            Tab("CART OPTIONS"); H.Click("Monster in the bin dies");
            var cart = All<PhysGrabCart>().First();
            var mon = EnemyDirector.instance.enemiesSpawned.First(e => e.Spawned);
            // Placing the monster 0.3 m above the cart's origin puts it inside the bin.
            mon.Enemy.EnemyTeleported(cart.transform.position + Vector3.up * 0.3f);
            H.Frames(30);
            // A crushed monster no longer counts as spawned.
            Assert.False(mon.Spawned);
            Assert.Contains(H.Log, l => l.Contains("[CART] crushed a monster (in the bin)"));
            Cfg.CartCrushInside.Value = false;
        }

        [Fact]
        public void RammingNeedsSpeed()
        {
            H.NewWorld(); Cfg.CartCrushInside.Value = false; Cfg.CartCrushImpact.Value = true; Cfg.CartCrushSpeed.Value = 3f;
            var cart = All<PhysGrabCart>().First();
            var mon = EnemyDirector.instance.enemiesSpawned.First(e => e.Spawned);
            cart.transform.position = new Vector3(-20f, 0f, 40f);
            mon.Enemy.EnemyTeleported(new Vector3(-19f, 0f, 40f));
            H.Frames(30);
            Assert.True(mon.Spawned);          // a parked cart beside it
            // The cart moves at 6 m/s, twice the 3 m/s threshold, toward the monster 1 m away
            // along x.
            cart.GetComponent<Rigidbody>().linearVelocity = new Vector3(6f, 0f, 0f);
            H.Frames(30);
            Assert.False(mon.Spawned);
            Cfg.CartCrushImpact.Value = false;
        }

        [Fact]
        public void LostCartComesBack()
        {
            H.NewWorld(); Cfg.CartRescue.Value = false;
            Tab("CART OPTIONS"); H.Click("Cart recovery");
            var cart = All<PhysGrabCart>().First();
            // A cart 45 m below the floor counts as lost.
            cart.transform.position = new Vector3(5f, -45f, 30f);
            H.Frames(70);
            // The rescued cart ends within 3 m of the origin.
            Assert.True(Vector3.Distance(cart.transform.position, Vector3.zero) < 3f, "cart at " + cart.transform.position);
            Assert.Contains(H.Log, l => l.Contains("[CART] rescued"));
            Cfg.CartRescue.Value = false;
        }

        [Fact]
        public void SpawnMonsters()
        {
            H.NewWorld();
            int before = Monsters("Crawler").Count;
            Tab("SPAWN"); H.Type("spawnCnt", "3"); H.Click("Crawler"); H.Frames(5);
            Sees("Spawned 3x Crawler");
            Assert.Equal(before + 3, Monsters("Crawler").Count);
            // Reload list builds the list anew, and the page does not throw in the pass that empties it.
            var said = new System.IO.StringWriter(); var was = System.Console.Out;
            // Console output is captured during the reload and restored in finally, even if the
            // click throws, so exception text printed in that pass fails the test.
            System.Console.SetOut(said);
            try { H.Click("Reload list"); } finally { System.Console.SetOut(was); }
            Assert.DoesNotContain("Exception", said.ToString());
            Sees("Crawler");
        }

        [Fact]
        public void SpawnedMonstersStay()
        {
            H.NewWorld(); Cfg.EnemiesStay.Value = false;
            var old = Monsters("Wisp");
            Tab("SPAWN"); H.Click("Spawned monsters stay"); H.Type("spawnCnt", "1"); H.Click("Wisp");
            // Except leaves only the wisp this menu spawned.
            var mine = Monsters("Wisp").Except(old).Single();
            H.Frames(130);
            // With every timer at half a second, all wisps come due; only the one spawned from the
            // menu must stay.
            mine.SpawnedTimer = 0.5f; old.ForEach(e => e.SpawnedTimer = 0.5f);
            H.Frames(300);
            Assert.True(mine.Spawned);
            Assert.DoesNotContain(old, e => e.Spawned);
            Cfg.EnemiesStay.Value = false;
        }

        [Fact]
        public void ClearSpawnsAndDeleteLookedAt()
        {
            H.NewWorld();
            Tab("SPAWN"); H.Type("spawnCnt", "2"); H.Click("Bat"); H.Frames(3);
            Sees("SPAWNED FROM THIS MENU (2)");
            H.Click("Clear everything");
            Sees("Removed 2 object(s)");
            // No Melee Bat item is left after the clear.
            Assert.DoesNotContain(All<ItemAttributes>(), i => i.name.Contains("Melee Bat"));
            // (the delete key is in StartTests)
            var drone = Hands.Grab("Drone Battery");
            H.Click("Delete what I'm looking at");
            // Unity reports the deleted drone as null.
            Assert.True(drone == null);
            Sees("Deleted Item Drone Battery");
        }

        [Fact]
        public void GrenadesSetEachOtherOff()
        {
            // A radius of 5 m with grenades 4 m apart lets the middle grenade reach both sides,
            // but the two sides, 8 m apart, cannot reach each other.
            H.NewWorld(); Rules.GrenadeChain.Value = false; Cfg.GrenadeChainRadius.Value = 5f; Cfg.GrenadeChainMax.Value = 10;
            Tab("RULES"); H.Click("Grenades set each other off");
            Grenades();
            Hands.Grab("Grenade"); Hands.Use(); H.Frames(400);
            // Whichever grenade is used, the chain passes through the middle one 4 m away, so all
            // three go off.
            Assert.Empty(All<ItemGrenade>());
            Rules.GrenadeChain.Value = false;
        }

        // One grenade far from the players, and two more 4 m either side of it (8 m from each other).
        static ItemGrenade Grenades()
        {
            // Single requires the level to hold exactly one grenade to start with.
            var g = All<ItemGrenade>().Single();
            g.transform.position = new Vector3(0f, 0.5f, 30f);
            Object.Instantiate(g.gameObject, new Vector3(4f, 0.5f, 30f), Quaternion.identity);
            Object.Instantiate(g.gameObject, new Vector3(-4f, 0.5f, 30f), Quaternion.identity);
            return g;
        }

        [Fact]
        public void GrenadeChainBudget()
        {
            H.NewWorld(); Rules.GrenadeChain.Value = true; Cfg.GrenadeChainRadius.Value = 5f; Cfg.GrenadeChainMax.Value = 1;
            Grenades();
            Hands.Grab("Grenade"); Hands.Use(); H.Frames(400);
            // With a budget of 1, the grenade that is used sets off only one neighbour, so exactly
            // one is left whichever is used.
            Assert.Single(All<ItemGrenade>());
            Rules.GrenadeChain.Value = false;
        }

        [Fact]
        public void BoomstickOneShotNoDrain()
        {
            H.NewWorld(); Rules.BoomstickOneShot.Value = false; Rules.BoomstickNoBattery.Value = false;
            Tab("RULES"); H.Click("Boomstick kills in one hit"); H.Click("Boomstick never drains");
            var gun = All<ItemGun>().Single(x => x.name.Contains("Shotgun"));
            var mons = EnemyDirector.instance.enemiesSpawned.Where(e => e.Spawned).Take(2).ToList();
            // The monster is placed 3 m in front of the gun.
            mons[0].Enemy.EnemyTeleported(gun.transform.position + gun.transform.forward * 3f);
            Hands.Grab("Shotgun"); Hands.Use(); H.Frames(3);
            Assert.False(mons[0].Spawned);
            // The battery is still at 100 after the shot.
            Assert.Equal(100f, gun.GetComponent<ItemBattery>().batteryLife);
            // Off again, the next shot hurts the normal 25.
            H.Click("Boomstick kills in one hit");
            mons[1].Enemy.EnemyTeleported(gun.transform.position + gun.transform.forward * 3f);
            Hands.Use(); H.Frames(3);
            // A normal hit of 25 leaves 75, taking the monster's health as 100 before the shot.
            Assert.Equal(75, mons[1].Enemy.GetComponent<EnemyHealth>().health);
            Rules.BoomstickOneShot.Value = false; Rules.BoomstickNoBattery.Value = false;
        }

        [Fact]
        public void LeaversLootGoesToTheTruck()
        {
            H.NewWorld("Lobby"); Cfg.CartReturnLeaver.Value = false;
            var bob = H.Join("Bob", BobId);
            // Bob joins in the lobby before the level loads.
            GameWorld.LoadLevel("Level 1"); H.Frames(3);
            Tab("RULES"); H.Click("Leaver loot goes to the truck");
            // Bob is placed 30 m out from the origin before he leaves.
            Game.Players().First(p => Game.NameOf(p) == "Bob").transform.position = new Vector3(10f, 0f, 30f);
            H.Frames(2);
            var gun = All<ItemGun>().Single(x => x.name.Contains("Handgun"));
            PhotonNetwork.LeaveRemote(bob); H.Frames(2);
            // After Bob leaves, the handgun lies within 3 m of the origin.
            Assert.True(Vector3.Distance(gun.transform.position, Vector3.zero) < 3f, "gun at " + gun.transform.position);
            Cfg.CartReturnLeaver.Value = false;
        }

        [Fact]
        public void RefusedOutsideALevelOrAsGuest()
        {
            H.NewWorld("Lobby");
            Tab("SPAWN"); H.Click("Crawler"); H.Frames(2);
            // In the lobby, spawning is refused with this message.
            Sees("Spawning only works inside a level.");
            H.NewWorld();
            Hands.Grab(null);
            Tab("SPAWN"); H.Click("Delete what I'm looking at");
            Sees("Look at an item first.");
            H.Join("Bob", BobId); Hands.Grab("Bob");
            // When the player looks at another player, delete refuses and returns the reason as
            // text.
            Assert.Equal("That is a player - not deleted.", Spawner.DeleteLookedAt());
            // An upgrade named Wings is refused.
            Assert.False(Extras.Upgrade(Game.Me(), "Wings", 1));
            H.NewWorld(guest: true);
            Assert.False(Extras.Upgrade(Game.Me(), "Health", 1));
            Assert.Contains(H.Log, l => l.Contains("[UP] blocked: only the host"));
            // As a guest, both upgrading and deleting are refused.
            Assert.Equal("Only the host can delete things.", Spawner.DeleteLookedAt());
        }
    }
}
