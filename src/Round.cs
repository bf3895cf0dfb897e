using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    internal static class Round
    {
        internal class Ex { public ExtractionPoint Point; public int Number; public int Goal; public bool Current; }
        internal class MapChoice { public string Label; }
        internal static string NextMap;
        internal static bool NextOnly;
        internal static float Banked;
        internal static int HaulBonus;
        internal static List<Ex> Extractions() => throw new NotImplementedException();
        internal static string StateText(Ex e) => throw new NotImplementedException();
        internal static bool Open(ExtractionPoint p, out string why) { throw new NotImplementedException(); }
        internal static IEnumerator Complete(ExtractionPoint p, Action<string> say) => throw new NotImplementedException();
        internal static IEnumerator DestroyDoorsRoutine(Action<string> say) => throw new NotImplementedException();
        internal static List<MapChoice> Maps() => throw new NotImplementedException();
        internal static void ApplyNextMap(RunManager rm) { throw new NotImplementedException(); }
        internal static string SwapMapNow() => throw new NotImplementedException();
        internal static string SaveRun() => throw new NotImplementedException();
        internal static string Fill(int money, List<SemiFunc.Rarity> rarities) => throw new NotImplementedException();
        internal static int Surplus() => throw new NotImplementedException();
        internal static bool SetSurplus(int v) => throw new NotImplementedException();
        internal static float BankedFor(PhysGrabCart cart) => throw new NotImplementedException();
        internal static void PayCounted() { throw new NotImplementedException(); }
        internal static void ResetDirector() { throw new NotImplementedException(); }
        internal static int LobbySize() => throw new NotImplementedException();
        internal static int LobbyMax() => throw new NotImplementedException();
        internal static void SetLobbySize(int n) { throw new NotImplementedException(); }
    }
}
