// Actions and Teleporter: god mode, heal/revive/kill, teleports, punishments, crown, heads, monsters, loot moves.
using System.Linq;
using LobbyWarden;
using Photon.Pun;
using UnityEngine;

namespace Tests
{
    /// <summary>
    /// Each test builds a fresh world through World, drives the host menu by clicks and keys the
    /// way a player would, and then checks either the game objects or the text on screen.
    /// </summary>
    public class ActionsTests
    {
        /// <summary>
        /// Set by World from the player list after the join. It is only valid for the world that
        /// World last built.
        /// </summary>
        static PlayerAvatar Ann;

        // A level with the host and one remote player, Ann; the menu open on a tab.
        static void World(string tab = null, string level = "Level 1")
        {
            H.NewWorld(level);
            // These plugin settings are static and outlive H.NewWorld, so each is reset to a known
            // value here. Without this, the slow one-item batches set by MassTeleportAndCancel or
            // SecondRunWhileBusy would carry into the next test.
            Plugin.ItemsPerBatch.Value = 5; Plugin.BatchDelay.Value = 0.1f; Plugin.ValuableFilter.Value = 0;
            Cfg.TeleportShield.Value = false; Rules.AutoRevive.Value = false;
            // GodMe and the kill loop are static too. Clearing them stops a player from staying
            // invincible, or being killed over and over, in a later test.
            Actions.GodMe = false; Actions.KillLoop.Clear();
            // Both sets hold steam IDs. Ann rejoins every world with the same ID, so an entry left
            // over from an earlier test would already protect her.
            PlayerPowers.CartSafe.Clear(); PlayerPowers.EnemiesIgnore.Clear();
            // The fixed steam ID is what the set checks in EnemiesIgnoreOnePlayer and CartCantHit
            // compare against.
            H.Join("Ann", "76561190000000005");
            // First throws if the join produced no player named Ann, so a broken join fails here.
            Ann = Game.Players().First(p => p.playerName == "Ann");
            H.OpenMenu();
            // With no tab given, the menu stays on whatever page it opens to.
            if (tab != null) H.Click(tab);
            // The menu keeps its page, scope and loot groups between worlds.
            if (tab == "PLAYERS") { H.Click("People"); H.Click("Everyone"); }
            // Reflection reaches the private _tpGroups set, and clearing it stops loot groups
            // ticked in an earlier test from joining this test's moves. A renamed field, or one of
            // another type, makes this line throw.
            var menu = Object.FindObjectsByType<HostMenu>(FindObjectsSortMode.None).First();
            ((System.Collections.Generic.HashSet<string>)typeof(HostMenu).GetField("_tpGroups",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(menu)).Clear();
        }

        /// <summary>
        /// This is a substring check over the whole screen, so it also passes when the text is only
        /// part of a longer line.
        /// </summary>
        static void Says(string text) => Assert.Contains(text, H.Screen());

        /// <summary>
        /// Asserts that the level has a truck spot, so a level without one fails the test instead
        /// of yielding a default position.
        /// </summary>
        static Vector3 Truck() { Assert.True(Game.TruckSpot(out var pos, out _)); return pos; }

        /// <summary>
        /// Uses full 3D distance with a default radius of 4 units. The message gives the object's
        /// actual position so a miss can be diagnosed.
        /// </summary>
        static void Near(Vector3 where, Component c, float m = 4f) =>
            Assert.True(Vector3.Distance(where, c.transform.position) < m, c.name + " at " + c.transform.position + ", not near " + where);

        /// <summary>
        /// Looked up on every call because H.NewWorld destroys the Teleporter component, so a
        /// cached reference would point at a dead object.
        /// </summary>
        static Teleporter Tp => Object.FindObjectsByType<Teleporter>(FindObjectsSortMode.None).First();

        /// <summary>
        /// Advances one frame at a time, at most 600 frames, while a teleport is running. A run
        /// that never ends fails the assert instead of hanging the test.
        /// </summary>
        static void Wait() { for (int i = 0; i < 600 && Tp.Busy; i++) H.Frames(); Assert.False(Tp.Busy); }

        [Fact]
        public void GodMode()
        {
            World("HOME");
            var me = Game.Me();
            // Full health and auto-revive are the two god behaviours checked below. G is bound so
            // the key can switch god mode off at the end.
            Cfg.GodFullHealth.Value = true; Cfg.GodAutoRevive.Value = true; Cfg.GodKey.Value = KeyCode.G;
            H.Click("God mode");
            // 500 damage is well past full health, so without god mode this hit would kill the
            // host.
            me.playerHealth.HurtOther(500, Vector3.zero, false, -1);
            Assert.False(Game.IsDead(me));
            // Writing health directly skips the damage path. Only the god mode top-up over the
            // next frames can bring it back to the maximum.
            me.playerHealth.health = 30;               // a hit that got through is topped up
            H.Frames(30);
            Assert.Equal(me.playerHealth.maxHealth, me.playerHealth.health);
            me.PlayerDeath(-1);                        // and a death is undone
            H.Frames(30);
            Assert.False(Game.IsDead(me));
            // One key press must clear both the plugin's own flag and the game's godMode flag.
            H.Key(KeyCode.G);
            Assert.False(Actions.GodMe);
            Assert.False(me.playerHealth.godMode);
        }

        [Fact]
        public void HealReviveKill()
        {
            World("PLAYERS");
            H.Click("Kill", 2);                        // Ann's row
            Says("Killed Ann");
            Assert.True(Game.IsDead(Ann));
            H.Click("Revive");                         // Actions for everyone
            // Only Ann is dead, so a revive for everyone counts 1. The living host is not counted.
            Says("Revived 1 player(s)");
            Assert.False(Game.IsDead(Ann));
            H.Click("Heal");
            Says("Healed 2 player(s)");
            Assert.Equal(Ann.playerHealth.maxHealth, Ann.playerHealth.health);
        }

        [Fact]
        public void ReviveAtTheTruck()
        {
            World("PLAYERS");
            // 500 damage kills Ann, so Revive everyone there has exactly one player to bring back.
            Ann.playerHealth.HurtOther(500, Vector3.zero, false, -1);
            H.Click("Truck");
            H.Click("Revive everyone there");
            Says("Revived 1 player(s)");
            // Five frames pass before the checks so the revived avatar is in place at the truck.
            H.Frames(5);
            Assert.False(Game.IsDead(Ann));
            Near(Truck(), Ann);
        }

        [Fact]
        public void MassTeleportAndCancel()
        {
            World("HOME");
            // Bob's join makes three players: the host, Ann and Bob. This gives the 3 of 3 below.
            H.Join("Bob", "76561190000000006");
            H.Click("The whole team to the truck");
            Wait();
            Says("Moved 3 of 3 player(s) to the truck");
            foreach (var p in Game.Players()) Near(Truck(), p);

            // One player per batch and a one-second delay keep the next run busy long enough to
            // cancel. Call everyone to me moves the two others, so cancelling after the first
            // gives "1/2".
            Plugin.ItemsPerBatch.Value = 1; Plugin.BatchDelay.Value = 1f;
            H.Click("Call everyone to me");
            Assert.True(Tp.Busy);
            Says("Cancel (Esc)");
            H.Key(KeyCode.Escape);
            Assert.False(Tp.Busy);
            Says("Cancelled at 1/2");
        }

        [Fact]
        public void TeleportOne()
        {
            World("PLAYERS");
            H.Click("To truck");
            Says("Sent to the truck");
            H.Frames(5);
            Near(Truck(), Ann);
            // The HOME tab's Go to the truck moves the host himself, a different path from sending
            // Ann from her row.
            H.Click("HOME");
            H.Click("Go to the truck");
            Says("Moved to the truck");
            Near(Truck(), Game.Me());
        }

        [Fact]
        public void EnemiesIgnoreOnePlayer()
        {
            World("PLAYERS");
            H.Click("Enemies ignore");
            Assert.Contains(Ann.steamID, PlayerPowers.EnemiesIgnore);
            // Takes the first active monster to test against.
            var m = Actions.ActiveMonsters()[0].Enemy;
            // Moving the host 40 units back leaves Ann as the only nearby player the monster could
            // pick.
            Game.Me().transform.position = new Vector3(0f, 0f, -40f);
            // Puts the monster two units in front of Ann, so only the ignore rule keeps her from
            // being targeted.
            m.EnemyTeleported(Ann.transform.position + Vector3.forward * 2f);
            H.Frames(120);
            Assert.NotEqual(Ann, m.TargetPlayerAvatar);
            // Health still at the maximum after 120 frames shows no attack landed on her.
            Assert.Equal(Ann.playerHealth.maxHealth, Ann.playerHealth.health);
        }

        [Fact]
        public void CartCantHit()
        {
            World("PLAYERS");
            H.Click("Cart can't hit");
            Assert.Contains(Ann.steamID, PlayerPowers.CartSafe);
            // A hit of 10 on Ann must not make her tumble while she is in CartSafe.
            Hands.Hit("Ann", 10);
            Assert.False(Ann.tumble.isTumbling);
        }

        [Fact]
        public void CartCantHitForgetsOldHealthWhenNobodyHasIt()
        {
            World("PLAYERS");
            // Ann is placed one unit from the first cart so she is within its reach when
            // protection is on.
            Ann.transform.position = Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None)[0].transform.position + Vector3.right;
            H.Click("Cart can't hit"); H.Frames(30);
            // The second click switches protection off. Ann is then the only one who had it, so
            // nobody has it any more.
            H.Click("Cart can't hit");
            Hands.Hit("Ann", 45);
            H.Frames(30);
            H.Click("Cart can't hit"); H.Frames(30);
            // With a maximum of 100, the 45 hit leaves 55. Switching protection back on must not
            // restore the 100 stored the first time.
            Assert.Equal(55, Ann.playerHealth.health);
        }

