// Test helpers: the plugin starts once per test process through the chainloader stand-in, as in the game;
// each test makes its own world and drives it as the player does.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using LobbyWarden;
using Photon.Pun;
using UnityEngine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Tests share this static state, which is why the assembly turns off parallel test runs.
    /// </summary>
    public static class H
    {
        /// <summary>
        /// Log holds every line since the last NewWorld. StartLog keeps the first 500 lines since
        /// the process began, including the plugin's start.
        /// </summary>
        public static readonly List<string> Log = new List<string>();
        public static readonly List<string> StartLog = new List<string>();
        static bool _started;

        static void Start()
        {
            // Runs once per process. Later calls return at once, and the plugin keeps its static
            // config between tests.
            if (_started) return;
            _started = true;
            BepInEx.Logging.ManualLogSource.Logged += l => { Log.Add(l); if (StartLog.Count < 500) StartLog.Add(l); };
            // A data folder per process ID keeps the config of concurrent test processes apart.
            string data = Path.Combine(Path.GetTempPath(), "lw-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(data);
            Chainloader.Start(typeof(HostMenu).Assembly, data);
        }

        public static void NewWorld(string level = "Level 1", bool guest = false, int seed = 1)
        {
            Start();
            // Resets the input fallback flag, which InputFallback switches on.
            Engine.LegacyInputDisabled = false;
            // The local player is the master unless a guest world is asked for.
            GameWorld.NewGame(seed, "Host", "76561190000000001", !guest);
            // In a guest world Boss joins as the master, so the local player is only a guest.
            if (guest) PhotonNetwork.JoinRemote("Boss", "76561190000000002", true);
            if (level != null) GameWorld.LoadLevel(level);
            // A fresh menu per test, so no tab, page or card state carries over from another test.
            var go = Plugin.Instance.gameObject;
            // Destroying the menu and Teleporter, and resetting the static IsOpen, is what gives
            // each test a fresh menu.
            UnityEngine.Object.DestroyImmediate(go.GetComponent<HostMenu>());
            UnityEngine.Object.DestroyImmediate(go.GetComponent<Teleporter>());
            HostMenu.IsOpen = false;
            go.AddComponent<HostMenu>();
            // Three frames let the new menu start before the log is cleared, so the test sees only
            // its own lines.
            Frames(3);
            Log.Clear();
        }

        public static void Frames(int n = 1) => Engine.Frames(n);

        /// <summary>
        /// Two frames after a key let the menu act on the press.
        /// </summary>
        public static void Key(KeyCode k) { Engine.PressKey(k); Frames(2); }

        /// <summary>
        /// The menu key toggles, so it is pressed only when the menu is closed.
        /// </summary>
        public static void OpenMenu() { if (!HostMenu.IsOpen) Key(Plugin.MenuKey.Value); Assert.True(HostMenu.IsOpen); }

        public static void Click(string text, int nth = 1)
        {
            // The failure message includes the whole screen to show what was there instead.
            Assert.True(GUIHost.Click(text, nth), "not on screen: " + text + "\n" + Screen());
            Frames(2);
        }

        public static void Type(string label, string text) { Assert.True(GUIHost.Type(label, text), "no field: " + label); Frames(2); }

        public static void Slide(string label, float f) { Assert.True(GUIHost.Slide(label, f), "no slider: " + label); Frames(2); }

        public static string Screen() => string.Join("\n", GUIHost.ScreenLines());

        public static Photon.Realtime.Player Join(string name, string steamId) { var p = PhotonNetwork.JoinRemote(name, steamId); Frames(2); return p; }
    }
}
