/*
 * Flags players in the host's room by their reported mod lists. Tick runs only with the anticheat
 * rule on, as host, inside a level, and only when the flag-word list is not empty. It skips the
 * host's own entry and any ID still inside an Ignore window. It flags a player whose mod list
 * isn't shared, or any mod whose name contains a flag word, ignoring case. _flaggedMods makes each
 * reason reach Add once per ID, and Add merges repeats, caps the list, logs and, when enabled,
 * sets Latest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>
    /// The host's protection against cheaters in the room — flags what's known, at once, with the
    /// name.
    /// </summary>
    internal static class Guard
    {
        /// <summary>
        /// Count rises and At moves each time Add merges a later reason into this entry.
        /// </summary>
        internal class Flag
        {
            public string Id = "";
            public string Player = "";
            public string Why = "";
            public float At;
            public int Count = 1;
        }
        /// <summary>
        /// Oldest first; capped at 60 by dropping the front.
        /// </summary>
        internal static readonly List<Flag> Flags = new List<Flag>();
        internal static string Latest = "";
        internal static float LatestAt;
        /// <summary>
        /// Maps a steam ID to the unscaled time until which Tick skips it.
        /// </summary>
        private static readonly Dictionary<string, float> _ignore = new Dictionary<string, float>();
        /// <summary>
        /// Clear doesn't empty this, so a mod already reported for an ID is not flagged again after
        /// Clear.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> _flaggedMods = new Dictionary<string, HashSet<string>>();

        /// <summary>Remembers until when a player is to be left alone.</summary>
        internal static void Ignore(PlayerAvatar p, float seconds)
        {
            var id = Extras.SteamId(p);
            // A later call overwrites the deadline, even with a shorter one.
            if (!string.IsNullOrEmpty(id)) _ignore[id] = Time.unscaledTime + seconds;
        }

        internal static void Clear()
        {
            Flags.Clear();
            Latest = "";
        }

        private static void Add(string id, string name, string why)
        {
            foreach (var f in Flags)
                if (f.Id == id && f.Why.StartsWith(why.Split(' ')[0], StringComparison.Ordinal))
                { f.Count++; f.At = Time.unscaledTime; f.Why = why; return; }
            Flags.Add(new Flag { Id = id, Player = name, Why = why, At = Time.unscaledTime });
            if (Flags.Count > 60) Flags.RemoveAt(0);
            Plugin.Log.LogInfo("[ANTICHEAT] " + name + ": " + why);
            if (Cfg.AntiCheatNotify.Value) { Latest = name + ": " + why; LatestAt = Time.unscaledTime; }
        }

        /// <summary>
        /// What everyone carries — seen through what every client shares (the mod list),
        /// wherever those clients deign to say anything. What's found goes to the log and,
        /// when asked for, to the notification.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                if (!Rules.Anticheat.Value || !Game.IsHost() || !Game.InLevel()) return;
                var words = Cfg.Split(Rules.FlagWords.Value);
                if (words.Count == 0) return;
                foreach (var m in Mods.All())
                {
                    if (m == null || m.IsMe) continue;
                    if (_ignore.TryGetValue(m.Id, out float until) && Time.unscaledTime < until) continue;
                    if (!_flaggedMods.TryGetValue(m.Id, out var done)) { done = new HashSet<string>(); _flaggedMods[m.Id] = done; }
                    if (!m.LobbyWarden)
                    {
                        // The marker lives in the same set as mod names, so the unshared flag is
                        // raised only once per ID.
                        if (done.Add("\0unshared")) Add(m.Id, m.Player, "mod list not shared - can't be checked");
                        continue;
                    }
                    foreach (var mod in m.List)
                    {
                        if (string.IsNullOrEmpty(mod.Name) || !words.Any(w => mod.Name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                        if (done.Add(mod.Name)) Add(m.Id, m.Player, "running '" + mod.Name + "'");
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ANTICHEAT] " + e.Message); }
        }
    }
}