        [Fact]
        public void CartCantHitLetsARevivedPlayerKeepHerReviveHealth()
        {
            World("PLAYERS");
            Ann.transform.position = Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None)[0].transform.position + Vector3.right;
            H.Click("Cart can't hit"); H.Frames(30);
            // A hit of 100 takes her full health and kills her while she is protected.
            Hands.Hit("Ann", 100); H.Frames(30);
            H.Click("Revive"); H.Frames(30);
            int revived = Ann.playerHealth.health;
            // A revive gives partial health. Any value from 1 to 99 sets it apart from the 100 she
            // had before dying.
            Assert.InRange(revived, 1, 99);
            Hands.Hit("Ann", 10); H.Frames(30);
            // The protected 10 hit must leave her at the revive health, not restore the health she
            // had before death.
            Assert.Equal(revived, Ann.playerHealth.health);
        }

        [Fact]
        public void RepeatKill()
        {
            World("PLAYERS");
            // A half-second interval fits several kill and revive cycles into the 120 frames
            // below.
            Cfg.PunishInterval.Value = 0.5f;
            H.Click("Repeat kill (Punish)");
            bool died = false, back = false;
            // back turns true only when Ann is alive after having been dead. That proves the loop
            // revives between kills and does not just kill once.
            for (int i = 0; i < 120; i++) { H.Frames(); if (Game.IsDead(Ann)) died = true; else if (died) back = true; }
            Assert.True(died && back);
            // The second click switches the punishment off and must empty the loop.
            H.Click("Repeat kill (Punish)");
            Assert.Empty(Actions.KillLoop);
        }

