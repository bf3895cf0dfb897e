/*
 * Holds the game rules that act through config switches, timers and Harmony patches. Bind creates
 * every config entry. Rules.Tick runs Perf.Tune and then, on the host, keeps the 'never breaks'
 * groups indestructible. RulePatches hooks game methods so each rule acts inside the game's own
 * calls. Powers keeps the local player's personal switches in static fields, which the patch
 * proxies read; Powers.Tick clears them all on a PC that is not the host. Perf swaps Unity's
 * physics settings and puts far loot to sleep, and it remembers the old values and the sleeping
 * bodies so it can undo both. All patches except UpgradePre return early unless Game.IsHost() is
 * true.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using ExitGames.Client.Photon;
using System.Linq;

namespace LobbyWarden
{
    /// <summary>
    /// The entries are null until Bind runs, so Tick and every patch that reads .Value depend on
    /// Bind having been called first.
    /// </summary>
    internal static class Rules
    {
        /// <summary>
        /// ShareModList is read by Mods.Tick on each publish to decide whether the mod names go
        /// into the player properties.
        /// </summary>
        internal static ConfigEntry<bool> SharedUpgrades, UpgradesOnMap, GrenadeChain, BoomstickOneShot, BoomstickNoBattery, AutoRevive, Anticheat, PhysicsTuning, SleepDistant, PerfOverlay, CartStorage, ChargeInfinite, ChargeHeal, ItemsNeverEmpty, ShareModList;
        internal static ConfigEntry<bool> UnbValuables, UnbOrbs, UnbWeapons, UnbCarts, UnbCrates;
        /// <summary>
        /// Ranges come from Bind: UpgradeCap 0..100 with 0 meaning no cap, LobbySize 0..20,
        /// UpgradesPerLevel 1..40.
        /// </summary>
        internal static ConfigEntry<int> UpgradeCap, LobbySize, UpgradesPerLevel;
        internal static ConfigEntry<float> RespawnSpeed;
        internal static ConfigEntry<string> FlagWords;
        internal static ConfigEntry<KeyCode> FlyKey, NoclipKey, DeleteKey;

        /// <summary>
        /// BepInEx keys entries by section and key, so renaming either one makes a fresh entry that
        /// starts from its default.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            SharedUpgrades = c.Bind("Rules", "SharedUpgrades", false, "Every upgrade a player gets is also given to everybody else. Do not combine it with another mod that also shares upgrades.");
            UpgradesOnMap = c.Bind("Rules", "UpgradesOnMap", false, "Hide a few player-upgrade pickups around every level.");
            UpgradesPerLevel = c.Bind("Rules", "UpgradesPerLevel", 6, new ConfigDescription("How many upgrade pickups 'Upgrades on the map' / 'Scatter some now' spawn.", new AcceptableValueRange<int>(1, 40)));
            // UpgradePre combines this global cap with the per-upgrade limit from Cfg, taking the
            // smaller one when both are positive.
            UpgradeCap = c.Bind("Rules", "UpgradeCap", 0, new ConfigDescription("Highest level an upgrade can reach (0 = no cap). Works on every PC that runs Lobby Warden with the same value.", new AcceptableValueRange<int>(0, 100)));
            GrenadeChain = c.Bind("Rules", "GrenadeChainReactions", false, "A grenade that explodes sets off the grenades close to it.");
            BoomstickOneShot = c.Bind("Rules", "BoomstickOneShots", false, "The shotgun (boomstick) kills any monster in one shot.");
            BoomstickNoBattery = c.Bind("Rules", "BoomstickNeedsNoBattery", false, "The shotgun (boomstick) never uses battery.");
            AutoRevive = c.Bind("Rules", "AutoRevive", false, "Dead players are revived by the host after a few seconds.");
            Anticheat = c.Bind("Rules", "Anticheat", false, "Flag players whose shared mod list contains a word from FlagWords (host review only, nobody is kicked).");
            FlagWords = c.Bind("Rules", "FlagWords", "cheat,hack,trainer,godmode,noclip,flyhack,speedhack,gametools,hostmenu,adminmenu,spawner,unlimited", "Comma separated words. A guest mod whose name contains one of them is flagged.");
            PhysicsTuning = c.Bind("Rules", "PhysicsTuning", false, "Cheaper physics for levels full of loot (more sleeping, fewer solver steps).");
            SleepDistant = c.Bind("Rules", "SleepDistantObjects", false, "Loot far away from every player is put to sleep (saves CPU).");
            PerfOverlay = c.Bind("Rules", "PerfOverlay", false, "Small fps / frame time box on the left of the screen.");
            CartStorage = c.Bind("Rules", "CartStorage", false, "Carts swallow valuables placed in them and bank the value on that cart (shown on its screen). Near the active extraction the bank is paid into it.");
            ChargeInfinite = c.Bind("Rules", "ChargingStationInfinite", false, "The charging station never runs empty.");
            ChargeHeal = c.Bind("Rules", "ChargingStationHeals", false, "Players near the charging station get healed 5 HP per second by the host.");
            ItemsNeverEmpty = c.Bind("Rules", "ItemsNeverRunEmpty", false, "Every item with a battery (weapons, drones, ...) is topped up to full all the time, so none of them ever runs empty. Works for everybody's items, done by the host.");
            // This switch controls only the mod names. The lw.ver key is published whatever its
            // value.
            ShareModList = c.Bind("Privacy", "ShareModList", false, "Share the names of your installed mods with other Lobby Warden users in the lobby (shown in their Cheat flags list). Lobby Warden always tells other Lobby Warden users that you run it - that is what 'Allow Lobby Warden' needs - but without the mod names while this is off.");
            UnbValuables = c.Bind("CantBeBroken", "Valuables", false, "Valuables cannot break.");
            UnbOrbs = c.Bind("CantBeBroken", "Orbs", false, "Orbs cannot break.");
            UnbWeapons = c.Bind("CantBeBroken", "Weapons", false, "Weapons cannot break.");
            UnbCarts = c.Bind("CantBeBroken", "Carts", false, "Carts cannot break.");
            UnbCrates = c.Bind("CantBeBroken", "Crates", false, "Crates cannot break.");
            LobbySize = c.Bind("Lobby", "LobbySize", 0, new ConfigDescription("Max players the host keeps applying every round (0 = leave the game's own value).", new AcceptableValueRange<int>(0, 20)));
            // RespawnPre does nothing at or below about 1.01, so the minimum of 1 leaves the
            // game's own timers alone.
            RespawnSpeed = c.Bind("Monsters", "RespawnSpeed", 1f, new ConfigDescription("Monster respawn speed multiplier (1 = normal).", new AcceptableValueRange<float>(1f, 10f)));
            // KeyCode.None is the default for all three keys, so none of them is bound until the
            // user sets it.
            FlyKey = c.Bind("Keys", "FlyKey", KeyCode.None, "Toggles fly.");
            NoclipKey = c.Bind("Keys", "NoclipKey", KeyCode.None, "Toggles noclip (walk through walls). F8 may be used by other plugins.");
            DeleteKey = c.Bind("Keys", "DeleteLookedAtKey", KeyCode.None, "Deletes the item you are looking at (host only).");
        }

        /// <summary>
        /// A new array is built on each read. Its order must match UnbGroups, because Tick pairs
        /// the two by index.
        /// </summary>
        internal static ConfigEntry<bool>[] Unbreakables => new[] { UnbValuables, UnbOrbs, UnbWeapons, UnbCarts, UnbCrates };

        // The Extras groups in the order of Unbreakables.
        static readonly string[] UnbGroups = { "Valuables", "Orbs", "Weapons", "Carts", "Crates" };
        /// <summary>
        /// Unscaled time of the last 'never breaks' pass, used to run it at most every 0.25 s.
        /// </summary>
        static float _unbAt;

        /// <summary>The rules' own periodic work (Plugin.Update calls it every frame).</summary>
        internal static void Tick()
        {
            // Perf.Tune runs before the host check, so physics tuning and its undo happen on
            // guests too. SleepFar does its own host check.
            Perf.Tune();
            // "Never breaks" renews the game's own indestructible flag 4 times a second for 0.5 s, so it
            // lapses soon after a switch goes off.
            if (!Game.IsHost() || Time.unscaledTime - _unbAt < 0.25f) return;
            _unbAt = Time.unscaledTime;
            try
            {
                ConfigEntry<bool>[] on = Unbreakables;
                // Index i picks both the switch and its group, e.g. i = 3 is UnbCarts with
                // "Carts". The 0.5 s override outlasts the 0.25 s interval, so a switched-on group
                // never lapses between passes.
                for (int i = 0; i < on.Length; i++)
                    if (on[i].Value) foreach (PhysGrabObject pgo in Extras.FindGroup(UnbGroups[i])) if (pgo != null) pgo.OverrideIndestructible(0.5f);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[RULES] never breaks: " + e.Message); }
        }
    }

    /// <summary>
    /// The local player's personal powers. Each flag is a plain static that the patch proxies and
    /// Tick read.
    /// </summary>
    internal static class Powers
    {
        internal static bool Fly, Noclip, InfStamina, OneShot, NoAggro, NoTumble;
        /// <summary>
        /// Holds only the colliders this class disabled, so switching noclip off re-enables exactly
        /// those and not ones the game turned off itself.
        /// </summary>
        static readonly HashSet<Collider> _off = new HashSet<Collider>();
        /// <summary>
        /// Records that DebugEnergy was set here, so switching InfStamina off clears it once
        /// instead of on every tick.
        /// </summary>
        static bool _infWasOn;

        /// <summary>
        /// Keeps the rule that noclip implies fly: turning fly off also ends noclip.
        /// </summary>
        internal static void SetFly(bool on)
        {
            Fly = on;
            if (!on)
            {
                if (Noclip) SetNoclip(false);
                // FlyPost turns gravity off on every physics step. Without this, the player would
                // keep floating after fly ends.
                try { PlayerController p = PlayerController.instance; if (p != null && p.rb != null) p.rb.useGravity = true; } catch { }
            }
        }

        internal static void SetNoclip(bool on)
        {
            Noclip = on;
            // FlyPost moves the player and disables the main collider, and it does both only while
            // Fly is true.
            if (on) Fly = true;
            ApplyNoclip();
        }

        /// <summary>
        /// When on, disables every enabled non-trigger collider under the player, including
        /// inactive children, and records each one. When off, or with no player, re-enables only
        /// the recorded ones and forgets them. Already-disabled colliders are skipped, so a second
        /// call while on adds nothing.
        /// </summary>
        static void ApplyNoclip()
        {
            try
            {
                PlayerController pc = PlayerController.instance;
                if (Noclip && pc != null)
                {
                    foreach (Collider c in pc.GetComponentsInChildren<Collider>(true))
                        if (c != null && c.enabled && !c.isTrigger) { c.enabled = false; _off.Add(c); }
                }
                else
                {
                    foreach (Collider c in _off) if (c != null) c.enabled = true;
                    _off.Clear();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ME] noclip: " + e.Message); }
        }

        /// <summary>
        /// Reached as a postfix on PlayerController.FixedUpdate through FlyPostProxy. It runs after
        /// the game's own step, and the velocity it sets replaces the one the game set.
        /// </summary>
        internal static void FlyPost(PlayerController __instance)
        {
            try
            {
                // Only the host, and only the local player's controller, is moved. Any other
                // controller that runs FixedUpdate is left alone.
                if (!Fly || !Game.IsHost() || __instance == null || __instance != PlayerController.instance || __instance.rb == null) return;
                // col is disabled again on any step where it is found enabled. Because _off is a
                // set, it is recorded once, and noclip-off restores it.
                if (Noclip && __instance.col != null && __instance.col.enabled) { __instance.col.enabled = false; _off.Add(__instance.col); }
                __instance.rb.useGravity = false;
                // While the host menu is open the player hovers still, so keys pressed for the
                // menu don't move them.
                if (HostMenu.IsOpen) { __instance.rb.linearVelocity = Vector3.zero; return; }
                Camera cam = Camera.main;
                if (cam == null) return;
                Transform t = cam.transform;
                // Horizontal keys follow the camera, so W while looking up also climbs. Space and
                // Ctrl or C add straight vertical movement.
                Vector3 dir = Vector3.zero;
                if (InputCompat.GetKey(KeyCode.W)) dir += t.forward;
                if (InputCompat.GetKey(KeyCode.S)) dir -= t.forward;
                if (InputCompat.GetKey(KeyCode.D)) dir += t.right;
                if (InputCompat.GetKey(KeyCode.A)) dir -= t.right;
                if (InputCompat.GetKey(KeyCode.Space)) dir += Vector3.up;
                if (InputCompat.GetKey(KeyCode.LeftControl) || InputCompat.GetKey(KeyCode.C)) dir -= Vector3.up;
                // Shift multiplies the speed by 2.4, e.g. a FlightSpeed of 10 gives 24.
                float spd = Cfg.FlightSpeed.Value * (InputCompat.GetKey(KeyCode.LeftShift) ? 2.4f : 1f);
                // Normalising keeps diagonals at the same speed: W+D sums two unit vectors but
                // still moves at spd. With no key pressed the velocity is zeroed, so the player
                // stops at once.
                __instance.rb.linearVelocity = dir.sqrMagnitude > 0.01f ? dir.normalized * spd : Vector3.zero;
            }
            catch { }
        }

        internal static void Tick()
        {
            try
            {
                PlayerController p = PlayerController.instance;
                if (p == null) return;
                if (!Game.IsHost())
                {
                    // A guest may keep no power, so everything is cleared. Checking the flags
                    // first keeps ForceOff and its log line from running on every frame.
                    if (Fly || Noclip || InfStamina || OneShot || NoAggro || NoTumble || Actions.GodMe) ForceOff();
                }
                // DebugEnergy is set on every tick while the power is on and cleared once when it
                // goes off.
                if (InfStamina) { p.DebugEnergy = true; _infWasOn = true; }
                else if (_infWasOn) { p.DebugEnergy = false; _infWasOn = false; }
            }
            catch { }
        }

        /// <summary>
        /// Order matters: noclip off comes first and re-enables the colliders, then fly off
        /// restores gravity. NoAggro is sent back to the game only by the host; otherwise just the
        /// flag is cleared.
        /// </summary>
        internal static void ForceOff()
        {
            try
            {
                SetNoclip(false);
                SetFly(false);
                InfStamina = false;
                OneShot = false;
                if (NoAggro) { if (Game.IsHost()) SetNoAggro(false); NoAggro = false; }
                Actions.GodMe = false;
                if (NoTumble) { NoTumble = false; Game.Set(PlayerController.instance, "DebugNoTumble", false); }
                Plugin.Log.LogInfo("[POWERS] all personal powers switched off" + (Game.IsHost() ? "" : " (you are not the host)"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[GUEST] power reset: " + e.Message); }
        }

        /// <summary>
        /// Prefix on EnemyHealth.Hurt through OneShotPreProxy. It replaces the method's first
        /// argument with 99999 before the game uses it.
        /// </summary>
        internal static void OneShotPre(ref int __0) { if (OneShot && Game.IsHost()) __0 = 99999; }

        /// <summary>
        /// Sends the game's tester no-aggro command with this player's Steam id. In multiplayer it
        /// goes as an RPC to the master client; in single player it is called directly with an
        /// empty PhotonMessageInfo. Returns false with no player or no PunManager, and NoAggro
        /// changes only when the call did not throw.
        /// </summary>
        internal static bool SetNoAggro(bool on)
        {
            try
            {
                PlayerAvatar me = Game.Me(); PunManager pm = PunManager.instance;
                if (me == null || pm == null) return false;
                string sid = Extras.SteamId(me);
                if (SemiFunc.IsMultiplayer()) pm.GetComponent<PhotonView>().RPC("TesterNoAggroCommandRPC", RpcTarget.MasterClient, sid, on);
                else pm.TesterNoAggroCommandRPC(sid, on, new PhotonMessageInfo());
                NoAggro = on;
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ME] no aggro: " + e.Message); return false; }
        }
    }

    internal static class Perf
    {
        /// <summary>
        /// Results of the last completed one-second window. They keep their values until the next
        /// window closes.
        /// </summary>
        internal static float Fps, AvgMs, WorstMs;
        static float _acc, _worst;
        static int _frames;

        /// <summary>
        /// Sums dt until at least a second has passed, then publishes the mean. For example, 60
        /// frames of 1/60 s give avg 0.0167, Fps 60 and AvgMs 16.7; a single 50 ms frame in that
        /// window makes WorstMs 50.
        /// </summary>
        internal static void Frame(float dt)
        {
            _acc += dt; _frames++; if (dt > _worst) _worst = dt;
            if (_acc < 1f) return;
            float avg = _acc / _frames;
            // The floor on the average keeps the division from giving infinity on a zero average.
            Fps = 1f / Mathf.Max(0.0001f, avg);
            AvgMs = avg * 1000f;
            WorstMs = _worst * 1000f;
            _acc = 0f;
            _frames = 0;
            _worst = 0f;
        }

        /// <summary>
        /// Non-null exactly while tuning is applied. Holds the originals in the order
        /// sleepThreshold, maximumDeltaTime, solver iterations, velocity iterations,
        /// fixedDeltaTime; the two ints are stored as floats and cast back.
        /// </summary>
        static float[] _physWas;
        static readonly HashSet<Rigidbody> _slept = new HashSet<Rigidbody>();
        static float _sleepAt;

        /// <summary>
        /// PhysicsTuning puts the Cfg values on Unity's physics settings while on, and the values it found
        /// back when it goes off; then SleepDistant.
        /// </summary>
        internal static void Tune()
        {
            try
            {
                if (Rules.PhysicsTuning.Value)
                {
                    // The originals are captured only on the first tuned tick. Later ticks have
                    // already overwritten the settings and would otherwise save the tuned values
                    // as the originals.
                    if (_physWas == null) _physWas = new[] { Physics.sleepThreshold, Time.maximumDeltaTime, Physics.defaultSolverIterations, Physics.defaultSolverVelocityIterations, Time.fixedDeltaTime };
                    Physics.sleepThreshold = Cfg.PhysSleepThreshold.Value;
                    Time.maximumDeltaTime = Cfg.PhysMaxDeltaTime.Value;
                    Physics.defaultSolverIterations = Cfg.PhysSolverIterations.Value;
                    Physics.defaultSolverVelocityIterations = Cfg.PhysSolverVelocityIterations.Value;
                    // The tick rate is floored at 1 to avoid dividing by zero, e.g. 50 gives a
                    // fixedDeltaTime of 0.02 s.
                    Time.fixedDeltaTime = 1f / Mathf.Max(1f, Cfg.PhysTickRate.Value);
                }
                else if (_physWas != null)
                {
                    Physics.sleepThreshold = _physWas[0];
                    Time.maximumDeltaTime = _physWas[1];
                    Physics.defaultSolverIterations = (int)_physWas[2];
                    Physics.defaultSolverVelocityIterations = (int)_physWas[3];
                    Time.fixedDeltaTime = _physWas[4];
                    // Cleared so that a later switch-on captures fresh originals.
                    _physWas = null;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[PERF] physics settings: " + e.Message); }
            // A separate try means a failure in the physics settings does not skip the sleep pass.
            try { SleepFar(); }
            catch (Exception e) { Plugin.Log.LogWarning("[PERF] sleep far loot: " + e.Message); }
        }

        // Host, in a level: valuables farther than PhysSleepDistance from every player sleep, twice a second
        // checked. They wake when a player comes near, or all at once when the rule goes off.
        static void SleepFar()
        {
            // Turning the rule off, losing host or leaving the level wakes every body this class
            // put to sleep, so none stays frozen.
            if (!Rules.SleepDistant.Value || !Game.IsHost() || !Game.InLevel())
            {
                foreach (Rigidbody rb in _slept) if (rb != null) rb.WakeUp();
                _slept.Clear();
                return;
            }
            if (Time.unscaledTime - _sleepAt < 0.5f) return;
            _sleepAt = Time.unscaledTime;
            // Destroyed bodies compare equal to null in Unity and are dropped before the pass.
            _slept.RemoveWhere(rb => rb == null);
            // Squared distances avoid a square root for each pair, e.g. a distance of 20 gives d2
            // = 400.
            float d2 = Cfg.PhysSleepDistance.Value * Cfg.PhysSleepDistance.Value;
            List<Vector3> players = Game.Players().Select(p => p.transform.position).ToList();
            foreach (PhysGrabObject pgo in Game.FindValuables(0))
            {
                Rigidbody rb = pgo.rb;
                if (rb == null) continue;
                Vector3 at = pgo.transform.position;
                // With no players, All is true and every valuable sleeps. Bodies already asleep
                // are still recorded so they wake later, and only recorded bodies are woken, so
                // loot the game put to sleep itself is left alone.
                if (players.All(p => (p - at).sqrMagnitude > d2)) { if (!rb.IsSleeping()) rb.Sleep(); _slept.Add(rb); }
                else if (_slept.Remove(rb)) rb.WakeUp();
            }
        }
    }

    internal static class RulePatches
    {
        /// <summary>
        /// Upgrade key by PunManager method name, the reverse of Extras.Methods. The prefix and
        /// postfix use it to learn the upgrade from __originalMethod.Name.
        /// </summary>
        static readonly Dictionary<string, string> ByMethod = new Dictionary<string, string>();
        static int _ok, _failed;

        internal static void Apply(Harmony h)
        {
            // If two keys share a method name, the key read last wins.
            foreach (var kv in Extras.Methods) ByMethod[kv.Value] = kv.Key;
            foreach (var kv in Extras.Methods) Patch(h, typeof(PunManager), kv.Value, "UpgradePre", "UpgradePost");
            Patch(h, typeof(ItemGrenade), "TickEndRPC", null, "GrenadePost");
            Patch(h, typeof(ItemBattery), "Update", null, "BatteryPost");
            Patch(h, typeof(ItemGun), "ShootBulletRPC", null, "GunBulletPost");
            Patch(h, typeof(ItemGun), "ShootRPC", "GunShootPre", null);
            Patch(h, typeof(RunManager), "SetRunLevel", null, "RunLevelPost");
            Patch(h, typeof(PlayerController), "FixedUpdate", null, "FlyPostProxy");
            Patch(h, typeof(EnemyHealth), "Hurt", "OneShotPreProxy", null);
            Patch(h, typeof(PlayerTumble), "TumbleSet", "TumbleSetPre", null);
            Patch(h, typeof(ChargingStation), "Update", null, "ChargerPost");
            Patch(h, typeof(LevelGenerator), "GenerateDone", null, "LevelDonePost");
            Patch(h, typeof(EnemyDirector), "Update", "RespawnPre", null);
            Plugin.Log.LogInfo("Rule patches: ok=" + _ok + " failed=" + _failed);
        }

        /// <summary>
        /// Handlers are looked up by name on RulePatches only. A missing target is counted and
        /// skipped, so one absent method does not stop the rest from being patched.
        /// </summary>
        static void Patch(Harmony h, Type type, string method, string pre, string post)
        {
            try
            {
                MethodInfo target = AccessTools.Method(type, method);
                if (target == null) { _failed++; Plugin.Log.LogWarning("Patch skipped (method not found): " + type.Name + "." + method); return; }
                h.Patch(target,
                    pre == null ? null : new HarmonyMethod(typeof(RulePatches), pre),
                    post == null ? null : new HarmonyMethod(typeof(RulePatches), post));
                _ok++;
            }
            catch (Exception e) { _failed++; Plugin.Log.LogWarning("Patch FAILED: " + type.Name + "." + method + " -> " + e.Message); }
        }

        /// <summary>
        /// Returning false skips the game's TumbleSet, so on the host a player listed in
        /// PlayerPowers.NoTumble or CartSafe never starts tumbling. Calls that end a tumble always
        /// go through.
        /// </summary>
        internal static bool TumbleSetPre(PlayerTumble __instance, bool _isTumbling)
        {
            try
            {
                if (!_isTumbling || !Game.IsHost() || __instance == null) return true;
                PlayerAvatar pa = __instance.playerAvatar;
                if (pa == null) return true;
                string sid = Extras.SteamId(pa);
                if (!string.IsNullOrEmpty(sid) && (PlayerPowers.NoTumble.Contains(sid) || PlayerPowers.CartSafe.Contains(sid))) return false;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Caps a grant: __0 is the player's Steam id and __1 the amount asked for. Example: with
        /// cap 5, current 3 and __1 4, __1 becomes 2; with current 5, the original is skipped and
        /// __result reports 5. This prefix has no host check.
        /// </summary>
        internal static bool UpgradePre(System.Reflection.MethodBase __originalMethod, string __0, ref int __1, ref int __result)
        {
            try
            {
                // Grants of zero or less pass through untouched.
                if (__1 <= 0) return true;
                string upg;
                if (!ByMethod.TryGetValue(__originalMethod.Name, out upg)) return true;
                int cap = Rules.UpgradeCap.Value;
                if (Cfg.UpgradeCapsEnabled.Value)
                {
                    int per = Cfg.LimitOf(upg);
                    // Global 10 with per-upgrade 3 gives 3, global 0 with per 3 gives 3, and per 0
                    // leaves the global cap.
                    if (per > 0) cap = cap > 0 ? Math.Min(cap, per) : per;
                }
                if (cap <= 0) return true;
                int current = Extras.UpgradeLevelById(__0, upg);
                if (current >= cap) { __result = current; return false; }
                if (current + __1 > cap) __1 = cap - current;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Host only. Repeats the same upgrade and amount for every other player; the one in __0 is
        /// skipped by Steam id, and upgrades named by Cfg.ShareExcluded stay personal.
        /// </summary>
        internal static void UpgradePost(System.Reflection.MethodBase __originalMethod, string __0, int __1)
        {
            try
            {
                if (!Rules.SharedUpgrades.Value || Extras.InShare || __1 == 0) return;
                if (!Game.IsHost()) return;
                string upg;
                if (!ByMethod.TryGetValue(__originalMethod.Name, out upg)) return;
                if (Cfg.ShareExcluded(upg)) return;
                foreach (PlayerAvatar pa in Game.Players())
                {
                    if (pa == null || Extras.SteamId(pa) == __0) continue;
                    Extras.Upgrade(pa, upg, __1);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[RULES] shared upgrades: " + e.Message); }
        }

        /// <summary>
        /// After a grenade's TickEndRPC on the host, calls TickStart through reflection on nearby
        /// grenades that are not yet active. Active grenades are skipped, so they are not started a
        /// second time.
        /// </summary>
        internal static void GrenadePost(ItemGrenade __instance)
        {
            try
            {
                if (!Rules.GrenadeChain.Value || !Game.IsHost() || __instance == null) return;
                MethodInfo mi = AccessTools.Method(typeof(ItemGrenade), "TickStart");
                if (mi == null) return;
                Vector3 p = __instance.transform.position;
                float r = Cfg.GrenadeChainRadius.Value, r2 = r * r;
                // The budget is per exploding grenade: GrenadeChainMax 3 starts at most three
                // others.
                int budget = Cfg.GrenadeChainMax.Value;
                foreach (ItemGrenade other in UnityEngine.Object.FindObjectsByType<ItemGrenade>(FindObjectsSortMode.None))
                {
                    if (budget <= 0) break;
                    if (other == null || other == __instance) continue;
                    if (Game.Get<bool>(other, "isActive", false)) continue;
                    if ((other.transform.position - p).sqrMagnitude > r2) continue;
                    mi.Invoke(other, null);
                    budget--;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[RULES] grenade chain: " + e.Message); }
        }

        /// <summary>
        /// Matches by lowercase object name. A blank GunItemName is excluded because Contains("")
        /// would be true for every gun.
        /// </summary>
        internal static bool IsBoomstick(ItemGun g)
        {
            if (g == null) return false;
            string n = g.name.ToLowerInvariant();
            string want = (Cfg.GunItemName.Value ?? "").Trim().ToLowerInvariant();
            return n.Contains("shotgun") || n.Contains("boomstick") || (want.Length > 0 && n.Contains(want));
        }

        /// <summary>
        /// Runs after every ItemBattery.Update. The cheap checks come first, then only the host
        /// writes 100, which counts as full.
        /// </summary>
        internal static void BatteryPost(ItemBattery __instance)
        {
            try
            {
                if (!Rules.ItemsNeverEmpty.Value || __instance == null) return;
                if (__instance.batteryLife >= 100f) return;
                if (!Game.IsHost()) return;
                __instance.batteryLife = 100f;
            }
            catch { }
        }

        internal static void GunBulletPost(ItemGun __instance)
        {
            try
            {
                if (!Rules.BoomstickOneShot.Value || !IsBoomstick(__instance) || !Game.IsHost()) return;
                HurtCollider hc = Game.Get<HurtCollider>(__instance, "hurtCollider", null);
                if (hc != null) hc.enemyDamage = 99999;
            }
            catch { }
        }

        /// <summary>
        /// Original drain settings by gun instance id, stored as floats: drain, the full-bar flag
        /// as 1 or 0, and the full-bar count. A gun has an entry only while its drain is zeroed.
        /// </summary>
        static readonly Dictionary<int, float[]> _gunOrig = new Dictionary<int, float[]>();

        internal static void GunShootPre(ItemGun __instance)
        {
            try
            {
                if (__instance == null || !Game.IsHost()) return;
                int id = __instance.GetInstanceID();
                if (Rules.BoomstickNoBattery.Value && IsBoomstick(__instance))
                {
                    // Saved only once, so later shots do not record the zeroed values as the
                    // originals.
                    if (!_gunOrig.ContainsKey(id)) _gunOrig[id] = new[] { __instance.batteryDrain, __instance.batteryDrainFullBar ? 1f : 0f, (float)__instance.batteryDrainFullBars };
                    __instance.batteryDrain = 0f; __instance.batteryDrainFullBar = false; __instance.batteryDrainFullBars = 0;
                }
                else if (_gunOrig.TryGetValue(id, out float[] o))
                {
                    // Once the rule is off or the gun no longer matches, the next shot restores
                    // and forgets the saved values. The flag is read back as o[1] > 0.5.
                    __instance.batteryDrain = o[0]; __instance.batteryDrainFullBar = o[1] > 0.5f; __instance.batteryDrainFullBars = (int)o[2];
                    _gunOrig.Remove(id);
                }
            }
            catch { }
        }

        /// <summary>
        /// Fractional heal carried between frames. Every station's Update adds to this one total.
        /// </summary>
        static float _healDue;

        internal static void ChargerPost(ChargingStation __instance)
        {
            try
            {
                if (__instance == null || !Game.IsHost()) return;
                if (Rules.ChargeInfinite.Value && __instance.charge < __instance.chargeMax) __instance.charge = __instance.chargeMax;
                if (!Rules.ChargeHeal.Value) return;
                // Whole points only: the fraction waits for the next frames (5 HP/s is a point every 0.2 s).
                _healDue += Cfg.ChargeHealRate.Value * Time.deltaTime;
                // Example: rate 5 at 60 fps adds about 0.083 per frame. Around the twelfth frame
                // the total passes 1, one HP is healed and the remainder carries on.
                int hp = (int)_healDue;
                if (hp < 1) return;
                _healDue -= hp;
                float r = Cfg.ChargeHealRadius.Value;
                // Compares squared distances: a radius of 4 covers players within 16 squared
                // units.
                foreach (PlayerAvatar p in Game.Players())
                    if (!Game.IsDead(p) && p.playerHealth != null && (p.transform.position - __instance.transform.position).sqrMagnitude <= r * r)
                        p.playerHealth.HealOther(hp, true);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[RULES] charging station: " + e.Message); }
        }

        // "Call when a level generates": the upgrades lying around.
        internal static void LevelDonePost()
        {
            try
            {
                if (!Rules.UpgradesOnMap.Value || !Game.IsHost()) return;
                int n = Rules.UpgradesPerLevel.Value;
                // Random.Range with ints excludes its upper end, so n + 1 gives a count from 1 to
                // n, e.g. 6 gives 1 to 6.
                if (Cfg.MapUpgradesRandom.Value) n = UnityEngine.Random.Range(1, n + 1);
                Plugin.Log.LogInfo("[RULES] " + Spawner.ScatterUpgrades(n) + " upgrade(s) lying around this level");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[RULES] upgrades on the map: " + e.Message); }
        }

        // The despawned monsters' timers run RespawnSpeed times as fast; the game itself takes off one deltaTime.
        internal static void RespawnPre(EnemyDirector __instance)
        {
            try
            {
                float s = Rules.RespawnSpeed.Value;
                // Nothing extra is taken while spawnIdlePauseTimer runs, so that pause is not
                // shortened.
                if (s <= 1.01f || __instance == null || __instance.spawnIdlePauseTimer > 0f || !Game.IsHost()) return;
                foreach (EnemyParent ep in __instance.enemiesSpawned)
                    if (ep != null && !ep.Spawned) ep.DespawnedTimer -= Time.deltaTime * (s - 1f);
            }
            catch { }
        }

        /// <summary>
        /// Hands each level change to Round.ApplyNextMap.
        /// </summary>
        internal static void RunLevelPost(RunManager __instance) => Round.ApplyNextMap(__instance);

        /// <summary>
        /// The proxies exist because Patch looks handlers up by name on RulePatches only; they
        /// forward to Powers.
        /// </summary>
        internal static void FlyPostProxy(PlayerController __instance) => Powers.FlyPost(__instance);

        internal static void OneShotPreProxy(ref int __0) => Powers.OneShotPre(ref __0);
    }
}
