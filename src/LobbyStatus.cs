/*
 * Tracks the current Photon room and draws a small overlay in the bottom-left corner. The overlay
 * shows the server name, whether the lobby is open, the player count, players still loading in,
 * and recent join and leave notices. Tick runs at most every 0.4 seconds; it compares the room's
 * player list with the previous snapshot to create join and leave notices and to time players who
 * have not spawned yet. Draw only reads the static fields that Tick leaves behind, plus
 * ServerName, so its data goes stale unless Tick keeps being called. ServerName caches its answer
 * for two seconds.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;

namespace LobbyWarden
{
    internal static class LobbyStatus
    {
        /// <summary>
        /// A timed overlay notice; Until is an unscaledTime deadline, and Tick prunes the notice
        /// once that deadline has passed.
        /// </summary>
        class Entry { public string Text; public float Until; public Color Colour; }

        /// <summary>
        /// Last snapshot of actor number to display name, compared with the next snapshot to find
        /// who joined or left.
        /// </summary>
        static readonly Dictionary<int, string> _known = new Dictionary<int, string>();
        /// <summary>
        /// Time each actor was first seen joining; an entry is dropped when the actor spawns,
        /// leaves, or has waited more than 60 seconds.
        /// </summary>
        static readonly Dictionary<int, float> _since = new Dictionary<int, float>();
        static readonly List<Entry> _events = new List<Entry>();
        /// <summary>
        /// While false, the next snapshot is only recorded, so players already in a room are not
        /// announced as having joined.
        /// </summary>
        static bool _primed;
        static string _room = "";
        static float _next;

        internal static bool Open;
        internal static int Count, Max;
        internal static List<string> Joining = new List<string>();

        internal static void Tick()
        {
            try
            {
                // Throttle: if the last full run started at 10.0, calls before 10.4 return
                // immediately.
                if (Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 0.4f;

                if (!PhotonNetwork.InRoom)
                {
                    // Leaving the room resets all state, including the cached server name, so the
                    // next room starts unprimed.
                    _known.Clear(); _since.Clear(); _events.Clear(); Joining.Clear();
                    _primed = false; Count = 0; Max = 0; _room = ""; _name = "";
                    return;
                }
                var room = PhotonNetwork.CurrentRoom;
                // A room change while still connected also drops the snapshot, so the new room's
                // occupants are not reported as joins.
                if (room.Name != _room)
                {
                    _room = room.Name; _known.Clear(); _since.Clear(); _events.Clear(); _primed = false;
                }
                Open = room.IsOpen; Count = room.PlayerCount; Max = room.MaxPlayers;

                var now = new Dictionary<int, string>();
                foreach (var p in PhotonNetwork.PlayerList)
                    now[p.ActorNumber] = string.IsNullOrEmpty(p.NickName) ? "Player " + p.ActorNumber : p.NickName;

                var spawned = new HashSet<string>();
                // If listing avatars throws, the set stays empty and pending joiners stay listed
                // until the 60-second limit.
                try { foreach (var av in Game.Players()) spawned.Add(Game.NameOf(av)); } catch { }

                if (_primed)
                {
                    foreach (var pn in now)
                        if (!_known.ContainsKey(pn.Key))
                        {
                            _since[pn.Key] = Time.unscaledTime;
                            Add("Player joined: " + pn.Value, new Color(0.35f, 0.95f, 0.45f), 12f);
                        }
                    foreach (var pn in _known)
                        if (!now.ContainsKey(pn.Key))
                        {
                            _since.Remove(pn.Key);
                            Add("Player left: " + pn.Value, new Color(1f, 0.3f, 0.3f), 12f);
                        }
                }
                _known.Clear();
                foreach (var pn in now) _known[pn.Key] = pn.Value;
                _primed = true;

                Joining.Clear();
                var done = new List<int>();
                foreach (var kv in _since)
                {
                    string nm;
                    // Finished actors are gathered in done and removed after the loop, because
                    // _since cannot change while it is being enumerated.
                    if (!now.TryGetValue(kv.Key, out nm)) { done.Add(kv.Key); continue; }
                    // Someone who joined at 100.0 and has not spawned is dropped from the list
                    // once more than 60 seconds have passed, for example at 160.4.
                    if (spawned.Contains(nm) || Time.unscaledTime - kv.Value > 60f) { done.Add(kv.Key); continue; }
                    Joining.Add(nm);
                }
                foreach (var a in done) _since.Remove(a);

                _events.RemoveAll(e => Time.unscaledTime > e.Until);
            }
            catch (Exception e)
            {
                // Errors are logged only once a snapshot exists, so failures before the first
                // complete pass stay silent.
                if (_primed) Plugin.Log.LogWarning("[LOBBY] status: " + e.Message);
            }
        }

        static void Add(string text, Color c, float secs)
        {
            _events.Add(new Entry { Text = text, Colour = c, Until = Time.unscaledTime + secs });
            // At most six notices are kept; a seventh removes the oldest one.
            if (_events.Count > 6) _events.RemoveAt(0);
        }

        static string _name = "";
        /// <summary>
        /// Starting at -99 makes the first ServerName call miss the cache.
        /// </summary>
        static float _nameAt = -99f;
        static Type _ddType;

        internal static string ServerName()
        {
            if (Time.unscaledTime - _nameAt < 2f) return _name;
            _nameAt = Time.unscaledTime;
            try
            {
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                {
                    object o;
                    var props = PhotonNetwork.CurrentRoom.CustomProperties;
                    // A non-empty "server_name" room property takes priority; otherwise the name
                    // is looked up by reflection.
                    if (props != null && props.TryGetValue("server_name", out o) && o != null && o.ToString().Length > 0)
                    {
                        _name = o.ToString();
                        return _name;
                    }
                }
                // The type is cached once found; while it cannot be resolved, the lookup is tried
                // again on every uncached call.
                if (_ddType == null) _ddType = AccessTools.TypeByName("DataDirector");
                if (_ddType != null)
                {
                    object inst = null;
                    // The singleton is read from a static field named instance, falling back to a
                    // static property of the same name.
                    var fi = _ddType.GetField("instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    if (fi != null) inst = fi.GetValue(null);
                    if (inst == null)
                    {
                        var pi = _ddType.GetProperty("instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                        if (pi != null) inst = pi.GetValue(null, null);
                    }
                    // networkServerName is tried first, then networkJoinServerName; if both are
                    // empty, the previous _name is kept.
                    string n = inst != null ? Game.Get<string>(inst, "networkServerName") : null;
                    if (string.IsNullOrEmpty(n) && inst != null) n = Game.Get<string>(inst, "networkJoinServerName");
                    if (!string.IsNullOrEmpty(n)) _name = n;
                }
            }
            catch { }
            return _name;
        }

        /// <summary>
        /// Uses GUI.Label, so it must run during Unity's GUI pass; fill is given the background
        /// rectangle, a translucent black colour and the integer 10.
        /// </summary>
        internal static void Draw(GUIStyle baseLabel, Action<Rect, Color, int> fill)
        {
            try
            {
                if (!PhotonNetwork.InRoom || Cfg.LobbyStatusOn == null || !Cfg.LobbyStatusOn.Value) return;
                // The scale is clamped to 0.7–2.5: a size of 1.0 gives a 14-point font with a
                // 22-pixel line height, and a size of 3 is clamped to 2.5, giving 35 and 43.
                float s = Mathf.Clamp(Cfg.LobbyStatusSize.Value, 0.7f, 2.5f);
                int fs = Mathf.RoundToInt(14 * s);
                float lh = fs + 8;
                var style = new GUIStyle(baseLabel) { fontSize = fs, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };

                // Lines appear in order: server, lobby state, each loading player, then each
                // notice.
                var lines = new List<KeyValuePair<string, Color>>();
                string sn = ServerName();
                lines.Add(new KeyValuePair<string, Color>(
                    "SERVER: " + (string.IsNullOrEmpty(sn) ? "(no name set)" : sn),
                    new Color(0.85f, 0.8f, 1f)));
                lines.Add(new KeyValuePair<string, Color>(
                    (Open ? "LOBBY OPEN" : "LOBBY CLOSED") + "   " + Count + "/" + Max + " players",
                    Open ? new Color(0.55f, 0.95f, 0.55f) : new Color(1f, 0.5f, 0.4f)));
                foreach (var j in Joining)
                    lines.Add(new KeyValuePair<string, Color>("Loading in: " + j, new Color(1f, 0.9f, 0.4f)));
                foreach (var e in _events)
                    lines.Add(new KeyValuePair<string, Color>(e.Text, e.Colour));

                float w = 0f;
                // The width is the widest line plus 22 pixels; the height is the line count times
                // the line height plus 12; the panel sits 10 pixels from the left and bottom
                // edges.
                foreach (var kv in lines) w = Mathf.Max(w, style.CalcSize(new GUIContent(kv.Key)).x);
                w += 22f;
                float h = lines.Count * lh + 12f;
                float x = 10f, y = Screen.height - h - 10f;
                fill(new Rect(x, y, w, h), new Color(0f, 0f, 0f, 0.62f), 10);
                float ty = y + 6f;
                foreach (var kv in lines)
                {
                    // The same style object is reused for every line, so its colour must be set
                    // before each label.
                    style.normal.textColor = kv.Value;
                    GUI.Label(new Rect(x + 11f, ty, w, lh), kv.Key, style);
                    ty += lh;
                }
            }
            catch { }
        }
    }
}
