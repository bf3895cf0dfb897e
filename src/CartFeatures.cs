using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>
    /// Host-side cart behaviour. Crush and rescue run from periodic ticks, and leaver items run
    /// from a Photon callback.
    /// </summary>
    internal static class CartFeatures
    {
        /// <summary>
        /// Last seen position per cart instance id, used to estimate speed. Entries are removed
        /// by the clear when crushing stops running, and when a cart is sent back to the truck.
        /// </summary>
        private static readonly Dictionary<int, Vector3> _lastCartPos = new Dictionary<int, Vector3>();
        private static float _lastCrush;
        private static float _lastRescue;

        // ------------------------------------------------------------ crush by cart
        internal static void CrushTick()
        {
            try
            {
                bool insideOn = Cfg.CartCrushInside != null && Cfg.CartCrushInside.Value;
                bool impactOn = Cfg.CartCrushImpact != null && Cfg.CartCrushImpact.Value;
                // The stored positions are cleared while crushing is off, not host or out of a
                // level. Otherwise the first tick afterwards would measure speed against a stale
                // position.
                if ((!insideOn && !impactOn) || !Game.IsHost() || !Game.InLevel())
                {
                    if (_lastCartPos.Count > 0) _lastCartPos.Clear();
                    return;
                }
                // Runs at most every 0.2 s of unscaled time. Speed below divides by the real gap
                // since the last tick, so a late tick does not make the figure run high.
                float gap = Time.unscaledTime - _lastCrush;
                if (gap < 0.2f) return;
                _lastCrush = Time.unscaledTime;

                PhysGrabCart[] carts = UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None);
                if (carts == null || carts.Length == 0) return;
                EnemyDirector ed = EnemyDirector.instance;
                if (ed == null || ed.enemiesSpawned == null) return;

                foreach (PhysGrabCart cart in carts)
                {
                    if (cart == null) continue;
                    int cid = cart.GetInstanceID();
                    Vector3 cp = cart.transform.position;
                    float speed = 0f;
                    Vector3 prev;
                    // Moving 0.6 m in a 0.2 s gap reads as 0.6 / 0.2 = 3 m/s. A cart seen for the
                    // first time reads 0, so it cannot crush by impact on that tick.
                    if (_lastCartPos.TryGetValue(cid, out prev)) speed = (cp - prev).magnitude / gap;
                    _lastCartPos[cid] = cp;
                    // a cart we are driving ourselves physically jumps across the gap
                    // between our ticks, so read its commanded speed too
                    if (impactOn && cart == Autopilot.DrivenCart) speed = Mathf.Max(speed, Autopilot.DrivenSpeed);

                    // ids of PhysGrabObjects loaded in this cart
                    HashSet<int> loaded = null;
                    // The loaded set stays null when inside-crushing is off or itemsInCart can't
                    // be read, and then the inside check is skipped for this cart.
                    if (insideOn)
                    {
                        List<PhysGrabObject> items =
                            Game.Get<List<PhysGrabObject>>(cart, "itemsInCart", null);
                        if (items != null)
                        {
                            loaded = new HashSet<int>();
                            foreach (PhysGrabObject it in items) if (it != null) loaded.Add(it.GetInstanceID());
                        }
                    }

                    // Iterates over a copy, so changes to enemiesSpawned during the loop don't
                    // break enumeration.
                    foreach (EnemyParent parent in ed.enemiesSpawned.ToList())
                    {
                        if (parent == null) continue;
                        Enemy enemy = null;
                        // Includes inactive children. A lookup failure just skips this enemy.
                        try { enemy = parent.GetComponentInChildren<Enemy>(true); } catch { }
                        if (enemy == null) continue;
                        Transform t = enemy.transform;
                        if (t == null) continue;

                        bool kill = false;
                        if (insideOn && loaded != null)
                        {
                            // An enemy counts as inside the cart when its PhysGrabObject is one of
                            // the cart's loaded items.
                            PhysGrabObject pgo = enemy.GetComponentInParent<PhysGrabObject>();
                            if (pgo != null && loaded.Contains(pgo.GetInstanceID())) kill = true;
                        }
                        // The threshold has a 0.1 floor, so a zero or negative setting never
                        // crushes near a standing cart. Impact is only checked if the enemy was
                        // not already killed for being inside.
                        if (!kill && impactOn && speed > Mathf.Max(0.1f, Cfg.CartCrushSpeed.Value))
                        {
                            // The distance is measured from the cart's pivot within 1.5 m,
                            // compared squared.
                            if ((t.position - cp).sqrMagnitude < (1.5f * 1.5f)) kill = true;
                        }
                        if (!kill) continue;

                        try
                        {
                            EnemyHealth eh = enemy.GetComponentInChildren<EnemyHealth>(true);
                            if (eh != null)
                            {
                                // A fixed 99999 damage with no direction.
                                eh.Hurt(99999, Vector3.zero);
                                Plugin.Log.LogInfo("[CART] crushed a monster (" + (loaded != null && insideOn ? "in the bin" : "run over") + ")");
                            }
                        }
                        catch (Exception ex) { Plugin.Log.LogWarning("[CART] crush: " + ex.Message); }
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[CART] crush tick: " + ex.Message); }
        }

        // ------------------------------------------------------------ rescue

        /// <summary>Should this destroyed object be sent to the truck instead?</summary>
        internal static bool ShouldRescue(PhysGrabObject pgo)
        {
            try
            {
                // Host only, and never in the shop. Any exception below means "don't rescue", so
                // the object is destroyed normally.
                if (Cfg.CartRescue == null || !Cfg.CartRescue.Value || !Game.IsHost()) return false;
                if (pgo == null) return false;
                if (SemiFunc.RunIsShop()) return false;
                // this only triggers on carts/vehicles
                return pgo.GetComponent<PhysGrabCart>() != null || IsVehicle(pgo.gameObject);
            }
            catch { return false; }
        }

        /// <summary>
        /// Vehicles are recognised only by lowercased substrings of the GameObject name.
        /// </summary>
        private static bool IsVehicle(GameObject go)
        {
            if (go == null) return false;
            string n = go.name.ToLowerInvariant();
            return n.Contains("hauler") || n.Contains("scout") || n.Contains("semiscooter") || n.Contains("vehicle");
        }

        /// <summary>Teleport a PhysGrabObject to the truck. Returns true if it worked.</summary>
        internal static bool SendToTruck(PhysGrabObject pgo)
        {
            try
            {
                if (pgo == null) return false;
                Vector3 pos;
                Quaternion rot;
                if (!Game.TruckSpot(out pos, out rot)) return false;
                // The spot is scattered up to 0.6 m in any direction, then lifted 0.6 m. The truck
                // rotation is not used, and the object lands upright.
                pos += UnityEngine.Random.insideUnitSphere * 0.6f;
                pos.y += 0.6f;

                Rigidbody rb = pgo.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // Leftover velocity is cleared before teleporting, so the object doesn't keep
                    // its fall speed at the truck.
                    rb.linearVelocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
                pgo.Teleport(pos, Quaternion.identity);
                // A cart's old spot is forgotten, so the jump is not read as speed by the crush tick.
                PhysGrabCart cart = pgo.GetComponent<PhysGrabCart>();
                if (cart != null) _lastCartPos.Remove(cart.GetInstanceID());
                // A 4 s indestructible window. If it fails, the teleport still counts as done.
                try { pgo.OverrideIndestructible(4f); } catch { }
                Plugin.Log.LogInfo("[CART] rescued '" + pgo.name + "' back to the truck");
                return true;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[CART] rescue: " + ex.Message); return false; }
        }

        /// <summary>Safety net: a cart that somehow falls out of the level gets sent back.</summary>
        internal static void RescueTick()
        {
            try
            {
                if (Cfg.CartRescue == null || !Cfg.CartRescue.Value || !Game.IsHost() || !Game.InLevel()) return;
                if (SemiFunc.RunIsShop()) return;
                // Checks at most once per second.
                if (Time.unscaledTime - _lastRescue < 1f) return;
                _lastRescue = Time.unscaledTime;

                PhysGrabCart[] carts = UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None);
                foreach (PhysGrabCart cart in carts)
                {
                    if (cart == null) continue;
                    PhysGrabObject pgo = cart.GetComponent<PhysGrabObject>();
                    if (pgo == null) continue;
                    // well below the map = it has left it
                    if (cart.transform.position.y < -40f) SendToTruck(pgo);
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[CART] rescue tick: " + ex.Message); }
        }

        /// <summary>
        /// Items a player had equipped when they left are put next to the
        /// truck.
        /// </summary>
        internal static void ReturnItemsOf(Player leaver)
        {
            try
            {
                // Host only, and skipped in the shop.
                if (Cfg.CartReturnLeaver == null || !Cfg.CartReturnLeaver.Value || !Game.IsHost()) return;
                if (SemiFunc.RunIsShop()) return;
                if (leaver == null) return;
                Vector3 pos;
                Quaternion rot;
                if (!Game.TruckSpot(out pos, out rot)) return;

                int done = 0;
                foreach (ItemEquippable e in UnityEngine.Object.FindObjectsByType<ItemEquippable>(FindObjectsSortMode.None))
                {
                    if (e == null || !e.IsEquipped()) continue;
                    PlayerAvatar owner = null;
                    try { owner = e.GetOwnerPlayerAvatar(); } catch { }
                    if (owner == null) continue;
                    PhotonView view = owner.GetComponent<PhotonView>();
                    // Items are matched to the leaver by Photon actor number through the owner
                    // avatar's PhotonView, so items with no avatar owner are left alone.
                    if (view == null || view.Owner == null || view.Owner.ActorNumber != leaver.ActorNumber) continue;

                    PhysGrabObject pgo = e.GetComponent<PhysGrabObject>() ?? e.GetComponentInParent<PhysGrabObject>();
                    if (pgo == null) continue;
                    // Horizontal scatter up to 0.8 m. The height always ends up exactly 0.8 m
                    // above the truck spot, because y is overwritten.
                    Vector3 np = pos + UnityEngine.Random.insideUnitSphere * 0.8f;
                    np.y = pos.y + 0.8f;
                    try
                    {
                        pgo.Teleport(np, Quaternion.identity);
                        pgo.OverrideIndestructible(4f);
                        // Only successful teleports are counted. Failures are skipped silently.
                        done++;
                    }
                    catch { }
                }
                if (done > 0) Plugin.Log.LogInfo("[CART] returned " + done + " item(s) of a player who left, at the truck");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[CART] leaver items: " + ex.Message); }
        }
    }

    /// <summary>
    /// Handlers are bound by method name strings in Apply, so renaming one leaves its patch
    /// unapplied with only a warning.
    /// </summary>
    internal static class CartPatches
    {
        internal static void Apply(Harmony h)
        {
            // A prefix returning false skips the game's destroy, which happens only for rescued
            // carts and vehicles.
            Try(h, typeof(PhysGrabObjectImpactDetector), "DestroyObject", "DestroyPre", null);
            // put the equipped items of a player who left back at the truck
            Try(h, typeof(NetworkManager), "OnPlayerLeftRoom", null, "LeftPost");
            // raise the in-level haul goal by the haul bonus
            Try(h, typeof(RoundDirector), "Update", null, "HaulPost");
            // HaulPost adds the bonus on every call of both methods. Totals stay right only if
            // each patched method sets these fields fresh before the postfix.
            Try(h, typeof(RoundDirector), "HaulCheck", null, "HaulPost");
            // settle the counted value before the haul list is destroyed
            Try(h, typeof(ExtractionPoint), "DestroyTheFirstPhysObjectsInHaulList", "PayPre", null);
            // The counted value is paid before either haul-list destroy runs.
            Try(h, typeof(ExtractionPoint), "DestroyAllPhysObjectsInHaulList", "PayPre", null);
            // a pocket cart keeps its load in the inventory slot
            Try(h, typeof(PhysGrabCart), "PocketSet", "PocketPre", "PocketPost");
            // hauler caps
            Try(h, typeof(ItemVehicle), "CanStore", "HaulerPre", null);
        }

        private static readonly Dictionary<int, List<PhysGrabObject>> _pocketLoad = new Dictionary<int, List<PhysGrabObject>>();

        // Into a slot with CartPocket on: the load is put away with the cart instead of being left behind.
        internal static void PocketPre(PhysGrabCart __instance, bool inSlot)
        {
            try
            {
                if (!inSlot || __instance == null || !Cfg.CartPocket.Value || !Game.IsHost()) return;
                List<PhysGrabObject> load = __instance.itemsInCart.Where(o => o != null).ToList();
                foreach (PhysGrabObject o in load) o.gameObject.SetActive(false);
                _pocketLoad[__instance.GetInstanceID()] = load;
                if (load.Count > 0) Plugin.Log.LogInfo("[CART] pocketed a cart with " + load.Count + " thing(s) in it");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[CART] pocket: " + e.Message); }
        }

        // Out of the slot: what was put away comes back out in the cart, even if the switch went off meanwhile.
        internal static void PocketPost(PhysGrabCart __instance, bool inSlot)
        {
            try
            {
                if (inSlot || __instance == null || !_pocketLoad.TryGetValue(__instance.GetInstanceID(), out List<PhysGrabObject> load)) return;
                _pocketLoad.Remove(__instance.GetInstanceID());
                Vector3 at = __instance.transform.position;
                for (int i = 0; i < load.Count; i++)
                {
                    if (load[i] == null) continue;
                    load[i].gameObject.SetActive(true);
                    // side by side, inside the cart
                    load[i].Teleport(at + new Vector3((i % 3 - 1) * 0.25f, 0.2f, (i / 3 % 3 - 1) * 0.25f), Quaternion.identity);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[CART] unpocket: " + e.Message); }
        }

        // Hauler caps: the value cap (K = thousands, 0 = none) counts always; with "no cap" on, the valuables
        // the mode picks skip the vehicle's own limits (big ones are what the valuables filter calls big).
        internal static bool HaulerPre(ItemVehicle __instance, ValuableObject v, ref bool __result)
        {
            try
            {
                if (__instance == null || v == null || !Game.IsHost()) return true;
                int maxK = Cfg.HaulerMaxK.Value;
                float total = __instance.stored.Where(s => s != null).Sum(s => s.dollarValueCurrent) + v.dollarValueCurrent;
                if (maxK > 0 && total > maxK * 1000f) { __result = false; return false; }
                if (!Cfg.HaulerUnlimited.Value) return true;
                bool big = v.volumeType > ValuableObject.Volume.Medium;
                string mode = Cfg.HaulerMode.Value;
                // Small only: big loot keeps the vehicle's own limits. Big only: small loot is refused.
                if (mode == "SmallOnly" && big) return true;
                __result = mode == "All" || mode == "SmallOnly" || big;
                return false;
            }
            catch { return true; }
        }

        // add the haul bonus on top of the current haul and its goal
        internal static void HaulPost(ref int ___currentHaul, ref int ___currentHaulMax)
        {
            // Harmony injects the private fields currentHaul and currentHaulMax through the
            // triple-underscore names, so they must match the field names exactly.
            try
            {
                int bonus = Round.HaulBonus;
                // A zero or negative bonus leaves both values untouched.
                if (bonus <= 0) return;
                ___currentHaul += bonus;
                ___currentHaulMax += bonus;
            }
            catch { }
        }

        /// <summary>
        /// Errors are swallowed so the game's own method always runs.
        /// </summary>
        internal static void PayPre() { try { Round.PayCounted(); } catch { } }

        private static void Try(Harmony h, Type t, string method, string pre, string post)
        {
            try
            {
                System.Reflection.MethodInfo m = AccessTools.Method(t, method);
                // A missing method only logs a warning, so the other patches still apply.
                if (m == null) { Plugin.Log.LogWarning("Patch skipped (method not found): " + t.Name + "." + method); return; }
                h.Patch(m,
                    prefix: pre == null ? null : new HarmonyMethod(typeof(CartPatches), pre),
                    postfix: post == null ? null : new HarmonyMethod(typeof(CartPatches), post));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Patch FAILED: " + t.Name + "." + method + " -> " + e.Message); }
        }

        /// <summary>
        /// Returns false, skipping the destroy, only when the teleport succeeded. Any failure falls
        /// back to the normal destroy.
        /// </summary>
        internal static bool DestroyPre(PhysGrabObjectImpactDetector __instance)
        {
            try
            {
                if (__instance == null) return true;
                PhysGrabObject pgo = __instance.GetComponent<PhysGrabObject>() ?? __instance.GetComponentInParent<PhysGrabObject>();
                if (!CartFeatures.ShouldRescue(pgo)) return true;
                if (CartFeatures.SendToTruck(pgo)) return false;   // rescued, do not destroy
                return true;
            }
            catch { return true; }
        }

        /// <summary>
        /// The parameter name must match the patched method's argument name for Harmony to pass it
        /// in.
        /// </summary>
        internal static void LeftPost(Player otherPlayer)
        {
            try { CartFeatures.ReturnItemsOf(otherPlayer); } catch { }
        }
    }
}
