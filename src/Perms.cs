using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    internal static class Perms
    {
        internal static HashSet<string> AllowFull, AllowValuables, AllowOtherPlayers, AllowExtraction;
        internal static float LastAt;
        internal static string LastLine;
        internal static bool AmAllowed() => throw new NotImplementedException();
        internal static bool AmAllowedValuables() => throw new NotImplementedException();
        internal static bool AmAllowedOtherPlayers() => throw new NotImplementedException();
        internal static bool AmAllowedExtraction() => throw new NotImplementedException();
        internal static bool IsAllowed(PlayerAvatar p) => throw new NotImplementedException();
        internal static void SetAllowed(PlayerAvatar p, bool on) { throw new NotImplementedException(); }
        internal static void SetScope(PlayerAvatar p, HashSet<string> scope, bool on) { throw new NotImplementedException(); }
        internal static bool Request(int a, string b, int c) => throw new NotImplementedException();
        internal static bool VersionOk(string version) => throw new NotImplementedException();
        internal static void HostTick() { throw new NotImplementedException(); }
    }
}
