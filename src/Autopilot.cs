using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    internal static class Autopilot
    {
        internal enum Job { ToPlayer, ToExtraction, ToTruck, OpenExtraction }
        internal static PhysGrabCart DrivenCart;
        internal static float DrivenSpeed;
        internal static string Status;
        internal static bool IsActive(Job j) => throw new NotImplementedException();
        internal static string Press(Job j) => throw new NotImplementedException();
        internal static string Select(int n) => throw new NotImplementedException();
        internal static int SelectedNumber() => throw new NotImplementedException();
        internal static List<PhysGrabCart> Carts() => throw new NotImplementedException();
        internal static void Stop(string why) { throw new NotImplementedException(); }
        internal static void DrawHud(Action<Rect, Color, int> fill) { throw new NotImplementedException(); }
    }
}
