// The menu-wide jobs, the Home and Me tabs' own powers, Settings and the guest's self-teleport:
// each started as its user starts it (key, click, typed text) and checked in the world or on screen.
using System;
using System.Linq;
using LobbyWarden;
using Photon.Pun;
using UnityEngine;

namespace Tests
{
    /// <summary>
    /// Each test builds a world through World, drives the menu the way a user would, and checks
    /// config values, the world, or the text on screen.
    /// </summary>
    public class MenuTests
    {
        static void Sees(string text) => Assert.True(H.Screen().Contains(text), "not on screen: " + text + "\n" + H.Screen());
        static PlayerController Pc => PlayerController.instance;
        static int Cash => SemiFunc.StatGetRunCurrency();
        // The spawned monster nearest to the host, the one a hit by its name lands on.
        static EnemyParent Monster() => EnemyDirector.instance.enemiesSpawned.Where(e => e != null && e.Spawned)
            .OrderBy(e => Vector3.Distance(e.Enemy.transform.position, Game.Me().transform.position)).First();

        // A new world with the powers off and the settings these tests touch at their defaults.
        static void World(string level = "Level 1", bool guest = false)
        {
            // Powers and these settings are static, so every test starts from the same defaults.
            H.NewWorld(level, guest);
            Powers.ForceOff();
            Plugin.MenuKey.Value = KeyCode.F10; Plugin.UiScale.Value = 1f;
            Cfg.Language.Value = "English"; Cfg.Theme.Value = "Violet"; Cfg.MenuLocked.Value = false;
            // All hotkeys are unbound so no key fires unexpectedly. A test binds only the key it
            // presses.
            Rules.FlyKey.Value = Rules.NoclipKey.Value = Cfg.OneShotKey.Value = Cfg.GodKey.Value = Cfg.PerfOverlayKey.Value = KeyCode.None;
            Rules.PerfOverlay.Value = Rules.ItemsNeverEmpty.Value = Cfg.LobbyStatusOn.Value = Cfg.VoiceMonitor.Value = false;
            Cfg.GuestSelfTeleport.Value = Cfg.RunInBackground.Value = Cfg.SaveInPublicLobbies.Value = false;
            Cfg.EyeEffect.Value = "None"; Cfg.TokenSpeed.Value = 1f;
            // Cleared after the reset, so log checks see only what the test itself caused.
            H.Log.Clear();
        }

        static void Open(string tab, string sub = null) { H.OpenMenu(); H.Click(tab); if (sub != null) H.Click(sub); }

        // ---- menu-wide ----

        [Fact]
        public void SearchJumpsToTheSetting()
        {
            World();
            Open("HOME");
            // Lower-case text still finds the setting.
            H.Type("htsearch", "grenade chain");
            H.Click("Grenade Chain Reactions");
            // Reload list being on screen shows the jump reached the setting's page.
            Sees("Reload list");
            // The search field is emptied after the jump.
            Sees("[field htsearch: ]");
        }

        [Fact]
        public void SearchRules()
        {
            World();
            Open("HOME");
            // Whitespace alone counts as no search, so no Nothing found line appears.
            H.Type("htsearch", "   ");
            Assert.DoesNotContain("Nothing found", H.Screen());
            H.Type("htsearch", new string('x', 50));
            // Of 50 typed characters, the field keeps 40.
            Sees("[field htsearch: " + new string('x', 40) + "]");
            Sees("Nothing found");
            // A guest has no Me tab: the hit leads nowhere.
            World(guest: true);
            H.OpenMenu();
            // A guest can still search, but Every hit kills lives on the Me tab, so the click
            // leads to the guest notice.
            H.Type("htsearch", "Every hit kills");
            H.Click("Every hit kills");
            Sees("YOU ARE A GUEST");
        }

