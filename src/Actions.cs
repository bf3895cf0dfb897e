/*
 * Carries out host-only actions on players and monsters. Each action checks Game.IsHost and
 * returns a bool or a count, so menus can report results. Failures are logged as warnings or
 * stored in Game.LastError through Fail. Tick, called each frame, runs timed jobs that share
 * static timestamps: a god keep-alive every 0.25 s, the kill loop every PunishInterval seconds,
 * and an auto-revive scan. The player sets are keyed by Extras.SteamId and are changed through
 * HostMenu.SetIn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>Host actions on players and monsters; Tick runs the periodic ones.</summary>
    internal static class Actions
    {
        /// <summary>
        /// Read both by ApplyGod and by Tick's keep-alive. Turning it off lets ApplyGod clear the
        /// flag it set.
        /// </summary>
        internal static bool GodMe;
        /// <summary>
        /// Holds ids. Each PunishInterval, Tick kills every listed player who is alive and revives
        /// every listed player who is dead, so they cycle.
        /// </summary>
        internal static readonly HashSet<string> KillLoop = new HashSet<string>();

        /// <summary>
        /// True only while ApplyGod has turned godMode on, so the flag is never cleared unless this
        /// code set it.
        /// </summary>
        static bool _godSet;
        static float _godAt, _loopAt, _reviveAt;
        /// <summary>
        /// Maps an id, or a name when there is no id, to the time a dead player was first seen. It
        /// is cleared when the player is seen alive or has been revived.
        /// </summary>
        static readonly Dictionary<string, float> _diedAt = new Dictionary<string, float>();
        // The chip labels of "Revive at" are the stored values, in ReviveAllAt's order.
        static readonly string[] Where = { "InPlace", "Truck", "Extraction", "Me" };

        /// <summary>
        /// Returns false so call sites can write "return Fail(...)" and leave the reason for the
        /// menu.
        /// </summary>
        static bool Fail(string why) { Game.LastError = why; return false; }

        // ----- sets of Steam ids (Repeat kill, Cart can't hit, Enemies ignore) -----

        internal static bool InSet(HashSet<string> set, PlayerAvatar p)
        {
            string id = Extras.SteamId(p);
            // A player with no id yet is never counted as a member.
            return !string.IsNullOrEmpty(id) && set.Contains(id);
        }

        internal static void Toggle(HashSet<string> set, PlayerAvatar p) { HostMenu.SetIn(set, p, !InSet(set, p)); }

        // ----- players -----

        internal static bool Heal(PlayerAvatar p)
        {
            if (!Game.IsHost() || p == null || p.playerHealth == null || Game.IsDead(p)) return false;
            try
            {
                // The amount is the missing health: with maxHealth 100 and health 30, HealOther
                // gets 70.
                int n = Game.Get<int>(p.playerHealth, "maxHealth") - Game.Get<int>(p.playerHealth, "health");
                // Full health still counts: the menus count the players healed.
                if (n > 0) p.playerHealth.HealOther(n, false);
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ACT] heal: " + e.Message); return false; }
        }

        internal static bool Kill(PlayerAvatar p)
        {
            // A player who is already dead returns false, so a dead player in the kill loop is
            // revived instead.
            if (!Game.IsHost() || p == null || p.playerHealth == null || Game.IsDead(p)) return false;
            try
            {
                // The game's own hurt, so its god flag and death path apply.
                p.playerHealth.HurtOther(99999, p.transform.position, false, -1);
                Plugin.Log.LogInfo("[ACT] killed " + Game.NameOf(p));
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ACT] kill: " + e.Message); return false; }
        }

        internal static bool Revive(PlayerAvatar p)
        {
            if (!Game.IsHost() || p == null || !Game.IsDead(p)) return false;
            try
            {
                // The same revive the game runs when a dead player's head is brought back.
                p.Revive(false);
                Plugin.Log.LogInfo("[ACT] revived " + Game.NameOf(p));
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ACT] revive: " + e.Message); return false; }
        }

        /// <summary>
        /// Slot offsets lie on four columns at x = -1.2, -0.4, 0.4, 1.2 m and up to four rows 0.8 m
        /// apart. Slot 5 gives x (1-1.5)*0.8 = -0.4 and z (5/4)*0.8 = 0.8. Slot 16 lands back on
        /// slot 0's spot.
        /// </summary>
        internal static bool ToTruck(PlayerAvatar p, int slot = 0)
        {
            if (!Game.IsHost()) return Fail("only the host can move players");
            if (p == null) return Fail("no player");
            if (!Game.TruckSpot(out Vector3 pos, out Quaternion rot)) return Fail("no truck here");
            // Each slot is a place on a grid of 0.8 m steps, 4 across, so several players don't stack.
            pos += new Vector3((slot % 4 - 1.5f) * 0.8f, 0.3f, (slot / 4 % 4) * 0.8f);
            return Game.TeleportPlayer(p, pos, rot, "truck", true);
        }

        /// <summary>The spot above an extraction point; null = the active one.</summary>
        internal static bool ExSpot(ExtractionPoint ep, out Vector3 pos)
        {
            pos = Vector3.zero;
            // A null point means the first extraction marked Current. If there is none, the method
            // returns false with pos still zero.
            if (ep == null) ep = Round.Extractions().Where(x => x.Current).Select(x => x.Point).FirstOrDefault();
            if (ep == null) return false;
            pos = ep.transform.position + Vector3.up * 0.3f;
            return true;
        }

        internal static bool ToExtraction(PlayerAvatar p, ExtractionPoint e)
        {
            if (!Game.IsHost()) return Fail("only the host can move players");
            if (p == null) return Fail("no player");
            if (!ExSpot(e, out Vector3 pos)) return Fail("no extraction point is open");
            // A random horizontal offset of up to 0.8 m keeps several players sent here from
            // landing on one point.
            Vector2 c = UnityEngine.Random.insideUnitCircle * 0.8f;
            return Game.TeleportPlayer(p, pos + new Vector3(c.x, 0f, c.y), Quaternion.identity, "extraction", true);
        }

        internal static bool GiveCrown(PlayerAvatar p)
        {
            if (!Game.IsHost()) return Fail("only the host can give the crown");
            string id = Extras.SteamId(p);
            if (string.IsNullOrEmpty(id)) return Fail("no Steam id yet");
            var pm = PunManager.instance;
            if (pm == null) return Fail("no PunManager");
            // In multiplayer the RPC reaches every client. Offline the method is called directly
            // with an empty PhotonMessageInfo.
            try
            {
                // The PunManager RPC pattern: everyone shows the crown on that id.
                if (SemiFunc.IsMultiplayer()) pm.GetComponent<PhotonView>().RPC("CrownPlayerRPC", RpcTarget.All, id);
                else pm.CrownPlayerRPC(id, new PhotonMessageInfo());
                Plugin.Log.LogInfo("[ACT] crown to " + Game.NameOf(p));
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ACT] crown: " + e.Message); return Fail(e.Message); }
        }

        internal static int BringDeadHeads(Vector3 to)
        {
            // Counts only heads that Teleporter.Put reports as moved. One player's exception is
            // logged and the rest still run.
            if (!Game.IsHost()) return 0;
            int n = 0;
            foreach (var p in Game.Players())
            {
                try
                {
                    if (!Game.IsDead(p) || p.playerDeathHead == null) continue;
                    var pgo = p.playerDeathHead.GetComponent<PhysGrabObject>();
                    if (Teleporter.Put(pgo, to + UnityEngine.Random.insideUnitSphere * 0.6f + Vector3.up * 0.8f, 4f)) n++;
                }
                catch (Exception e) { Plugin.Log.LogWarning("[ACT] head: " + e.Message); }
            }
            return n;
        }

        // ----- god mode -----

        /// <summary>Every frame: keeps the game's god flag on the local player while GodMe is on (host only).</summary>
        internal static void ApplyGod()
        {
            try
            {
                // want is false for a non-host, so losing host rights also clears a flag this code
                // set.
                bool want = GodMe && Game.IsHost();
                var me = Game.Me();
                if (me == null || me.playerHealth == null) return;
                // Only undo what we set, as Powers does with stamina.
                if (want) { Game.Set(me.playerHealth, "godMode", true); _godSet = true; }
                else if (_godSet) { Game.Set(me.playerHealth, "godMode", false); _godSet = false; }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ACT] god: " + e.Message); }
        }

        // ----- periodic: god keep-alive, repeat kill, auto-revive (Plugin.Update) -----

        internal static void Tick()
        {
            try
            {
                // Every timed job here is host only. The god keep-alive runs outside levels too,
                // but the kill loop and auto-revive wait for Game.InLevel.
                if (!Game.IsHost()) return;
                float now = Time.unscaledTime;
                // The keep-alive revives you if you are dead and GodAutoRevive is on. Otherwise it
                // heals you if GodFullHealth is on, checking four times a second.
                if (GodMe && now - _godAt > 0.25f)
                {
                    _godAt = now;
                    var me = Game.Me();
                    if (Cfg.GodAutoRevive.Value && Game.IsDead(me)) Revive(me);
                    else if (Cfg.GodFullHealth.Value) Heal(me);
                }
                if (!Game.InLevel()) return;
                // With the default 2 s interval, a listed player is killed, then revived 2 s
                // later, and so on.
                if (KillLoop.Count > 0 && now - _loopAt >= Cfg.PunishInterval.Value)
                {
                    _loopAt = now;
                    foreach (var p in Game.Players())
                        if (InSet(KillLoop, p)) { if (Game.IsDead(p)) Revive(p); else Kill(p); }
                }
                // Auto-revive scans at most every 0.25 s, and AutoReviveDelay is measured from the
                // scan that first saw the death.
                if (Rules.AutoRevive.Value && now - _reviveAt > 0.25f) { _reviveAt = now; AutoRevive(now); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ACT] tick: " + e.Message); }
        }

        static void AutoRevive(float now)
        {
            var me = Game.Me();
            // at indexes into Where. A value not in the list gives -1, which PlaceRevived treats
            // like InPlace.
            int at = Array.IndexOf(Where, Cfg.AutoReviveWhere.Value);
            foreach (var p in Game.Players())
            {
                string key = Extras.SteamId(p) ?? Game.NameOf(p);
                if (!Game.IsDead(p)) { _diedAt.Remove(key); continue; }
                // The first sighting only records the time. With a 5 s delay and a death seen at
                // 10.0, the revive happens at the first scan at or after 15.0.
                if (!_diedAt.TryGetValue(key, out float t)) { _diedAt[key] = now; continue; }
                // A Revive that fails keeps the entry, so the next scan tries again.
                if (now - t < Cfg.AutoReviveDelay.Value || !Revive(p)) continue;
                _diedAt.Remove(key);
                PlaceRevived(p, at, null, me);
            }
        }

        /// <summary>Moves a revived player to a "Revive at" place (the chips' order): 0 in place, 1 truck, 2 extraction (null = the active one), 3 me.</summary>
        internal static void PlaceRevived(PlayerAvatar p, int at, ExtractionPoint ex, PlayerAvatar me)
        {
            // 3 needs a local avatar and never moves you onto yourself.
            if (at == 1) ToTruck(p);
            else if (at == 2) ToExtraction(p, ex);
            else if (at == 3 && me != null && p != me)
                Game.TeleportPlayer(p, me.transform.position + me.transform.forward * 1.5f, me.transform.rotation, "revive at me");
        }

        // ----- monsters -----

        internal static List<EnemyParent> Monsters()
        {
            // With no director or no list, this returns a new empty list. Otherwise it returns a
            // new list without null entries, so callers may change the director's list while they
            // walk it.
            var ed = EnemyDirector.instance;
            return ed == null || ed.enemiesSpawned == null ? new List<EnemyParent>() : ed.enemiesSpawned.Where(m => m != null).ToList();
        }

        internal static List<EnemyParent> ActiveMonsters() => Monsters().Where(m => Game.Get<bool>(m, "Spawned", true)).ToList();

        internal static bool KillMonster(EnemyParent m)
        {
            if (!Game.IsHost() || m == null) return false;
            try
            {
                var enemy = m.GetComponentInChildren<Enemy>(true);
                var eh = enemy != null ? enemy.GetComponentInChildren<EnemyHealth>(true) : null;
                if (eh == null) return false;
                // The game's hurt path is used with a zero position.
                eh.Hurt(99999, Vector3.zero);
                // Our own spawn would come back under "Spawned monsters stay"; retire it for good.
                if (Spawner.IsOurs(m)) Spawner.Retire(m, 5f);
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ACT] kill monster: " + e.Message); return false; }
        }

        /// <summary>
        /// KillMonster runs on every active monster, and only its successes are counted.
        /// </summary>
        internal static int KillMonsters() => ActiveMonsters().Count(KillMonster);

        internal static bool BringMonster(EnemyParent m, Vector3 to)
        {
            if (!Game.IsHost() || m == null || !Game.Get<bool>(m, "Spawned", true)) return false;
            try
            {
                var enemy = m.GetComponentInChildren<Enemy>(true);
                if (enemy == null) return false;
                enemy.EnemyTeleported(to);
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ACT] bring monster: " + e.Message); return false; }
        }

        internal static int BringMonstersToMe()
        {
            var me = Game.Me();
            if (!Game.IsHost() || me == null) return 0;
            var list = ActiveMonsters();
            int n = 0;
            for (int i = 0; i < list.Count; i++)
                if (BringMonster(list[i], Spawner.FrontSpot(me, i, list.Count))) n++;
            return n;
        }

        internal static bool DespawnMonster(EnemyParent m)
        {
            if (!Game.IsHost() || m == null || !Game.Get<bool>(m, "Spawned", true)) return false;
            try
            {
                // The game's own despawn: it sleeps and the director brings it back later.
                m.Despawn();
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ACT] despawn: " + e.Message); return false; }
        }

        internal static bool RemoveMonster(EnemyParent m)
        {
            if (!Game.IsHost() || m == null) return false;
            try
            {
                // Unlike DespawnMonster, this takes the monster off the director's list, drops the
                // Spawner records that are null or point at it, and destroys the object.
                EnemyDirector.instance.enemiesSpawned.Remove(m);
                Spawner.Spawned.RemoveAll(x => x == null || x.Go == null || x.Go.GetComponent<EnemyParent>() == m);
                Spawner.Destroy(m.gameObject);
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ACT] remove monster: " + e.Message); return false; }
        }
    }
}
