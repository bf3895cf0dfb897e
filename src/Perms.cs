/*
 * Keeps the host's grants to guests in sets of Steam ids and exchanges them through Photon custom
 * player properties. The host publishes a grant string on its own player, and each guest writes
 * requests on theirs. Guests parse the host's string in MyFlags to know what they may ask, then
 * call Request. The host's HostTick publishes the grants again and hands each new request string
 * once to Handle. Handle checks the grant and scope against the host's own sets before running the
 * move, teleporter or extraction action. Both sides depend on the same keys and string formats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    /// The host's grants to guests (in memory: everything starts off), published in the host's
    /// player properties; guests' requests come in through their own player properties.
    internal static class Perms
    {
        /// <summary>
        /// Allowed is the base grant. The scope sets count only together with it, and AllowFull
        /// stands in for every scope.
        /// </summary>
        internal static readonly HashSet<string> Allowed = new HashSet<string>();
        internal static readonly HashSet<string> AllowFull = new HashSet<string>(), AllowValuables = new HashSet<string>(),
            AllowOtherPlayers = new HashSet<string>(), AllowExtraction = new HashSet<string>();
        /// <summary>
        /// LastAt and LastLine describe the last request carried out: unscaled time and "name:
        /// text".
        /// </summary>
        internal static float LastAt;
        internal static string LastLine;

        const string PermKey = "lw.perm", ReqKey = "lw.req";
        /// <summary>
        /// Four random hex characters, new each run, start every request string. A restarted
        /// guest's counter starts again at 1, and this keeps it from repeating a string the host
        /// already handled.
        /// </summary>
        static readonly string Session = Guid.NewGuid().ToString("N").Substring(0, 4);
        static int _seq;
        /// <summary>
        /// Starting at -10 lets the first request through at once.
        /// </summary>
        static float _lastReq = -10f;
        // Host: the last request seen per actor, so each one runs once.
        static readonly Dictionary<Player, string> _handled = new Dictionary<Player, string>();
        /// <summary>
        /// False on the first tick after becoming host or entering a room, so requests already
        /// present then are only recorded.
        /// </summary>
        static bool _wasHost;
        /// <summary>
        /// The room seen last tick, compared by reference to notice a room change.
        /// </summary>
        static object _room;
        // Guest: the host's grant string and my flags parsed from it.
        static string _permRaw, _permId, _myFlags = "";

        internal static bool VersionOk(string version)
        {
            if (string.IsNullOrEmpty(version)) return false;
            int n = 0;
            while (n < version.Length && (char.IsDigit(version[n]) || version[n] == '.')) n++;
            // Only the leading run of digits and dots is parsed, so "1.5.2-beta" passes and
            // "1.4.9" fails. "v1.6" leaves an empty prefix and fails, and "2" fails because
            // Version.TryParse needs at least major.minor.
            return Version.TryParse(version.Substring(0, n), out var v) && v >= new Version(1, 5, 0);
        }

        internal static bool IsAllowed(PlayerAvatar p) => Actions.InSet(Allowed, p);

        // Taking the grant away takes every scope with it.
        internal static void SetAllowed(PlayerAvatar p, bool on)
        {
            // Nothing is published when SetIn returns false.
            if (!HostMenu.SetIn(Allowed, p, on)) return;
            if (!on) foreach (var scope in new[] { AllowFull, AllowValuables, AllowOtherPlayers, AllowExtraction }) HostMenu.SetIn(scope, p, false);
            Publish();
        }

        internal static void SetScope(PlayerAvatar p, HashSet<string> scope, bool on)
        {
            if (HostMenu.SetIn(scope, p, on)) Publish();
        }

        // "sid=AVOXF;..." sorted, or null when nobody is allowed; written only when it differs.
        static void Publish()
        {
            try
            {
                if (!Game.IsHost()) return;
                // For example, Allowed {"111","222"} with 222 in AllowValuables and AllowFull
                // gives "111=A;222=AVF". Ordinal sorting keeps the same grants producing the same
                // string.
                string v = Allowed.Count == 0 ? null : string.Join(";", Allowed.OrderBy(x => x, StringComparer.Ordinal).Select(id => id + "=A"
                    + (AllowValuables.Contains(id) ? "V" : "") + (AllowOtherPlayers.Contains(id) ? "O" : "")
                    + (AllowExtraction.Contains(id) ? "X" : "") + (AllowFull.Contains(id) ? "F" : "")).ToArray());
                var cur = Mods.PropsOf(PhotonNetwork.LocalPlayer);
                // Skipping identical values keeps the periodic tick from sending an update every
                // time. With nobody allowed, v is null and is compared the same way.
                if (cur == null || cur[PermKey] as string == v) return;
                var props = Mods.NewProps();
                if (props == null) return;
                props[PermKey] = v;
                Mods.SetLocalProps(props);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[PERM] publish: " + e.Message); }
        }

        // Guest: my flags from the host's properties ("" = nothing granted).
        static string MyFlags()
        {
            try
            {
                if (!PhotonNetwork.InRoom || Game.IsHost()) return "";
                string raw = Mods.PropsOf(PhotonNetwork.MasterClient)?[PermKey] as string;
                string me = Extras.SteamId(Game.Me());
                // Parses again only when the host's string or my Steam id changed; otherwise the
                // cached flags are returned.
                if (raw == _permRaw && me == _permId) return _myFlags;
                _permRaw = raw; _permId = me; _myFlags = "";
                if (!string.IsNullOrEmpty(raw) && !string.IsNullOrEmpty(me))
                    foreach (var part in raw.Split(';'))
                        if (part.StartsWith(me + "=", StringComparison.Ordinal)) _myFlags = part.Substring(me.Length + 1);
                return _myFlags;
            }
            catch { return ""; }
        }

        internal static bool AmAllowed() => MyFlags().Contains('A');
        /// <summary>
        /// Each scope needs A plus its own letter, or F in place of it.
        /// </summary>
        internal static bool AmAllowedValuables() { string f = MyFlags(); return f.Contains('A') && (f.Contains('V') || f.Contains('F')); }
        internal static bool AmAllowedOtherPlayers() { string f = MyFlags(); return f.Contains('A') && (f.Contains('O') || f.Contains('F')); }
        internal static bool AmAllowedExtraction() { string f = MyFlags(); return f.Contains('A') && (f.Contains('X') || f.Contains('F')); }

        /// Guest: asks the host to carry out action 0-8 (see Handle). False: not allowed, or too soon
        /// after the last one (the host reads every 0.2 s, so a quicker write could hide one).
        internal static bool Request(int action, string targetSteamId, int exNumber)
        {
            try
            {
                if (!PhotonNetwork.InRoom || Game.IsHost()) { Game.LastError = "only a guest asks the host"; return false; }
                if (!AmAllowed()) { Game.LastError = "the host has not allowed you"; return false; }
                // Unscaled time keeps pause or slow motion from changing the one-second spacing.
                if (Time.unscaledTime - _lastReq < 1f) { Game.LastError = "too soon"; return false; }
                var props = Mods.NewProps();
                if (props == null) return false;
                // Session plus sequence, action, target Steam id and extraction number, joined by
                // "|". For session "ab12", third request, action 4, target "T" and no point, this
                // gives "ab123|4|T|0". The changing sequence lets the host see a repeated action
                // as new.
                props[ReqKey] = Session + (_seq + 1) + "|" + action + "|" + (targetSteamId ?? "") + "|" + exNumber;
                if (!Mods.SetLocalProps(props)) { Game.LastError = "could not send it"; return false; }
                // Counters advance only after a successful write, so a failed send can be tried
                // again at once.
                _seq++; _lastReq = Time.unscaledTime;
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[PERM] request: " + e.Message); return false; }
        }

        /// Host, every 0.2 s: keeps the grants published and carries out each new request once.
        internal static void HostTick()
        {
            try
            {
                if (!PhotonNetwork.InRoom || !Game.IsHost() || _room != PhotonNetwork.CurrentRoom)
                {
                    // Resets on leaving the room, losing host or a room change. Returns only when
                    // not host in a room, so a host in a new room goes on this tick with _wasHost
                    // false.
                    _handled.Clear(); _wasHost = false; _room = PhotonNetwork.CurrentRoom;
                    if (!PhotonNetwork.InRoom || !Game.IsHost()) return;
                }
                Publish();
                foreach (var pl in PhotonNetwork.PlayerList)
                {
                    if (pl == null || pl.IsLocal) continue;
                    string v = Mods.PropsOf(pl)?[ReqKey] as string;
                    // The last string seen from this Player is the marker; because every request
                    // string is unique, an equal one was already handled.
                    if (string.IsNullOrEmpty(v) || (_handled.TryGetValue(pl, out var last) && last == v)) continue;
                    // Recorded before Handle runs, so a request that throws is not run again on
                    // the next tick.
                    _handled[pl] = v;
                    // Requests already there when this PC became host (or entered the room) were
                    // meant for another host.
                    if (_wasHost) Handle(pl, v);
                }
                _wasHost = true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[PERM] tick: " + e.Message); }
        }

        static void Handle(Player from, string v)
        {
            var f = v.Split('|');
            // The requester is the owner of the properties, found by actor number; the string
            // carries no requester id.
            PlayerAvatar requester = Game.Players().FirstOrDefault(p => { try { return p.photonView.Owner.ActorNumber == from.ActorNumber; } catch { return false; } });
            string name = requester != null ? Game.NameOf(requester) : from.NickName;
            // The first field, session plus sequence, is never read; it only makes each string
            // unique.
            if (f.Length < 4 || !int.TryParse(f[1], out int action) || !int.TryParse(f[3], out int ex)) { Refuse(name, "?", "unreadable request"); return; }
            PlayerAvatar target = f[2].Length == 0 ? null : Game.Players().FirstOrDefault(p => Extras.SteamId(p) == f[2]);
            string targetName = target != null ? Game.NameOf(target) : "?";
            string text = action switch
            {
                0 => "me to the truck", 1 => "me to extraction", 2 => "me to " + targetName, 3 => targetName + " to me",
                4 => targetName + " to the truck", 5 => targetName + " to extraction", 6 => "valuables to me",
                7 => "open extraction", 8 => "finish extraction (no money)", _ => "action " + action
            };
            string sid = Extras.SteamId(requester);
            if (requester == null || string.IsNullOrEmpty(sid) || !Allowed.Contains(sid)) { Refuse(name, text, "not allowed"); return; }
            // Actions 0 to 2 need only the base grant. 3 to 5 need other-players, 6 valuables, and
            // 7 or 8 extraction, or AllowFull for any of them.
            var scope = action >= 3 && action <= 5 ? AllowOtherPlayers : action == 6 ? AllowValuables : action >= 7 && action <= 8 ? AllowExtraction : null;
            if (action < 0 || action > 8) { Refuse(name, text, "unknown action"); return; }
            if (scope != null && !scope.Contains(sid) && !AllowFull.Contains(sid)) { Refuse(name, text, "not allowed for this"); return; }
            if (action >= 2 && action <= 5 && target == null) { Refuse(name, text, "no such player"); return; }
            // A guest may not move the host or this PC's own avatar.
            if (action >= 3 && action <= 5 && (Game.IsLocal(target) || target.photonView.Owner.IsMasterClient)) { Refuse(name, text, "not the host"); return; }
            ExtractionPoint point = null;
            // Point stays null for an extraction number of 0 or less; it applies to actions 1, 5,
            // 7 and 8 only.
            if ((action == 1 || action == 5 || action >= 7) && ex > 0)
            {
                point = Round.Extractions().FirstOrDefault(e => e.Number == ex)?.Point;
                if (point == null) { Refuse(name, text, "no point " + ex); return; }
            }
            bool ok; string why = "";
            switch (action)
            {
                case 0: ok = Actions.ToTruck(requester); break;
                case 1: ok = Actions.ToExtraction(requester, point); break;
                // Uses the same landing offset as Game.GuestToPlayer. Both moves here refuse dead
                // players instead of retrying.
                case 2: ok = Game.TeleportPlayer(requester, target.transform.position + target.transform.right * 1f + Vector3.up * 0.3f, target.transform.rotation, "to player", true); break;
                // The target lands 1.5 m in front of the requester, facing the requester's way.
                case 3: ok = Game.TeleportPlayer(target, requester.transform.position + requester.transform.forward * 1.5f, requester.transform.rotation, "bring", true); break;
                case 4: ok = Actions.ToTruck(target); break;
                case 5: ok = Actions.ToExtraction(target, point); break;
                case 6:
                    // The first teleporter found is used. When there is none, the refusal still
                    // says it is busy.
                    var tp = UnityEngine.Object.FindObjectsByType<Teleporter>(FindObjectsSortMode.None).FirstOrDefault();
                    ok = tp != null && !tp.Busy;
                    if (ok) tp.BringValuables(requester); else why = "the teleporter is busy";
                    break;
                case 7: ok = Round.Open(point, out why); break;
                default:
                    // Counts as done once the coroutine starts; its later outcome is only logged.
                    ok = Plugin.Instance != null;
                    if (ok) Plugin.Instance.StartCoroutine(Round.Complete(point, m => Plugin.Log.LogInfo("[PERM] " + m)));
                    break;
            }
            // The action's own reason comes first; otherwise the one the move left in
            // Game.LastError.
            if (!ok) { Refuse(name, text, string.IsNullOrEmpty(why) ? Game.LastError : why); return; }
            LastLine = name + ": " + text;
            LastAt = Time.unscaledTime;
            Plugin.Log.LogInfo("[PERM] ALLOWED " + LastLine);
        }

        static void Refuse(string name, string text, string why) => Plugin.Log.LogInfo("[PERM] refused " + name + ": " + text + " (" + why + ")");
    }
}
