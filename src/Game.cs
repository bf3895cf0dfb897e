using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    internal static class Game
    {
        internal class LevelEntry { public Level Level; public string Label; public string Group; }
        internal static string LastError;
        internal static bool IsHost() => throw new NotImplementedException();
        internal static bool InLevel() => throw new NotImplementedException();
        internal static bool IsDead(PlayerAvatar p) => throw new NotImplementedException();
        internal static bool IsLocal(PlayerAvatar p) => throw new NotImplementedException();
        internal static PlayerAvatar Me() => throw new NotImplementedException();
        internal static string NameOf(PlayerAvatar p) => throw new NotImplementedException();
        internal static List<PlayerAvatar> Players() => throw new NotImplementedException();
        internal static List<LevelEntry> Levels() => throw new NotImplementedException();
        internal static bool GoToLevel(Level level) => throw new NotImplementedException();
        internal static bool GuestToPlayer(PlayerAvatar p) => throw new NotImplementedException();
        internal static bool GuestToTruck() => throw new NotImplementedException();
        internal static bool TeleportPlayer(PlayerAvatar p, Vector3 pos, Quaternion rot, string why, bool flag = false) => throw new NotImplementedException();
        internal static bool TruckSpot(out Vector3 pos, out Quaternion rot) { throw new NotImplementedException(); }
        internal static Vector3 AimForward(PlayerAvatar p) => throw new NotImplementedException();
        internal static List<PhysGrabObject> FindValuables(int n) => throw new NotImplementedException();
        internal static T Get<T>(object target, string field, T fallback = default) => throw new NotImplementedException();
        internal static void Set<T>(object target, string field, T value) { throw new NotImplementedException(); }
    }
}
