using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LobbyWarden
{
    /// What each copy of the plugin tells the others (player properties), the mods on this PC,
    /// and the installed plugins that do the same jobs as this one.
    internal static class Mods
    {
        internal class ModInfo { public string Name = "", Guid = "", Version = ""; }
        internal class Clash { public string Mod; public int Risk; public string Does, Ours, Where; }
        internal class PlayerMods
        {
            public string Id; public string Player; public bool IsMe; public bool LobbyWarden; public string HtVersion;
            public List<ModInfo> List; public List<string> RawKeys;
        }

        const string VerKey = "lw.ver", ModsKey = "lw.mods";
        static List<ModInfo> _mine;
        static int _mineCount = -1;
        static List<Clash> _clashes;
        static float _tickAt = -10f;

        // Name or GUID fragments (lowercase, no separators) of plugins that overlap with ours.
        static readonly (string[] Words, string Does, string Ours, string Where, int Risk)[] Known =
        {
            (new[] { "sharedupgrade", "shareupgrade", "upgradeshar", "teamupgrade" }, "Shares upgrades between players", "Team upgrades", "Team upgrades tab", 3),
            (new[] { "extraslot", "moreslot", "inventoryslot", "moreinventory" }, "Adds inventory slots", "More inventory slots", "Me tab", 2),
            (new[] { "latejoin" }, "Lets players join a running game", "Late join sync", "Players tab", 2),
            (new[] { "noclip", "flymod", "freecam" }, "Fly / noclip on a key (often F8)", "Fly and noclip", "Me tab", 1),
            (new[] { "lobbysize", "moreplayers", "maxplayers", "biggerlobby" }, "Changes the lobby size", "Lobby size", "Rules tab", 1),
        };

        /// The plugins installed on this PC, by name; rebuilt on refresh or when the list changes.
        internal static List<ModInfo> Mine(bool refresh)
        {
            try
            {
                var infos = Chainloader.PluginInfos;
                if (refresh || _mine == null || infos.Count != _mineCount)
                {
                    _mine = infos.Values.Where(i => i != null && i.Metadata != null)
                        .Select(i => new ModInfo { Name = i.Metadata.Name ?? "", Guid = i.Metadata.GUID ?? "", Version = i.Metadata.Version?.ToString() ?? "" })
                        .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
                    _mineCount = infos.Count;
                    _clashes = null;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[MODS] list: " + e.Message); _mine ??= new List<ModInfo>(); }
            return _mine;
        }

        /// Installed plugins that do one of our jobs. Cached: the HUD asks every frame.
        internal static List<Clash> ActiveClashes()
        {
            var mine = Mine(false);
            if (_clashes != null) return _clashes;
            var list = new List<Clash>();
            foreach (var m in mine)
            {
                if (m.Guid.Equals(Plugin.Guid, StringComparison.OrdinalIgnoreCase)) continue;
                string id = new string((m.Name + " " + m.Guid).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
                foreach (var k in Known)
                    if (k.Words.Any(id.Contains)) { list.Add(new Clash { Mod = m.Name, Does = k.Does, Ours = k.Ours, Where = k.Where, Risk = k.Risk }); break; }
            }
            return _clashes = list;
        }

        internal static string RiskLabel(int risk) =>
            risk <= 0 ? "low risk" : risk == 1 ? "medium risk" : risk == 2 ? "high risk" : "breaks things";

        // ---- player properties: the only path Photon props are read and written ----

        /// A new empty set of properties for the local player; null outside a room.
        internal static IDictionary NewProps() =>
            PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null ? new Hashtable() : null;

        /// Merges props into the local player's properties (a null value deletes the key).
        internal static bool SetLocalProps(IDictionary props)
        {
            try
            {
                if (props == null || !PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null) return false;
                return PhotonNetwork.LocalPlayer.SetCustomProperties((Hashtable)props);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[MODS] props: " + e.Message); return false; }
        }

        internal static IDictionary PropsOf(Player p) => p?.CustomProperties;

        /// Publishes that this PC runs the plugin (always) and its mod list (only while shared).
        internal static void Tick()
        {
            try
            {
                if (!PhotonNetwork.InRoom || Time.unscaledTime - _tickAt < 1f) return;
                _tickAt = Time.unscaledTime;
                string list = Rules.ShareModList.Value
                    ? string.Join("\n", Mine(false).Select(m => m.Name + "\t" + m.Version + "\t" + m.Guid).ToArray()) : null;
                // Compared with what the room already holds, so a new room or a failed write is redone.
                var cur = PropsOf(PhotonNetwork.LocalPlayer);
                if (cur != null && cur[VerKey] as string == Plugin.Version && cur[ModsKey] as string == list) return;
                var p = NewProps();
                if (p == null) return;
                p[VerKey] = Plugin.Version;
                p[ModsKey] = list;
                SetLocalProps(p);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[MODS] publish: " + e.Message); }
        }

        /// What each player in the level runs, as far as their copy of the plugin tells.
        internal static List<PlayerMods> All()
        {
            var res = new List<PlayerMods>();
            try
            {
                foreach (var p in Game.Players())
                {
                    bool me = Game.IsLocal(p);
                    string name = Game.NameOf(p);
                    string id = Extras.SteamId(p);
                    IDictionary props = null;
                    try { props = PhotonNetwork.InRoom ? PropsOf(p.photonView.Owner) : null; } catch { }
                    string ver = props?[VerKey] as string;
                    var pm = new PlayerMods
                    {
                        Id = string.IsNullOrEmpty(id) ? "n:" + name : id,
                        Player = name, IsMe = me,
                        LobbyWarden = me || ver != null,
                        HtVersion = me ? Plugin.Version : ver ?? "",
                        List = me ? Mine(false) : Parse(props?[ModsKey] as string),
                        RawKeys = new List<string>()
                    };
                    if (props != null)
                        foreach (var k in props.Keys)
                            if (k is string s && !s.StartsWith("lw.", StringComparison.Ordinal)) pm.RawKeys.Add(s);
                    pm.RawKeys.Sort(StringComparer.OrdinalIgnoreCase);
                    res.Add(pm);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[MODS] players: " + e.Message); }
            return res;
        }

        // "Name\tVersion\tGuid" lines, as Tick writes them.
        static List<ModInfo> Parse(string v)
        {
            var l = new List<ModInfo>();
            if (string.IsNullOrEmpty(v)) return l;
            foreach (var line in v.Split('\n'))
            {
                var f = line.Split('\t');
                if (f[0].Trim().Length == 0) continue;
                l.Add(new ModInfo { Name = f[0].Trim(), Version = f.Length > 1 ? f[1].Trim() : "", Guid = f.Length > 2 ? f[2].Trim() : "" });
            }
            return l;
        }
    }
}
