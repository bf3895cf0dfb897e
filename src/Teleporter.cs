/*
 * A component that runs one bulk move at a time. Each public entry point checks CanStart, builds
 * its target list and a per-index step, then calls Begin. Begin starts Run, which calls the step
 * for each index, pauses after each batch, and writes a summary to Status. Busy, Done, Total,
 * Label and Status are the shared state a UI reads. Cancel, also bound to Esc, stops the coroutine
 * and leaves Done at the count reached. Dest turns a destination chip number into a position
 * function.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>Mass teleports of players and loot, run in small steps so the game stays smooth.</summary>
    internal class Teleporter : MonoBehaviour
    {
        /// <summary>
        /// Done counts attempted steps, including failed ones.
        /// </summary>
        public bool Busy; public int Done, Total; public string Label, Status = "";
        Coroutine _run;
        /// <summary>
        /// Indexed by the dest number; the order must match the branches in Dest.
        /// </summary>
        static readonly string[] DestNames = { "you", "the cart", "the extraction", "random spots", "the truck" };

        void Update()
        {
            // "Cancel (Esc)" and "Esc cancels" promise this.
            if (Busy && InputCompat.GetKeyDown(KeyCode.Escape)) Cancel();
        }

        public void Cancel()
        {
            // Stopping the coroutine skips the end of Run, so Busy and _run are reset here;
            // objects already moved stay put.
            if (_run != null) StopCoroutine(_run);
            _run = null;
            Busy = false;
            Status = "Cancelled at " + Done + "/" + Total;
            Plugin.Log.LogInfo("[TP] " + Status);
        }

        /// <summary>Moves a grabbable object (the CartFeatures idiom); shield > 0 keeps it from breaking that long.</summary>
        internal static bool Put(PhysGrabObject pgo, Vector3 pos, float shield)
        {
            if (pgo == null) return false;
            var rb = pgo.GetComponent<Rigidbody>();
            // Zeroing velocity keeps the object from carrying its old momentum to the new spot.
            if (rb != null) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
            pgo.Teleport(pos, Quaternion.identity);
            if (shield > 0f) pgo.OverrideIndestructible(shield);
            return true;
        }

        /// <summary>
        /// 0 means no shield, and Put then skips it.
        /// </summary>
        static float Shield() => Cfg.TeleportShield.Value ? Cfg.TeleportShieldSeconds.Value : 0f;

        // Someone is carrying it, or has it in an inventory slot: leave it with them.
        static bool Held(PhysGrabObject pgo)
        {
            var eq = pgo.GetComponent<ItemEquippable>();
            // The "grabbed" field is read through Game.Get.
            return Game.Get<bool>(pgo, "grabbed") || (eq != null && eq.IsEquipped());
        }

        bool CanStart()
        {
            // A second request while one is running is only logged; Status keeps the running job's
            // text.
            if (Busy) { Plugin.Log.LogInfo("[TP] a teleport is already running"); return false; }
            if (!Game.IsHost()) { Status = "Only the host can move things."; return false; }
            return true;
        }

        /// <summary>
        /// mode 0 brings players to me, 1 sends them to the truck, 2 sends them to the extraction;
        /// only limits the move to the listed players, and null means everyone.
        /// </summary>
        public void MovePlayers(int mode, ExtractionPoint target, List<PlayerAvatar> only)
        {
            if (!CanStart()) return;
            if (only != null && only.Count == 0) { Status = "Tick at least one player first."; return; }
            var me = Game.Me();
            var list = (only ?? Game.Players()).Where(p => p != null && (mode != 0 || p != me)).ToList();
            if (mode == 0 && me == null) { Status = "No local player."; return; }
            if (mode == 2 && !Actions.ExSpot(target, out _)) { Status = "No extraction point is open."; return; }
            if (list.Count == 0) { Status = "Nobody to move."; return; }
            string where = mode == 0 ? "you" : mode == 1 ? "the truck" : "the extraction";
            // Cleared so the summary only shows an error from this run.
            Game.LastError = "";
            Begin("Moving players to " + where, list.Count, i =>
            {
                var p = list[i];
                if (mode == 1) return Actions.ToTruck(p, i);
                if (mode == 2) return Actions.ToExtraction(p, target);
                return Game.TeleportPlayer(p, Spawner.FrontSpot(me, i, list.Count), me.transform.rotation, "bring", true);
            }, n => "Moved " + n + " of " + list.Count + " player(s) to " + where
                + (n < list.Count && !string.IsNullOrEmpty(Game.LastError) ? " (last error: " + Game.LastError + ")" : ""));
        }

        /// <summary>Valuables to `to` (a guest's granted request) or to me.</summary>
        public void BringValuables(PlayerAvatar to = null)
        {
            if (!CanStart()) return;
            var receiver = to ?? Game.Me();
            if (!Game.InLevel() || receiver == null) { Status = "Only inside a level, with your own player."; return; }
            var from = receiver.transform.position;
            // Nearest first, so the cap below keeps the closest valuables.
            var list = Game.FindValuables(Plugin.ValuableFilter.Value).Where(v => v != null && !Held(v))
                .OrderBy(v => (v.transform.position - from).sqrMagnitude).ToList();
            int amount = Plugin.ValuableAmount.Value;
            // An amount of 0 or less means no cap; 25 found with an amount of 10 moves the closest
            // 10.
            if (amount > 0 && list.Count > amount) list = list.GetRange(0, amount);
            if (list.Count == 0) { Status = "No valuables to bring."; return; }
            float shield = Shield();
            Begin("Bringing valuables", list.Count, i => Put(list[i], Spawner.FrontSpot(receiver, i, list.Count), shield),
                n => "Brought " + n + " valuable(s) to " + (to == null ? "you" : Game.NameOf(to)));
        }

        public void BringCategories(IEnumerable<string> cats, int dest = 0)
        {
            if (!CanStart()) return;
            var groups = cats.ToList();
            // Distinct, because one object can belong to several groups.
            var list = groups.SelectMany(Extras.FindGroup).Where(o => o != null && !Held(o)).Distinct().ToList();
            // Never put a cart into a cart.
            if (dest == 1) list.RemoveAll(o => o.GetComponent<PhysGrabCart>() != null);
            if (list.Count == 0) { Status = "Nothing to move."; return; }
            Func<int, Vector3> spot = Dest(dest, list.Count);
            if (spot == null) return;
            float shield = Shield();
            Begin("Sending " + string.Join(", ", groups), list.Count, i => Put(list[i], spot(i), shield),
                k => "Sent " + k + " object(s) to " + DestNames[dest]);
        }

        // Where object i goes for the "Send to" chip dest (Me, Cart, Extraction, Scatter, Truck); null sets Status.
        Func<int, Vector3> Dest(int dest, int count)
        {
            var me = Game.Me();
            // A random point within radius r, raised 0.6 m.
            Vector3 Near(Vector3 c, float r) => c + UnityEngine.Random.insideUnitSphere * r + Vector3.up * 0.6f;
            if (dest == 0 || dest == 1)
            {
                if (me == null) { Status = "No local player."; return null; }
                if (dest == 0) return i => Spawner.FrontSpot(me, i, count);
                // The cart nearest to me is used.
                var cart = FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None)
                    .OrderBy(c => (c.transform.position - me.transform.position).sqrMagnitude).FirstOrDefault();
                if (cart == null) { Status = "No cart here."; return null; }
                return i => Near(cart.transform.position, 0.3f);
            }
            if (dest == 2)
            {
                if (!Actions.ExSpot(null, out Vector3 ex)) { Status = "No extraction point is open."; return null; }
                return i => Near(ex, 0.6f);
            }
            if (dest == 3)
            {
                var points = SemiFunc.LevelPointsGetAll();
                if (points == null || points.Count == 0) { Status = "No level points here."; return null; }
                // Each object goes to a random level point, so several objects can share one.
                return i => points[UnityEngine.Random.Range(0, points.Count)].transform.position + Vector3.up * 0.6f;
            }
            // Any other dest number falls through to the truck.
            if (!Game.TruckSpot(out Vector3 truck, out _)) { Status = "No truck here."; return null; }
            return i => Near(truck, 0.6f);
        }

        void Begin(string label, int total, Func<int, bool> step, Func<int, string> result)
        {
            Busy = true; Label = label; Total = total; Done = 0; Status = "";
            _run = StartCoroutine(Run(step, result));
        }

        IEnumerator Run(Func<int, bool> step, Func<int, string> result)
        {
            // The batch size is read once per run; with batch 5 and 12 items, it pauses after 5
            // and 10 but not after 12. The wait uses real time, so the game's time scale doesn't
            // change it.
            int ok = 0, batch = Plugin.ItemsPerBatch.Value;
            while (Done < Total)
            {
                // A step that throws is logged and still counts as attempted.
                try { if (step(Done)) ok++; }
                catch (Exception e) { Plugin.Log.LogWarning("[TP] " + Label + ": " + e.Message); }
                Done++;
                if (Done % batch == 0 && Done < Total) yield return new WaitForSecondsRealtime(Plugin.BatchDelay.Value);
            }
            Busy = false; _run = null;
            Status = result(ok);
            Plugin.Log.LogInfo("[TP] " + Status);
        }
    }
}