        [Fact]
        public void GiveTheCrown()
        {
            World("PLAYERS");
            H.Click("Crown");
            Says("Ann got the crown");
            // The crown is recorded by steam ID on PunManager.
            Assert.Equal(Ann.steamID, PunManager.instance.crownedPlayerSteamID);
        }

        [Fact]
        public void CollectDeadHeads()
        {
            World("PLAYERS");
            // Ann dies away from the host, so her head has to be carried over to count as brought.
            Ann.transform.position = new Vector3(10f, 0f, 20f);
            Ann.playerHealth.HurtOther(500, Vector3.zero, false, -1);
            H.Click("Truck & extraction");
            H.Click("Collect dead heads here");
            Says("Brought 1 head(s)");
            // Checks the death head, not the avatar, since a dead player's head is what gets
            // collected.
            Near(Game.Me().transform.position, Ann.playerDeathHead);
        }

        [Fact]
        public void ControlMonsters()
        {
            World("HOME");
            H.Click("Bring monsters to me");
            // Level 1 has three monsters active at this point.
            Says("Brought 3 monster(s) to you");
            // A six-unit radius, since the brought monsters spread around the host.
            foreach (var m in Actions.ActiveMonsters()) Near(Game.Me().transform.position, m.Enemy, 6f);
            H.Click("Wipe out all monsters");
            Says("Killed 3 monster(s)");
            Assert.Empty(Actions.ActiveMonsters());

            World("ROUND");
            H.Click("Monsters");
            // Captured before any action so each entry can still be checked once it is no longer
            // active.
            var list = Actions.ActiveMonsters();
            H.Click("Kill");
            Says("Killed it");
            Assert.False(list[0].Spawned);
            // Kill took list[0] out of the active ones, so the card's buttons now act on list[1].
            // Bring keeps it spawned, so Despawn also lands on list[1].
            H.Click("Bring");
            Says("Brought it");
            Near(Game.Me().transform.position, list[1].Enemy);
            H.Click("Despawn");
            Says("Despawned it");
            Assert.False(list[1].Spawned);
            // Despawn only unspawns. The monster stays in the full list.
            Assert.Contains(list[1], Actions.Monsters());
            H.Click("Remove");
            Says("Removed it");
            // After list[1] was despawned, Remove lands on list[2] and deletes it from the full
            // list.
            Assert.DoesNotContain(list[2], Actions.Monsters());
        }

