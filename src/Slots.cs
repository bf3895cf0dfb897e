using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    internal static class Slots
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> Extra;
        internal static int Remote;
        internal static void EnsureLive() { throw new NotImplementedException(); }
    }
}
