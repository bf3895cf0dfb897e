// Stand-in for the game's world itself (host side, not a game class): GameWorld makes a run (managers, prefabs,
// items, monsters, levels) and builds each level from a seed, as the game's level generator and player spawner would,
// and prints the world for the `state` command.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;

public static partial class GameWorld
{
    static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
    static readonly List<PrefabRef> Valuables = new List<PrefabRef>();
    static readonly List<EnemySetup> Enemies = new List<EnemySetup>();
    static readonly List<Item> Items = new List<Item>();
    static readonly List<PrefabRef> Crates = new List<PrefabRef>();
    static Level _lobby, _shop;
    static readonly List<Level> Levels = new List<Level>();
    static GameObject _managers;
    static int _seed;
    static bool _hooked;

    static readonly string[] LevelNames = { "Level - Harbor Docks", "Level - Old Manor", "Level - Research Lab", "Level - Frozen Mine" };
    static readonly (string name, ValuableObject.Volume size, float min, float max)[] ValuableKinds =
    {
        ("Valuable Pocket Watch", ValuableObject.Volume.Tiny, 500, 1500), ("Valuable Silver Ring", ValuableObject.Volume.Tiny, 600, 1400),
        ("Valuable Teacup", ValuableObject.Volume.Small, 1000, 3000), ("Valuable Music Box", ValuableObject.Volume.Small, 1500, 3500),
        ("Valuable Crystal Vase", ValuableObject.Volume.Medium, 2000, 5000), ("Valuable Brass Lamp", ValuableObject.Volume.Medium, 2500, 4500),
        ("Valuable Globe", ValuableObject.Volume.Big, 4000, 8000), ("Valuable Painting", ValuableObject.Volume.Wide, 5000, 9000),
        ("Valuable Grandfather Clock", ValuableObject.Volume.Tall, 6000, 10000), ("Valuable Marble Statue", ValuableObject.Volume.VeryTall, 8000, 15000),
    };
    static readonly string[] EnemyNames = { "Crawler", "Wisp", "Shade", "Howler", "Brute", "Stalker" };

    /// A fresh room and run, then the lobby.
    public static void NewGame(int seed, string localName = "Host", string localSteamId = "76561190000000001", bool localIsMaster = true)
    {
        _seed = seed;
        UnityEngine.Random.InitState(seed);
        if (Prefabs.Count == 0) MakeAssets();
        if (_managers != null) Object.DestroyImmediate(_managers);
        PhotonNetwork.NewRoom("Room " + seed, localName, localSteamId, localIsMaster, 6);
        PhotonNetwork.PrefabLookup = path => Prefabs.TryGetValue(path ?? "", out var p) ? p : null;
        if (!_hooked)
        {
            _hooked = true;
            PhotonNetwork.PlayerEntered += p => { if (GameDirector.instance != null && RunManager.instance.levelCurrent != null) SpawnAvatar(p, GameDirector.instance.PlayerList.Count); };
            // The managers' NetworkManager is a plain MonoBehaviour and not a registered Photon
            // callback target, so the departure is handed to it here.
            PhotonNetwork.PlayerLeft += p => Object.FindObjectsByType<NetworkManager>(FindObjectsSortMode.None).FirstOrDefault()?.OnPlayerLeftRoom(p);
        }
        var m = _managers = new GameObject("Game Managers");
        Object.DontDestroyOnLoad(m);
        m.AddComponent<PhotonView>();
        var gm = m.AddComponent<GameManager>(); gm.gameMode = 1; gm.maxPlayers = 6;
        var rm = m.AddComponent<RunManager>();
        rm.levels = Levels.ToList(); rm.levelLobby = _lobby; rm.levelShop = _shop;
        m.AddComponent<GameDirector>();
        var sm = m.AddComponent<StatsManager>();
        foreach (var it in Items) sm.itemDictionary[it.name] = it;
        var ed = m.AddComponent<EnemyDirector>();
        ed.enemiesDifficulty1 = Enemies.Take(2).ToArray(); ed.enemiesDifficulty2 = Enemies.Skip(2).Take(2).ToArray(); ed.enemiesDifficulty3 = Enemies.Skip(4).ToArray();
        m.AddComponent<RoundDirector>();
        var vd = m.AddComponent<ValuableDirector>();
        for (int i = 0; i < Crates.Count; i++) vd.cosmeticWorldObjectSetups.Add(new ValuableDirector.CosmeticWorldObjectSetup { prefab = Crates[i] });
        m.AddComponent<PunManager>();
        m.AddComponent<NetworkManager>();
        var dd = m.AddComponent<DataDirector>(); dd.networkServerName = dd.networkJoinServerName = PhotonNetwork.CurrentRoom.Name;
        var st = m.AddComponent<SteamManager>(); st.currentLobby = new CSteamID(109775240000000000UL + (ulong)(uint)seed);
        SteamMatchmaking.SetLobbyMemberLimit(st.currentLobby, 6);
        m.AddComponent<CurrencyUI>();
        LoadLevel("Lobby");
    }

