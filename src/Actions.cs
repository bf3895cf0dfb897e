using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    internal static class Actions
    {
        internal static bool GodMe;
        internal static HashSet<string> KillLoop;
        internal static bool InSet(HashSet<string> set, PlayerAvatar p) => throw new NotImplementedException();
        internal static void Toggle(HashSet<string> set, PlayerAvatar p) { throw new NotImplementedException(); }
        internal static void ApplyGod() { throw new NotImplementedException(); }
        internal static bool Heal(PlayerAvatar p) => throw new NotImplementedException();
        internal static bool Kill(PlayerAvatar p) => throw new NotImplementedException();
        internal static bool Revive(PlayerAvatar p) => throw new NotImplementedException();
        internal static bool GiveCrown(PlayerAvatar p) => throw new NotImplementedException();
        internal static bool ToTruck(PlayerAvatar p, int n = 0) => throw new NotImplementedException();
        internal static bool ToExtraction(PlayerAvatar p, ExtractionPoint e) => throw new NotImplementedException();
        internal static int BringDeadHeads(Vector3 to) => throw new NotImplementedException();
        internal static List<EnemyParent> Monsters() => throw new NotImplementedException();
        internal static List<EnemyParent> ActiveMonsters() => throw new NotImplementedException();
        internal static int BringMonstersToMe() => throw new NotImplementedException();
        internal static int KillMonsters() => throw new NotImplementedException();
        internal static bool KillMonster(EnemyParent m) => throw new NotImplementedException();
        internal static bool BringMonster(EnemyParent m, Vector3 to) => throw new NotImplementedException();
        internal static bool DespawnMonster(EnemyParent m) => throw new NotImplementedException();
        internal static bool RemoveMonster(EnemyParent m) => throw new NotImplementedException();
    }
}
