// Profiles: whole setups saved to files and loaded back; starting fresh.
using System.IO;
using BepInEx;
using LobbyWarden;

namespace Tests
{
    public class ProfilesTests
    {
        /// <summary>
        /// Profiles live under the BepInEx config path. OnProfiles deletes this folder, so each
        /// test starts with none saved.
        /// </summary>
        static string Dir => Path.Combine(Paths.ConfigPath, "LobbyWarden", "profiles");
        static void Sees(string text) => Assert.True(H.Screen().Contains(text), "not on screen: " + text + "\n" + H.Screen());

        // A new world with no profiles saved, on the profiles tab.
        static void OnProfiles()
        {
            H.NewWorld();
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
            H.OpenMenu(); H.Click("MOD PROFILES");
        }

        [Fact]
        public void SaveLoadOverwriteDelete()
        {
            OnProfiles();
            Rules.UpgradeCap.Value = 5; Powers.SetFly(true);
            H.Type("Name", "night run"); H.Click("Save profile");
            Sees("Saved 'night run'");
            // The profile is written as its name plus ".cfg", with the space kept.
            Assert.True(File.Exists(Path.Combine(Dir, "night run.cfg")));
            Rules.UpgradeCap.Value = 9; Powers.ForceOff();
            H.Click("Load");
            Assert.Equal(5, Rules.UpgradeCap.Value);
            // Load restores both a config value and a live switch: the cap goes back to 5 and fly
            // comes back on.
            Assert.True(Powers.Fly);
            Rules.UpgradeCap.Value = 7; H.Click("Overwrite");
            Rules.UpgradeCap.Value = 1; H.Click("Load");
            // Overwrite replaces the saved cap of 5 with 7, so the next load gives 7.
            Assert.Equal(7, Rules.UpgradeCap.Value);
            H.Click("Delete");
            // The first Delete click only asks. The file stays until "Really delete?" is clicked.
            Assert.True(File.Exists(Path.Combine(Dir, "night run.cfg")));
            H.Click("Really delete?");
            Sees("Deleted 'night run'");
            Sees("No profiles yet.");
            Powers.ForceOff(); Rules.UpgradeCap.Value = 0;
        }

        [Fact]
        public void LiveSwitchesOnlyForTheHost()
        {
            OnProfiles();
            Powers.SetFly(true);
            Profiles.Save("fly");
            Powers.ForceOff();
            H.NewWorld(guest: true);
            // On a guest, Load returns this message and fly stays off. Live switches come back
            // only for the host.
            Assert.Contains("only come back while you are the host", Profiles.Load("fly"));
            Assert.False(Powers.Fly);
        }

        [Fact]
        public void UnknownProfileAndEmptyName()
        {
            OnProfiles();
            // A name of spaces alone counts as empty.
            H.Type("Name", "  "); H.Click("Save profile");
            Sees("Type a name first.");
            Assert.Equal("No profile called 'nope'", Profiles.Load("nope"));
            // Load and Delete on an unknown name fail without creating anything, so Names stays
            // empty.
            Assert.False(Profiles.Delete("nope"));
            Assert.Empty(Profiles.Names());
        }

        [Fact]
        public void StartFresh()
        {
            OnProfiles();
            // Everything is switched off first, so the count reports just the two ticks set on the
            // next line.
            Profiles.AllOff();
            Rules.SharedUpgrades.Value = true; LateSync.AutoMap.Value = true;
            H.Click("Switch every tick off");
            Sees("2 tick(s) switched off");
            Assert.False(Rules.SharedUpgrades.Value);
            Assert.False(LateSync.AutoMap.Value);
            Rules.UpgradeCap.Value = 12; Slots.Extra.Value = 5;
            H.Click("Back to default settings");
            Sees("setting(s) set back to default");
            Assert.Equal(0, Rules.UpgradeCap.Value);
            // Defaults are 0 for UpgradeCap and 3 for Extra, not the 12 and 5 set above.
            Assert.Equal(3, Slots.Extra.Value);
        }
    }
}
