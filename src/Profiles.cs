using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    internal static class Profiles
    {
        internal static List<string> Names() => throw new NotImplementedException();
        internal static string Save(string name) => throw new NotImplementedException();
        internal static string Load(string name) => throw new NotImplementedException();
        internal static bool Delete(string name) => throw new NotImplementedException();
        internal static string Describe(string name) => throw new NotImplementedException();
        internal static int AllOff() => throw new NotImplementedException();
        internal static int Defaults() => throw new NotImplementedException();
    }
}
