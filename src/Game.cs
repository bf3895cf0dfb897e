/*
 * Wraps the game's state and player movement in calls that catch their own exceptions and answer
 * with false, null, an empty list or a fallback. A failed move records its reason in LastError.
 * The host moves a remote player through TeleportPlayer: it knocks the body over, teleports its
 * grab object, then starts a coroutine on the plugin instance that stands the player up and
 * restores the powers it lifted. A dead target instead gets one retry a second later. Guest
 * self-moves, and host moves of the local avatar, go through MoveMe, which writes this PC's
 * controller directly. The truck spot and reflected members are cached in static fields shared by
 * every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Photon.Pun;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>What everything reads from the game: host, players, levels, reflection, moves. Never throws.</summary>
    internal static class Game
    {
        /// <summary>
        /// Label is the level's asset name without a leading "Level - ". Group is the menu heading
        /// that Levels assigns: "Levels", "Shops" or "Other".
        /// </summary>
        internal class LevelEntry { public Level Level; public string Label; public string Group; }

        /// <summary>Why the last move, kick or ban failed; the menu shows it after "Failed: ".</summary>
        internal static string LastError = "";

        /// <summary>
        /// Keyed by runtime type and member name. A lookup that found nothing is stored as null
        /// too, so each missing member is searched only once per type.
        /// </summary>
        static readonly Dictionary<(Type, string), MemberInfo> _members = new Dictionary<(Type, string), MemberInfo>();
        /// <summary>
        /// The first truck point found also tells whether the cache is valid: once the scene
        /// unloads it, Unity's equality reports it as null and TruckSpot computes the spot again.
        /// </summary>
        static LevelPoint _truck;
        static Vector3 _truckPos;

        // Offline the local player is always the host.
        internal static bool IsHost()
        {
            // Any exception, such as one raised before the network layer is ready, counts as not
            // host, so host-only actions refuse.
            try { return !SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient; } catch { return false; }
        }

        // Inside a generated map (not the lobby, shop or arena).
        internal static bool InLevel()
        {
            try
            {
                var rm = RunManager.instance;
                // rm.levels holds only the generated maps, so the lobby, shop and arena fail the
                // Contains check.
                return rm != null && rm.levelCurrent != null && rm.levels != null && rm.levels.Contains(rm.levelCurrent);
            }
            catch { return false; }
        }

        /// <summary>
        /// A null avatar gives false rather than throwing.
        /// </summary>
        internal static bool IsDead(PlayerAvatar p) => p != null && p.deadSet;

        internal static bool IsLocal(PlayerAvatar p)
        {
            try
            {
                if (p == null) return false;
                var pv = p.photonView;
                // Without a network owner the only avatar is our own.
                return pv != null && pv.Owner != null ? pv.Owner.IsLocal : !SemiFunc.IsMultiplayer();
            }
            catch { return false; }
        }

        internal static PlayerAvatar Me()
        {
            try
            {
                var gd = GameDirector.instance;
                if (gd == null || gd.PlayerList == null) return null;
                // Returns the first avatar whose view is owned here. Offline, IsLocal is true for
                // every avatar without an owner, so the first such avatar is taken.
                foreach (var p in gd.PlayerList) if (IsLocal(p)) return p;
            }
            catch { }
            return null;
        }

        // The same text as the Photon nickname, which LobbyStatus matches by.
        internal static string NameOf(PlayerAvatar p)
        {
            try
            {
                if (p == null) return "?";
                if (!string.IsNullOrEmpty(p.playerName)) return p.playerName;
                var o = p.photonView != null ? p.photonView.Owner : null;
                // Falls back from the avatar's name to the Photon nickname, then to the actor
                // number when the nickname is empty, e.g. actor 3 gives "Player 3".
                if (o != null) return string.IsNullOrEmpty(o.NickName) ? "Player " + o.ActorNumber : o.NickName;
            }
            catch { }
            return "?";
        }

        /// <summary>A new list of the avatars in the game, never null.</summary>
        internal static List<PlayerAvatar> Players()
        {
            try
            {
                var gd = GameDirector.instance;
                // Drops null and destroyed entries, so callers can loop without checks. ToList
                // builds a separate list, so editing it leaves the game's list alone.
                if (gd != null && gd.PlayerList != null) return gd.PlayerList.Where(p => p != null).ToList();
            }
            catch { }
            return new List<PlayerAvatar>();
        }

        /// <summary>Levels grouped for the menu: "Levels", then "Shops", then "Other" with the lobby first.</summary>
        internal static List<LevelEntry> Levels()
        {
            var list = new List<LevelEntry>();
            try
            {
                var rm = RunManager.instance;
                if (rm == null) return list;
                // The order of these calls fixes the menu order. AddLevel skips repeats, so a
                // level in more than one list keeps the group it got first.
                if (rm.levels != null) foreach (var l in rm.levels) AddLevel(list, l, "Levels");
                AddLevel(list, rm.levelShop, "Shops");
                AddLevel(list, rm.levelLobby, "Other");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[WORLD] levels: " + e.Message); }
            return list;
        }

        static void AddLevel(List<LevelEntry> list, Level l, string group)
        {
            // Levels are compared by reference. A null level, such as a run with no shop, is
            // skipped.
            if (l == null || list.Any(x => x.Level == l)) return;
            // For example "Level - Manor" becomes "Manor"; a name without the prefix is kept as it
            // is.
            list.Add(new LevelEntry { Level = l, Label = Regex.Replace(l.name, "^Level - ", ""), Group = group });
        }

        /// <summary>Loads that level for everyone (the current one reloads it).</summary>
        internal static bool GoToLevel(Level level)
        {
            if (!IsHost()) { LastError = "only the host can change the level"; return false; }
            if (level == null) { LastError = "no such level"; return false; }
            try
            {
                var rm = RunManager.instance;
                if (rm == null) { LastError = "no run"; Plugin.Log.LogWarning("[WORLD] go to level: no run"); return false; }
                // levelCurrent must be set before RestartScene so that the restart loads the
                // chosen level; choosing the current level simply restarts it.
                rm.levelCurrent = level;
                rm.RestartScene();
                Plugin.Log.LogInfo("[WORLD] going to " + level.name);
                return true;
            }
            catch (Exception e) { LastError = e.Message; Plugin.Log.LogWarning("[WORLD] go to level: " + e.Message); return false; }
        }

        /// <summary>Guest's own move to another player, if the guest allowed it for himself.</summary>
        internal static bool GuestToPlayer(PlayerAvatar p)
        {
            var me = GuestMe();
            if (me == null) return false;
            if (p == null || p == me) { LastError = "pick another player"; return false; }
            var t = p.transform;
            // Lands 1 m to the target's right and 0.3 m up, facing their way, so the mover does
            // not appear inside the target or the floor.
            return MoveMe(t.position + t.right * 1f + Vector3.up * 0.3f, t.rotation, "to " + NameOf(p));
        }

        internal static bool GuestToTruck()
        {
            var me = GuestMe();
            if (me == null) return false;
            if (!TruckSpot(out var pos, out var rot)) { LastError = "no truck here"; return false; }
            // Lifts 0.3 m above the averaged truck floor point.
            return MoveMe(pos + Vector3.up * 0.3f, rot, "to the truck");
        }

        static PlayerAvatar GuestMe()
        {
            // Every refusal here sets LastError and returns null, which both callers pass on as
            // false without overwriting the message.
            if (!Cfg.GuestSelfTeleport.Value) { LastError = "switch on 'Allow me to teleport myself' first"; return null; }
            var me = Me();
            if (me == null) { LastError = "you are not in a game"; return null; }
            if (IsDead(me)) { LastError = "you are dead"; return null; }
            return me;
        }

        /// <summary>
        /// Host moves a player. refuseDead: refuse a dead player; without it a dead target (just revived)
        /// is tried again a second later.
        /// </summary>
        internal static bool TeleportPlayer(PlayerAvatar p, Vector3 pos, Quaternion rot, string why, bool refuseDead = false)
        {
            if (!IsHost()) { LastError = "only the host can move players"; return false; }
            if (p == null) { LastError = "no such player"; return false; }
            try
            {
                if (IsDead(p))
                {
                    if (refuseDead) { LastError = NameOf(p) + " is dead"; return false; }
                    // A dead target returns true once the retry is scheduled, so true here means
                    // scheduled, not moved. Retry passes refuseDead, so there is only one retry.
                    return Later(Retry(p, pos, rot, why));
                }
                Plugin.Log.LogInfo("[TP] " + why + " " + NameOf(p));
                if (IsLocal(p)) return MoveMe(pos, rot, null);
                // A remote body is not ours to write: the game moves players by knocking them
                // over and moving the tumble's grab object.
                var tumble = p.tumble;
                var pgo = tumble != null ? tumble.physGrabObject : null;
                if (pgo == null) { LastError = NameOf(p) + " can't be moved (no body)"; return false; }
                // Their no-tumble and cart-safe powers would cancel the knock-over; lift them meanwhile.
                string sid = Extras.SteamId(p) ?? "";
                // Remove reports whether the id was in each set; After receives these flags and
                // adds back only what was removed. A missing Steam id becomes "", which just finds
                // nothing.
                bool noTumble = PlayerPowers.NoTumble.Remove(sid), cartSafe = PlayerPowers.CartSafe.Remove(sid);
                // The forced tumble hands the body to the grab object. Zeroing its velocities
                // keeps the body from carrying momentum to the new spot.
                tumble.TumbleSet(true, false, false);
                var rb = pgo.GetComponent<Rigidbody>();
                if (rb != null) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
                pgo.Teleport(pos, rot);
                Later(After(p, tumble, pos, sid, noTumble, cartSafe));
                return true;
            }
            catch (Exception e) { LastError = e.Message; Plugin.Log.LogWarning("[TP] " + why + ": " + e.Message); return false; }
        }

        /// <summary>
        /// Coroutines need a live MonoBehaviour, and the plugin instance hosts them. False means
        /// nothing was scheduled.
        /// </summary>
        static bool Later(IEnumerator routine)
        {
            if (Plugin.Instance == null) { LastError = "plugin not running"; return false; }
            Plugin.Instance.StartCoroutine(routine);
            return true;
        }

        static IEnumerator Retry(PlayerAvatar p, Vector3 pos, Quaternion rot, string why)
        {
            yield return new WaitForSeconds(1f);
            // The first caller already got true, so a failure on the retry is only logged.
            if (!TeleportPlayer(p, pos, rot, why, true)) Plugin.Log.LogWarning("[TP] " + why + ": " + LastError);
        }

        static IEnumerator After(PlayerAvatar p, PlayerTumble tumble, Vector3 pos, string sid, bool noTumble, bool cartSafe)
        {
            // Half a second lets the grab-object move settle before the player stands up and their
            // powers return.
            yield return new WaitForSeconds(0.5f);
            try
            {
                if (Cfg.TeleportAutoStand.Value && tumble != null) tumble.TumbleSet(false, false, false);
                if (noTumble) PlayerPowers.NoTumble.Add(sid);
                if (cartSafe) PlayerPowers.CartSafe.Add(sid);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[TP] stand up: " + e.Message); }
            // With TeleportLog on, checks the position half a second later. Within 2 m counts as
            // arrived; otherwise the distance is logged with one decimal, e.g. 3.46 m prints "is
            // 3.5 m off".
            if (!Cfg.TeleportLog.Value) yield break;
            yield return new WaitForSeconds(0.5f);
            // Unity's equality also makes a destroyed avatar null, which covers a player who left.
            if (p == null) { Plugin.Log.LogInfo("[TP] player left before arriving"); yield break; }
            float off = Vector3.Distance(p.transform.position, pos);
            Plugin.Log.LogInfo("[TP] " + NameOf(p) + (off < 2f ? " arrived" : " is " + off.ToString("0.0") + " m off"));
        }

        // Moves this PC's own body.
        static bool MoveMe(Vector3 pos, Quaternion rot, string log)
        {
            try
            {
                var pc = PlayerController.instance;
                if (pc == null) { LastError = "you have no body here"; return false; }
                // Both the rigidbody and the transform are set, so the next physics step does not
                // pull the body back. Zeroing velocity stops any fall or run from carrying on.
                if (pc.rb != null) { pc.rb.position = pos; pc.rb.linearVelocity = Vector3.zero; }
                pc.transform.position = pos;
                pc.transform.rotation = rot;
                var me = Me();
                // When the avatar is a separate object from the controller, it is moved too so
                // both sit at the target.
                if (me != null && me.transform != pc.transform) me.transform.position = pos;
                if (log != null) Plugin.Log.LogInfo("[TP] me " + log);
                return true;
            }
            catch (Exception e) { LastError = e.Message; Plugin.Log.LogWarning("[TP] me: " + e.Message); return false; }
        }

        /// <summary>A floor point inside the truck: the middle of the level points flagged as truck.</summary>
        internal static bool TruckSpot(out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero; rot = Quaternion.identity;
            try
            {
                // Kept until the scene unloads the first truck point.
                if (_truck == null)
                {
                    var pts = SemiFunc.LevelPointsGetAll().Where(lp => lp != null && lp.Truck).ToList();
                    if (pts.Count == 0) return false;
                    _truck = pts[0];
                    // The spot is the average of all truck points, e.g. points at x=0 and x=4 give
                    // x=2. The rotation comes from the first point only.
                    _truckPos = pts.Aggregate(Vector3.zero, (a, lp) => a + lp.transform.position) / pts.Count;
                }
                pos = _truckPos; rot = _truck.transform.rotation;
                return true;
            }
            catch { return false; }
        }

        /// <summary>Horizontal unit vector the player looks along.</summary>
        internal static Vector3 AimForward(PlayerAvatar p)
        {
            try
            {
                var cam = Camera.main;
                // Flattens the camera's forward. Looking straight up or down leaves almost nothing
                // (sqrMagnitude under 0.001), so the avatar's forward is used; if both fail, world
                // forward.
                Vector3 f = cam != null ? cam.transform.forward : Vector3.zero;
                f.y = 0f;
                if (f.sqrMagnitude < 0.001f && p != null) { f = p.transform.forward; f.y = 0f; }
                if (f.sqrMagnitude >= 0.001f) return f.normalized;
            }
            catch { }
            return Vector3.forward;
        }

        /// <summary>Valuables' grab objects. filter: 0 all, 1 small (tiny..medium), 2 big.</summary>
        internal static List<PhysGrabObject> FindValuables(int filter)
        {
            var list = new List<PhysGrabObject>();
            try
            {
                var seen = new HashSet<PhysGrabObject>();
                foreach (var v in UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
                {
                    if (v == null) continue;
                    var pgo = v.GetComponent<PhysGrabObject>();
                    // The grab object may sit on the valuable itself or on a parent.
                    if (pgo == null) pgo = v.GetComponentInParent<PhysGrabObject>();
                    // The seen set lists a grab object once even when several valuables share it.
                    if (pgo == null || !seen.Add(pgo)) continue;
                    if (filter != 0)
                    {
                        bool small = v.volumeType <= ValuableObject.Volume.Medium;
                        // Filter 1 keeps sizes up to Medium. Every other nonzero filter keeps the
                        // rest, not only 2.
                        if (small != (filter == 1)) continue;
                    }
                    list.Add(pgo);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[WORLD] valuables: " + e.Message); }
            return list;
        }

        /// <summary>Reads a field (or property) by name, private and inherited too; fallback when missing or of another type.</summary>
        internal static T Get<T>(object target, string field, T fallback = default)
        {
            try
            {
                var m = Member(target, field);
                // A missing member gives null, and a null value or one of another type returns the
                // fallback; there is no conversion, so reading a float field as int gives the
                // fallback.
                object v = m is FieldInfo f ? f.GetValue(target) : m is PropertyInfo p ? p.GetValue(target) : null;
                return v is T t ? t : fallback;
            }
            catch { return fallback; }
        }

        /// <summary>Writes a field (or property) by name, converting the value to its type.</summary>
        internal static bool Set<T>(object target, string field, T value)
        {
            try
            {
                var m = Member(target, field);
                Type type = m is FieldInfo f ? f.FieldType : m is PropertyInfo p ? p.PropertyType : null;
                if (type == null) return false;
                // Values of the member's type go through unchanged, others via Convert.ChangeType,
                // e.g. int 5 into a float field stores 5f. A failed conversion throws and returns
                // false.
                object v = value == null || type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type);
                if (m is FieldInfo fi) fi.SetValue(target, v); else ((PropertyInfo)m).SetValue(target, v);
                return true;
            }
            catch { return false; }
        }

        // Cached per (type, name); null for a null or destroyed target.
        static MemberInfo Member(object target, string name)
        {
            // The Unity check treats destroyed objects as null, which plain reference comparison
            // would miss.
            if (target == null || (target is UnityEngine.Object uo && uo == null)) return null;
            var key = (target.GetType(), name);
            if (_members.TryGetValue(key, out var m)) return m;
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            // DeclaredOnly on each level, walking BaseType, finds private members declared in base
            // classes. The most derived match wins, and a field beats a property of the same name
            // on one level.
            for (Type t = key.Item1; t != null && m == null; t = t.BaseType)
                m = (MemberInfo)t.GetField(name, all) ?? t.GetProperty(name, all);
            // The cache is keyed by runtime type, so each subclass gets its own entry.
            _members[key] = m;
            return m;
        }
    }
}
