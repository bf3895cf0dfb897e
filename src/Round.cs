/*
 * Host-side control of a round. Extractions scans the scene's extraction points and numbers them
 * by position; Open, Complete, Fill and NextIdle all work from that fresh list. One cash figure
 * collects Fill money and unloaded cart banks. HaulBonus exposes it, and PayCounted zeroes it once
 * the haul is paid. Tick, called repeatedly, runs the cart bank: loot left in a cart long enough
 * is destroyed and its value banked per cart, or hidden if it is a cosmetic box, and both come
 * back at the active extraction. Map picks apply through ApplyNextMap or SwapMapNow; lobby size is
 * written through Rules.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>Extraction points, topping up, the cart bank, map picks, the lobby size and doors.</summary>
    internal static class Round
    {
        /// <summary>
        /// A snapshot taken at scan time: Number counts from 1 in position order, Goal is the haul
        /// goal then, and Current is true only in the "Active" state.
        /// </summary>
        internal class Ex { public ExtractionPoint Point; public int Number; public int Goal; public bool Current; public string State; }
        /// <summary>
        /// Label of the map to force next; empty leaves the game's choice.
        /// </summary>
        internal static string NextMap = "";
        /// <summary>
        /// When true, a pick is cleared after one use even if picks are sticky.
        /// </summary>
        internal static bool NextOnly;

        // Extraction cash: money from Fill plus unloaded cart banks. HaulPost adds it to the
        // round's haul, so the active extraction counts it like loot lying in it.
        private static int _cash;
        internal static int HaulBonus => _cash;

        // ================= Extraction points =================

        // Numbered by position (x, then z), so host and guests number them alike.
        internal static List<Ex> Extractions()
        {
            var r = new List<Ex>();
            try
            {
                // For example, points at x=-5 and x=3 become points 1 and 2; z only breaks ties in
                // x.
                var pts = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None)
                    .Where(p => p != null).OrderBy(p => p.transform.position.x).ThenBy(p => p.transform.position.z);
                int n = 1;
                foreach (var p in pts)
                {
                    string st = StateOf(p);
                    r.Add(new Ex { Point = p, Number = n++, Goal = p.haulGoal, Current = IsOpenState(st), State = st });
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ROUND] extractions: " + e.Message); }
            // Holds whatever was collected before any failure; empty if there are no points.
            return r;
        }

        /// <summary>
        /// The state enum's name as text; every state check below compares these names.
        /// </summary>
        private static string StateOf(ExtractionPoint p) => p.currentState.ToString();
        private static bool IsOpenState(string st) => st == "Active";
        /// <summary>
        /// Both paying out and fully done count as finished, so neither is offered for opening.
        /// </summary>
        private static bool IsDoneState(string st) => st == "Success" || st == "Complete";

        internal static string StateText(Ex e)
        {
            switch (e.State)
            {
                case "Idle": return "waiting";
                case "Active": return "OPEN";
                case "Success": return "paying out";
                case "Complete": return "done";
                // Unknown states are shown lowercased, and a null state as "?".
                default: return (e.State ?? "?").ToLowerInvariant();
            }
        }

        // The point to open next: idle ones by distance from the truck, the nearest (or farthest).
        internal static Ex NextIdle(List<Ex> list, bool farthest)
        {
            // Distances are measured from the position TruckSpot reports.
            Game.TruckSpot(out Vector3 truck, out _);
            var idle = list.Where(x => !x.Current && !IsDoneState(x.State))
                .OrderBy(x => Vector3.Distance(x.Point.transform.position, truck)).ToList();
            // With idle points at 10 m, 25 m and 40 m, nearest gives the 10 m one and farthest the
            // 40 m one; none gives null.
            return idle.Count == 0 ? null : farthest ? idle[idle.Count - 1] : idle[0];
        }

        // Only one point is open at a time, as in the game.
        internal static bool Open(ExtractionPoint ep, out string why)
        {
            why = "";
            // Each refusal also goes into Game.LastError, for callers that only check the bool.
            if (!Game.IsHost()) { why = Game.LastError = "only the host can open extraction points"; return false; }
            if (!Game.InLevel()) { why = Game.LastError = "only inside a level"; return false; }
            try
            {
                var list = Extractions();
                var open = list.FirstOrDefault(x => x.Current);
                if (open != null) { why = Game.LastError = "point " + open.Number + " is already open"; return false; }
                // A null ep means the nearest idle point; a given ep must still be in the fresh
                // scan.
                var e = ep == null ? NextIdle(list, false) : list.FirstOrDefault(x => x.Point == ep);
                if (e == null) { why = Game.LastError = ep == null ? "no point left to open" : "that point is gone"; return false; }
                if (IsDoneState(e.State)) { why = Game.LastError = "that one is finished"; return false; }
                // The game's own activation, so its sequence and messages run.
                e.Point.ActivateExtraction();
                Plugin.Log.LogInfo("[ROUND] opened extraction point " + e.Number);
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ROUND] open: " + e.Message); why = Game.LastError = e.Message; return false; }
        }

        // Finishes a point with the goal at $0, so the game's own success sequence runs.
        internal static IEnumerator Complete(ExtractionPoint ep, Action<string> say)
        {
            // A coroutine that reports each outcome through say exactly once.
            if (!Game.IsHost()) { say("Only the host can finish an extraction."); yield break; }
            if (!Game.InLevel()) { say("Only inside a level."); yield break; }
            var list = Extractions();
            // Without a given point, the open one is used, and otherwise the nearest idle one.
            var e = ep == null ? list.FirstOrDefault(x => x.Current) : list.FirstOrDefault(x => x.Point == ep);
            if (e == null && ep == null) e = NextIdle(list, false);
            if (e == null) { say("No extraction point to finish."); yield break; }
            if (IsDoneState(e.State)) { say("Point " + e.Number + " is already finished."); yield break; }
            if (!e.Current)
            {
                if (!Open(e.Point, out string why)) { say("Could not open it: " + why); yield break; }
                // Opening takes effect later, so this waits frame by frame for up to 5 s of game
                // time, giving up if the point is destroyed.
                float until = Time.time + 5f;
                while (e.Point != null && !IsOpenState(StateOf(e.Point)) && Time.time < until) yield return null;
                if (e.Point == null || !IsOpenState(StateOf(e.Point))) { say("Could not open it: it did not open in time"); yield break; }
            }
            try
            {
                // Both the point and the round director hold a haul goal, so both are set to zero.
                e.Point.haulGoal = 0;
                if (RoundDirector.instance != null) RoundDirector.instance.extractionHaulGoal = 0;
            }
            catch (Exception x) { Plugin.Log.LogWarning("[ROUND] complete: " + x.Message); say("Could not finish it (see the log)"); yield break; }
            // Waits up to 10 s for the point to leave Active; a point destroyed meanwhile counts
            // as finished.
            float end = Time.time + 10f;
            while (e.Point != null && IsOpenState(StateOf(e.Point)) && Time.time < end) yield return null;
            if (e.Point != null && IsOpenState(StateOf(e.Point))) { say("Point " + e.Number + " did not finish (see the log)"); yield break; }
            Plugin.Log.LogInfo("[ROUND] finished extraction point " + e.Number + " with no money");
            say("Finished point " + e.Number + " (no money)");
        }

        // ================= Topping up =================

        internal static string Fill(int money, List<SemiFunc.Rarity> rarities)
        {
            if (!Game.IsHost()) return "Only the host can fill the extraction.";
            if (!Game.InLevel()) return "Only inside a level.";
            try
            {
                var list = Extractions();
                // Uses the open point, or the nearest idle one without opening it.
                var e = list.FirstOrDefault(x => x.Current) ?? NextIdle(list, false);
                if (e == null) return "No extraction point to fill.";
                // Money is added before any crate spawns, so it stays even if spawning fails.
                _cash += money;
                // Crates stand in columns of FillHeight metres around the point, gap between them.
                float step = 1f + Cfg.FillGap.Value;
                // A 4 m height with a 1.5 m step gives 2 crates per column; there is always at
                // least one.
                int perCol = Mathf.Max(1, Mathf.FloorToInt(Cfg.FillHeight.Value / step));
                int max = Cfg.FillMaxObjects.Value, per = Cfg.FillCratesPerType.Value, n = 0;
                Vector3 at = e.Point.transform.position;
                foreach (var r in rarities)
                    for (int i = 0; i < per && n < max; i++)
                    {
                        // Crate n goes to column n/perCol, row n%perCol; columns are laid out on a
                        // 3x3 grid centred on the point.
                        int col = n / perCol, row = n % perCol;
                        // With perCol 2, crate 5 is column 2, row 1: x offset +step, z offset
                        // -step, height 0.5 + step.
                        var pos = at + new Vector3((col % 3 - 1) * step, 0.5f + row * step, (col / 3 % 3 - 1) * step);
                        // n counts only spawned crates, and max caps the total across all
                        // rarities.
                        if (Spawner.SpawnCrate(r, pos) != null) n++;
                        else i = per;   // no prefab for this rarity: skip to the next one
                    }
                Plugin.Log.LogInfo("[ROUND] fill point " + e.Number + ": $" + money + ", " + n + " crate(s)");
                return "Added $" + money.ToString("N0") + " and " + n + " crate(s) to point " + e.Number;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ROUND] fill: " + e.Message); return "Fill failed (see the log)"; }
        }

        internal static int Surplus() => _cash;

        internal static bool SetSurplus(int v)
        {
            if (!Game.IsHost()) { Game.LastError = "only the host"; return false; }
            // Replaces the figure rather than adding to it.
            _cash = v;
            return true;
        }

        // Prefix of both haul-list destroys: the game pays the haul (bonus included) once, so the
        // bonus is spent here and the second call finds nothing.
        internal static void PayCounted()
        {
            // Does nothing on guests or when there is no positive cash.
            if (!Game.IsHost() || _cash <= 0) return;
            Plugin.Log.LogInfo("[ROUND] extraction cash paid: $" + _cash);
            _cash = 0;
        }

        // ================= The cart bank =================

        private static readonly Dictionary<int, float> _bank = new Dictionary<int, float>();
        /// <summary>
        /// Cart id to the cosmetic boxes it has hidden; they are reactivated on unload or when the
        /// cart is gone.
        /// </summary>
        private static readonly Dictionary<int, List<GameObject>> _hidden = new Dictionary<int, List<GameObject>>();
        /// <summary>
        /// Item id to the time it was first seen in a cart; drives the vanish delay.
        /// </summary>
        private static readonly Dictionary<int, float> _inCartSince = new Dictionary<int, float>();
        // Cart id -> the extraction point it last unloaded into (once per extraction).
        private static readonly Dictionary<int, ExtractionPoint> _unloadedAt = new Dictionary<int, ExtractionPoint>();
        /// <summary>
        /// Time of the last Tick that did work, used for throttling.
        /// </summary>
        private static float _bankAt;
        /// <summary>
        /// A point from the current scene; Unity destroys it on a scene change and the destroyed
        /// object compares equal to null, which is how Tick notices a new scene.
        /// </summary>
        private static ExtractionPoint _mark;
        /// <summary>
        /// Distance in metres from the point's centre within which a cart unloads.
        /// </summary>
        private const float UnloadRange = 3f;

        /// <summary>
        /// Banks are keyed by the cart's instance id; a cart with no entry reads 0.
        /// </summary>
        internal static float BankedFor(PhysGrabCart cart) => cart != null && _bank.TryGetValue(cart.GetInstanceID(), out var b) ? b : 0f;
        internal static float Banked => _bank.Values.Sum();

        // Swallows valuables left in carts and unloads banks at the active extraction.
        internal static void Tick()
        {
            try
            {
                // Host only, and at most once every 0.1 s.
                if (!Game.IsHost() || Time.time - _bankAt < 0.1f) return;
                _bankAt = Time.time;
                // A new scene (the marked point is gone): banks and extraction cash start at 0.
                if (_mark == null)
                {
                    _bank.Clear(); _hidden.Clear(); _unloadedAt.Clear(); _inCartSince.Clear(); _cash = 0;
                    // Outside a level, or in a level with no points, no mark is set, so this reset
                    // repeats on each tick.
                    _mark = Game.InLevel() ? UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None).FirstOrDefault() : null;
                }
                if (!Game.InLevel()) return;
                var carts = UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None).Where(c => c != null).ToList();
                var live = new HashSet<int>(carts.Select(c => c.GetInstanceID()));
                // Banks of carts that no longer exist are dropped with their value.
                foreach (int id in _bank.Keys.Where(k => !live.Contains(k)).ToList()) { _bank.Remove(id); _unloadedAt.Remove(id); }
                foreach (int id in _hidden.Keys.Where(k => !live.Contains(k)).ToList())
                {
                    // Reactivated in place; the boxes are not moved.
                    foreach (var go in _hidden[id]) if (go != null) go.SetActive(true);   // cart gone: the boxes come back where they were
                    _hidden.Remove(id);
                }
                // Switched off: nothing is swallowed or paid, every bank keeps its figure.
                if (!Rules.CartStorage.Value) { _inCartSince.Clear(); return; }

                var active = Extractions().FirstOrDefault(x => x.Current);
                var seen = new HashSet<int>();
                foreach (var cart in carts)
                {
                    int cid = cart.GetInstanceID();
                    // _unloadedAt makes each cart unload once per point: a cart leaving and
                    // returning does not unload again, but a different open point unloads it anew.
                    if (active != null && Vector3.Distance(cart.transform.position, active.Point.transform.position) < UnloadRange)
                    {
                        // At the extraction the cart unloads once, and its loot counts there directly.
                        if (!_unloadedAt.TryGetValue(cid, out var done) || done != active.Point) Unload(cart, active);
                        continue;
                    }
                    // Read through Game.Get; if the list can't be read the cart is skipped.
                    var items = Game.Get<List<PhysGrabObject>>(cart, "itemsInCart", null);
                    if (items == null) continue;
                    foreach (var pgo in items.ToList())
                    {
                        if (pgo == null) continue;
                        var vo = pgo.GetComponent<ValuableObject>();
                        // Cosmetic boxes are only taken when CartStoreCosmetics is on.
                        bool box = vo == null && Cfg.CartStoreCosmetics.Value && pgo.GetComponent<CosmeticWorldObject>() != null;
                        if (vo == null && !box) continue;
                        int id = pgo.GetInstanceID();
                        seen.Add(id);
                        // The item must stay in carts without a break; with a delay of 3, an item
                        // first seen at t=10 goes on the first tick at or after t=13.
                        if (!_inCartSince.TryGetValue(id, out var since)) { _inCartSince[id] = since = Time.time; }
                        if (Time.time - since < Cfg.CartVanishDelay.Value) continue;
                        _inCartSince.Remove(id);
                        if (box)
                        {
                            // Hidden, not destroyed: the reward stays intact until the extraction.
                            if (!_hidden.TryGetValue(cid, out var l)) _hidden[cid] = l = new List<GameObject>();
                            l.Add(pgo.gameObject);
                            pgo.gameObject.SetActive(false);
                            continue;
                        }
                        // Banks the valuable's current dollar value when it is swallowed, so
                        // damage before that lowers the figure.
                        _bank[cid] = BankedFor(cart) + vo.dollarValueCurrent;
                        Spawner.Destroy(pgo.gameObject);
                    }
                }
                // Items no longer in any cart lose their timer, so taking one out and putting it
                // back restarts the wait.
                foreach (int id in _inCartSince.Keys.Where(k => !seen.Contains(k)).ToList()) _inCartSince.Remove(id);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[CART] bank: " + e.Message); }
        }

        private static void Unload(PhysGrabCart cart, Ex at)
        {
            int cid = cart.GetInstanceID();
            _unloadedAt[cid] = at.Point;
            // Rounded to whole dollars; 1234.6 adds 1235 to the extraction cash.
            int v = Mathf.RoundToInt(BankedFor(cart));
            _bank.Remove(cid);
            _cash += v;
            int boxes = 0;
            if (_hidden.TryGetValue(cid, out var l))
            {
                // Reappearing boxes are stacked 1 m apart, starting 0.5 m above the point.
                foreach (var go in l)
                    if (go != null) { go.transform.position = at.Point.transform.position + Vector3.up * (0.5f + boxes++); go.SetActive(true); }
                _hidden.Remove(cid);
            }
            if (v > 0 || boxes > 0) Plugin.Log.LogInfo("[CART] unloaded $" + v + " and " + boxes + " box(es) at point " + at.Number);
        }

        // ================= Maps and levels =================

        // The run's own levels: Game.Levels' "Levels" group.
        internal static List<Game.LevelEntry> Maps()
        {
            return Game.Levels().Where(x => x.Group == "Levels").ToList();
        }

        // Keep the pick only when it is sticky and not just for the coming level.
        private static void ForgetPick()
        {
            // Sticky on with NextOnly off keeps the pick; every other combination clears it.
            if (!(Cfg.MapPickSticky.Value && !NextOnly)) NextMap = "";
        }

        // Postfix of RunManager.SetRunLevel: the picked map replaces the game's choice.
        internal static void ApplyNextMap(RunManager rm)
        {
            try
            {
                if (rm == null || string.IsNullOrEmpty(NextMap) || !Game.IsHost()) return;
                // Labels must match exactly; an unknown label leaves the game's choice and keeps
                // the pick.
                var m = Maps().FirstOrDefault(x => x.Label == NextMap);
                if (m == null) return;
                rm.levelCurrent = m.Level;
                Plugin.Log.LogInfo("[ROUND] next map: " + NextMap);
                ForgetPick();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ROUND] next map: " + e.Message); }
        }

        internal static string SwapMapNow()
        {
            if (!Game.IsHost()) return "Only the host can change the map.";
            if (string.IsNullOrEmpty(NextMap)) return "Pick a map first.";
            var m = Maps().FirstOrDefault(x => x.Label == NextMap);
            // A failed load also keeps the pick.
            if (m == null || !Game.GoToLevel(m.Level)) return "Could not change the map (see the log)";
            ForgetPick();
            return "Loading " + m.Label + "...";
        }

        internal static string SaveRun()
        {
            if (!Game.IsHost()) return "Only the host can save the run.";
            try
            {
                if (StatsManager.instance == null) return "No run to save.";
                StatsManager.instance.SaveFileSave();
                Plugin.Log.LogInfo("[ROUND] run saved");
                return "Run saved";
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ROUND] save: " + e.Message); return "Could not save (see the log)"; }
        }

        // "Refresh director timers": the director and every monster re-evaluate now.
        internal static void ResetDirector()
        {
            if (!Game.IsHost() || !Game.InLevel()) return;
            try
            {
                var ed = EnemyDirector.instance;
                if (ed == null) return;
                // Clears the spawn pause so the director acts on its next update.
                ed.spawnIdlePauseTimer = 0f;
                int n = 0;
                // Each spawned monster's DespawnedTimer is capped at 1 s; smaller values are left
                // alone.
                foreach (var ep in ed.enemiesSpawned.ToList())
                    if (ep != null) { ep.DespawnedTimer = Mathf.Min(ep.DespawnedTimer, 1f); n++; }
                Plugin.Log.LogInfo("[ROUND] director timers reset (" + n + " monster(s))");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ROUND] director: " + e.Message); }
        }

        internal static IEnumerator DestroyDoorsRoutine(Action<string> say)
        {
            if (!Game.IsHost()) { say("Only the host can smash doors."); yield break; }
            if (!Game.InLevel()) { say("Only inside a level."); yield break; }
            // Waits one frame before smashing.
            yield return null;
            int n = Extras.DestroyDoors();
            Plugin.Log.LogInfo("[ROUND] smashed " + n + " door(s)");
            say("Smashed " + n + " door(s)");
        }

        // ================= Lobby size =================

        internal static int LobbySize() => Lobby.CurrentMax();

        // The top of Rules.LobbySize's range.
        internal static int LobbyMax() => ((AcceptableValueRange<int>)Rules.LobbySize.Description.AcceptableValues).MaxValue;

        // Stored in Rules.LobbySize too, so Lobby.Tick keeps this size instead of undoing it.
        internal static bool SetLobbySize(int n)
        {
            if (!Game.IsHost()) { Game.LastError = "only the host can size the lobby"; return false; }
            Rules.LobbySize.Value = n;
            Lobby.ApplySize(n);
            return true;
        }
    }
}
