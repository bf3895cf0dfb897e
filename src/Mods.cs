using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    internal static class Mods
    {
        internal class ModInfo { public string Name, Guid, Version; }
        internal class Clash { public string Mod; public int Risk; public string Does, Ours, Where; }
        internal class PlayerMods
        {
            public string Id; public string Player; public bool IsMe; public bool LobbyWarden; public string HtVersion;
            public List<ModInfo> List; public List<string> RawKeys;
        }
        internal static List<PlayerMods> All() => throw new NotImplementedException();
        internal static List<ModInfo> Mine(bool refresh) => throw new NotImplementedException();
        internal static List<Clash> ActiveClashes() => throw new NotImplementedException();
        internal static string RiskLabel(int risk) => throw new NotImplementedException();
        internal static IDictionary NewProps() => throw new NotImplementedException();
        internal static bool SetLocalProps(IDictionary props) => throw new NotImplementedException();
        internal static IDictionary PropsOf(Player p) => throw new NotImplementedException();
    }
}