        [Fact]
        public void WindowLayout()
        {
            World();
            Open("SETTINGS", "Menu");
            try
            {
                H.Click("1.5x");
                Assert.Equal(1.5f, Plugin.UiScale.Value);
                H.Click("Maximise the window");
                // At scale 1.5 the maximised window is the screen size divided by the scale, minus
                // 20: 1920 / 1.5 - 20 = 1260 wide and 1080 / 1.5 - 20 = 700 high.
                Assert.Equal(1920 / 1.5f - 20, Cfg.MenuWidth.Value, 1);
                Assert.Equal(1080 / 1.5f - 20, Cfg.MenuHeight.Value, 1);
                H.Click("Lock window size");
                Assert.True(Cfg.MenuLocked.Value);
                // Collapsing the theme card hides its buttons.
                H.Click("-  THEME");
                Sees("+  THEME");
                Assert.DoesNotContain("[btn] Crimson", H.Screen());
            }
            finally { Plugin.UiScale.Value = 1f; }
            // Default window also opens the theme card again, so its buttons show after the next
            // click.
            H.Click("Default window");
            H.Click("+  THEME");
            Sees("[btn] Crimson");
        }

        static string ThemeShown(HostMenu m)
        {
            // Reads the private _th field by reflection, then that object's public Name, to see
            // which theme is in use.
            var th = typeof(HostMenu).GetField("_th", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(m);
            return (string)th.GetType().GetField("Name").GetValue(th);
        }

        [Fact]
        public void Theme()
        {
            World();
            Open("SETTINGS", "Menu");
            var menu = Plugin.Instance.GetComponent<HostMenu>();
            H.Click("Crimson");
            Assert.Equal("Crimson", Cfg.Theme.Value);
            Assert.Equal("Crimson", ThemeShown(menu));
            H.Click("Strong colours");
            // Strong colours sets the pastel amount to 0. Default look restores Violet and 0.5.
            Assert.Equal(0f, Cfg.ThemePastel.Value);
            H.Click("Default look");
            Assert.Equal("Violet", ThemeShown(menu));
            Assert.Equal(0.5f, Cfg.ThemePastel.Value);
            // An unknown name falls back to the first theme.
            Cfg.Theme.Value = "Plaid";
            // A click makes the menu read the theme again. The unknown Plaid then resolves to
            // Violet.
            H.Click("Strong colours");
            Assert.Equal("Violet", ThemeShown(menu));
        }

        [Fact]
        public void Language()
        {
            World();
            Open("SETTINGS", "Menu");
            try
            {
                // The language drop-down's button shows the current language.
                H.Click("English   v");
                H.Click("Deutsch");
                Assert.Equal("Deutsch", Cfg.Language.Value);
                // Tab names are translated, so the English SETTINGS button is gone.
                Sees("EINSTELLUNGEN");
                Assert.DoesNotContain("[btn] SETTINGS", H.Screen());
                // Hints are never translated.
                Sees("Everything is off until you switch it on.");
                Sees("Open / close menu");
            }
            finally { Cfg.Language.Value = "English"; }
        }

        [Fact]
        public void RebindHotkey()
        {
            World();
            Cfg.GodKey.Value = KeyCode.G;
            Open("ME");
            // Clicking the label of the bound key starts waiting for a new key.
            H.Click("G");
            Sees("press a key... (Esc = none)");
            H.Key(KeyCode.H);
            Assert.Equal(KeyCode.H, Cfg.GodKey.Value);
            // The captured key becomes the binding without closing the menu.
            Assert.True(HostMenu.IsOpen);
        }

        [Fact]
        public void RebindRules()
        {
            World();
            Cfg.GodKey.Value = KeyCode.G;
            Open("ME");
            // A mouse button is not taken, so the prompt stays.
            H.Click("G"); H.Key(KeyCode.Mouse0);
            Sees("press a key... (Esc = none)");
            // Esc clears a hotkey to None.
            H.Key(KeyCode.Escape);
            Assert.Equal(KeyCode.None, Cfg.GodKey.Value);
            Cfg.GodKey.Value = KeyCode.G; H.Frames(1);
            // Clicking the prompt a second time cancels the wait, so J is not bound and G stays.
            H.Click("G"); H.Click("press a key... (Esc = none)");
            H.Key(KeyCode.J);
            Assert.Equal(KeyCode.G, Cfg.GodKey.Value);
            // The menu key: Esc keeps it, and while it waits the menu key is bound, not handled.
            H.Click("SETTINGS"); H.Click("Menu");
            // For the menu key Esc keeps F10 instead of clearing it, so the menu can always be
            // opened.
            H.Click("F10"); H.Key(KeyCode.Escape);
            Assert.Equal(KeyCode.F10, Plugin.MenuKey.Value);
            H.Click("F10"); H.Key(KeyCode.F9);
            Assert.Equal(KeyCode.F9, Plugin.MenuKey.Value);
            // F9 pressed while waiting is bound and not handled, so the menu stays open. The next
            // F9 closes it.
            Assert.True(HostMenu.IsOpen);
            H.Key(KeyCode.F9);
            Assert.False(HostMenu.IsOpen);
            Plugin.MenuKey.Value = KeyCode.F10;
        }

        // ---- your own powers (Home > You, Me > Cheats) ----

        [Fact]
        public void EndlessStamina()
        {
            World();
            Open("HOME");
            H.Click("Endless stamina");
            // Stamina dropped to 10 must be back at 100 within two frames.
            Pc.EnergyCurrent = 10f; H.Frames(2);
            Assert.True(Pc.DebugEnergy);
            Assert.Equal(100f, Pc.EnergyCurrent);
            H.Click("Endless stamina");
            Assert.False(Pc.DebugEnergy);
        }

        [Fact]
        public void EnemiesIgnoreMe()
        {
            World();
            Open("HOME");
            H.Click("Enemies ignore me");
            // debugNoVision holds the steam IDs that monsters do not see.
            Assert.Contains(Game.Me().steamID, EnemyDirector.instance.debugNoVision);
            Sees("Monsters ignore you now");
            H.Click("Enemies ignore me");
            Assert.DoesNotContain(Game.Me().steamID, EnemyDirector.instance.debugNoVision);
            Sees("Monsters notice you again");
        }

        [Fact]
        public void NoTumbling()
        {
            World();
            Open("HOME");
            H.Click("No tumbling");
            Assert.True(Pc.DebugNoTumble);
            // A hit of 10 on the host must not make him tumble.
            Hands.Hit("Host", 10); H.Frames(2);
            Assert.False(Game.Me().tumble.isTumbling);
            H.Click("No tumbling");
            Assert.False(Pc.DebugNoTumble);
        }

        [Fact]
        public void EveryHitKills()
        {
            World();
            Open("ME");
            H.Click("Every hit kills");
            var m = Monster();
            Hands.Hit(m.name, 1);
            // A hit of 1 takes the monster to 0.
            Assert.Equal(0, m.Enemy.GetComponent<EnemyHealth>().health);
        }

        [Fact]
        public void OneShotKey()
        {
            World();
            Cfg.OneShotKey.Value = KeyCode.K;
            // K switches one-shot on and the second press switches it off, so a hit of 1 then
            // takes exactly 1.
            H.Key(KeyCode.K);
            Assert.True(Powers.OneShot);
            H.Key(KeyCode.K);
            var m = Monster().Enemy.GetComponent<EnemyHealth>();
            Hands.Hit(Monster().name, 1);
            Assert.Equal(m.healthMax - 1, m.health);
        }

        [Fact]
        public void FlyAndNoclip()
        {
            World();
            Open("ME");
            H.Click("Fly");
            Assert.True(Powers.Fly);
            // Closing the menu lets Space reach the player for 30 frames of rising.
            H.Key(Plugin.MenuKey.Value);
            float y = Pc.transform.position.y;
            Engine.HoldKey(KeyCode.Space); H.Frames(30); Engine.ReleaseKey(KeyCode.Space);
            Assert.True(Pc.transform.position.y > y + 1f, "did not rise: " + Pc.transform.position.y);
            H.OpenMenu();
            H.Click("Noclip");
            // Noclip switches off the player's collider.
            Assert.False(Pc.col.enabled);
            // Fly off ends noclip too.
            H.Click("Fly");
            Assert.False(Powers.Noclip);
            Assert.True(Pc.col.enabled);
        }

        [Fact]
        public void HostOnlyKeysDoNothingForAGuest()
        {
            World("Shop", guest: true);
            Cfg.OneShotKey.Value = KeyCode.K;
            // For a guest the host-only key must not switch one-shot on.
            H.Key(KeyCode.K);
            Assert.False(Powers.OneShot);
            // Hosts-only rules: no battery top-up, no eye effect, no voice measuring.
            Rules.ItemsNeverEmpty.Value = true; Cfg.EyeEffect.Value = "Red"; Cfg.VoiceMonitor.Value = true;
            Voice.ByPlayer.Clear();
            var bat = UnityEngine.Object.FindObjectsByType<ItemBattery>(FindObjectsSortMode.None).First();
            // A battery at 10 must stay below 100. For a host the rule would refill it within two
            // frames.
            bat.batteryLife = 10f;
            H.Frames(20);
            Assert.True(bat.batteryLife < 100f);
            Assert.Equal(PlayerHealth.EyeOverrideState.None, Game.Me().playerHealth.eyeOverride);
            Assert.Empty(Voice.ByPlayer);
        }

        [Fact]
        public void PowersOffWhenNoLongerHost()
        {
            World();
            Open("HOME");
            H.Click("Endless stamina");
            Assert.True(Pc.DebugEnergy);
            // Ann is not part of this class. Boss joins and is made master, and after three frames
            // the host's powers must be off.
            PhotonNetwork.MoveMaster(H.Join("Boss", "76561190000000002"));
            H.Frames(3);
            Assert.False(Powers.InfStamina);
            Assert.False(Pc.DebugEnergy);
            Assert.Contains(H.Log, l => l.Contains("[POWERS]") && l.Contains("(you are not the host)"));
        }

        // ---- the run ----

        [Fact]
        public void SetCash()
        {
            World();
            Open("HOME");
            // The cash field is in thousands: 250 becomes $250K and a run currency of 250.
            H.Type("Cash $K", "250");
            H.Click("Set cash");
            Assert.Equal(250, Cash);
            Sees("Cash set to $250K");
        }

        [Fact]
        public void CashAndLevelBadInput()
        {
            World();
            Open("HOME");
            H.Type("Cash $K", "5");
            H.Click("Set cash");
            // From 5, taking 10 leaves 0 instead of -5.
            H.Click("-10K");
            Assert.Equal(0, Cash);
            H.Type("Cash $K", "lots");
            H.Click("Set cash");
            Sees("Enter a number");
            Assert.Equal(0, Cash);
            // An empty level is refused and the level stays at Harbor Docks.
            H.Type("Level", "");
            H.Click("Set level");
            Sees("Enter a number");
            Assert.Contains("Harbor Docks (Level 1)", GameWorld.State()[0]);
            // A level of 0 counts as 1.
            H.Type("Level", "0");
            H.Click("Set level");
            // Level 1 means no levels completed.
            Assert.Equal(0, RunManager.instance.levelsCompleted);
        }

        [Fact]
        public void SetRunLevel()
        {
            World();
            Open("ME");
            // Level 4 means three levels completed. It loads the Shop here and is stored as the
            // target level.
            H.Type("Level", "4");
            H.Click("Set level");
            Assert.StartsWith("level: Shop", GameWorld.State()[0]);
            Assert.Equal(3, RunManager.instance.levelsCompleted);
            Assert.Equal(4, Cfg.TargetLevel.Value);
        }

        [Fact]
        public void BatteriesNeverEmpty()
        {
            World("Shop");
            Open("HOME");
            H.Click("Weapons and drones never run empty");
            Assert.True(Rules.ItemsNeverEmpty.Value);
            var bats = UnityEngine.Object.FindObjectsByType<ItemBattery>(FindObjectsSortMode.None);
            Assert.NotEmpty(bats);
            // All batteries, drained to 10, are back at 100 two frames later.
            foreach (var b in bats) b.batteryLife = 10f;
            H.Frames(2);
            Assert.All(bats, b => Assert.Equal(100f, b.batteryLife));
        }

        [Fact]
        public void GoToALevel()
        {
            World();
            Open("PLAYERS", "People");
            H.Click("Old Manor");
            // A level change asks first, and Cancel leaves the level unchanged.
            Sees("Go to \"Old Manor\" now?");
            Assert.Contains("Harbor Docks (Level 1)", GameWorld.State()[0]);
            H.Click("Cancel");
            H.Click("Old Manor");
            H.Click("Yes, go");
            H.Frames(5);
            Assert.Contains("Old Manor", GameWorld.State()[0]);
            // Going to a level closes the menu.
            Assert.False(HostMenu.IsOpen);
        }

        // ---- watching the lobby ----

        [Fact]
        public void VoiceLoudness()
        {
            World();
            Voice.ByPlayer.Clear();
            H.Join("Bob", "76561190000000003");
            // Bob's voice is set to full loudness before measuring starts.
            Hands.Voice("Bob", 1f);
            Open("PLAYERS", "Cheat flags");
            H.Click("Measure voice loudness");
            H.Frames(60);
            Sees("Bob   peak ");
            Sees("LOUD NOW");
            // The host's own voice is not listed.
            Assert.DoesNotContain("Host   peak", H.Screen());
        }

        [Fact]
        public void LobbyStatusOverlay()
        {
            World();
            Open("SETTINGS", "Menu");
            H.Click("Server status on screen");
            // Closing the menu shows that the overlay stays on screen without it.
            H.Key(Plugin.MenuKey.Value);
            H.Frames(30);
            Sees("SERVER: ");
            // The lobby line starts with one player before Bob joins.
            Sees("LOBBY OPEN   1/");
            H.Join("Bob", "76561190000000003");
            H.Frames(30);
            Sees("Player joined: Bob");
        }

        [Fact]
        public void PerformanceOverlay()
        {
            World();
            Open("RULES");
            H.Click("Performance overlay");
            H.Key(Plugin.MenuKey.Value);
            // Seventy frames give the overlay more than a second of frames to report.
            H.Frames(70);
            Sees("60 fps");
            Sees("worst frame ");
        }

        [Fact]
        public void OverlayKey()
        {
            World();
            Cfg.PerfOverlayKey.Value = KeyCode.P;
            // The key flips the rule itself, and a second press removes the overlay.
            H.Key(KeyCode.P);
            Assert.True(Rules.PerfOverlay.Value);
            H.Frames(70);
            Sees(" fps   ");
            H.Key(KeyCode.P);
            Assert.DoesNotContain(" fps   ", H.Screen());
        }

        // ---- Me ----

        [Fact]
        public void AboutMe()
        {
            World();
            // A hit of 30 shows 70 / 100, and two energy upgrades show as 2 of 1 kind.
            Game.Me().playerHealth.Hurt(30);
            PunManager.instance.UpgradePlayerEnergy(Game.Me().steamID, 2);
            Open("ME");
            Sees("Health 70 / 100");
            Sees("Upgrades owned: 2   (1 kinds)");
            // A hit of 100 downs the host, and destroying his avatar leaves no game to show.
            Game.Me().playerHealth.Hurt(100); H.Frames(2);
            Sees("Host  (down)");
            UnityEngine.Object.Destroy(Game.Me().gameObject); H.Frames(2);
            Sees("Not in a game right now.");
        }

        [Fact]
        public void EyeEffect()
        {
            World();
            Open("ME");
            H.Click("Love");
            Assert.Equal("Love", Cfg.EyeEffect.Value);
            // Fifteen frames let the eye effect take hold. Switching to None is checked after 60.
            H.Frames(15);
            Assert.Equal(PlayerHealth.EyeOverrideState.Love, Game.Me().playerHealth.eyeOverride);
            H.Click("None");
            H.Frames(60);
            Assert.Equal(PlayerHealth.EyeOverrideState.None, Game.Me().playerHealth.eyeOverride);
        }

        // ---- Settings ----

        [Fact]
        public void HostAndGameOptions()
        {
            World("Shop");
            // Turned off first so the test sees the option switch it on.
            Application.runInBackground = false;
            Open("SETTINGS", "Menu");
            H.Click("Keep running in the background");
            H.Click("Save runs in public lobbies");
            // The slider at its top end sets the speed to 25.
            H.Slide("Cosmetic token machine speed (x)", 1f);
            Assert.Equal(25f, Cfg.TokenSpeed.Value);
            var machine = UnityEngine.Object.FindObjectsByType<CosmeticShopMachine>(FindObjectsSortMode.None).Single();
            H.Frames(100);
            Assert.True(Application.runInBackground);
            // Saving in public lobbies adds every lobby type to the saved list.
            Assert.Equal(Enum.GetValues(typeof(GameManager.LobbyTypes)).Length, StatsManager.instance.savedLobbyTypes.Distinct().Count());
            Assert.True(machine.tokens >= 1, "no token after 100 frames at 25x");
            // A guest does not get the card.
            World(guest: true);
            Open("SETTINGS", "Menu");
            // A guest gets no Host and game card.
            Assert.DoesNotContain("HOST AND GAME", H.Screen());
        }

        [Fact]
        public void EditEverySetting()
        {
            World();
            Rules.GrenadeChain.Value = false;
            Open("SETTINGS", "Every setting");
            // This search matches config key names, written without spaces.
            H.Type("Search", "grenadechain");
            // Clicking a true or false setting toggles it.
            H.Click("GrenadeChainReactions");
            Assert.True(Rules.GrenadeChain.Value);
            H.Type("Search", "cashamount");
            // Typed text is applied as soon as it parses.
            H.Type("CashAmount", "321");
            Assert.Equal(321, Cfg.CashAmount.Value);
            // Text that does not parse leaves the setting alone.
            H.Type("CashAmount", "32x");
            Assert.Equal(321, Cfg.CashAmount.Value);
            // Put back because the rule is static and would stay on for other tests.
            Rules.GrenadeChain.Value = false;
        }

        // ---- guest ----

        [Fact]
        public void MeToTheTruckIsGreyUntilSwitchedOn()
        {
            World(guest: true);
            Open("GUEST");
            var me = Game.Me();
            // The guest is moved far from the truck so any teleport would show in the position.
            me.transform.position = new Vector3(40f, 0f, 40f);
            H.Click("Me to the truck");
            H.Click("Go to");
            // With guest self-teleport off, the position stays exactly the same.
            Assert.Equal(new Vector3(40f, 0f, 40f), me.transform.position);
            Assert.DoesNotContain("Moved to", H.Screen());
        }

        [Fact]
        public void InputFallback()
        {
            World();
            // With the legacy input path off, the menu key must still toggle the menu. The finally
            // block switches it back for later tests.
            Engine.LegacyInputDisabled = true;
            try
            {
                H.Key(Plugin.MenuKey.Value);
                Assert.True(HostMenu.IsOpen);
                H.Key(Plugin.MenuKey.Value);
                Assert.False(HostMenu.IsOpen);
            }
            finally { Engine.LegacyInputDisabled = false; }
        }
    }
}