        [Fact]
        public void BringValuables()
        {
            World("VALUABLES");
            var held = Game.FindValuables(0)[0];
            // A valuable marked as grabbed must stay where it is while the others are brought.
            held.grabbed = true;
            H.Click("Max");
            H.Click("Bring valuables to me");
            Wait();
            var me = Game.Me().transform.position;
            // The expected count is every valuable but the held one.
            Says("Brought " + (Game.FindValuables(0).Count - 1) + " valuable(s) to you");
            foreach (var v in Game.FindValuables(0)) if (v != held) Near(me, v, 6f);
            Assert.True(Vector3.Distance(me, held.transform.position) > 6f);
        }

        [Fact]
        public void MoveALootGroup()
        {
            World("VALUABLES");
            H.Click("Valuables");
            H.Click("Truck");
            H.Click("Send");
            Wait();
            // With the Valuables group ticked, every valuable in the level is sent, so the message
            // counts them all.
            Says("Sent " + Game.FindValuables(0).Count + " object(s) to the truck");
            foreach (var v in Game.FindValuables(0)) Near(Truck(), v);

            // A second world. World clears the loot groups, so the earlier Valuables tick does not
            // carry into this run.
            World("ROUND");
            H.Click("Round");
            H.Click("Pull every item to me");
            Wait();
            foreach (var v in Game.FindValuables(0)) Near(Game.Me().transform.position, v, 6f);
        }

