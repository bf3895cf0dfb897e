/*
 * Host-side player protections are kept as sets of steam ids and applied by periodic ticks, each
 * throttled on unscaled time by its own timestamp. VisionTick mirrors the ignore set into the
 * enemy director's debugNoVision list, IgnoreTick pulls enemies off ignored targets, and
 * SafetyTick undoes health loss near carts and cancels tumbling. FeatureRunner polls hotkeys every
 * frame, runs its 0.2 s group (including VisionTick and IgnoreTick) and its 1 s group from
 * accumulated unscaled delta time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LobbyWarden;

/// <summary>Per-steam-id powers affecting another player, or everyone.</summary>
internal static class PlayerPowers
{
    /// <summary>
    /// Each set holds steam ids; the ticks read membership on every pass, so adding or removing an
    /// id takes effect on the next tick.
    /// </summary>
    internal static readonly HashSet<string> NoTumble = new HashSet<string>();
    internal static readonly HashSet<string> CartSafe = new HashSet<string>();
    internal static readonly HashSet<string> EnemiesIgnore = new HashSet<string>();

    private static float _lastSafe;
    private static float _lastVision;
    private static float _lastIgnore;
    /// <summary>
    /// Last recorded health per steam id, the baseline SafetyTick heals back up to.
    /// </summary>
    private static readonly Dictionary<string, int> _lastHp = new Dictionary<string, int>();
    /// <summary>
    /// Names VisionTick itself inserted into debugNoVision, so it only ever removes its own
    /// entries.
    /// </summary>
    private static readonly HashSet<string> _ownedByUs = new HashSet<string>();

    internal static void VisionTick()
    {
        try
        {
            if (!Game.IsHost() || !Game.InLevel()) return;
            // Unscaled time keeps the once-per-second pace independent of the game's time scale.
            if (Time.unscaledTime - _lastVision < 1f) return;
            _lastVision = Time.unscaledTime;

            var d = EnemyDirector.instance;
            if (d == null) return;
            var list = Game.Get<List<string>>(d, "debugNoVision", null);
            if (list == null) return;

            // Only names this class puts in the list are recorded, so the next passes know which
            // names to take back out.
            foreach (var name in EnemiesIgnore)
                if (!list.Contains(name)) { list.Add(name); _ownedByUs.Add(name); }

            // Takes out names this class added that have since left EnemiesIgnore; names put there
            // by other code are not in _ownedByUs and stay. If A is added, then dropped from
            // EnemiesIgnore, the next pass removes A here.
            list.RemoveAll(name => _ownedByUs.Contains(name) && !EnemiesIgnore.Contains(name));
            // Must follow RemoveAll: pruning the ownership record first would leave the stale name
            // in the list for good.
            _ownedByUs.RemoveWhere(name => !EnemiesIgnore.Contains(name));
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[VISION] " + ex.Message); }
    }

    /// <summary>
    /// True on the host when any id is ignored or NoAggro is on.
    /// </summary>
    internal static bool AnyIgnored() => Game.IsHost()
        && (EnemiesIgnore.Count > 0 || Powers.NoAggro);

    internal static bool Ignored(PlayerAvatar p)
    {
        try
        {
            if (p == null) return false;
            // NoAggro only covers the local player.
            if (Powers.NoAggro && Game.IsLocal(p)) return true;
            // Any exception counts as not ignored.
            return EnemiesIgnore.Count > 0 && EnemiesIgnore.Contains(Extras.SteamId(p));
        }
        catch { return false; }
    }

    internal static void IgnoreTick()
    {
        try
        {
            if (!AnyIgnored() || !Game.InLevel()) return;
            // Runs at most every 0.5 s.
            if (Time.unscaledTime - _lastIgnore < 0.5f) return;
            _lastIgnore = Time.unscaledTime;

            var director = EnemyDirector.instance;
            if (director == null || director.enemiesSpawned == null) return;

            // Iterates a copy so changes to enemiesSpawned during the loop cannot break
            // enumeration.
            foreach (var parent in director.enemiesSpawned.ToList())
            {
                if (parent == null || !Game.Get<bool>(parent, "Spawned", true)) continue;
                var e = Game.Get<Enemy>(parent, "Enemy", null);
                if (e == null) continue;
                var target = Game.Get<PlayerAvatar>(e, "TargetPlayerAvatar", null);
                if (!Ignored(target)) continue;

                // Only pursuit-like states are interrupted; an enemy in any other state is left
                // alone.
                if (e.CurrentState == EnemyState.Chase || e.CurrentState == EnemyState.ChaseBegin
                    || e.CurrentState == EnemyState.ChaseSlow || e.CurrentState == EnemyState.Investigate
                    || e.CurrentState == EnemyState.Sneak)
                {
                    // Repeated every half second while the target stays ignored, so the chase
                    // keeps being cut off.
                    e.DisableChase(3f);
                    e.CurrentState = EnemyState.ChaseEnd;
                }
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[IGNORE] " + ex.Message); }
    }

    internal static void SafetyTick()
    {
        try
        {
            if (!Game.IsHost()) return;
            // With nobody protected the readings are dropped, so re-enabling later starts from
            // fresh health values instead of stale ones.
            if (NoTumble.Count == 0 && CartSafe.Count == 0) { _lastHp.Clear(); return; }
            if (Time.unscaledTime - _lastSafe < 0.2f) return;
            _lastSafe = Time.unscaledTime;

            // Filled lazily, only when a cart-safe player is seen.
            PhysGrabCart[] carts = null;
            foreach (var p in Game.Players())
            {
                if (p == null) continue;
                var id = Extras.SteamId(p);
                if (string.IsNullOrEmpty(id)) continue;
                // A dead player's reading is forgotten too, so a revive is not healed back to it.
                if (Game.IsDead(p)) { _lastHp.Remove(id); continue; }
                bool noTumble = NoTumble.Contains(id);
                bool cart = CartSafe.Contains(id);
                // A player covered by neither set loses their reading.
                if (!noTumble && !cart) { _lastHp.Remove(id); continue; }

                bool near = false;
                if (cart)
                {
                    // FindObjectsByType is expensive; cache the array for this tick.
                    if (carts == null) carts = UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None);
                    var pos = p.transform.position;
                    foreach (var c in carts)
                        if (c != null && (c.transform.position - pos).sqrMagnitude < 3f * 3f) { near = true; break; }
                }
                // Reads 0 when the player has no health component.
                int hp = p.playerHealth != null ? Game.Get<int>(p.playerHealth, "health", 0) : 0;
                // Heals only when near a cart, with a previous reading, still alive and hurt.
                // Example: prev 100, hp 70 heals 30 and records 100; a drop to 0 is not undone.
                if (near && p.playerHealth != null && _lastHp.TryGetValue(id, out int prev)
                    && hp > 0 && hp < prev)
                {
                    p.playerHealth.HealOther(prev - hp, false);
                    hp = prev;
                }
                // Recorded even when not near a cart, so the baseline follows healing and damage
                // taken elsewhere.
                _lastHp[id] = hp;

                // The local player is skipped for tumble handling.
                if (Game.IsLocal(p)) continue;

                // NoTumble players always, cart-safe players only while near a cart.
                if (noTumble || near)
                {
                    var tumble = Game.Get<PlayerTumble>(p, "tumble", null);
                    if (tumble != null && Game.Get<bool>(tumble, "isTumbling", false)) tumble.TumbleSet(false, false, false);
                }
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[SAFE] " + ex.Message); }
    }
}

/// <summary>Drives the periodic host features from Update.</summary>
internal class FeatureRunner : MonoBehaviour
{
    private float _t02;
    private float _t1;
    /// <summary>
    /// Limits logging to the first exception, so a repeating fault does not flood the log.
    /// </summary>
    private bool _err;

    private void Update()
    {
        try
        {
            float dt = Time.unscaledDeltaTime;
            Hotkeys();

            _t02 += dt;
            // Voice receives the full accumulated time; the accumulator is then zeroed, not
            // reduced by 0.2, so the overshoot is dropped.
            if (_t02 >= 0.2f)
            {
                Voice.Tick(_t02);
                Eye();
                Perms.HostTick();
                Moderation.Tick();
                PlayerPowers.VisionTick();
                PlayerPowers.IgnoreTick();
                // Zeroed after the calls: if one throws, this block is retried next frame. The 1 s
                // group below zeroes first, so it waits a full second instead.
                _t02 = 0f;
            }

            _t1 += dt;
            if (_t1 >= 1f)
            {
                _t1 = 0f;
                Guard.Tick();
                Compat();
            }
        }
        catch (Exception ex)
        {
            if (!_err) { _err = true; Plugin.Log.LogWarning("FeatureRunner: " + ex); }
        }
    }

    /// <summary>
    /// Polled every frame; a binding of KeyCode.None switches that key off.
    /// </summary>
    private static void Hotkeys()
    {
        if (!Game.IsHost()) return;
        if (Cfg.GodKey.Value != KeyCode.None && InputCompat.GetKeyDown(Cfg.GodKey.Value))
            Actions.GodMe = !Actions.GodMe;
        if (Cfg.OneShotKey.Value != KeyCode.None && InputCompat.GetKeyDown(Cfg.OneShotKey.Value))
            Powers.OneShot = !Powers.OneShot;
        if (Cfg.MaxUpgradesKey.Value != KeyCode.None && InputCompat.GetKeyDown(Cfg.MaxUpgradesKey.Value))
        {
            var me = Game.Me();
            if (me != null) Extras.AllUpgrades(me, Cfg.UpgradeAmount.Value);
        }
        if (Cfg.PerfOverlayKey.Value != KeyCode.None && InputCompat.GetKeyDown(Cfg.PerfOverlayKey.Value))
            Rules.PerfOverlay.Value = !Rules.PerfOverlay.Value;
    }

    private static void Eye()
    {
        try
        {
            string effect = Cfg.EyeEffect.Value;
            if (string.IsNullOrEmpty(effect) || effect == "None" || !Game.IsHost()) return;
            var me = Game.Me();
            if (me == null || me.playerHealth == null) return;
            // Enum.Parse throws on an unknown name; the empty catch turns a bad config value into
            // doing nothing.
            var state = (PlayerHealth.EyeOverrideState)Enum.Parse(typeof(PlayerHealth.EyeOverrideState), effect);
            // Reapplied on every 0.2 s pass, which keeps the 0.5 override active.
            me.playerHealth.EyeMaterialOverride(state, 0.5f, 0);
        }
        catch { }
    }

    private static void Compat()
    {
        try
        {
            if (Cfg.RunInBackground.Value && !Application.runInBackground)
                Application.runInBackground = true;

            if (Cfg.SaveInPublicLobbies.Value && StatsManager.instance != null)
            {
                var lobbies = StatsManager.instance.savedLobbyTypes;
                if (lobbies != null)
                    foreach (GameManager.LobbyTypes lt in Enum.GetValues(typeof(GameManager.LobbyTypes)))
                        if (!lobbies.Contains(lt)) lobbies.Add(lt);
            }
        }
        catch { }
    }
}
