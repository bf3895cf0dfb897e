/*
 * Enforces the host's lobby settings once per second and keeps a status line for the menu. Tick
 * closes or opens the room through SetOpen, according to the lock and keep-open settings, then
 * calls Refresh. While the room's limit differs from the configured size, it calls ApplySize again
 * at most every five seconds. Steam lobby calls go through reflection: FindType and Matchmaking
 * locate the SteamMatchmaking type, SteamInvoke calls its methods by name and argument count, and
 * LobbyId digs the lobby id out of the game's SteamManager. Refresh writes Max and Status, which
 * CurrentMax and the menu read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    /// Controls who can join live games, on the host, every second.
    ///
    /// We write BOTH the Photon room flags and the Steam lobby (limit via
    /// SetLobbyMemberLimit; discovery via SetLobbyJoinable), the Steam side
    /// reached by reflection. Players already inside keep playing; they can't
    /// be kicked from here.
    internal static class Lobby
    {
        /// Room's max players as last read; 0 when not in a room.
        internal static int Max;
        internal static string Status = ""; // shown on the menu's Multiplayer row
        private static float _tickAt;       // last enforcement tick
        private static float _retryAt;      // last size re-push
        private static float _steamPushAt;  // last Steam joinable re-push
        private static bool _wasLocked;     // lock state at the last tick
        /// <summary>
        /// Cached matchmaking type. _mmLooked records that a search already happened, so a type
        /// that was not found is not searched for again.
        /// </summary>
        private static Type _mm;
        private static bool _mmLooked;

        /// <summary>
        /// Returns the first loaded assembly's match. Assemblies that throw while being searched
        /// are skipped.
        /// </summary>
        private static Type FindType(string full)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { Type t = a.GetType(full, false); if (t != null) return t; }
                catch { }
            }
            return null;
        }

        /// SteamMatchmaking through reflection, looked up once.
        private static Type Matchmaking()
        {
            if (_mm == null && !_mmLooked) { _mmLooked = true; _mm = FindType("Steamworks.SteamMatchmaking"); }
            return _mm;
        }
        /// <summary>
        /// Picks the first public static method whose name matches and whose parameter count equals
        /// 1 plus the extra arguments; parameter types are not checked. SetLobbyMemberLimit(id, n)
        /// therefore looks for a method with two parameters. Returns null when Steam, the id or the
        /// method is missing, otherwise the method's boxed result.
        /// </summary>
        private static object SteamInvoke(string method, object id, params object[] extra)
        {
            Type mm = Matchmaking();
            if (mm == null || id == null) return null;
            MethodInfo mi = mm.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == 1 + extra.Length);
            if (mi == null) return null;
            var args = new object[1 + extra.Length];
            args[0] = id;
            for (int i = 0; i < extra.Length; i++) args[i + 1] = extra[i];
            return mi.Invoke(null, args);
        }

        private static bool IsValidId(object csteamid)
        {
            // An id counts as valid only if its m_SteamID field exists and is non-zero. A missing
            // field or any exception gives false.
            try { FieldInfo f = csteamid.GetType().GetField("m_SteamID"); return f != null && Convert.ToUInt64(f.GetValue(csteamid)) != 0UL; }
            catch { return false; }
        }

        /// Hunts the game's SteamManager singleton for a CSteamID that is
        /// a lobby: first one whose name says lobby, then any for which
        /// GetNumLobbyMembers answers with members.
        private static object LobbyId()
        {
            try
            {
                Type t = FindType("SteamManager");
                if (t == null) return null;
                object sm = null;
                // Looks for a field named "instance" first, then a property with that name.
                FieldInfo si = t.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (si != null) sm = si.GetValue(null);
                else
                {
                    PropertyInfo sp = t.GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (sp != null) sm = sp.GetValue(null, null);
                }
                if (sm == null) return null;
                List<KeyValuePair<string, object>> ids = new List<KeyValuePair<string, object>>();
                foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (f.FieldType.Name == "CSteamID" && !f.IsStatic) { try { ids.Add(new KeyValuePair<string, object>(f.Name, f.GetValue(sm))); } catch { } }
                foreach (PropertyInfo p in t.GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (p.PropertyType.Name == "CSteamID" && p.GetIndexParameters().Length == 0 && p.CanRead)
                    { try { ids.Add(new KeyValuePair<string, object>(p.Name, p.GetValue(sm, null))); } catch { } }
                foreach (var kv in ids) // prefer a name that says lobby, then anything that proves it
                    if (kv.Value != null && IsValidId(kv.Value) && kv.Key.ToLowerInvariant().Contains("lobby")) return kv.Value;
                // Fallback: an id counts as a lobby if Steam reports a positive int member count
                // for it.
                foreach (var kv in ids)
                    if (kv.Value != null && IsValidId(kv.Value))
                    {
                        object n = SteamInvoke("GetNumLobbyMembers", kv.Value);
                        if (n is int && (int)n > 0) return kv.Value;
                    }
            }
            catch { }
            return null;
        }
        private static int RoomMax(Room room)
        {
            // Reads the limit by reflection and converts whatever integer type the property has.
            // It returns 0 on any failure.
            try { PropertyInfo p = room.GetType().GetProperty("MaxPlayers"); return p == null ? 0 : Convert.ToInt32(p.GetValue(room, null)); }
            catch { return 0; }
        }

        /// The room's limit when known, else the game's own maxPlayers, else
        /// the vanilla cap of 6.
        internal static int CurrentMax()
        {
            // Max is non-zero only after Refresh has run inside a room.
            if (Max > 0) return Max;
            try { return GameManager.instance.maxPlayers; }
            catch { return 6; } // off a game: the vanilla cap
        }

        // Three records to change: the game's own (maxPlayers), Photon's room
        // and the Steam lobby. Each step is tried on its own and reported.
        internal static void ApplySize(int n)
        {
            // Each of the three steps has its own try, so one failure does not skip the others.
            // The log line lists the outcome of every step.
            var done = new List<string>();
            try { GameManager.instance.SetMaxPlayers(n); done.Add("game ok"); }
            catch (Exception e) { done.Add("game failed (" + e.Message + ")"); }
            try
            {
                Room room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
                if (room == null) { done.Add("photon: no room"); }
                else
                {
                    PropertyInfo pi = room.GetType().GetProperty("MaxPlayers");
                    // ChangeType converts n to the property's type. For a byte property, n = 300
                    // throws OverflowException, which is reported as "photon failed".
                    if (pi != null && pi.CanWrite) { pi.SetValue(room, Convert.ChangeType(n, pi.PropertyType), null); done.Add("photon " + n); }
                    else done.Add("photon: MaxPlayers not writable");
                }
            }
            catch (Exception e) { done.Add("photon failed (" + e.Message + ")"); }
            try
            {
                object id = LobbyId();
                if (id == null) { done.Add("steam: lobby not found"); }
                else
                {
                    object r = SteamInvoke("SetLobbyMemberLimit", id, n);
                    // A null result means either that the method was not found or that it returned
                    // nothing.
                    done.Add(r == null ? "steam: call not available" : "steam limit " + n + " -> " + r);
                }
            }
            catch (Exception e) { done.Add("steam failed (" + e.Message + ")"); }
            Plugin.Log.LogInfo("[LOBBY] size " + n + ": " + string.Join(", ", done.ToArray()));
            // Refresh reads the new limit back into Max, which Tick compares with the wanted size.
            Refresh();
        }
        internal static void SetOpen(bool open, string why)
        {
            var done = new List<string>();
            try
            {
                Room room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
                // The flag is written only when it differs, so a non-empty done list means the
                // Photon state really changed.
                if (room != null && room.IsOpen != open) { room.IsOpen = open; done.Add("photon " + (open ? "open" : "closed")); }
            }
            catch (Exception e) { done.Add("photon failed (" + e.Message + ")"); }
            try
            {
                // Steam joinability is pushed again every four seconds, or at once when Photon
                // changed. The log records only pushes that accompany a change, so periodic pushes
                // stay silent.
                if (Time.unscaledTime - _steamPushAt > 4f || done.Count > 0)
                {
                    _steamPushAt = Time.unscaledTime;
                    object id = LobbyId();
                    if (id != null) { object r = SteamInvoke("SetLobbyJoinable", id, open); if (done.Count > 0) done.Add("steam " + (open ? "joinable" : "not joinable") + " -> " + r); }
                    else if (done.Count > 0) done.Add("steam: lobby not found");
                }
            }
            catch (Exception e) { done.Add("steam failed (" + e.Message + ")"); }
            if (done.Count > 0) Plugin.Log.LogInfo("[LOBBY] " + why + ": " + string.Join(", ", done.ToArray()));
        }

        internal static void Refresh()
        {
            try
            {
                Room room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
                // Outside a room the status is cleared and Max returns to 0.
                if (room == null) { Status = ""; Max = 0; return; }
                Max = RoomMax(room);
                string steam = "";
                object id = LobbyId();
                if (id != null) { object limit = SteamInvoke("GetLobbyMemberLimit", id); if (limit != null) steam = ", Steam limit " + limit; }
                // Gives text such as "open, 3 in, room limit 6, Steam limit 6".
                Status = (room.IsOpen ? "open" : "closed") + ", " + room.PlayerCount + " in, room limit " + Max + steam;
            }
            catch { }
        }
        internal static void Tick()
        {
            try
            {
                if (!PhotonNetwork.InRoom) { Status = ""; Max = 0; return; }
                if (!Game.IsHost()) return;
                // Runs at most once per second of unscaled time, and only on the host.
                if (Time.unscaledTime - _tickAt < 1f) return;
                _tickAt = Time.unscaledTime;
                bool wantLocked = Cfg.LobbyLock.Value;
                bool wantOpen = Cfg.LobbyKeepOpen.Value;
                // Lock wins over keep-open, and the keep-open setting itself is switched off
                // rather than being ignored for this tick only.
                if (wantLocked && wantOpen) { Cfg.LobbyKeepOpen.Value = false; wantOpen = false; }
                if (wantLocked) SetOpen(false, "lock");
                else if (wantOpen) SetOpen(true, "keep open");
                else if (_wasLocked) SetOpen(true, "unlock");
                _wasLocked = wantLocked;
                Refresh();
                int want = Rules.LobbySize.Value;
                // A size of 0 leaves the limit alone. Otherwise, while the room's limit differs,
                // ApplySize is tried again at most every five seconds.
                if (want > 0 && Max != want && Time.unscaledTime - _retryAt > 5f) { _retryAt = Time.unscaledTime; ApplySize(want); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LOBBY] tick: " + e.Message); }
        }
    }
}