    /// "Lobby", "Shop", a level's name, its name without "Level - ", or "Level N" (the Nth level of the run).
    public static void LoadLevel(string levelName)
    {
        var rm = RunManager.instance ?? throw new InvalidOperationException("LoadLevel: no game (call GameWorld.NewGame first)");
        var all = new List<Level> { _lobby, _shop }.Concat(Levels).ToList();
        string n = (levelName ?? "").Trim();
        var lvl = all.FirstOrDefault(l => string.Equals(l.name, n, StringComparison.OrdinalIgnoreCase) || string.Equals(l.name, "Level - " + n, StringComparison.OrdinalIgnoreCase));
        if (lvl == null && n.StartsWith("Level ", StringComparison.OrdinalIgnoreCase) && int.TryParse(n.Substring(6), out int k) && k >= 1 && k <= Levels.Count) lvl = Levels[k - 1];
        if (lvl == null) throw new ArgumentException("no level '" + levelName + "'; levels: " + string.Join(", ", all.Select(l => l.name)));
        rm.levelCurrent = lvl;
        Engine.LoadScene();
        Build(lvl, all.IndexOf(lvl));
        Console.WriteLine("[game] level loaded: " + lvl.name);
    }

    // ---------------------------------------------------------------- assets (once a process)

    static PrefabRef Prefab(string path, GameObject go)
    {
        Prefabs[path] = go;
        go.AddComponent<PhotonView>();
        return new PrefabRef { Prefab = go, ResourcePath = path };
    }

    static GameObject Grabbable(string name, bool breakable)
    {
        var go = Engine.NewPrefab(name);
        go.AddComponent<Rigidbody>();
        go.AddComponent<PhysGrabObject>();
        if (breakable) go.AddComponent<PhysGrabObjectImpactDetector>();
        return go;
    }

