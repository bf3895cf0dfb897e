// Stand-in for the game's managers (global namespace): SemiFunc helpers, the run (levels, level changes), the game
// and round directors, stats (run cash and level, upgrades, items), PunManager (upgrades and tester RPCs), the game's
// NetworkManager, currency UI, data director and Steam manager. They live on GameWorld's DontDestroyOnLoad object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;

public partial class SemiFunc
{
    public enum itemType { drone, orb, cart, item_upgrade, player_upgrade, power_crystal, grenade, melee, healthPack, gun, mine, pocket_cart, item_gun_shockwave, item_vehicle }
    public enum Rarity { Common, Uncommon, Rare, Epic }

    public static bool IsMultiplayer() => GameManager.instance != null && GameManager.instance.gameMode == 1;
    public static bool RunIsShop() => RunManager.instance != null && RunManager.instance.levelCurrent != null && RunManager.instance.levelCurrent == RunManager.instance.levelShop;

    // The run's cash, in thousands.
    public static void StatSetRunCurrency(int value) { if (StatsManager.instance != null) StatsManager.instance.runStats["currency"] = value; }
    public static int StatGetRunCurrency() => StatsManager.instance != null && StatsManager.instance.runStats.TryGetValue("currency", out var v) ? v : 0;
    // Levels completed in this run.
    public static void StatSetRunLevel(int value)
    {
        if (StatsManager.instance != null) StatsManager.instance.runStats["level"] = value;
        if (RunManager.instance != null) RunManager.instance.levelsCompleted = value;
    }

    public static List<LevelPoint> LevelPointsGetAll() => UnityEngine.Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None).ToList();

    // Living players within range of a point (the AI's own list: GameDirector.PlayerList).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<PlayerAvatar> PlayerGetAllPlayerAvatarWithinRange(float range, Vector3 position)
    {
        var gd = GameDirector.instance;
        if (gd == null) return new List<PlayerAvatar>();
        return gd.PlayerList.Where(p => p != null && !p.deadSet && Vector3.Distance(p.transform.position, position) <= range).ToList();
    }

    // The same, for eyes: no walls here, so only range counts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<PlayerAvatar> PlayerGetAllPlayerAvatarWithinRangeAndVision(float range, Vector3 position)
    {
        var gd = GameDirector.instance;
        if (gd == null) return new List<PlayerAvatar>();
        return gd.PlayerList.Where(p => p != null && !p.deadSet && Vector3.Distance(p.transform.position, position) <= range).ToList();
    }
}

public partial class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, Shop }
    public static RunManager instance;
    public Level levelCurrent;
    public List<Level> levels = new List<Level>();
    public Level levelLobby, levelShop;
    public int levelsCompleted;
    Level _pending;

    void Awake() { instance = this; }

    // Level -> shop -> lobby (truck) -> next level; a failed level goes back to the lobby. Loads next frame.
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        bool inLevel = levels.Contains(levelCurrent);
        if (_completedLevel && inLevel) SemiFunc.StatSetRunLevel(levelsCompleted + 1);
        if (_levelFailed) levelCurrent = levelLobby;
        else if (_changeLevelType == ChangeLevelType.Shop) levelCurrent = levelShop;
        else if (inLevel) levelCurrent = levelShop;
        else if (levelCurrent == levelShop) levelCurrent = levelLobby;
        else SetRunLevel();
        RestartScene();
    }

    // Picks the run's next level from the levels completed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRunLevel()
    {
        if (levels.Count > 0) levelCurrent = levels[levelsCompleted % levels.Count];
    }

    // Reloads the scene of levelCurrent (next frame).
    public void RestartScene() { _pending = levelCurrent; }

    void Update()
    {
        if (_pending == null) return;
        var l = _pending; _pending = null;
        GameWorld.LoadLevel(l.name);
    }
}

public partial class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main, Menu }
    public static GameDirector instance;
    public gameState currentState = gameState.Load;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    void Awake() { instance = this; }
}

public partial class GameManager : MonoBehaviour
{
    public enum LobbyTypes { Private, Friends, Public }
    public static GameManager instance;
    public int gameMode;   // 0 singleplayer, 1 multiplayer
    public int maxPlayers = 6;

    void Awake() { instance = this; }

    public void SetMaxPlayers(int _maxPlayers) { maxPlayers = _maxPlayers; }
}

public partial class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> runStats = new Dictionary<string, int> { ["level"] = 0, ["currency"] = 0 };
    public List<GameManager.LobbyTypes> savedLobbyTypes = new List<GameManager.LobbyTypes> { GameManager.LobbyTypes.Private };
    public int saves;
    Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>();

    internal static readonly string[] Upgrades = { "Health", "Stamina", "ExtraJump", "Launch", "TumbleClimb", "TumbleWings", "Speed", "CrouchRest", "Strength", "Throw", "Range", "MapPlayerCount", "DeathHeadBattery" };

    void Awake()
    {
        instance = this;
        foreach (var u in Upgrades) dictionaryOfDictionaries["playerUpgrade" + u] = new Dictionary<string, int>();
    }

    internal Dictionary<string, int> Upgrade(string key) => dictionaryOfDictionaries["playerUpgrade" + key];

    // Writes the run to the save; here only counted.
    public void SaveFileSave()
    {
        saves++;
    }
}

public partial class PunManager : MonoBehaviour
{
    public static PunManager instance;
    public string crownedPlayerSteamID;

    void Awake() { instance = this; }

