/*
 * Drives one cart at a time. Each frame it sets the cart rigidbody's horizontal velocity toward a
 * target: the local player, the truck spot or an extraction point. It does this until the cart is
 * within an arrival radius, makes no progress for the timeout, or loses its target. Press starts a
 * job or toggles it off, Tick calls Keys and then Drive, and End halts the cart and resets the
 * shared state. OpenExtraction first opens its point, then drives like ToExtraction. Status,
 * DrivenCart and DrivenSpeed are public state, and DrawHud shows Status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>The cart runner: drives a cart to you, to an extraction point or to the truck.</summary>
    internal static class Autopilot
    {
        internal enum Job { ToPlayer, ToExtraction, ToTruck, OpenExtraction }
        internal static PhysGrabCart DrivenCart;
        internal static float DrivenSpeed;
        internal static string Status = "idle";

        /// <summary>
        /// null means idle. DrivenCart is set together with it in Press and cleared together with
        /// it in End.
        /// </summary>
        private static Job? _job;
        /// <summary>
        /// A chosen cart that has left the level is ignored by Press and counts as 0 in
        /// SelectedNumber.
        /// </summary>
        private static PhysGrabCart _selected;
        private static ExtractionPoint _target;
        private static int _number;
        /// <summary>
        /// _best is the smallest horizontal distance reached so far, and _progressAt is when it
        /// last improved. Drive uses both to give up on a stuck job.
        /// </summary>
        private static float _best, _progressAt;
        private static GUIStyle _hudStyle;

        internal static bool IsActive(Job j) => _job == j && DrivenCart != null;

        // Stable order, numbered from 1 in the menu.
        internal static List<PhysGrabCart> Carts()
        {
            // Sorting by instance id keeps the numbers the same between calls within a level. Any
            // exception gives an empty list.
            try { return UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None).Where(c => c != null).OrderBy(c => c.GetInstanceID()).ToList(); }
            catch (Exception e) { Plugin.Log.LogWarning("[AUTO] carts: " + e.Message); return new List<PhysGrabCart>(); }
        }

        /// <summary>
        /// A cart that is no longer listed gives IndexOf -1, which shows as 0, the same as no
        /// choice.
        /// </summary>
        internal static int SelectedNumber() => _selected == null ? 0 : Carts().IndexOf(_selected) + 1;

        internal static string Select(int n)
        {
            var carts = Carts();
            // n counts from 1, so the valid range is 1 to the number of carts.
            if (n < 1 || n > carts.Count) return "No cart " + n + " in this level.";
            _selected = carts[n - 1];
            return "Cart " + n + " chosen";
        }

        internal static string Press(Job j)
        {
            if (!Cfg.AutopilotEnabled.Value) return "Switch 'Cart runner' on first.";
            if (!Game.IsHost()) return "Only the host can drive carts.";
            // Pressing the job that is running stops it, so each key works as a toggle.
            if (IsActive(j)) { Stop("stopped"); return "Stopped"; }
            try
            {
                var carts = Carts();
                var me = Game.Me();
                // The chosen cart is used while it still exists. Otherwise the cart nearest the
                // local player is used, or the first listed cart when there is no local player.
                PhysGrabCart cart = _selected != null && carts.Contains(_selected) ? _selected
                    : me == null ? carts.FirstOrDefault()
                    : carts.OrderBy(c => Vector3.Distance(c.transform.position, me.transform.position)).FirstOrDefault();
                if (cart == null) return "No cart in this level.";
                if (j == Job.ToPlayer && me == null) return "No local player.";
                if (j == Job.ToTruck && !Game.TruckSpot(out _, out _)) return "No truck here.";
                _target = null;
                if (j == Job.ToExtraction || j == Job.OpenExtraction)
                {
                    var list = Round.Extractions();
                    // An extraction that is already Current wins. Otherwise Round.NextIdle picks
                    // one, and the furthest option decides how.
                    var e = list.FirstOrDefault(x => x.Current) ?? Round.NextIdle(list, Cfg.CartExtractionFurthest.Value);
                    if (e == null) return "No extraction point to drive to.";
                    // A point that fails to open returns here, before Stop, so a job already
                    // running carries on.
                    if (j == Job.OpenExtraction && !e.Current && !Round.Open(e.Point, out string why))
                    {
                        Status = "could not open point " + e.Number + ": " + why;
                        return "Could not open it: " + why;
                    }
                    _target = e.Point;
                }
                // The previous job is ended first so its cart is halted before the state moves to
                // the new cart.
                if (DrivenCart != null) Stop("another job");
                _job = j;
                DrivenCart = cart;
                _number = carts.IndexOf(cart) + 1;
                // Starting at MaxValue makes the first driven frame count as progress, which
                // starts the stuck timer fresh.
                _best = float.MaxValue;
                _progressAt = Time.time;
                Status = "cart " + _number + ": " + What(j);
                Plugin.Log.LogInfo("[AUTO] " + Status);
                return "Cart " + _number + ": " + What(j);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[AUTO] press: " + e.Message); return "Failed (see the log)"; }
        }

        /// <summary>
        /// OpenExtraction falls into the last case, so both extraction jobs show as "going to the
        /// extraction".
        /// </summary>
        private static string What(Job j) =>
            j == Job.ToPlayer ? "coming to you" : j == Job.ToTruck ? "going to the truck" : "going to the extraction";

        internal static void Stop(string why) => End("stopped: " + why);

        private static void End(string status)
        {
            try
            {
                // The velocity is zeroed so a stopped cart does not coast on with the last speed
                // Drive gave it.
                var rb = DrivenCart != null ? DrivenCart.GetComponent<Rigidbody>() : null;
                if (rb != null) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
            }
            catch { }
            // This logs only when a job was running, so repeated stops stay quiet.
            if (_job != null) Plugin.Log.LogInfo("[AUTO] " + status);
            _job = null;
            _target = null;
            DrivenCart = null;
            DrivenSpeed = 0f;
            Status = status;
        }

        // Keys and driving, once a frame from Plugin.Update.
        internal static void Tick()
        {
            try
            {
                // Turning Cart runner off or losing host rights stops a running job and records
                // the reason in Status.
                if (!Cfg.AutopilotEnabled.Value || !Game.IsHost())
                {
                    if (_job != null) Stop(Cfg.AutopilotEnabled.Value ? "not host" : "Cart runner is off");
                    return;
                }
                Keys();
                if (_job != null) Drive();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[AUTO] tick: " + e.Message); Stop("error"); }
        }

        private static void Keys()
        {
            // Only one job key is taken per frame, in this order, and each goes through Press, so
            // it toggles too.
            Job? j = Plugin.Pressed(Cfg.KeyCartToMe) ? Job.ToPlayer : Plugin.Pressed(Cfg.KeyCartToExtraction) ? Job.ToExtraction
                : Plugin.Pressed(Cfg.KeyCartToTruck) ? Job.ToTruck : Plugin.Pressed(Cfg.KeyCartOpenExtraction) ? Job.OpenExtraction : (Job?)null;
            if (j != null) Plugin.Log.LogInfo("[AUTO] key: " + Press(j.Value));
            if (Plugin.Pressed(Cfg.KeyCartSelect))
            {
                int count = Carts().Count;
                // This cycles through the carts: with 3 carts, no choice picks 1, then 2, then 3,
                // then 1 again.
                Plugin.Log.LogInfo("[AUTO] key: " + (count == 0 ? "No cart in this level." : Select(SelectedNumber() % count + 1)));
            }
        }

        private static void Drive()
        {
            // A cart destroyed mid-job compares equal to null in Unity, which ends the job.
            if (DrivenCart == null) { Stop("the cart is gone"); return; }
            Vector3 to;
            float near;
            string where;
            switch (_job.Value)
            {
                case Job.ToPlayer:
                    var me = Game.Me();
                    if (me == null) { Stop("no local player"); return; }
                    to = me.transform.position; near = 2f; where = "you";
                    break;
                case Job.ToTruck:
                    if (!Game.TruckSpot(out to, out _)) { Stop("no truck"); return; }
                    near = 1.5f; where = "the truck";
                    break;
                default:
                    if (_target == null) { Stop("the extraction point is gone"); return; }
                    to = _target.transform.position; near = 1f; where = "the extraction";
                    break;
            }
            var rb = DrivenCart.GetComponent<Rigidbody>();
            if (rb == null) { Stop("the cart has no body"); return; }
            Vector3 d = to - DrivenCart.transform.position;
            // Height is ignored, so a target on a different floor counts only by its horizontal
            // distance.
            d.y = 0f;
            float dist = d.magnitude;
            // The arrival radius is 2 m for you, 1.5 m for the truck and 1 m for an extraction.
            if (dist <= near) { End("cart " + _number + " arrived at " + where); return; }
            // Progress is the best distance so far; a job that gains nothing for the timeout gives up.
            if (dist < _best - 0.25f) { _best = dist; _progressAt = Time.time; }
            else if (Time.time - _progressAt > Cfg.AutopilotStuckTimeout.Value) { Stop("stuck"); return; }
            // Only a gain of more than 0.25 m counts as progress: from a best of 10 m, reaching
            // 9.8 m does not reset the timer, but 9.7 m does.
            float speed = Cfg.AutopilotSpeed.Value;
            // The speed is capped so one frame cannot overshoot: at 3 m/s, 0.02 m away and a 0.016
            // s frame, the speed is 1.25 m/s. The 0.001 floor avoids dividing by a zero delta.
            Vector3 v = d / dist * Mathf.Min(speed, dist / Mathf.Max(Time.deltaTime, 0.001f));
            // The vertical velocity is kept, so gravity and slopes still act on the cart.
            rb.linearVelocity = new Vector3(v.x, rb.linearVelocity.y, v.z);
            // This reports the configured speed, not the capped speed set above.
            DrivenSpeed = speed;
        }

        // A small box at the top while a job runs; called on every GUI event.
        internal static void DrawHud(Action<Rect, Color, int> fill)
        {
            try
            {
                if (_job == null || !Cfg.AutopilotEnabled.Value) return;
                // The style is built lazily inside the GUI call, because GUI.skin can only be read
                // during Unity's GUI events.
                if (_hudStyle == null) _hudStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                _hudStyle.normal.textColor = new Color(1f, 0.9f, 0.4f);
                // A 400 by 30 box, centred horizontally and 10 px from the top. The fill callback
                // draws its background with the given colour and the value 8.
                var r = new Rect(Screen.width * 0.5f - 200f, 10f, 400f, 30f);
                fill(r, new Color(0f, 0f, 0f, 0.62f), 8);
                GUI.Label(r, "Cart runner: " + Status, _hudStyle);
            }
            catch { }
        }
    }
}
