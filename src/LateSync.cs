/*
 * Keeps late joiners in step with the host, and applies host-granted extra character slots. Tick
 * is the per-frame entry point. Outside a room it resets all join tracking; as host it runs
 * HostTick, otherwise GuestTick, and then it always runs MapApplyTick and Slots.EnsureLive. The
 * host records each actor number it has seen, schedules new arrivals four seconds ahead in _due,
 * and then resends equipped-item state to the joiner and republishes the explored-room list. Data
 * reaches guests as strings on the host's player properties, under "lw.map" and "lw.slots", which
 * GuestTick and MapApplyTick parse back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    /// Keeps late joiners in step with what the host's client already has.
    ///
    ///  - Items: re-sends the game's own per-item state RPC for every item
    ///    that is currently equipped, targeted at the late joiner.
    ///  - Map: the host publishes the room keys it has explored on its player
    ///    properties, and Lobby Warden clients uncover those rooms (SetExplored,
    ///    the game's method, run on the local volume only). Anyone without the
    ///    mod just doesn't see the state.
    internal static class LateSync
    {
        /// <summary>
        /// Bind must run before HostTick reads .Value; otherwise Tick's catch logs the failure each
        /// frame.
        /// </summary>
        internal static ConfigEntry<bool> AutoItems;
        internal static ConfigEntry<bool> AutoMap;

        /// <summary>
        /// Steam ids that the host has granted extra slots to. ToggleSlots adds and removes them,
        /// and PublishSlots serialises them for guests.
        /// </summary>
        internal static readonly HashSet<string> SlotsFor = new HashSet<string>();
        /// <summary>
        /// Actor numbers already counted as present in the current room, so each arrival triggers a
        /// sync only once.
        /// </summary>
        private static readonly HashSet<int> _seen = new HashSet<int>();
        /// <summary>
        /// Actor number mapped to the unscaled time at which that joiner's sync is due.
        /// </summary>
        private static readonly Dictionary<int, float> _due = new Dictionary<int, float>();
        // Host observer state: remembered so it knows who joined and what to send.
        private static string _slotSig = "";
        /// <summary>
        /// Name and actor number of the most recent late joiner, or "" and -1 until one arrives.
        /// </summary>
        internal static string LastJoiner = "";
        internal static int LastJoinerActor = -1;

        /// <summary>
        /// Four hex characters that differ per launch. They prefix the map stamp, so a restarted
        /// host whose _mapSeq begins again at 1 still publishes a stamp that guests have not seen.
        /// </summary>
        private static readonly string Session = Guid.NewGuid().ToString("N").Substring(0, 4);
        private const string MapKey = "lw.map";
        private const string SlotsKey = "lw.slots";
        /// <summary>
        /// False until the host's first tick that finds players, so people present at that moment
        /// are recorded without being treated as joiners.
        /// </summary>
        private static bool _primed;
        private static string _lastMapStamp = "";
        private static int _mapSeq;
        /// <summary>
        /// Room keys from the newest map received, still to be uncovered; null before any map
        /// arrives.
        /// </summary>
        private static HashSet<int> _mapWanted;
        /// <summary>
        /// Unscaled time after which MapApplyTick stops trying to uncover the wanted rooms.
        /// </summary>
        private static float _mapUntil;

        /// <summary>
        /// Both options default to off.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            AutoItems = c.Bind("LateJoin", "SyncItemsForNewPlayers", false,
                "When a player joins, the host sends them what the others carry in their slots, so those items don't vanish. Uses the game's own message.");
            AutoMap = c.Bind("LateJoin", "SyncMapForNewPlayers", false,
                "When a player joins, the host shares which rooms are explored. Only players with Lobby Warden see it.");
        }

        internal static void Tick()
        {
            try
            {
                // Leaving a room clears join tracking and zeroes the remote slot count. Resetting
                // _primed makes the next room record its current players again, instead of
                // treating all of them as joiners.
                if (!PhotonNetwork.InRoom) { _seen.Clear(); _due.Clear(); _primed = false; Slots.Remote = 0; return; }
                if (Game.IsHost()) HostTick();
                else GuestTick();
                MapApplyTick();
                Slots.EnsureLive();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LATE] tick: " + e.Message); }
        }

        /// <summary>
        /// Returns -1 when the avatar has no resolvable view or owner. Such avatars are skipped as
        /// joiners.
        /// </summary>
        private static int ActorOf(PlayerAvatar p) { try { return p.photonView.Owner.ActorNumber; } catch { return -1; } }

        private static void HostTick()
        {
            var players = Game.Players();
            // If the list is empty, _primed stays false and priming is retried on the next tick.
            if (!_primed) { foreach (var p in players) _seen.Add(ActorOf(p)); _primed = players.Count > 0; }
            else foreach (var p in players)
            {
                int a = ActorOf(p);
                if (a >= 0 && !_seen.Contains(a) && !Game.IsLocal(p))
                {
                    _seen.Add(a); LastJoiner = Game.NameOf(p); LastJoinerActor = a;
                    Plugin.Log.LogInfo("[LATE] " + LastJoiner + " joined; items " + (AutoItems.Value ? "will be sent" : "not sent (off)") + ", map " + (AutoMap.Value ? "will be shared" : "not shared (off)"));
                    // The delay uses unscaled time, so a paused timescale does not hold it back.
                    // The options are read again when the delay expires.
                    if (AutoItems.Value || AutoMap.Value) _due[a] = Time.unscaledTime + 4f;
                }
            }
            // Iterates over a copy of the keys, because entries are removed inside the loop.
            foreach (int a in _due.Keys.ToList())
            {
                if (Time.unscaledTime < _due[a]) continue;
                _due.Remove(a);
                PlayerAvatar p = players.FirstOrDefault(x => ActorOf(x) == a);
                // A joiner who left before their time came due is dropped without any sync.
                if (p == null) continue;
                if (AutoItems.Value) SyncItems(p);
                // The map is published to the whole room rather than to the joiner alone.
                if (AutoMap.Value) SyncMap();
            }
            // The host's own claim: its side of any slots the host has granted.
            PublishSlots(false);
            // Extra slots are applied only while at least one user is granted, and are clamped to
            // 0–7.
            Slots.Remote = SlotsFor.Count > 0 ? Mathf.Clamp(Slots.Extra.Value, 0, 7) : 0;
        }

        /// Re-sends the item-state RPC for every item a client already has
        /// equipped, targeted at the late joiner. Returns how many were sent.
        internal static int SyncItems(PlayerAvatar target)
        {
            // Counts the RPCs sent. The count stays 0 when the call is refused, and any exception
            // keeps the partial count.
            int n = 0;
            try
            {
                if (!Game.IsHost() || target == null || Game.IsLocal(target)) return 0;
                Player tgt = target.photonView.Owner;
                // The three private fields are looked up through Harmony's AccessTools on every
                // call.
                var stateF = AccessTools.Field(typeof(ItemEquippable), "currentState");
                var spotF = AccessTools.Field(typeof(ItemEquippable), "inventorySpotIndex");
                var ownerF = AccessTools.Field(typeof(ItemEquippable), "ownerPlayerId");
                foreach (ItemEquippable item in UnityEngine.Object.FindObjectsByType<ItemEquippable>(FindObjectsSortMode.None))
                {
                    // Convert.ToInt32 works whether the field holds an int or an enum value.
                    if (item == null || Convert.ToInt32(stateF.GetValue(item)) != 2) continue; // 2 = equipped
                    PhotonView pv = item.GetComponent<PhotonView>();
                    if (pv == null) continue;
                    int spot = Convert.ToInt32(spotF.GetValue(item));
                    int owner = Convert.ToInt32(ownerF.GetValue(item));
                    // Sends only to the joiner: state 2, the inventory spot and the owner id,
                    // taken from the host's copy.
                    pv.RPC("RPC_UpdateItemState", tgt, new object[] { 2, spot, owner });
                    n++;
                }
                Plugin.Log.LogInfo("[LATE] sent " + n + " carried item(s) to " + Game.NameOf(target));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LATE] items: " + e.Message); }
            return n;
        }

        /// <summary>
        /// Host and guests cannot compare object identities, so each side derives the key from the
        /// room's position. The position is doubled and rounded, which puts it on a half-unit grid,
        /// then hashed with FNV-1a. For example, (1.3, 0, -2.6) becomes "3,0,-5".
        /// </summary>
        private static int RoomKey(RoomVolume r)
        {
            Vector3 p = r.transform.position;
            string s = Mathf.RoundToInt(p.x * 2f) + "," + Mathf.RoundToInt(p.y * 2f) + "," + Mathf.RoundToInt(p.z * 2f);
            // The offset basis 2166136261 is above int.MaxValue, and the multiply overflows on
            // purpose. Both only compile and wrap inside unchecked.
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in s) h = (h ^ c) * 16777619;
                return h;
            }
        }

        /// Publishes the host's explored rooms on its own player properties,
        /// where Lobby Warden clients pick them up.
        internal static int SyncMap()
        {
            try
            {
                if (!Game.IsHost() || !PhotonNetwork.InRoom) return 0;
                var keys = new List<string>();
                foreach (var r in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
                    if (r != null && Game.Get(r, "Explored", false)) keys.Add(RoomKey(r).ToString("x"));
                System.Collections.IDictionary props = Mods.NewProps();
                if (props == null) return 0;
                // Self-describing value so re-checks republish even if the set
                // of rooms hasn't changed.
                _mapSeq++;
                // The value has the form "<session><seq>|hex,hex,…". Duplicate hashes are
                // collapsed before joining.
                props[MapKey] = Session + _mapSeq + "|" + string.Join(",", keys.Distinct().ToArray());
                Mods.SetLocalProps(props);
                Plugin.Log.LogInfo("[LATE] map shared: " + keys.Count + " explored room(s)");
                return keys.Count;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LATE] map: " + e.Message); return 0; }
        }

        private static void MapApplyTick()
        {
            if (!Game.IsHost())
            {
                // Guests read the master client's properties. The host skips this block and, since
                // it never fills _mapWanted, returns at the window check below.
                var props = Mods.PropsOf(PhotonNetwork.MasterClient);
                string v = props != null && props.Contains(MapKey) ? props[MapKey] as string : null;
                if (!string.IsNullOrEmpty(v))
                {
                    int bar = v.IndexOf('|');
                    // The stamp is the text before '|'. With no bar, or a bar at index 0, the
                    // whole value is the stamp and the room list is empty.
                    string stamp = bar > 0 ? v.Substring(0, bar) : v;
                    // An unchanged stamp is not parsed again, and it does not extend the 40-second
                    // window.
                    if (stamp != _lastMapStamp)
                    {
                        _lastMapStamp = stamp;
                        _mapWanted = new HashSet<int>();
                        string list = bar > 0 ? v.Substring(bar + 1) : "";
                        foreach (string h in list.Split(','))
                            if (int.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out int k)) _mapWanted.Add(k);
                        // For the next 40 seconds each tick tries again, covering rooms that are
                        // not yet present or not yet uncovered.
                        _mapUntil = Time.unscaledTime + 40f;
                        Plugin.Log.LogInfo("[LATE] map received: " + _mapWanted.Count + " explored room(s)");
                    }
                }
            }
            if (_mapWanted == null || _mapWanted.Count == 0 || Time.unscaledTime > _mapUntil) return;
            int done = 0;
            foreach (var r in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
            {
                // Rooms that are already explored, or not in the wanted set, are skipped, so later
                // ticks do not call SetExplored on them again.
                if (r == null || Game.Get(r, "Explored", false) || !_mapWanted.Contains(RoomKey(r))) continue;
                try { if (r.SetExplored()) done++; } // the game's own uncover on the local volume
                catch { }
            }
            if (done > 0) Plugin.Log.LogInfo("[LATE] map: uncovered " + done + " room(s)");
        }

        // ---- Extra character slots (host grants these users extra slots) ----
        internal static void ToggleSlots(PlayerAvatar p)
        {
            // Needs a Steam id, and the host cannot grant slots to itself.
            string id = Extras.SteamId(p);
            if (string.IsNullOrEmpty(id) || Game.IsLocal(p)) return;
            // HashSet.Add returns false for an id that is already present, and that id is then
            // removed, so each call flips the grant.
            if (!SlotsFor.Add(id)) SlotsFor.Remove(id);
            PublishSlots(true);
        }

        private static void PublishSlots(bool force = false)
        {
            try
            {
                // Sorting makes the signature independent of HashSet order. Extra 2 with ids
                // {"b","a"} gives "2|a;b".
                string sig = Slots.Extra.Value + "|" + string.Join(";", SlotsFor.OrderBy(x => x).ToArray());
                // HostTick calls this every frame; unless forced, it writes only when the
                // signature has changed.
                if (!force && sig == _slotSig) return;
                System.Collections.IDictionary props = Mods.NewProps();
                if (props == null) return;
                // With no grants, null is written under the key, so guests find no string and fall
                // back to 0 slots.
                props[SlotsKey] = SlotsFor.Count > 0 ? sig : null;
                // The signature is remembered only after a successful write, so a failed write is
                // tried again on the next tick.
                if (Mods.SetLocalProps(props)) _slotSig = sig;
            }
            catch { }
        }

        private static void GuestTick()
        {
            // Stays 0 unless the host's value names this player, so a missing or revoked grant
            // zeroes the slots.
            int want = 0;
            try
            {
                string mine = Extras.SteamId(Game.Me());
                var props = Mods.PropsOf(PhotonNetwork.MasterClient);
                string v = props != null && props.Contains(SlotsKey) ? props[SlotsKey] as string : null;
                if (!string.IsNullOrEmpty(v) && !string.IsNullOrEmpty(mine))
                {
                    int bar = v.IndexOf('|');
                    // The part before '|' is the count, and this player's id must appear among the
                    // ';'-separated ids. With "3|111;222" and id "222", want becomes 3.
                    if (bar > 0 && int.TryParse(v.Substring(0, bar), out int n) && v.Substring(bar + 1).Split(';').Contains(mine))
                        want = Mathf.Clamp(n, 0, 7);
                }
            }
            catch { }
            // Logs only when the value changes, even though it is reassigned on every tick.
            if (want != Slots.Remote) Plugin.Log.LogInfo("[LATE] the host set your extra slots to " + want);
            Slots.Remote = want;
        }
    }
}