    static void MakeAssets()
    {
        foreach (var v in ValuableKinds)
        {
            var go = Grabbable(v.name, true);
            var vo = go.AddComponent<ValuableObject>();
            vo.volumeType = v.size;
            vo.valuePreset = ScriptableObject.CreateInstance<ValueRange>();
            vo.valuePreset.name = v.name + " Value"; vo.valuePreset.valueMin = v.min; vo.valuePreset.valueMax = v.max;
            Valuables.Add(Prefab("Valuables/" + v.name, go));
        }
        foreach (var e in EnemyNames)
        {
            var root = Engine.NewPrefab("Enemy - " + e);
            root.AddComponent<EnemyParent>().enemyName = e;
            var body = new GameObject("Enemy");
            body.transform.SetParent(root.transform, false);
            body.AddComponent<Rigidbody>();
            body.AddComponent<PhysGrabObject>();
            var enemy = body.AddComponent<Enemy>();
            var h = body.AddComponent<EnemyHealth>();
            h.health = h.healthMax = e == "Brute" ? 300 : e == "Wisp" ? 50 : 100;
            body.AddComponent<EnemyVision>();
            var hc = body.AddComponent<HurtCollider>(); hc.enemyHost = enemy; hc.playerDamage = e == "Brute" ? 40 : 15;
            var setup = ScriptableObject.CreateInstance<EnemySetup>();
            setup.name = "Enemy - " + e;
            setup.spawnObjects.Add(Prefab("Enemies/Enemy - " + e, root));
            Enemies.Add(setup);
        }
        foreach (SemiFunc.Rarity r in Enum.GetValues(typeof(SemiFunc.Rarity)))
        {
            var go = Grabbable("Cosmetic Crate " + r, true);
            go.AddComponent<CosmeticWorldObject>().rarity = r;
            Crates.Add(Prefab("Cosmetics/Cosmetic Crate " + r, go));
        }
        AddItem("Item Gun Shotgun", SemiFunc.itemType.gun, go => { var g = go.AddComponent<ItemGun>(); g.batteryDrainFullBar = true; g.batteryDrainFullBars = 1; GunParts(go, g); });
        AddItem("Item Gun Handgun", SemiFunc.itemType.gun, go => GunParts(go, go.AddComponent<ItemGun>()));
        AddItem("Item Grenade Explosive", SemiFunc.itemType.grenade, go => go.AddComponent<ItemGrenade>());
        AddItem("Item Drone Battery", SemiFunc.itemType.drone, go => go.AddComponent<ItemBattery>().drainPerSecond = 1f);
        AddItem("Item Health Pack Small", SemiFunc.itemType.healthPack, null);
        AddItem("Item Melee Bat", SemiFunc.itemType.melee, null);
        AddItem("Item Upgrade Player Health", SemiFunc.itemType.player_upgrade, null);
        AddItem("Item Upgrade Player Energy", SemiFunc.itemType.player_upgrade, null);
        AddItem("Item Cart Medium", SemiFunc.itemType.cart, go =>
        {
            go.AddComponent<PhysGrabCart>();
            var s = new GameObject("Value Screen");
            s.transform.SetParent(go.transform, false);
            s.AddComponent<ValueScreen>();
        });
        MakeRuleAssets();
        _lobby = ScriptableObject.CreateInstance<Level>(); _lobby.name = "Lobby";
        _shop = ScriptableObject.CreateInstance<Level>(); _shop.name = "Shop";
        for (int i = 0; i < LevelNames.Length; i++)
        {
            var l = ScriptableObject.CreateInstance<Level>();
            l.name = LevelNames[i];
            var lv = ScriptableObject.CreateInstance<LevelValuables>();
            lv.name = "Valuables " + LevelNames[i];
            // Each level has all size classes and most kinds.
            for (int k = 0; k < Valuables.Count; k++)
            {
                if ((k + i) % 5 == 4 && k > 1) continue;
                var vo = Valuables[k].Prefab.GetComponent<ValuableObject>();
                var list = vo.volumeType switch
                {
                    ValuableObject.Volume.Tiny => lv.tiny, ValuableObject.Volume.Small => lv.small, ValuableObject.Volume.Medium => lv.medium,
                    ValuableObject.Volume.Big => lv.big, ValuableObject.Volume.Wide => lv.wide, ValuableObject.Volume.Tall => lv.tall, _ => lv.veryTall
                };
                list.Add(Valuables[k]);
            }
            l.ValuablePresets.Add(lv);
            Levels.Add(l);
        }
    }

    static void GunParts(GameObject go, ItemGun g)
    {
        go.AddComponent<ItemBattery>();
        var hc = new GameObject("Hurt Collider");
        hc.transform.SetParent(go.transform, false);
        g.hurtCollider = hc.AddComponent<HurtCollider>();
        g.hurtCollider.playerDamage = 0;
    }

    static void AddItem(string name, SemiFunc.itemType type, Action<GameObject> parts)
    {
        var go = Grabbable(name, type != SemiFunc.itemType.cart);
        go.AddComponent<ItemAttributes>();
        if (type != SemiFunc.itemType.cart) go.AddComponent<ItemEquippable>();
        parts?.Invoke(go);
        var it = ScriptableObject.CreateInstance<Item>();
        it.name = name; it.itemType = type; it.prefab = Prefab("Items/" + name, go);
        go.GetComponent<ItemAttributes>().item = it;
        Items.Add(it);
    }

    // ---------------------------------------------------------------- a level

    static GameObject Spawn(string name, Vector3 pos)
    {
        var go = Object.Instantiate(Prefabs.Values.First(p => p.name == name), pos, Quaternion.identity);
        // Unity's Instantiate names the copy after its source with a "(Clone)" suffix. The
        // prefab's plain name is set back so the state listing shows it.
        go.name = name;
        return go;
    }

