using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    internal static class Cfg
    {
        internal static ConfigEntry<bool> AntiCheatNotify, AutopilotEnabled, CartCrushImpact, CartCrushInside, CartExtractionFurthest,
            CartPocket, CartRescue, CartReturnLeaver, CartStoreCosmetics, EnemiesStay, GodAutoRevive, GodFullHealth, GuestSelfTeleport,
            HaulerUnlimited, LobbyKeepOpen, LobbyLock, LobbyStatusOn, MapPickSticky, MapUpgradesRandom, MenuLocked, RunInBackground,
            SaveInPublicLobbies, TeleportAutoStand, TeleportLog, TeleportShield, UpgradeCapsEnabled, VoiceMonitor;
        internal static ConfigEntry<float> AutoReviveDelay, AutopilotSpeed, AutopilotStuckTimeout, CartCrushSpeed, CartVanishDelay,
            ChargeHealRadius, FillGap, FillHeight, FlightSpeed, GrenadeChainRadius, LobbyStatusSize, MenuHeight, MenuWidth, MenuX, MenuY,
            PerfOverlaySize, PhysMaxDeltaTime, PhysSleepDistance, PhysSleepThreshold, PhysTickRate, PunishInterval, TeleportShieldSeconds,
            ThemeLight, ThemePastel, TokenSpeed, VoiceLoudThreshold, VoicePeakDecay;
        internal static ConfigEntry<int> CashAmount, ChargeHealRate, FillCratesPerType, FillMaxObjects, FillMoney, GrenadeChainMax,
            HaulerMaxK, PhysSolverIterations, PhysSolverVelocityIterations, SpawnCount, SpawnListMax, TargetLevel, UpgradeAmount;
        internal static ConfigEntry<string> AutoReviveWhere, EyeEffect, FillCrateTypes, GunItemName, HaulerMode, Language,
            MapUpgradesExclude, Theme;
        internal static ConfigEntry<KeyCode> GodKey, KeyCartOpenExtraction, KeyCartSelect, KeyCartToExtraction, KeyCartToMe,
            KeyCartToTruck, MaxUpgradesKey, OneShotKey, PerfOverlayKey, PlayersPanelKey;
        internal static string[] EyeEffects, HaulerModes;
        internal static List<string> Split(string csv) => throw new NotImplementedException();
        internal static int LimitOf(string upgradeKey) => throw new NotImplementedException();
        internal static void SetLimit(string upgradeKey, int limit) { throw new NotImplementedException(); }
        internal static bool ShareExcluded(string upgradeKey) => throw new NotImplementedException();
        internal static void SetShareExcluded(string upgradeKey, bool excluded) { throw new NotImplementedException(); }
    }
}