    // Raises an upgrade level of a player (negative lowers it, not below 0); returns the new level.
    int Up(string key, string steamID, int amount)
    {
        var d = StatsManager.instance.Upgrade(key);
        d.TryGetValue(steamID ?? "", out int old);
        int now = Mathf.Max(0, old + amount);
        d[steamID ?? ""] = now;
        if (key == "Health")
        {
            var p = GameDirector.instance?.PlayerList.FirstOrDefault(a => a != null && a.steamID == steamID);
            if (p != null) { p.playerHealth.maxHealth = 100 + 20 * now; p.playerHealth.health = Mathf.Clamp(p.playerHealth.health + 20 * (now - old), 1, p.playerHealth.maxHealth); }
        }
        return now;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradePlayerHealth(string steamID, int amount) => Up("Health", steamID, amount);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradePlayerEnergy(string steamID, int amount) => Up("Stamina", steamID, amount);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradePlayerExtraJump(string steamID, int amount) => Up("ExtraJump", steamID, amount);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradePlayerTumbleLaunch(string steamID, int amount) => Up("Launch", steamID, amount);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradePlayerTumbleClimb(string steamID, int amount) => Up("TumbleClimb", steamID, amount);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradePlayerTumbleWings(string steamID, int amount) => Up("TumbleWings", steamID, amount);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradePlayerSprintSpeed(string steamID, int amount) => Up("Speed", steamID, amount);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradePlayerCrouchRest(string steamID, int amount) => Up("CrouchRest", steamID, amount);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradePlayerGrabStrength(string steamID, int amount) => Up("Strength", steamID, amount);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradePlayerThrowStrength(string steamID, int amount) => Up("Throw", steamID, amount);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradePlayerGrabRange(string steamID, int amount) => Up("Range", steamID, amount);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradeMapPlayerCount(string steamID, int amount) => Up("MapPlayerCount", steamID, amount);
    [MethodImpl(MethodImplOptions.NoInlining)] public int UpgradeDeathHeadBattery(string steamID, int amount) => Up("DeathHeadBattery", steamID, amount);

    // The tester command: each machine applies the upgrade through the game's own Upgrade* method.
    public void TesterUpgradeCommandRPC(string _steamID, string _upgradeName, int _upgradeNum, PhotonMessageInfo _info)
    {
        switch (_upgradeName)
        {
            case "Health": UpgradePlayerHealth(_steamID, _upgradeNum); break;
            case "Stamina": UpgradePlayerEnergy(_steamID, _upgradeNum); break;
            case "ExtraJump": UpgradePlayerExtraJump(_steamID, _upgradeNum); break;
            case "Launch": UpgradePlayerTumbleLaunch(_steamID, _upgradeNum); break;
            case "TumbleClimb": UpgradePlayerTumbleClimb(_steamID, _upgradeNum); break;
            case "TumbleWings": UpgradePlayerTumbleWings(_steamID, _upgradeNum); break;
            case "Speed": UpgradePlayerSprintSpeed(_steamID, _upgradeNum); break;
            case "CrouchRest": UpgradePlayerCrouchRest(_steamID, _upgradeNum); break;
            case "Strength": UpgradePlayerGrabStrength(_steamID, _upgradeNum); break;
            case "Throw": UpgradePlayerThrowStrength(_steamID, _upgradeNum); break;
            case "Range": UpgradePlayerGrabRange(_steamID, _upgradeNum); break;
            case "MapPlayerCount": UpgradeMapPlayerCount(_steamID, _upgradeNum); break;
            case "DeathHeadBattery": UpgradeDeathHeadBattery(_steamID, _upgradeNum); break;
        }
    }

    // The tester command on the master: monsters stop seeing that player (or see him again).
    public void TesterNoAggroCommandRPC(string _steamID, bool _enable, PhotonMessageInfo _info)
    {
        var list = EnemyDirector.instance != null ? EnemyDirector.instance.debugNoVision : null;
        if (list == null || string.IsNullOrEmpty(_steamID)) return;
        list.Remove(_steamID);
        if (_enable) list.Add(_steamID);
    }

    // The crown (arena winner) goes on that player.
    public void CrownPlayerRPC(string _steamID, PhotonMessageInfo _info) { crownedPlayerSteamID = _steamID; }
}

// Counts the haul of the open extraction point: currentHaul = value lying in it, currentHaulMax = value in all points.
public partial class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public ExtractionPoint extractionPointActive;
    public int extractionHaulGoal;
    private int currentHaul;
    private int currentHaulMax;

    internal int Haul => currentHaul;

    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { Count(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HaulCheck() { Count(); }

    void Count()
    {
        var ep = extractionPointActive;
        currentHaul = ep == null ? 0 : Value(ep.Inside());
        currentHaulMax = Value(UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None).SelectMany(e => e.Inside()).Distinct().ToList());
    }

    static int Value(List<PhysGrabObject> l) => Mathf.RoundToInt(l.Select(p => p.GetComponent<ValuableObject>()).Where(v => v != null).Sum(v => v.dollarValueCurrent));
}

// The game's network manager: a player who leaves loses his avatar.
public partial class NetworkManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerLeftRoom(Player otherPlayer)
    {
        var gd = GameDirector.instance;
        if (gd == null) return;
        foreach (var p in gd.PlayerList.Where(a => a != null && a.photonView != null && a.photonView.Owner == otherPlayer).ToList())
        {
            gd.PlayerList.Remove(p);
            if (p.playerDeathHead != null) Destroy(p.playerDeathHead.gameObject);
            Destroy(p.gameObject);
        }
    }
}

public partial class CurrencyUI : MonoBehaviour
{
    public static CurrencyUI instance;

    void Awake() { instance = this; }

    public void FetchCurrency() { }
}

// Server names shown in the lobby.
public partial class DataDirector : MonoBehaviour
{
    public static DataDirector instance;
    public string networkServerName = "";
    public string networkJoinServerName = "";

    void Awake() { instance = this; }
}

public partial class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    public CSteamID currentLobby;

    void Awake() { instance = this; }
}