    static GameObject Thing(string name, Vector3 pos)
    {
        var go = new GameObject(name);
        go.transform.position = pos;
        return go;
    }

    static void Build(Level lvl, int index)
    {
        var rng = new Random(_seed + index);
        UnityEngine.Random.InitState(_seed * 1000 + index);
        var gd = GameDirector.instance;
        var ed = EnemyDirector.instance;
        var rd = RoundDirector.instance;
        gd.PlayerList.Clear();
        ed.enemiesSpawned.Clear();
        rd.extractionPointActive = null; rd.extractionHaulGoal = 0;
        // The truck: where everybody starts.
        var truck = Thing("Truck", Vector3.zero);
        for (int i = 0; i < 4; i++) Thing("Truck Point " + (i + 1), new Vector3(i * 1.2f - 1.8f, 0f, 0f)).AddComponent<LevelPoint>().Truck = true;
        Thing("Room Truck", Vector3.zero).AddComponent<RoomVolume>();
        Thing("Charging Station", new Vector3(0f, 0f, -1f)).AddComponent<ChargingStation>();
        var players = PhotonNetwork.PlayerList;
        for (int i = 0; i < players.Length; i++) SpawnAvatar(players[i], i);
        gd.currentState = GameDirector.gameState.Main;
        if (lvl == _shop)
        {
            Thing("Cosmetic Shop Machine", new Vector3(4f, 0f, 3f)).AddComponent<CosmeticShopMachine>();
            for (int i = 0; i < 4; i++) Spawn(Items[i].name, new Vector3(i * 1.5f - 2f, 0.5f, 5f));
            return;
        }
        if (lvl == _lobby) return;

        // Rooms on a grid beyond the truck, a level point in each, doors between neighbours.
        var rooms = new List<Vector3>();
        int nRooms = 6 + rng.Next(3);
        for (int i = 0; i < nRooms; i++)
        {
            var c = new Vector3((i % 3 - 1) * 12f, 0f, 12f + (i / 3) * 12f);
            rooms.Add(c);
            Thing("Room " + (i + 1), c).AddComponent<RoomVolume>();
            Thing("Level Point " + (i + 1), c).AddComponent<LevelPoint>();
            if (i % 3 != 0) Thing("Door " + (i + 1), c + new Vector3(-6f, 0f, 0f)).AddComponent<PhysGrabHinge>();
        }
        // Valuables of every size, scattered over the rooms.
        var presets = lvl.ValuablePresets[0];
        var pool = presets.tiny.Concat(presets.small).Concat(presets.medium).Concat(presets.big).Concat(presets.wide).Concat(presets.tall).Concat(presets.veryTall).ToList();
        float total = 0f;
        int nVal = 11 + rng.Next(3);
        for (int i = 0; i < nVal; i++)
        {
            var pr = pool[i < pool.Count ? i : rng.Next(pool.Count)];
            var at = rooms[rng.Next(rooms.Count)] + new Vector3(rng.Next(-30, 31) / 10f, 0.3f, rng.Next(-30, 31) / 10f);
            var vo = Spawn(pr.Prefab.name, at).GetComponent<ValuableObject>();
            vo.DollarValueSetLogic();
            total += vo.dollarValueCurrent;
        }
        // Extraction points in distinct rooms; their goals share half the level's value.
        int nEx = 2 + rng.Next(2);
        var exRooms = Enumerable.Range(0, rooms.Count).OrderBy(_ => rng.Next()).Take(nEx).ToList();
        int goal = Mathf.Max(1000, Mathf.RoundToInt(total * 0.5f / nEx / 1000f) * 1000);
        for (int i = 0; i < nEx; i++)
        {
            var ep = Thing("Extraction Point " + (i + 1), rooms[exRooms[i]] + new Vector3(0f, 0f, 4f)).AddComponent<ExtractionPoint>();
            ep.haulGoal = goal;
        }
        // Two carts and the items by the truck.
        Spawn("Item Cart Medium", new Vector3(-3f, 0f, 4f));
        Spawn("Item Cart Medium", new Vector3(3f, 0f, 4f));
        Spawn("Item Gun Shotgun", new Vector3(-1.5f, 0.5f, 2.5f));
        Spawn("Item Grenade Explosive", new Vector3(0f, 0.5f, 2.5f));
        Spawn("Item Drone Battery", new Vector3(1.5f, 0.5f, 2.5f));
        // Each remote player starts with a handgun equipped in the first slot.
        foreach (var a in gd.PlayerList.Where(a => !a.isLocal))
        {
            var eq = Spawn("Item Gun Handgun", a.transform.position).GetComponent<ItemEquippable>();
            eq.currentState = 2; eq.inventorySpotIndex = 0; eq.ownerPlayerId = a.photonView.ViewID;
        }
        // Monsters in the far rooms, harder ones in later levels.
        int nMon = 3 + rng.Next(2);
        var kinds = ed.enemiesDifficulty1.Concat(ed.enemiesDifficulty2).Concat(index >= 4 ? ed.enemiesDifficulty3 : new EnemySetup[0]).ToList();
        for (int i = 0; i < nMon; i++)
        {
            var setup = kinds[rng.Next(kinds.Count)];
            var at = rooms[rooms.Count - 1 - i % rooms.Count];
            var go = Spawn(setup.spawnObjects[0].Prefab.name, at);
            go.GetComponentInChildren<Enemy>().EnemyTeleported(at + new Vector3(0f, 0f, 2f));
        }
        Thing("Level Generator", Vector3.zero).AddComponent<LevelGenerator>().GenerateDone();
    }

