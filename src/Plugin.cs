using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>The start: BepInEx puts this on its manager object; it binds, patches, adds the menu and drives the ticks.</summary>
    [BepInPlugin(Guid, "Lobby Warden", Version)]
    public class Plugin : BaseUnityPlugin
    {
        // The GUID names the settings file (BepInEx/config/lobbywarden.cfg).
        internal const string Guid = "lobbywarden";
        internal const string Version = "2.4.5";

        internal static ManualLogSource Log;
        internal static Plugin Instance;
        internal static ConfigEntry<KeyCode> MenuKey;
        internal static ConfigEntry<float> UiScale, UiOpacity, BatchDelay;
        internal static ConfigEntry<int> ItemsPerBatch, ValuableAmount, ValuableFilter;

        float _keepAt;
        // Each tick logs its first failure only, so a failure every frame is one warning.
        readonly HashSet<string> _failed = new HashSet<string>();

        void Awake()
        {
            Instance = this;
            Log = Logger;
            // Every bind comes before anything that reads a setting.
            MenuKey = Config.Bind("Menu", "MenuKey", KeyCode.F10, "Opens and closes the menu.");
            UiScale = Config.Bind("Menu", "MenuScale", 1f, new ConfigDescription("Size of the menu's text and buttons.", new AcceptableValueRange<float>(0.75f, 3f)));
            UiOpacity = Config.Bind("Menu", "Background", 0.95f, new ConfigDescription("Opacity of the menu's background.", new AcceptableValueRange<float>(0.2f, 1f)));
            ItemsPerBatch = Config.Bind("Teleport", "ItemsPerBatch", 5, new ConfigDescription("Objects one mass-teleport step moves.", new AcceptableValueRange<int>(1, 100)));
            BatchDelay = Config.Bind("Teleport", "BatchDelay", 0.1f, new ConfigDescription("Pause between mass-teleport steps (s).", new AcceptableValueRange<float>(0.02f, 2f)));
            ValuableAmount = Config.Bind("Teleport", "ValuableAmount", 0, new ConfigDescription("Valuables 'Bring valuables' moves, nearest first (0 = all).", new AcceptableValueRange<int>(0, 100)));
            ValuableFilter = Config.Bind("Teleport", "ValuableFilter", 0, new ConfigDescription("Which valuables 'Bring valuables' moves: 0 all, 1 small, 2 big.", new AcceptableValueRange<int>(0, 2)));
            Cfg.Bind(Config);
            Rules.Bind(Config);
            LateSync.Bind(Config);
            Slots.Bind(Config);

            // Each Apply catches and logs its own failures.
            var h = new Harmony(Guid);
            RulePatches.Apply(h);
            CartPatches.Apply(h);
            FeaturePatches.Apply(h);

            gameObject.AddComponent<HostMenu>();
            gameObject.AddComponent<FeatureRunner>();
            Log.LogInfo("Lobby Warden " + Version + " loaded");
        }

        void Update()
        {
            // Every tick gates and throttles itself unless noted.
            Safe("perf", () => Perf.Frame(Time.unscaledDeltaTime));
            Safe("powers", Powers.Tick);
            Safe("rules", Rules.Tick);
            Safe("lobby", Lobby.Tick);
            Safe("status", LobbyStatus.Tick);
            Safe("latesync", LateSync.Tick);
            Safe("crush", CartFeatures.CrushTick);
            Safe("rescue", CartFeatures.RescueTick);
            Safe("safety", PlayerPowers.SafetyTick);
            // The enemies' 5 s pause is renewed every 2 s.
            if (Time.unscaledTime - _keepAt >= 2f) { _keepAt = Time.unscaledTime; Safe("keep", Spawner.KeepEnemies); }
            Safe("hotkeys", Hotkeys);
            // Ticks of the other own classes.
            Safe("actions", Actions.Tick);
            Safe("round", Round.Tick);
            Safe("autopilot", Autopilot.Tick);
            Safe("mods", Mods.Tick);
            Safe("slots", Slots.Tick);
        }

        // Host only, as FeatureRunner's hotkeys.
        static void Hotkeys()
        {
            if (!Game.IsHost()) return;
            if (Pressed(Rules.FlyKey)) Powers.SetFly(!Powers.Fly);
            if (Pressed(Rules.NoclipKey)) Powers.SetNoclip(!Powers.Noclip);
            if (Pressed(Rules.DeleteKey)) Log.LogInfo(Spawner.DeleteLookedAt());
        }

        internal static bool Pressed(ConfigEntry<KeyCode> k) => k.Value != KeyCode.None && InputCompat.GetKeyDown(k.Value);

        void Safe(string what, Action a)
        {
            try { a(); }
            catch (Exception e) { if (_failed.Add(what)) Log.LogWarning("[TICK] " + what + ": " + e.Message); }
        }
    }
}
