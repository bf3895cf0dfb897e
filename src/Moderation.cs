/*
 * Keeps a persistent ban list and an action history for the host, and removes players by closing
 * their Photon connection. Both are stored as pipe-delimited text files in a LobbyWarden folder
 * under the BepInEx config path. Most entry points call EnsureLoaded first, so the files are read
 * once, lazily, before the lists are used; Kick does not call it. Bans are keyed by the id from
 * Extras.SteamId; BanPlayer records a ban and then kicks. Tick, at most once a second, drops
 * expired bans and kicks again any banned player found among the avatars. Each ban change rewrites
 * the whole bans file, while history gets one appended line per action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;

namespace LobbyWarden
{
    internal static class Moderation
    {
        internal class BanEntry
        {
            public string Id = "";
            public string Name = "";
            public long ExpiresUtcTicks;
            /// <summary>
            /// An expiry of zero or less means permanent; otherwise it is a UTC tick count compared
            /// against DateTime.UtcNow.
            /// </summary>
            public bool Forever { get { return ExpiresUtcTicks <= 0; } }
            public bool Expired { get { return !Forever && DateTime.UtcNow.Ticks >= ExpiresUtcTicks; } }
        }

        internal class HistoryEntry
        {
            public DateTime WhenUtc;
            public string Action = "";
            public string Name = "";
            public string Id = "";
            public string By = "";
            public string Note = "";
        }

        internal static readonly List<BanEntry> Bans = new List<BanEntry>();
        internal static readonly List<HistoryEntry> History = new List<HistoryEntry>();
        /// <summary>
        /// Per id, the unscaledTime of the last repeat kick, used to space repeat kicks at least
        /// four seconds apart.
        /// </summary>
        static readonly Dictionary<string, float> _lastKick = new Dictionary<string, float>();
        static float _tickAt;
        static bool _loaded;

        static string FolderPath { get { return Path.Combine(Paths.ConfigPath, "LobbyWarden"); } }
        static string BansPath { get { return Path.Combine(FolderPath, "bans.txt"); } }
        static string HistoryPath { get { return Path.Combine(FolderPath, "history.txt"); } }

        static Player OwnerOf(PlayerAvatar p)
        {
            try
            {
                var pv = p.GetComponent<PhotonView>();
                return pv == null ? null : pv.Owner;
            }
            catch { return null; }
        }

        internal static bool IsBanned(string id)
        {
            // A null or empty id is never banned, and expired entries are ignored even before Tick
            // removes them.
            return !string.IsNullOrEmpty(id) && Bans.Any(b => b.Id == id && !b.Expired);
        }

        internal static void EnsureLoaded()
        {
            if (!_loaded) Load();
        }

        static void Load()
        {
            // _loaded is set before reading, so a failed load is not retried, and the lists keep
            // whatever they held.
            _loaded = true;
            try
            {
                Directory.CreateDirectory(FolderPath);
                if (File.Exists(BansPath))
                {
                    Bans.Clear();
                    foreach (var raw in File.ReadAllLines(BansPath))
                    {
                        // The line format is id|name|ticks. Lines with fewer than two fields or a
                        // blank id are skipped. Missing or unparsable ticks leave 0, which reads
                        // as permanent. The ticks are the last field, so a '|' in the name stays
                        // part of the name.
                        var p = (raw ?? "").Split('|');
                        if (p.Length < 2 || string.IsNullOrWhiteSpace(p[0])) continue;
                        long expires = 0;
                        if (p.Length >= 3) long.TryParse(p[p.Length - 1], out expires);
                        // For example, "id|a|b|123" gives the name "a|b" and the expiry 123.
                        Bans.Add(new BanEntry { Id = p[0], Name = p.Length >= 3 ? string.Join("|", p, 1, p.Length - 2) : p[1], ExpiresUtcTicks = expires });
                    }
                    // Expired bans are dropped from memory here, but the file is only rewritten at
                    // the next save.
                    Bans.RemoveAll(b => b.Expired);
                }
                if (File.Exists(HistoryPath))
                {
                    History.Clear();
                    foreach (var raw in File.ReadAllLines(HistoryPath))
                    {
                        var p = (raw ?? "").Split('|');
                        long t;
                        // A history line needs a tick count plus four more fields; the sixth
                        // field, the note, is optional.
                        if (p.Length < 5 || !long.TryParse(p[0], out t)) continue;
                        History.Add(new HistoryEntry { WhenUtc = new DateTime(t, DateTimeKind.Utc), Action = p[1], Name = p[2], Id = p[3], By = p[4], Note = p.Length > 5 ? p[5] : "" });
                    }
                    // Only the newest 500 loaded entries are kept.
                    if (History.Count > 500) History.RemoveRange(0, History.Count - 500);
                }
                Plugin.Log.LogInfo("[MOD] loaded " + Bans.Count + " ban(s), " + History.Count + " history line(s)");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[MOD] load: " + e.Message);
            }
        }

        static void SaveBans()
        {
            try
            {
                Directory.CreateDirectory(FolderPath);
                // The file is rebuilt from Bans in full, one id|name|ticks line per entry, in list
                // order.
                File.WriteAllLines(BansPath, Bans.Select(b => b.Id + "|" + b.Name + "|" + b.ExpiresUtcTicks));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[MOD] save bans: " + e.Message);
            }
        }

        static string MeName()
        {
            var me = Game.Me();
            // Falls back to "Host" when no local avatar is found.
            return me == null ? "Host" : Game.NameOf(me);
        }

        static void LogHistory(string action, string name, string id, string note = "")
        {
            try
            {
                var by = MeName();
                History.Add(new HistoryEntry { WhenUtc = DateTime.UtcNow, Action = action, Name = name, Id = id, By = by, Note = note });
                // The in-memory cap is 500, dropping the oldest entry. The file receives one
                // appended line per action; a '|' in a name is written as '/', so no field shifts.
                if (History.Count > 500) History.RemoveAt(0);
                Directory.CreateDirectory(FolderPath);
                File.AppendAllLines(HistoryPath, new[] { DateTime.UtcNow.Ticks + "|" + action + "|" + (name ?? "").Replace('|', '/') + "|" + id + "|" + by.Replace('|', '/') + "|" + note });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[MOD] history: " + e.Message);
            }
        }

        internal static bool Kick(PlayerAvatar p)
        {
            string name = p == null ? "?" : Game.NameOf(p);
            try
            {
                if (p == null) { Game.LastError = "player missing"; return false; }
                // The checks run in this order, and each failure leaves a reason in Game.LastError
                // for the caller.
                if (!Game.IsHost()) { Game.LastError = "only the host can kick"; return false; }
                if (Game.IsLocal(p)) { Game.LastError = "that is you"; return false; }
                if (!PhotonNetwork.InRoom) { Game.LastError = "not in a room"; return false; }

                var owner = OwnerOf(p);
                if (owner == null) { Game.LastError = "player not found"; return false; }
                if (owner.IsMasterClient || owner.IsLocal) { Game.LastError = "that is the host"; return false; }

                var opt = new RaiseEventOptions { TargetActors = new[] { owner.ActorNumber } };
                // The event with code 199 goes reliably to the target actor only, and then Photon
                // is asked to close that player's connection.
                PhotonNetwork.RaiseEvent(199, null, opt, SendOptions.SendReliable);
                PhotonNetwork.CloseConnection(owner);
                // History is written only after both calls return without throwing.
                LogHistory("Kicked", name, Extras.SteamId(p), "");
                Plugin.Log.LogInfo("[MOD] kicked " + name);
                return true;
            }
            catch (Exception e)
            {
                Game.LastError = e.Message;
                Plugin.Log.LogWarning("[MOD] kick " + name + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// A days value of 0 or less makes the ban permanent. The ban is saved before the kick, and
        /// the method returns true whatever Kick returns.
        /// </summary>
        internal static bool BanPlayer(PlayerAvatar p, int days = 0)
        {
            EnsureLoaded();
            try
            {
                if (p == null || !Game.IsHost() || Game.IsLocal(p)) { Game.LastError = "not possible"; return false; }
                string id = Extras.SteamId(p);
                if (string.IsNullOrEmpty(id)) { Game.LastError = "no Steam id yet, try again in a second"; return false; }
                BanId(id, Game.NameOf(p), days);
                Kick(p);
                return true;
            }
            catch (Exception e)
            {
                Game.LastError = e.Message;
                Plugin.Log.LogWarning("[MOD] ban: " + e.Message);
                return false;
            }
        }

        internal static void BanId(string id, string name, int days = 0)
        {
            EnsureLoaded();
            if (string.IsNullOrEmpty(id)) return;
            // Any earlier ban for the same id is replaced, so banning again resets the expiry;
            // days = 7 stores now plus seven days in ticks.
            Bans.RemoveAll(b => b.Id == id);
            long until = days > 0 ? DateTime.UtcNow.AddDays(days).Ticks : 0L;
            // A blank name is stored as the id itself.
            Bans.Add(new BanEntry { Id = id, Name = string.IsNullOrEmpty(name) ? id : name, ExpiresUtcTicks = until });
            SaveBans();
            LogHistory("Banned", name, id, days <= 0 ? "forever" : days + " day(s)");
            Plugin.Log.LogInfo("[MOD] banned " + name + " (" + id + ") " + (days <= 0 ? "forever" : "for " + days + " day(s)"));
        }

        internal static void Unban(string id)
        {
            EnsureLoaded();
            // The unban is logged even when no entry matched, using the id as the name.
            var hit = Bans.FirstOrDefault(x => x.Id == id);
            Bans.RemoveAll(x => x.Id == id);
            SaveBans();
            LogHistory("Unbanned", hit != null ? hit.Name : id, id, "");
            Plugin.Log.LogInfo("[MOD] unbanned " + id);
        }

        internal static void UnbanAll()
        {
            EnsureLoaded();
            // Clearing all bans writes no history line.
            Bans.Clear();
            SaveBans();
            Plugin.Log.LogInfo("[MOD] ban list cleared");
        }

        internal static void Tick()
        {
            EnsureLoaded();
            try
            {
                // Throttled to one full pass per second.
                if (Time.unscaledTime - _tickAt < 1.0f) return;
                _tickAt = Time.unscaledTime;

                // The file is saved only when something actually expired.
                if (Bans.RemoveAll(b => b.Expired) > 0) SaveBans();
                if (Bans.Count == 0 || !Game.IsHost() || !PhotonNetwork.InRoom) return;

                // A copy of the avatar list is iterated.
                foreach (var p in Game.Players().ToList())
                {
                    if (p == null || Game.IsLocal(p)) continue;
                    string id = Extras.SteamId(p);
                    if (!IsBanned(id)) continue;
                    float last;
                    // Skips ids kicked less than four seconds ago, so a banned player who is still
                    // present is not sent a kick on every pass.
                    if (_lastKick.TryGetValue(id, out last) && Time.unscaledTime - last < 4f) continue;
                    _lastKick[id] = Time.unscaledTime;
                    Plugin.Log.LogInfo("[MOD] banned player " + Game.NameOf(p) + " is back - kicked again");
                    Kick(p);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[MOD] tick: " + e.Message);
            }
        }
    }
}