    // An avatar for a player in the room, at the truck slot.
    static void SpawnAvatar(Player p, int slot)
    {
        var go = new GameObject("Player " + p.NickName);
        go.transform.position = new Vector3((slot % 4) * 1.2f - 1.8f, 0f, 1f + slot / 4);
        var pv = go.AddComponent<PhotonView>(); pv.Owner = p;
        var rb = go.AddComponent<Rigidbody>();
        var col = go.AddComponent<Collider>();
        var pgo = go.AddComponent<PhysGrabObject>();
        var a = go.AddComponent<PlayerAvatar>();
        a.photonView = pv; a.steamID = p.UserId; a.playerName = p.NickName; a.isLocal = p.IsLocal;
        a.playerHealth = go.AddComponent<PlayerHealth>(); a.playerHealth.playerAvatar = a;
        a.tumble = go.AddComponent<PlayerTumble>(); a.tumble.playerAvatar = a; a.tumble.physGrabObject = pgo;
        var v = new GameObject("Voice"); v.transform.SetParent(go.transform, false);
        a.voiceChat = v.AddComponent<PlayerVoiceChat>();
        int hp = StatsManager.instance.Upgrade("Health").TryGetValue(p.UserId ?? "", out int lv) ? lv : 0;
        a.playerHealth.maxHealth = a.playerHealth.health = 100 + 20 * hp;
        if (p.IsLocal)
        {
            var pc = go.AddComponent<PlayerController>(); pc.rb = rb; pc.col = col; pc.playerAvatarScript = a;
            go.AddComponent<PhysGrabber>();
            var cam = new GameObject("Main Camera"); cam.transform.SetParent(go.transform, false);
            cam.AddComponent<Camera>();
        }
        GameDirector.instance.PlayerList.Add(a);
    }

    // ---------------------------------------------------------------- state

    static string Pos(Vector3 v) => "(" + v.x.ToString("0.0") + ", " + v.y.ToString("0.0") + ", " + v.z.ToString("0.0") + ")";

