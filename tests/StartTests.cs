// The start (binds, patches, menu), settings in the .cfg, the fly/noclip/delete keys, and Game's rules.
using System.IO;
using System.Linq;
using BepInEx;
using LobbyWarden;
using UnityEngine;

namespace Tests
{
    /// <summary>
    /// Checks the plugin's start-up, its key bindings and the teleport rules in Game. Each test
    /// that binds a key puts it back to KeyCode.None in finally, and the teleport tests reset their
    /// settings the same way.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// Reads the whole config file from the BepInEx config folder as text.
        /// </summary>
        static string CfgFile() => File.ReadAllText(Path.Combine(Paths.ConfigPath, "lobbywarden.cfg"));
        /// <summary>
        /// Returns the first player whose name matches; First throws if none does.
        /// </summary>
        static PlayerAvatar Avatar(string name) => Game.Players().First(p => Game.NameOf(p) == name);

        [Fact]
        public void StartBindsPatchesAndAddsTheMenu()
        {
            H.NewWorld();
            // The patch summary must end in failed=0, so any patch that did not apply fails this
            // test.
            Assert.Contains(H.StartLog, l => l.Contains("Rule patches: ok=") && l.EndsWith(" failed=0"));
            Assert.Contains(H.StartLog, l => l.EndsWith("Lobby Warden 2.4.5 loaded"));
            Assert.NotNull(Plugin.Instance.GetComponent<HostMenu>());
            Assert.NotNull(Plugin.Instance.GetComponent<FeatureRunner>());
            string cfg = CfgFile();
            Assert.Contains("[Window]", cfg);
            // The key is written as its enum name, the same text the config file holds.
            Assert.Contains("MenuKey = " + Plugin.MenuKey.Value, cfg);
        }

        [Fact]
        public void MenuKeyOpensAndCloses()
        {
            H.NewWorld();
            Assert.NotEqual(KeyCode.None, Plugin.MenuKey.Value);
            H.Key(Plugin.MenuKey.Value);
            Assert.True(HostMenu.IsOpen);
            // While the menu is open, the screen names the key that closes it.
            Assert.Contains(Plugin.MenuKey.Value + " = close", H.Screen());
            H.Key(Plugin.MenuKey.Value);
            Assert.False(HostMenu.IsOpen);
        }

        [Fact]
        public void FlyAndNoclipKeys()
        {
            H.NewWorld();
            Rules.FlyKey.Value = KeyCode.G; Rules.NoclipKey.Value = KeyCode.N;
            try
            {
                H.Key(KeyCode.G);
                Assert.True(Powers.Fly);
                H.Key(KeyCode.N);
                Assert.True(Powers.Noclip);
                H.Key(KeyCode.G);
                // A second G switches fly off and takes noclip down with it, so neither is left
                // on.
                Assert.False(Powers.Fly || Powers.Noclip);
            }
            finally { Rules.FlyKey.Value = KeyCode.None; Rules.NoclipKey.Value = KeyCode.None; Powers.ForceOff(); }
        }

        [Fact]
        public void DeleteKeyRemovesWhatILookAt()
        {
            H.NewWorld();
            Rules.DeleteKey.Value = KeyCode.Delete;
            try
            {
                var loot = Hands.Grab("Valuable");
                H.Key(KeyCode.Delete);
                // Unity reports a destroyed object as null, so the looked-at valuable is gone.
                Assert.True(loot == null);
                Assert.Contains(H.Log, l => l.Contains("Deleted "));
            }
            finally { Rules.DeleteKey.Value = KeyCode.None; }
        }

        [Fact]
        public void HotkeysDoNothingForAGuest()
        {
            H.NewWorld(guest: true);
            Rules.FlyKey.Value = KeyCode.G;
            // As a guest, the bound fly key leaves fly off.
            try { H.Key(KeyCode.G); Assert.False(Powers.Fly); }
            finally { Rules.FlyKey.Value = KeyCode.None; }
        }

        [Fact]
        public void GuestSelfTeleport()
        {
            H.NewWorld(guest: true);
            H.OpenMenu();
            H.Click("GUEST");
            // Until a guest is allowed to teleport himself, the move fails and LastError names the
            // missing permission.
            Assert.False(Game.GuestToTruck());
            Assert.Contains("teleport myself", Game.LastError);
            H.Click("Allow me to teleport myself");
            try
            {
                Assert.True(Cfg.GuestSelfTeleport.Value);
                H.Click("Me to the truck");
                Assert.Contains("Moved to the truck", H.Screen());
                Assert.True(Game.TruckSpot(out var truck, out _));
                // The player ends within 0.5 m of the spot that TruckSpot returns.
                Assert.True(Vector3.Distance(Game.Me().transform.position, truck) < 0.5f);
                H.Click("Go to");
                var boss = Avatar("Boss").transform.position;
                Assert.True(Vector3.Distance(Game.Me().transform.position, boss) < 1.5f);
                // A null target is refused.
                Assert.False(Game.GuestToPlayer(null));
                // A guest moves only himself.
                Assert.False(Game.TeleportPlayer(Avatar("Boss"), Vector3.zero, Quaternion.identity, "bring", true));
                Assert.Contains("only the host", Game.LastError);
            }
            finally { Cfg.GuestSelfTeleport.Value = false; }
        }

        [Fact]
        public void HostTeleportsARemotePlayerButNotADeadOne()
        {
            H.NewWorld();
            H.Join("Bob", "76561190000000003");
            var bob = Avatar("Bob");
            var to = new Vector3(5f, 0f, 12f);
            Cfg.TeleportAutoStand.Value = true;
            try
            {
                // The teleported player is left tumbling. With auto-stand on, he is on his feet at
                // the target within 60 frames.
                Assert.True(Game.TeleportPlayer(bob, to, Quaternion.identity, "bring", true));
                Assert.True(bob.tumble.isTumbling);
                H.Frames(60);
                Assert.True(Vector3.Distance(bob.transform.position, to) < 0.5f);
                Assert.False(bob.tumble.isTumbling);
            }
            finally { Cfg.TeleportAutoStand.Value = false; }
            // Once the player is dead, a teleport fails with "dead" in LastError, and a null
            // player fails as well.
            bob.playerHealth.Hurt(1000);
            Assert.False(Game.TeleportPlayer(bob, Vector3.zero, Quaternion.identity, "bring", true));
            Assert.Contains("dead", Game.LastError);
            Assert.False(Game.TeleportPlayer(null, Vector3.zero, Quaternion.identity, "bring", true));
        }

        [Fact]
        public void LevelsAndGoToLevel()
        {
            H.NewWorld();
            var levels = Game.Levels();
            // Distinct keeps first-seen order, so the groups must appear in exactly this order,
            // and no other group may appear.
            Assert.Equal(new[] { "Levels", "Shops", "Other" }, levels.Select(l => l.Group).Distinct());
            // Labels have the "Level - " prefix removed.
            Assert.DoesNotContain(levels, l => l.Label.StartsWith("Level - "));
            Assert.False(Game.GoToLevel(null));
        }
    }
}
