using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>
    /// The patches for what's not a time or a number: ignored players are forgotten by the
    /// AI, and carts count what's in them.
    /// </summary>
    internal static class FeaturePatches
    {
        /// <summary>
        /// Applied catch by catch, and what can't be applied is said — a missing patch is what's
        /// otherwise found in a player's log months later as "this doesn't work".
        /// </summary>
        internal static void Apply(Harmony h)
        {
            // Each patch has its own try, so one failure leaves the rest in place.
            try
            {
            var target = AccessTools.Method(typeof(CosmeticShopMachine), "Update");
            if (target == null) Plugin.Log.LogWarning("Patch skipped (method not found): CosmeticShopMachine.Update");
            else h.Patch(target, postfix: new HarmonyMethod(typeof(FeaturePatches), nameof(TokenPost)));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Patch FAILED: CosmeticShopMachine.Update -> " + e.Message); }
            try
            {
            var target = AccessTools.Method(typeof(ValueScreen), "UpdateValue");
            if (target == null) Plugin.Log.LogWarning("Patch skipped (method not found): ValueScreen.UpdateValue");
            else h.Patch(target, prefix: new HarmonyMethod(typeof(FeaturePatches), nameof(CartScreenPre)));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Patch FAILED: ValueScreen.UpdateValue -> " + e.Message); }
            // The ignored players are taken out wherever enemies ask "who is near?" — before Sight,
            // before the reaction. One place for both the patrol and the chase sets the chase items off:
            // the player's who he ignores is removed from both lists, then he's never on the AI's side.
            PatchOne(h, typeof(SemiFunc), "PlayerGetAllPlayerAvatarWithinRange", null, nameof(HideIgnoredPlayersPost));
            PatchOne(h, typeof(SemiFunc), "PlayerGetAllPlayerAvatarWithinRangeAndVision", null, nameof(HideIgnoredPlayersPost));
            PatchOne(h, typeof(EnemyVision), "VisionTrigger", nameof(VisionTriggerPre), null);
            PatchOne(h, typeof(Enemy), "SetChaseTarget", nameof(ChaseTargetPre), null);
            PatchOne(h, typeof(EnemyDirector), "SetInvestigate", nameof(InvestigatePre), null);
            // "Enemies ignore these players" is built on what the AI sees: he's taken out of the
            // game's player lists for the duration of his own logic, and put back the instant it
            // ends — so nothing else anywhere notices he's still there.
            try
            {
                int covered = 0;
                // This covers every MonoBehaviour in the game assembly whose name starts with
                // "Enemy". Only parameterless Update or FixedUpdate declared on that type itself
                // are patched.
                foreach (var t in typeof(Enemy).Assembly.GetTypes())
                {
                    if (!t.Name.StartsWith("Enemy", StringComparison.Ordinal)) continue;
                    if (!typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                    foreach (var name in new[] { "Update", "FixedUpdate" })
                    {
                        var m = AccessTools.DeclaredMethod(t, name);
                        if (m == null || m.IsAbstract || m.GetParameters().Length != 0) continue;
                        // A finalizer is used rather than a postfix because it runs even when the
                        // method throws. That way the hidden players are always put back.
                        try { h.Patch(m, prefix: new HarmonyMethod(typeof(FeaturePatches), nameof(HideFromBrainPre)), finalizer: new HarmonyMethod(typeof(FeaturePatches), nameof(HideFromBrainFin))); covered++; }
                        catch (Exception e) { Plugin.Log.LogWarning("Patch FAILED: " + t.Name + "." + name + " -> " + e.Message); }
                    }
                }
                Plugin.Log.LogInfo("Monster scripts covered by 'Enemies ignore': " + covered);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Patch FAILED: monster scripts -> " + e.Message); }
            // The last word: whatever still got through to the player — the AI logic didn't ask a list,
            // or asked a different one — is taken away when the damage is applied.
            PatchOne(h, typeof(HurtCollider), "PlayerHurt", nameof(HurtPre), null);
        }

        private static void PatchOne(Harmony h, Type t, string method, string pre, string post)
        {
            try
            {
                var m = AccessTools.Method(t, method);
                if (m == null) { Plugin.Log.LogWarning("Patch skipped (method not found): " + t.Name + "." + method); return; }
                h.Patch(m,
                    prefix: pre == null ? null : new HarmonyMethod(typeof(FeaturePatches), pre),
                    postfix: post == null ? null : new HarmonyMethod(typeof(FeaturePatches), post));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Patch FAILED: " + t.Name + "." + method + " -> " + e.Message); }
        }

        internal static void HideIgnoredPlayersPost(ref List<PlayerAvatar> __result)
        {
            try
            {
                // The list the game returned is edited in place, so the caller never sees ignored
                // players.
                if (__result == null || __result.Count == 0 || !PlayerPowers.AnyIgnored()) return;
                __result.RemoveAll(PlayerPowers.Ignored);
            }
            catch { }
        }

        internal static bool VisionTriggerPre(PlayerAvatar player)
        {
            try { if (PlayerPowers.AnyIgnored() && PlayerPowers.Ignored(player)) return false; } catch { }
            return true;
        }

        internal static bool ChaseTargetPre(PlayerAvatar playerAvatar)
        {
            try { if (PlayerPowers.AnyIgnored() && PlayerPowers.Ignored(playerAvatar)) return false; } catch { }
            return true;
        }

        /// <summary>Keeps the AI's noise chasing off a player he ignores — a box dropped, a door slammed next to them.</summary>
        internal static bool InvestigatePre(Vector3 position, float radius)
        {
            try
            {
                // Noises with a radius above 12 are always investigated. Smaller ones within 3
                // units of an ignored player (squared distance under 9) are dropped.
                if (radius > 12f || !PlayerPowers.AnyIgnored()) return true;
                foreach (var p in Game.Players())
                {
                    if (p == null || !PlayerPowers.Ignored(p)) continue;
                    if ((p.transform.position - position).sqrMagnitude < 9f) return false; // he made the noise
                }
            }
            catch { }
            return true;
        }

        private static int _hideFrame = -1;
        private static bool _hideAny;

        /// <summary>
        /// Takes the ignored players out of GameDirector.PlayerList — the AI's own list — for exactly
        /// the length of one of his own thinking steps. The list keeps the same members and the
        /// same order once he's put back, and a step that throws is still put back.
        /// </summary>
        internal static void HideFromBrainPre(ref List<KeyValuePair<int, PlayerAvatar>> __state)
        {
            __state = null;
            try
            {
                // AnyIgnored is evaluated once per frame and reused by every monster's Update in
                // that frame.
                if (_hideFrame != Time.frameCount) { _hideFrame = Time.frameCount; _hideAny = PlayerPowers.AnyIgnored(); }
                if (!_hideAny) return;
                var gd = GameDirector.instance;
                if (gd == null || gd.PlayerList == null) return;
                var list = gd.PlayerList;
                // Walking backwards keeps RemoveAt from shifting indices not yet visited.
                // Insert(0) leaves __state in ascending index order.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (list[i] == null || !PlayerPowers.Ignored(list[i])) continue;
                    if (__state == null) __state = new List<KeyValuePair<int, PlayerAvatar>>();
                    __state.Insert(0, new KeyValuePair<int, PlayerAvatar>(i, list[i]));
                    list.RemoveAt(i);
                }
            }
            catch { }
        }

        internal static void HideFromBrainFin(List<KeyValuePair<int, PlayerAvatar>> __state)
        {
            if (__state == null) return;
            try
            {
                var list = GameDirector.instance.PlayerList;
                // Reinserting in ascending order restores each position. Removing B and D from
                // [A,B,C,D] leaves [A,C]. B goes back at 1, then D at 3. Min keeps the index in
                // range if the list shrank meanwhile.
                foreach (var kv in __state) list.Insert(Mathf.Min(kv.Key, list.Count), kv.Value);
            }
            catch { }
        }

        /// <summary>Every hit from a monster goes through here before anything else — a tick, a grab, a throw.</summary>
        internal static bool HurtPre(HurtCollider __instance, PlayerAvatar _player)
        {
            try
            {
                // Only hits with an enemyHost are blocked, so other damage still reaches an
                // ignored player.
                if (_player != null && __instance != null && __instance.enemyHost != null
                    && PlayerPowers.AnyIgnored() && PlayerPowers.Ignored(_player)) return false;
            }
            catch { }
            return true;
        }


        /// <summary>A cart: inside the cart screen, the value stored in it is added.</summary>
        internal static void CartScreenPre(ValueScreen __instance, ref int __0)
        {
            try
            {
                // __0 is the value UpdateValue is about to show. Adding in a prefix makes the
                // screen display the banked amount too.
                if (!Rules.CartStorage.Value || __instance == null || !Game.IsHost()) return;
                var cart = __instance.GetComponentInParent<PhysGrabCart>();
                if (cart == null) return;
                float bank = Round.BankedFor(cart);
                // A bank under 1 is left out. Otherwise it is rounded, e.g. 2.6 adds 3.
                if (bank >= 1f) __0 += Mathf.RoundToInt(bank);
            }
            catch { }
        }

        /// <summary>The shop machine's own timer, speeded up in steps.</summary>
        internal static void TokenPost(CosmeticShopMachine __instance)
        {
            try
            {
                float s = Cfg.TokenSpeed.Value;
                // At speed 1.01 or below nothing changes. Above that, (s - 1) * deltaTime more is
                // taken off the timer each frame after the machine's own Update: at s = 3, that is
                // 2 * deltaTime extra.
                if (s <= 1.01f || __instance == null || !Game.IsHost()) return;
                float left = Game.Get<float>(__instance, "stateTimer", 0f);
                if (left <= 0f) return;
                Game.Set(__instance, "stateTimer", left - Time.deltaTime * (s - 1f));
            }
            catch { }
        }
    }
}