    public static List<string> State()
    {
        var r = new List<string>();
        var rm = RunManager.instance;
        if (rm == null) { r.Add("no game"); return r; }
        var room = PhotonNetwork.CurrentRoom;
        int li = Levels.IndexOf(rm.levelCurrent);
        r.Add("level: " + (rm.levelCurrent != null ? rm.levelCurrent.name : "-") + (li >= 0 ? " (Level " + (li + 1) + ")" : "") + "  levels completed: " + rm.levelsCompleted + "  cash: $" + SemiFunc.StatGetRunCurrency() + "K");
        if (room != null)
            r.Add("room: " + room.Name + " " + (room.IsOpen ? "open" : "closed") + " " + room.PlayerCount + "/" + room.MaxPlayers + " props " + room.CustomProperties);
        foreach (var pl in PhotonNetwork.PlayerList)
            r.Add("photon: #" + pl.ActorNumber + " " + pl.NickName + (pl.IsMasterClient ? " (master)" : "") + (pl.IsLocal ? " (local)" : "") + " props " + pl.CustomProperties);
        foreach (var a in GameDirector.instance.PlayerList.Where(x => x != null))
        {
            var ups = StatsManager.Upgrades.Select(u => (u, StatsManager.instance.Upgrade(u).TryGetValue(a.steamID ?? "", out int l) ? l : 0)).Where(x => x.Item2 != 0);
            r.Add("player: " + a.playerName + " [" + a.steamID + "] " + a.playerHealth.health + "/" + a.playerHealth.maxHealth + " " + (a.deadSet ? "DEAD" : "alive")
                  + (a.tumble.isTumbling ? " tumbling" : "") + " at " + Pos(a.transform.position)
                  + (a.deadSet && a.playerDeathHead != null ? " head at " + Pos(a.playerDeathHead.transform.position) : "")
                  + " upgrades {" + string.Join(", ", ups.Select(x => x.u + " " + x.Item2)) + "}");
        }
        var pc = PlayerController.instance;
        if (pc != null)
            r.Add("me: endless stamina " + (pc.DebugEnergy ? "on" : "off") + ", no tumbling " + (pc.DebugNoTumble ? "on" : "off")
                  + ", eyes " + (pc.playerAvatarScript != null ? pc.playerAvatarScript.playerHealth.eyeOverride.ToString() : "-"));
        r.Add("game: runs in background " + (Application.runInBackground ? "yes" : "no") + ", saves in lobbies " + string.Join("/", StatsManager.instance.savedLobbyTypes));
        foreach (var ep in EnemyDirector.instance.enemiesSpawned.Where(x => x != null))
        {
            var e = ep.Enemy; var h = e != null ? e.GetComponent<EnemyHealth>() : null;
            r.Add("monster: " + ep.name + " " + (ep.Spawned ? "spawned" : "despawned") + " " + (e != null ? e.CurrentState.ToString() : "-")
                  + (e != null && e.TargetPlayerAvatar != null ? " -> " + e.TargetPlayerAvatar.playerName : "") + " hp " + (h != null ? h.health : 0)
                  + (e != null ? " at " + Pos(e.transform.position) : ""));
        }
        foreach (var v in Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
        {
            var pgo = v.GetComponent<PhysGrabObject>();
            r.Add("valuable: " + v.name + " " + v.volumeType + " $" + v.dollarValueCurrent + " at " + Pos(v.transform.position)
                  + (pgo != null && pgo.Indestructible ? " unbreakable" : "") + (pgo?.rb != null && pgo.rb.IsSleeping() ? " asleep" : ""));
        }
        foreach (var c in Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None))
            r.Add("cart: " + c.name + " at " + Pos(c.transform.position) + " items " + c.itemsInCart.Count(x => x != null) + " value $" + c.haulCurrent
                  + " screen $" + (c.GetComponentInChildren<ValueScreen>()?.valueShown ?? 0));
        foreach (var ep in Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
            r.Add("extraction: " + ep.name + " " + ep.currentState + " haul $" + ep.haulCurrent + " goal $" + ep.haulGoal + " at " + Pos(ep.transform.position));
        RuleState(r);
        var items = Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None);
        if (items.Length > 0) r.Add("items: " + string.Join(", ", items.Select(i => i.name
            + (i.GetComponent<ItemBattery>() is ItemBattery b ? " (battery " + b.batteryLife.ToString("0") + ")" : "")
            + (i.GetComponent<ItemEquippable>() is ItemEquippable q && q.IsEquipped() ? " [held by " + q.GetOwnerPlayerAvatar()?.playerName + "]" : ""))));
        int doors = Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None).Length;
        var rooms = Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None);
        r.Add("doors: " + doors + "  rooms explored: " + rooms.Count(x => x.Explored) + "/" + rooms.Length
              + "  crates: " + Object.FindObjectsByType<CosmeticWorldObject>(FindObjectsSortMode.None).Length);
        return r;
    }
}
