// Stand-in for Photon PUN 2 (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): one process, one room.
// The local machine runs for real; other players exist only as Player records driven from the host side
// (NewRoom / JoinRemote / LeaveRemote / SetRemoteProp / MoveMaster). Anything meant for another machine is logged as sent.
using System;
using IEnumerable = System.Collections.IEnumerable;
using IDictionary = System.Collections.IDictionary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// Reading a missing key gives null instead of throwing.
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => key != null && TryGetValue(key, out var v) ? v : null;
            set => base[key] = value;
        }
        public override string ToString() =>
            "{" + string.Join(", ", this.Select(kv => kv.Key + "=" + global::Photon.Pun.PhotonNetwork.Show(kv.Value))) + "}";
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public string UserId { get; internal set; }
        public bool IsLocal { get; }
        public bool IsMasterClient => PhotonNetwork.InRoom && PhotonNetwork.MasterClient == this;
        public Hashtable CustomProperties { get; } = new Hashtable();

        internal Player(int actor, string name, string userId, bool local)
        {
            ActorNumber = actor; NickName = name; UserId = userId; IsLocal = local;
        }

        /// Merges into CustomProperties; a null value deletes its key. False outside a room or for a player not in it.
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            if (propertiesToSet == null || !PhotonNetwork.InRoom || !PhotonNetwork.PlayerList.Contains(this)) return false;
            foreach (var kv in propertiesToSet)
            {
                if (kv.Value == null) CustomProperties.Remove(kv.Key);
                else CustomProperties[kv.Key] = kv.Value;
            }
            return true;
        }

        public override string ToString() => "#" + ActorNumber.ToString("00") + " '" + NickName + "'";
    }

    public class Room
    {
        public string Name { get; }
        public bool IsOpen { get; set; } = true;
        public int MaxPlayers { get; set; }
        public int PlayerCount => Players.Count;
        public Hashtable CustomProperties { get; } = new Hashtable();
        internal readonly List<Player> Players = new List<Player>();
        internal Player Master;

        internal Room(string name, int maxPlayers) { Name = name; MaxPlayers = maxPlayers; }
    }

    public class RaiseEventOptions
    {
        public int[] TargetActors;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    /// Filled in for an RPC run here: Sender is the player who sent it (the local one).
    public struct PhotonMessageInfo
    {
        public Player Sender;
        public PhotonView photonView;
    }

    public class PhotonView : MonoBehaviour
    {
        static int _lastId;
        public int ViewID { get; set; }
        /// The player who owns the object; null for room (scene) objects, which the master controls.
        public Player Owner { get; set; }

        void Awake() { if (ViewID == 0) ViewID = NextId(); }
        internal static int NextId() => ++_lastId;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            parameters ??= Array.Empty<object>();
            bool others = PhotonNetwork.InRoom && PhotonNetwork.PlayerList.Any(p => !p.IsLocal);
            bool local, remote;
            switch (target)
            {
                case RpcTarget.Others:
                case RpcTarget.OthersBuffered: local = false; remote = others; break;
                case RpcTarget.MasterClient: local = !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; remote = !local; break;
                default: local = true; remote = others; break;
            }
            if (remote) PhotonNetwork.Send("RPC " + methodName + " -> " + target + " (" + PhotonNetwork.ShowArgs(parameters) + ")");
            if (local) Execute(methodName, parameters);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            parameters ??= Array.Empty<object>();
            if (targetPlayer == null || targetPlayer.IsLocal) Execute(methodName, parameters);
            else PhotonNetwork.Send("RPC " + methodName + " -> " + targetPlayer.NickName + " (" + PhotonNetwork.ShowArgs(parameters) + ")");
        }

        /// Runs the RPC on every component of this object that has a method of that name taking these
        /// arguments (private ones too), adding a trailing PhotonMessageInfo when the method wants one.
        void Execute(string name, object[] args)
        {
            var info = new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer, photonView = this };
            int ran = 0;
            foreach (var c in gameObject.GetComponents<MonoBehaviour>())
            {
                if (c == null) continue;
                var m = FindMethod(c.GetType(), name, args);
                if (m == null) continue;
                object[] call = m.GetParameters().Length == args.Length ? args : args.Append(info).ToArray();
                ran++;
                try { m.Invoke(c, call); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            }
            if (ran == 0)
                Console.WriteLine("[Photon] error: PhotonView " + ViewID + " on '" + gameObject.name + "' has no method \"" + name + "\" that takes " + args.Length + " argument(s)");
        }

        static MethodInfo FindMethod(Type t, string name, object[] args)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name) continue;
                    var ps = m.GetParameters();
                    int n = ps.Length > 0 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo) ? ps.Length - 1 : ps.Length;
                    if (n != args.Length) continue;
                    bool fits = true;
                    for (int i = 0; i < n && fits; i++)
                        fits = args[i] == null ? !ps[i].ParameterType.IsValueType : ps[i].ParameterType.IsInstanceOfType(args[i]);
                    if (fits) return m;
                }
            return null;
        }
    }

    public static class PhotonNetwork
    {
        static Room _room;
        static int _lastActor;

        public static Player LocalPlayer { get; private set; } = new Player(-1, "", "", true);
        public static Room CurrentRoom => _room;
        public static bool InRoom => _room != null;
        public static bool IsMasterClient => InRoom && _room.Master == LocalPlayer;
        public static Player MasterClient => _room?.Master;
        /// The players in the room, by actor number.
        public static Player[] PlayerList => _room == null ? new Player[0] : _room.Players.OrderBy(p => p.ActorNumber).ToArray();

        // ---- host side ----
        public static event Action<Player> PlayerEntered, PlayerLeft;
        public static Func<string, GameObject> PrefabLookup;

        /// A fresh room with the local player in it (no PlayerLeft for the old room's players).
        /// With localIsMaster false the master is the first remote player to join (or one joined with isMaster).
        public static void NewRoom(string roomName, string localName, string localSteamId, bool localIsMaster, int maxPlayers)
        {
            _lastActor = 0;
            _room = new Room(roomName, maxPlayers);
            _room.CustomProperties["server_name"] = roomName;
            LocalPlayer = new Player(++_lastActor, localName, localSteamId, true);
            _room.Players.Add(LocalPlayer);
            if (localIsMaster) _room.Master = LocalPlayer;
        }

        /// The local player leaves the room (host side: the connection dropped).
        public static void LeaveRoom() => _room = null;

        public static Player JoinRemote(string name, string steamId, bool isMaster = false)
        {
            if (_room == null) throw new InvalidOperationException("JoinRemote: no room (call NewRoom first)");
            // As the server does: a closed or full room takes nobody.
            if (!_room.IsOpen || (_room.MaxPlayers > 0 && _room.PlayerCount >= _room.MaxPlayers))
            {
                Console.WriteLine("[Photon] " + name + " can't join: the room is " + (_room.IsOpen ? "full" : "closed"));
                return null;
            }
            var p = new Player(++_lastActor, name, steamId, false);
            _room.Players.Add(p);
            if (isMaster || _room.Master == null) _room.Master = p;
            PlayerEntered?.Invoke(p);
            return p;
        }

        /// The player leaves; a leaving master hands over to the lowest actor number left. Raises PlayerLeft.
        public static void LeaveRemote(Player p)
        {
            if (_room == null || p == null || p.IsLocal || !_room.Players.Remove(p)) return;
            if (_room.Master == p) _room.Master = _room.Players.OrderBy(x => x.ActorNumber).FirstOrDefault();
            PlayerLeft?.Invoke(p);
        }

        /// The room's master client moves to this player, as when the master hands it over.
        public static void MoveMaster(Player p)
        {
            if (_room != null && p != null && _room.Players.Contains(p)) _room.Master = p;
        }

        /// A remote player's own copy of the plugin sets one of its properties (null deletes).
        public static void SetRemoteProp(Player p, object key, object value)
        {
            p.SetCustomProperties(new Hashtable { [key] = value });
        }

        // ---- what the plugin calls ----
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var to = raiseEventOptions?.TargetActors;
            Send("Event " + eventCode + " -> " + (to == null ? "Others" : "actors " + string.Join(",", to)) + " (" + Show(eventContent) + ")");
            return true;
        }

        /// Only the master may; the player is removed from the room (PlayerLeft is raised).
        public static bool CloseConnection(Player kickPlayer)
        {
            if (!IsMasterClient || kickPlayer == null || kickPlayer.IsLocal || !_room.Players.Contains(kickPlayer))
            {
                Console.WriteLine("[Photon] error: CloseConnection refused (only the master client can kick another player in the room)");
                return false;
            }
            Send("CloseConnection -> " + kickPlayer.NickName);
            LeaveRemote(kickPlayer);
            return true;
        }

        /// Builds the prefab that PrefabLookup gives for the path; only the master client (or offline) may.
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (InRoom && !IsMasterClient) { Console.WriteLine("[Photon] error: only the master client can instantiate room objects"); return null; }
            var prefab = PrefabLookup?.Invoke(prefabName);
            if (prefab == null) { Console.WriteLine("[Photon] error: no prefab at '" + prefabName + "'"); return null; }
            var go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            var pv = go.GetComponent<PhotonView>();
            if (pv != null) { pv.ViewID = PhotonView.NextId(); pv.Owner = null; }
            if (PlayerList.Any(p => !p.IsLocal)) Send("Instantiate " + prefabName + " -> Others (" + ShowArgs(data ?? Array.Empty<object>()) + ")");
            return go;
        }

        public static void Destroy(GameObject targetGo)
        {
            if (targetGo == null) return;
            var pv = targetGo.GetComponent<PhotonView>();
            if (PlayerList.Any(p => !p.IsLocal)) Send("Destroy " + (pv != null ? pv.ViewID.ToString() : targetGo.name) + " -> Others ()");
            UnityEngine.Object.Destroy(targetGo);
        }

        internal static void Send(string line)
        {
            Console.WriteLine("[Photon] " + line);
        }

        internal static string ShowArgs(object[] args) => string.Join(", ", args.Select(Show));

        internal static string Show(object o)
        {
            if (o == null) return "null";
            if (o is string s) return "\"" + s + "\"";
            if (o is IEnumerable e && !(o is IDictionary)) return "[" + string.Join(", ", e.Cast<object>().Select(Show)) + "]";
            return Convert.ToString(o, CultureInfo.InvariantCulture);
        }
    }
}
