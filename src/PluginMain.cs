using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    internal class Plugin : BepInEx.BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static Plugin Instance;
        internal static ConfigEntry<KeyCode> MenuKey;
        internal static ConfigEntry<float> UiScale, UiOpacity, BatchDelay;
        internal static ConfigEntry<int> ItemsPerBatch, ValuableAmount, ValuableFilter;
    }
}
