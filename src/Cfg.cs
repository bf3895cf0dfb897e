using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>The menu's settings. Every switch starts off; ranges match the menu's sliders.</summary>
    internal static class Cfg
    {
        internal static ConfigEntry<bool> AntiCheatNotify, AutopilotEnabled, CartCrushImpact, CartCrushInside, CartExtractionFurthest,
            CartPocket, CartRescue, CartReturnLeaver, CartStoreCosmetics, EnemiesStay, GodAutoRevive, GodFullHealth, GuestSelfTeleport,
            HaulerUnlimited, LobbyKeepOpen, LobbyLock, LobbyStatusOn, MapPickSticky, MapUpgradesRandom, MenuLocked, RunInBackground,
            SaveInPublicLobbies, TeleportAutoStand, TeleportLog, TeleportShield, UpgradeCapsEnabled, VoiceMonitor;
        internal static ConfigEntry<float> AutoReviveDelay, AutopilotSpeed, AutopilotStuckTimeout, CartCrushSpeed, CartVanishDelay,
            ChargeHealRadius, FillGap, FillHeight, FlightSpeed, GrenadeChainRadius, LobbyStatusSize, MenuHeight, MenuWidth, MenuX, MenuY,
            PerfOverlaySize, PhysMaxDeltaTime, PhysSleepDistance, PhysSleepThreshold, PhysTickRate, PunishInterval, TeleportShieldSeconds,
            ThemeLight, ThemePastel, TokenSpeed, VoiceLoudThreshold, VoicePeakDecay;
        internal static ConfigEntry<int> CashAmount, ChargeHealRate, FillCratesPerType, FillMaxObjects, FillMoney, GrenadeChainMax,
            HaulerMaxK, PhysSolverIterations, PhysSolverVelocityIterations, SpawnCount, SpawnListMax, TargetLevel, UpgradeAmount;
        internal static ConfigEntry<string> AutoReviveWhere, EyeEffect, FillCrateTypes, GunItemName, HaulerMode, Language,
            MapUpgradesExclude, Theme;
        internal static ConfigEntry<KeyCode> GodKey, KeyCartOpenExtraction, KeyCartSelect, KeyCartToExtraction, KeyCartToMe,
            KeyCartToTruck, MaxUpgradesKey, OneShotKey, PerfOverlayKey, PlayersPanelKey;

        // "All" and "SmallOnly" are tested literally by the menu; anything else is drawn as big-only.
        internal static readonly string[] HaulerModes = { "All", "SmallOnly", "BigOnly" };
        // "None" (off) first, then the game's own eye states, which FeatureRunner.Eye parses by name.
        internal static readonly string[] EyeEffects = new[] { "None" }
            .Concat(Enum.GetNames(typeof(PlayerHealth.EyeOverrideState)).Where(n => n != "None")).ToArray();

        /// <summary>
        /// Reached only through ShareExcluded and SetShareExcluded, which parse and rewrite the
        /// comma list.
        /// </summary>
        static ConfigEntry<string> _shareExcluded;
        /// <summary>
        /// Ignoring case lets LimitOf("speed") find an entry bound as "Speed".
        /// </summary>
        static readonly Dictionary<string, ConfigEntry<int>> _limits = new Dictionary<string, ConfigEntry<int>>(StringComparer.OrdinalIgnoreCase);
        static ConfigFile _file;

        internal static void Bind(ConfigFile c)
        {
            _file = c;
            Language = L("Menu", "Language", "English", Lang.Names, "Menu language.");
            Theme = L("Menu", "Theme", "Violet", new[] { "Violet", "Neon", "Gold", "Ice", "Crimson", "Mono", "Dark" }, "Colour theme of the menu.");
            ThemePastel = F("Menu", "ThemePastel", 0.5f, 0f, 1f, "Pastel (0 = strong colours, 1 = soft).");
            ThemeLight = F("Menu", "ThemeLight", 0.3f, 0f, 1f, "Background lightness.");
            MenuLocked = B("Menu", "LockWindowSize", "On: fixed size. Off: a green corner lets you resize.");
            // The search skips exactly these four keys.
            MenuX = c.Bind("Window", "X", 24f, "Window position (left).");
            MenuY = c.Bind("Window", "Y", 24f, "Window position (top).");
            MenuWidth = c.Bind("Window", "Width", 1100f, "Window width.");
            MenuHeight = c.Bind("Window", "Height", 700f, "Window height.");

            GodKey = K("Keys", "GodKey", "Toggles god mode for you (host only).");
            OneShotKey = K("Keys", "OneShotKey", "Toggles 'every hit kills' (host only).");
            MaxUpgradesKey = K("Keys", "MaxUpgradesKey", "Gives you every upgrade (host only).");
            PerfOverlayKey = K("Keys", "PerfOverlayKey", "Shows or hides the performance overlay.");
            PlayersPanelKey = K("Keys", "PlayersPanelKey", "Opens the small players window.");

            FlightSpeed = F("Me", "FlightSpeed", 8f, 1f, 40f, "Fly speed in m/s (Shift = x2.4).");
            UpgradeAmount = I("Me", "UpgradeAmount", 10, 1, 200, "Levels given by 'every upgrade'.");
            // Bound without a range, so any int is kept as the last cash value set.
            CashAmount = c.Bind("Me", "CashAmount", 100, "Last cash set, in thousands.");
            TargetLevel = c.Bind("Me", "TargetLevel", 1, "Last run level set.");
            EyeEffect = L("Me", "EyeEffect", "None", EyeEffects, "Eye effect everybody sees on you.");

            TokenSpeed = F("Host", "TokenSpeed", 1f, 1f, 25f, "Cosmetic token machine speed (1 = normal).");
            SaveInPublicLobbies = B("Host", "SaveInPublicLobbies", "Save runs in public lobbies too.");
            RunInBackground = B("Host", "RunInBackground", "Keep running in the background. Stops lobbies dropping when you alt-tab.");
            LobbyLock = B("Host", "LobbyLock", "Nobody can join (in the lobby and in a level).");
            LobbyKeepOpen = B("Host", "LobbyKeepOpen", "Keeps the lobby open while you play, so players can join mid-level.");
            LobbyStatusOn = B("Host", "LobbyStatusOn", "Server status on screen: open or closed, players, who joins and leaves.");
            LobbyStatusSize = F("Host", "LobbyStatusSize", 1f, 0.7f, 2.5f, "Status text size.");
            GuestSelfTeleport = B("Guest", "SelfTeleport", "As a guest, teleport yourself to the truck or to another player.");

            TeleportShield = B("Teleport", "TeleportShield", "Teleported items can't break while they move.");
            TeleportShieldSeconds = F("Teleport", "TeleportShieldSeconds", 5f, 1f, 30f, "Seconds teleported items stay unbreakable.");
            TeleportAutoStand = B("Teleport", "TeleportAutoStand", "Teleported players stand up again by themselves.");
            TeleportLog = B("Teleport", "TeleportLog", "Writes to the log whether a teleported player really arrived.");

            SpawnCount = I("Spawn", "SpawnCount", 1, 1, 100, "How many of a thing one spawn makes.");
            SpawnListMax = I("Spawn", "SpawnListMax", 500, 50, 3000, "Longest spawn list shown.");
            EnemiesStay = B("Spawn", "EnemiesStay", "Spawned monsters never despawn on their own.");
            GunItemName = c.Bind("Weapons", "GunItemName", "Shotgun", "Part of the boomstick's item name.");
            GrenadeChainRadius = F("Weapons", "GrenadeChainRadius", 5f, 1f, 30f, "Reach of a grenade chain (m).");
            GrenadeChainMax = I("Weapons", "GrenadeChainMax", 10, 1, 100, "Most grenades one blast sets off.");

            UpgradeCapsEnabled = B("Upgrades", "UpgradeCapsEnabled", "Per-upgrade ceilings apply.");
            MapUpgradesRandom = B("Upgrades", "MapUpgradesRandom", "Roll a random number of map upgrades up to the count each level.");
            MapUpgradesExclude = c.Bind("Upgrades", "MapUpgradesExclude", "", "Comma list of upgrades never scattered on the map.");
            _shareExcluded = c.Bind("Upgrades", "ShareExcluded", "", "Comma list of upgrades left out of team sharing.");
            // Clearing first means a second Bind rebuilds the caps from the current upgrade names
            // instead of keeping stale entries.
            _limits.Clear();
            foreach (string u in Extras.UpgradeNames)
                _limits[u] = c.Bind("UpgradeLimits", u, 0, "Highest level of this upgrade while the caps are on (0 = none).");

            ChargeHealRate = I("Charger", "ChargeHealRate", 5, 1, 100, "Health per second near the charging station.");
            ChargeHealRadius = F("Charger", "ChargeHealRadius", 3f, 0.5f, 15f, "Range of the charging station heal (m).");

            // These strings match Actions.Where in the same order, and AutoRevive looks the value
            // up there. A name found here but not there would give index -1, which places the
            // player in place.
            AutoReviveWhere = L("Players", "AutoReviveWhere", "InPlace", new[] { "InPlace", "Truck", "Extraction", "Me" }, "Where auto-revived players come back.");
            AutoReviveDelay = F("Players", "AutoReviveDelay", 5f, 1f, 60f, "Seconds before an auto-revive.");
            CartReturnLeaver = B("Players", "LeaverLootToTruck", "A leaver's items are set down at the truck.");
            AntiCheatNotify = B("Players", "AntiCheatNotify", "Shows a cheat flag in the status bar.");
            GodFullHealth = B("Players", "GodFullHealth", "God mode keeps full health.");
            GodAutoRevive = B("Players", "GodAutoRevive", "God mode puts a dead player straight back up.");
            // The kill loop in Actions.Tick steps once per this many seconds, from 0.5 to 30.
            PunishInterval = F("Players", "PunishInterval", 2f, 0.5f, 30f, "Kill / revive step in seconds.");
            VoiceMonitor = B("Players", "VoiceMonitor", "Measure voice loudness (spots soundboards and screamers).");
            VoiceLoudThreshold = F("Players", "VoiceLoudThreshold", 0.5f, 0f, 1f, "Loudness that counts as loud.");
            VoicePeakDecay = F("Players", "VoicePeakDecay", 0.25f, 0.01f, 2f, "How fast a loudness peak fades per second.");

            PhysSleepThreshold = F("Performance", "PhysSleepThreshold", 0.05f, 0.005f, 0.3f, "Physics sleep threshold.");
            PhysMaxDeltaTime = F("Performance", "PhysMaxDeltaTime", 0.1f, 0.05f, 0.333f, "Max physics catch-up per frame (s).");
            PhysSolverIterations = I("Performance", "PhysSolverIterations", 4, 1, 12, "Solver iterations.");
            PhysSolverVelocityIterations = I("Performance", "PhysSolverVelocityIterations", 1, 1, 8, "Velocity iterations.");
            PhysTickRate = F("Performance", "PhysTickRate", 50f, 20f, 60f, "Physics updates per second.");
            PhysSleepDistance = F("Performance", "PhysSleepDistance", 40f, 8f, 120f, "Loot farther than this from every player sleeps (m).");
            PerfOverlaySize = F("Performance", "PerfOverlaySize", 1f, 0.7f, 3f, "Size of the performance overlay.");

            MapPickSticky = B("Round", "MapPickSticky", "Keep the map pick for every level.");
            // FillMoney has no range, unlike the other fill settings.
            FillMoney = c.Bind("Round", "FillMoney", 100000, "Dollars the fill adds to the extraction.");
            FillCrateTypes = c.Bind("Round", "FillCrateTypes", "", "Comma list of crate rarities the fill uses.");
            FillCratesPerType = I("Round", "FillCratesPerType", 2, 0, 50, "Crates per rarity.");
            FillHeight = F("Round", "FillHeight", 3f, 0.5f, 30f, "Stack height (m).");
            FillGap = F("Round", "FillGap", 0.05f, 0f, 0.5f, "Gap between crates (m).");
            FillMaxObjects = I("Round", "FillMaxObjects", 100, 1, 500, "Most objects per fill.");

            CartStoreCosmetics = B("Carts", "CartStoreCosmetics", "Cart bank also hides cosmetic boxes away.");
            CartVanishDelay = F("Carts", "CartVanishDelay", 0.5f, 0f, 5f, "Seconds until banked loot disappears (0 = at once).");
            CartCrushInside = B("Carts", "CartCrushInside", "A monster that falls in a cart dies.");
            CartCrushImpact = B("Carts", "CartCrushImpact", "Ramming a monster with a cart kills it.");
            CartCrushSpeed = F("Carts", "CartCrushSpeed", 3f, 0.5f, 12f, "Speed needed to ram (m/s).");
            CartRescue = B("Carts", "CartRescue", "Lost carts return to the truck.");
            CartPocket = B("Carts", "CartPocket", "Pocket cart keeps its loot in inventory.");
            HaulerUnlimited = B("Carts", "HaulerUnlimited", "No size or value limit in the Hauler.");
            HaulerMode = L("Carts", "HaulerMode", "All", HaulerModes, "Which valuables bypass the Hauler's limits.");
            // Counted in thousands, so 50 means a value of 50,000, and 0 means no cap.
            HaulerMaxK = I("Carts", "HaulerMaxK", 0, 0, 100000, "Max value in the Hauler in thousands (0 = no cap).");

            AutopilotEnabled = B("CartRunner", "AutopilotEnabled", "The cart drives itself around.");
            AutopilotSpeed = F("CartRunner", "AutopilotSpeed", 3f, 0.5f, 10f, "Driving speed (m/s).");
            AutopilotStuckTimeout = F("CartRunner", "AutopilotStuckTimeout", 8f, 2f, 30f, "Give up after being stuck this long (s).");
            CartExtractionFurthest = B("CartRunner", "CartExtractionFurthest", "Drive to the extraction farthest from the truck.");
            KeyCartToMe = K("CartRunner", "KeyCartToMe", "Cart comes to me.");
            KeyCartToExtraction = K("CartRunner", "KeyCartToExtraction", "Cart goes to the extraction and drives in.");
            KeyCartToTruck = K("CartRunner", "KeyCartToTruck", "Cart returns to the truck.");
            KeyCartOpenExtraction = K("CartRunner", "KeyCartOpenExtraction", "Open the extraction and drive in.");
            KeyCartSelect = K("CartRunner", "KeyCartSelect", "Switch to the next cart.");
        }

        /// <summary>
        /// Every switch and key starts off, so a fresh config changes nothing until the user turns
        /// things on.
        /// </summary>
        static ConfigEntry<bool> B(string s, string k, string d) => _file.Bind(s, k, false, d);
        static ConfigEntry<KeyCode> K(string s, string k, string d) => _file.Bind(s, k, KeyCode.None, d);
        /// <summary>
        /// AcceptableValueRange gives BepInEx the slider bounds, and it keeps stored values within
        /// lo to hi.
        /// </summary>
        static ConfigEntry<float> F(string s, string k, float v, float lo, float hi, string d) =>
            _file.Bind(s, k, v, new ConfigDescription(d, new AcceptableValueRange<float>(lo, hi)));
        static ConfigEntry<int> I(string s, string k, int v, int lo, int hi, string d) =>
            _file.Bind(s, k, v, new ConfigDescription(d, new AcceptableValueRange<int>(lo, hi)));
        /// <summary>
        /// AcceptableValueList limits the entry to the given strings, and the menu offers them as
        /// choices.
        /// </summary>
        static ConfigEntry<string> L(string s, string k, string v, string[] list, string d) =>
            _file.Bind(s, k, v, new ConfigDescription(d, new AcceptableValueList<string>(list)));

        /// <summary>Comma (or semicolon) list to a new list: trimmed, no empties, no duplicates, case kept.</summary>
        internal static List<string> Split(string csv)
        {
            // Null or empty input gives an empty list.
            var list = new List<string>();
            if (string.IsNullOrEmpty(csv)) return list;
            // Commas and semicolons both separate items: "a, b;;a ,B" gives [a, b, B]. Blanks are
            // dropped, and the duplicate test is case-sensitive, so "b" and "B" both stay.
            foreach (string part in csv.Split(',', ';'))
            {
                string t = part.Trim();
                if (t.Length > 0 && !list.Contains(t)) list.Add(t);
            }
            return list;
        }

        /// <summary>The cap of one upgrade, 0 = none (also for an unknown name).</summary>
        internal static int LimitOf(string upgradeKey) =>
            upgradeKey != null && _limits.TryGetValue(upgradeKey, out var e) ? Math.Max(0, e.Value) : 0;

        /// <summary>
        /// An unknown or null name is ignored, and a negative limit is stored as 0, which means no
        /// cap.
        /// </summary>
        internal static void SetLimit(string upgradeKey, int limit)
        {
            if (upgradeKey != null && _limits.TryGetValue(upgradeKey, out var e)) e.Value = Math.Max(0, limit);
        }

        internal static bool ShareExcluded(string upgradeKey) =>
            Split(_shareExcluded.Value).Any(u => string.Equals(u, upgradeKey, StringComparison.OrdinalIgnoreCase));

        internal static void SetShareExcluded(string upgradeKey, bool excluded)
        {
            // An empty or null key changes nothing.
            if (string.IsNullOrEmpty(upgradeKey)) return;
            var list = Split(_shareExcluded.Value);
            // Every case variant of the key is removed first, so the key appears at most once. For
            // example, "Health,speed" with ("SPEED", true) gives "Health,SPEED", and with false
            // gives "Health".
            list.RemoveAll(u => string.Equals(u, upgradeKey, StringComparison.OrdinalIgnoreCase));
            if (excluded) list.Add(upgradeKey);
            _shareExcluded.Value = string.Join(",", list);
        }
    }
}