        [Fact]
        public void UnbreakableWhileTeleporting()
        {
            World("VALUABLES");
            // A two-second shield after each teleport makes brought valuables unbreakable for that
            // time.
            Cfg.TeleportShield.Value = true; Cfg.TeleportShieldSeconds.Value = 2f;
            H.Click("Bring valuables to me");
            Wait();
            // The valuable nearest the host is one that was just brought, so it is still under the
            // shield.
            var v = Game.FindValuables(0).OrderBy(x => Vector3.Distance(x.transform.position, Game.Me().transform.position)).First();
            var hit = v.GetComponent<PhysGrabObjectImpactDetector>();
            Hands.Hit(v.name, 1000);
            Assert.False(hit.destroyed);
            // 150 frames is past the two-second shield at the 60 fps the overlay test reads, so
            // the second 1000 hit breaks it.
            H.Frames(150);
            Hands.Hit(v.name, 1000);
            Assert.True(hit.destroyed);
        }

        [Fact]
        public void AutoRevive()
        {
            World("HOME");
            // One second between a death and the revive.
            Cfg.AutoReviveDelay.Value = 1f;
            H.Click("Auto-revive");
            H.Click("RULES");
            // The first Truck on the RULES tab sets where auto-revive places the player.
            H.Click("Truck", 1);
            Assert.Equal("Truck", Cfg.AutoReviveWhere.Value);
            Ann.playerHealth.HurtOther(500, Vector3.zero, false, -1);
            // After 30 frames the one-second delay has not passed, so Ann is still dead. The 60
            // frames that follow take it past the delay.
            H.Frames(30);
            Assert.True(Game.IsDead(Ann));
            H.Frames(60);
            Assert.False(Game.IsDead(Ann));
            H.Frames(5);
            Near(Truck(), Ann);
        }

        // ----- refusals -----

        [Fact]
        public void NotHost()
        {
            // In a guest world the remote Boss is the master, so every host-only action must
            // refuse.
            H.NewWorld(guest: true);
            var p = Game.Players().First(x => !Game.IsLocal(x));
            // A refused action returns false and leaves its reason in Game.LastError.
            Assert.False(Actions.Kill(p));
            Assert.False(Actions.ToTruck(p));
            Assert.Equal("only the host can move players", Game.LastError);
            // The host check comes before the null arguments are used, so this call only sets the
            // status.
            Tp.MovePlayers(1, null, null);
            Assert.Equal("Only the host can move things.", Tp.Status);
        }

        [Fact]
        public void NobodyTicked()
        {
            World("PLAYERS");
            // With the scope at only ticked players and nobody ticked, a send has no targets.
            H.Click("Only ticked");
            H.Click("Send to truck");
            Says("Tick at least one player first.");
        }

        [Fact]
        public void NoExtractionPoint()
        {
            World("HOME");
            // The Home mass action and Ann's row report a missing extraction point with different
            // messages, so both are checked.
            H.Click("Everyone to extraction");
            Says("No extraction point is open.");
            H.Click("PLAYERS");
            H.Click("To extraction");
            Says("Failed: no extraction point is open");
        }

        [Fact]
        public void NothingToMove()
        {
            World("VALUABLES");
            // No crates are found in this level, so the Crates group sends nothing.
            H.Click("Crates");
            H.Click("Send");
            Says("Nothing to move.");
        }

        [Fact]
        public void SecondRunWhileBusy()
        {
            World("PLAYERS");
            // Slow batches keep the first run busy when the second click arrives.
            Plugin.ItemsPerBatch.Value = 1; Plugin.BatchDelay.Value = 1f;
            H.Click("Truck & extraction");
            H.Click("Everyone to the truck");
            Assert.True(Tp.Busy);
            H.Click("All there");
            // The refusal appears only in the log. The running job's label below stays unchanged.
            Assert.Contains("[TP] a teleport is already running", string.Join("\n", H.Log));
            Assert.Equal("Moving players to the truck", Tp.Label);
            // Lets the first run finish before the test ends.
            Wait();
        }
    }
}
