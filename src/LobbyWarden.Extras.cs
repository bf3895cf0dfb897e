/*
 * Host-side helpers that set the run's cash and level, destroy door hinges, move to the next
 * level, sort items into display categories and pickup groups, find grabbable objects by group,
 * and read or change each player's upgrades. Upgrades are keyed by a steam ID read from
 * PlayerAvatar by reflection. Upgrade sends the change through PunManager's PhotonView, and
 * UpgradeLevelById reads it back from StatsManager's stored dictionaries. ClearUpgrades and
 * AllUpgrades loop over UpgradeNames through those two. Failures are logged and turned into false,
 * 0 or a partial list instead of being thrown.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>
    /// The game's vanilla functions, applied directly — it's how the game gives away its upgrade
    /// points, its levels and its cash. The only detail that matters is asking the host to make
    /// them on the player's behalf.
    /// </summary>
    internal static class Extras
    {
        // ----- the run: cash and level -----

        internal static bool SetCash(int thousands)
        {
            // A non-host caller gets false and nothing is changed.
            if (!Game.IsHost()) return false;
            try
            {
                // Negative input is clamped to zero, so -5 stores 0, and the unit is thousands as
                // the log line shows.
                SemiFunc.StatSetRunCurrency(Mathf.Max(0, thousands));
                // The currency display is refreshed so it matches the new value; with no UI
                // instance only the stat changes.
                if (CurrencyUI.instance != null) CurrencyUI.instance.FetchCurrency();
                Plugin.Log.LogInfo("[ME] cash set to " + thousands + "K");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[ME] cash: " + e.Message);
                return false;
            }
        }

        internal static bool SetLevel(int level)
        {
            if (!Game.IsHost()) return false;
            try
            {
                var rm = RunManager.instance;
                if (rm == null) return false;
                // The stored count is one less than the requested level: level 5 stores 4, and 0
                // or any negative value clamps to 1 and stores 0.
                int lc = Mathf.Max(1, level) - 1;
                rm.levelsCompleted = lc;
                SemiFunc.StatSetRunLevel(lc);
                // Both the run manager field and the run stat are written before the level change,
                // so the shop is entered with the new count already in place.
                rm.ChangeLevel(false, false, RunManager.ChangeLevelType.Shop);
                Plugin.Log.LogInfo("[ME] level set to " + level + " (sent to shop)");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[ME] level: " + e.Message);
                return false;
            }
        }

        // ----- the level -----

        internal static int DestroyDoors()
        {
            // Counts only the hinges whose DestroyHinge returned without throwing.
            int n = 0;
            try
            {
                foreach (var hinge in UnityEngine.Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None))
                {
                    if (hinge == null) continue;
                    // Each hinge has its own catch, so one failing hinge doesn't stop the rest
                    // from being destroyed.
                    try { hinge.DestroyHinge(); n++; }
                    catch { }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[WORLD] doors: " + e.Message); }
            return n;
        }

        internal static bool NextLevel()
        {
            try
            {
                // There is no host check here; a null RunManager.instance throws, which is caught
                // and returned as false.
                RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[WORLD] next level: " + e.Message);
                return false;
            }
        }

        // ----- dump -----

        internal static string CategoryOf(SemiFunc.itemType t)
        {
            // Every returned label is one of ItemCategories, and any type not listed falls through
            // to "Tools".
            switch (t)
            {
                case SemiFunc.itemType.melee: return "Melee";
                case SemiFunc.itemType.gun: return "Guns";
                case SemiFunc.itemType.grenade: return "Grenades";
                case SemiFunc.itemType.mine: return "Mines";
                case SemiFunc.itemType.item_gun_shockwave: return "Void Staff";
                case SemiFunc.itemType.drone: return "Drones";
                case SemiFunc.itemType.orb: return "Orbs";
                case SemiFunc.itemType.cart:
                case SemiFunc.itemType.pocket_cart: return "Carts";
                case SemiFunc.itemType.item_upgrade:
                case SemiFunc.itemType.player_upgrade: return "Upgrades";
                case SemiFunc.itemType.healthPack: return "Health";
                case SemiFunc.itemType.power_crystal: return "Crystals";
                case SemiFunc.itemType.item_vehicle: return "Vehicles";
                default: return "Tools";
            }
        }

        internal static readonly string[] ItemCategories = { "Melee", "Guns", "Grenades", "Mines", "Void Staff", "Drones", "Orbs", "Carts", "Upgrades", "Health", "Crystals", "Vehicles", "Tools" };
        /// <summary>
        /// GroupOf never returns "Valuables" or "Crates"; FindGroup sends those two to their own
        /// searches.
        /// </summary>
        internal static readonly string[] Groups = { "Valuables", "Orbs", "Weapons", "Carts", "Crates", "Other" };

        /// <summary>
        /// A coarser grouping than CategoryOf: orbs, five weapon types, the two cart types, and
        /// everything else as "Other".
        /// </summary>
        internal static string GroupOf(SemiFunc.itemType t)
        {
            switch (t)
            {
                case SemiFunc.itemType.orb: return "Orbs";
                case SemiFunc.itemType.gun: case SemiFunc.itemType.melee: case SemiFunc.itemType.grenade:
                case SemiFunc.itemType.item_gun_shockwave: case SemiFunc.itemType.mine: return "Weapons";
                case SemiFunc.itemType.cart: case SemiFunc.itemType.pocket_cart: return "Carts";
                default: return "Other";
            }
        }

        internal static List<PhysGrabObject> FindGroup(string group)
        {
            if (group == "Valuables") return Game.FindValuables(0);
            if (group == "Crates") return FindCrates();
            // Any other string goes to FindItems, which matches against GroupOf, so a name GroupOf
            // never returns yields an empty list.
            return FindItems(group);
        }

        internal static List<PhysGrabObject> FindCrates()
        {
            var r = new List<PhysGrabObject>();
            try
            {
                foreach (var cwo in UnityEngine.Object.FindObjectsByType<CosmeticWorldObject>(FindObjectsSortMode.None))
                {
                    if (cwo == null) continue;
                    // The PhysGrabObject may sit on the same object or on a parent, so both are
                    // checked in that order.
                    var pg = cwo.GetComponent<PhysGrabObject>(); if (pg == null) pg = cwo.GetComponentInParent<PhysGrabObject>();
                    // Several cosmetic parts under one grabbable object would otherwise add it
                    // several times; Contains keeps one entry each.
                    if (pg != null && !r.Contains(pg)) r.Add(pg);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[WORLD] FindCrates: " + e.Message); }
            return r;
        }

        internal static List<PhysGrabObject> FindItems(string group)
        {
            var r = new List<PhysGrabObject>();
            try
            {
                foreach (var ia in UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
                {
                    if (ia == null || ia.item == null || GroupOf(ia.item.itemType) != group) continue;
                    // Only a PhysGrabObject on the same object counts, with no parent lookup and
                    // no duplicate check.
                    var pg = ia.GetComponent<PhysGrabObject>(); if (pg != null) r.Add(pg);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[WORLD] FindItems: " + e.Message); }
            return r;
        }

        /// <summary>
        /// Each of these 13 keys also has an entry in Display and in Methods.
        /// </summary>
        internal static readonly string[] UpgradeNames = { "Health", "Stamina", "ExtraJump", "Launch", "TumbleClimb", "TumbleWings", "Speed", "CrouchRest", "Strength", "Throw", "Range", "MapPlayerCount", "DeathHeadBattery" };
        private static readonly Dictionary<string, string> Display = new Dictionary<string, string>
        {
            { "Health", "Health" }, { "Stamina", "Stamina" }, { "ExtraJump", "Extra Jump" }, { "Launch", "Tumble Launch" },
            { "TumbleClimb", "Tumble Climb" }, { "TumbleWings", "Tumble Wings" }, { "Speed", "Speed" }, { "CrouchRest", "Crouch Speed" },
            { "Strength", "Strength" }, { "Throw", "Throw" }, { "Range", "Range" }, { "MapPlayerCount", "Map Players" }, { "DeathHeadBattery", "Head Battery" }
        };
        /// <summary>
        /// Null and unknown names are returned unchanged.
        /// </summary>
        internal static string Pretty(string name) { return name != null && Display.TryGetValue(name, out var d) ? d : name; }

        /// <summary>
        /// Upgrade uses this only to reject names without an entry; the key itself, not the mapped
        /// method name, is what gets sent.
        /// </summary>
        internal static readonly Dictionary<string, string> Methods = new Dictionary<string, string>
        {
            { "Health", "UpgradePlayerHealth" }, { "Stamina", "UpgradePlayerEnergy" }, { "ExtraJump", "UpgradePlayerExtraJump" },
            { "Launch", "UpgradePlayerTumbleLaunch" }, { "TumbleClimb", "UpgradePlayerTumbleClimb" }, { "TumbleWings", "UpgradePlayerTumbleWings" },
            { "Speed", "UpgradePlayerSprintSpeed" }, { "CrouchRest", "UpgradePlayerCrouchRest" }, { "Strength", "UpgradePlayerGrabStrength" },
            { "Throw", "UpgradePlayerThrowStrength" }, { "Range", "UpgradePlayerGrabRange" }, { "MapPlayerCount", "UpgradeMapPlayerCount" },
            { "DeathHeadBattery", "UpgradeDeathHeadBattery" }
        };

        /// <summary>
        /// True only while an Upgrade call is sending, then restored to whatever it was before, so
        /// a nested call leaves an outer call's value intact.
        /// </summary>
        internal static bool InShare;
        /// <summary>
        /// Stamped before the send, so it holds the time of the latest attempt even when that send
        /// then fails.
        /// </summary>
        internal static float LastGrant;
        internal static string SteamId(PlayerAvatar p)
        {
            try
            {
                // The field is looked up on every call; a missing field, a non-string value or any
                // exception all give null.
                var f = AccessTools.Field(typeof(PlayerAvatar), "steamID");
                return f == null ? null : f.GetValue(p) as string;
            }
            catch { return null; }
        }

        internal static bool Upgrade(PlayerAvatar p, string name, int amount)
        {
            try
            {
                // Checks run in order: host, steam ID, known name, PunManager; the first one to
                // fail returns false.
                if (!Game.IsHost()) { Plugin.Log.LogWarning("[UP] blocked: only the host can change upgrades"); return false; }
                var id = SteamId(p);
                if (string.IsNullOrEmpty(id)) { Plugin.Log.LogWarning("[UP] no steam id for " + Game.NameOf(p)); return false; }
                if (!Methods.ContainsKey(name)) return false;
                var pm = PunManager.instance;
                if (pm == null) { Plugin.Log.LogWarning("[UP] no PunManager"); return false; }
                // Saving the previous value and restoring it in finally keeps InShare correct even
                // when the send throws.
                bool old = InShare;
                try
                {
                    InShare = true; LastGrant = Time.unscaledTime;
                    if (SemiFunc.IsMultiplayer())
                    {
                        var pv = pm.GetComponent<PhotonView>();
                        if (pv == null) { Plugin.Log.LogWarning("[UP] PunManager has no PhotonView"); return false; }
                        // RpcTarget.All runs the call on every client including the host, keyed by
                        // the steam ID string.
                        pv.RPC("TesterUpgradeCommandRPC", RpcTarget.All, id, name, amount);
                    }
                    else pm.TesterUpgradeCommandRPC(id, name, amount, new PhotonMessageInfo());
                }
                finally { InShare = old; }
                // The sign is written out for non-negative amounts: 3 logs "+3", -2 logs "-2", 0
                // logs "+0".
                Plugin.Log.LogInfo("[UP] " + Game.NameOf(p) + " " + name + " " + (amount >= 0 ? "+" : "") + amount);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[UP] " + name + ": " + e.Message);
                return false;
            }
        }

        internal static int UpgradeLevel(PlayerAvatar p, string name) { return UpgradeLevelById(SteamId(p), name); }
        internal static int UpgradeLevelById(string id, string name)
        {
            try
            {
                var dict = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries").GetValue(StatsManager.instance) as Dictionary<string, Dictionary<string, int>>;
                // The outer key is "playerUpgrade" plus the name, such as "playerUpgradeSpeed",
                // and the inner key is the steam ID; any missing piece gives 0, so 0 can't be told
                // apart from a failed read.
                if (dict == null || !dict.TryGetValue("playerUpgrade" + name, out var sub) || id == null) return 0;
                return sub.TryGetValue(id, out var v) ? v : 0;
            }
            catch { return 0; }
        }

        internal static void ClearUpgrades(PlayerAvatar p)
        {
            foreach (var n in UpgradeNames)
            {
                // Each positive level is undone with its negative, so a level of 3 sends -3; names
                // already at 0 are skipped.
                int l = UpgradeLevel(p, n);
                if (l > 0) Upgrade(p, n, -l);
            }
        }

        internal static bool AllUpgrades(PlayerAvatar p, int amount)
        {
            bool ok = false;
            // The non-short-circuit |= tries every name and returns true if any single one
            // succeeded.
            foreach (var n in UpgradeNames) ok |= Upgrade(p, n, amount);
            return ok;
        }
    }
}
