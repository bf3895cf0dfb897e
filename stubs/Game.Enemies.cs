// Stand-in for the game's monsters (global namespace): the director with its spawn tables and despawn/respawn timers,
// the enemy parent, the enemy with a state and a chase target, its health, vision and the hurt collider.
// No AI beyond that: a monster that sees a player chases it in a straight line and hurts it when close.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum EnemyState { Roaming, Investigate, ChaseBegin, Chase, ChaseSlow, ChaseEnd, Sneak, Despawn }

public partial class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

public partial class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public EnemySetup[] enemiesDifficulty1 = new EnemySetup[0];
    public EnemySetup[] enemiesDifficulty2 = new EnemySetup[0];
    public EnemySetup[] enemiesDifficulty3 = new EnemySetup[0];
    public EnemySetup[] debugEnemy;
    public List<string> debugNoVision = new List<string>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public float spawnIdlePauseTimer;

    void Awake() { instance = this; }

    // Runs the monsters' despawn and respawn timers.
    void Update()
    {
        if (spawnIdlePauseTimer > 0f) { spawnIdlePauseTimer -= Time.deltaTime; return; }
        enemiesSpawned.RemoveAll(e => e == null);
        foreach (var ep in enemiesSpawned.ToArray())
        {
            if (ep.Spawned)
            {
                if (ep.spawnedTimerPause > 0f) ep.spawnedTimerPause -= Time.deltaTime;
                else if ((ep.SpawnedTimer -= Time.deltaTime) <= 0f) ep.Despawn();
            }
            else if ((ep.DespawnedTimer -= Time.deltaTime) <= 0f) ep.Spawn();
        }
    }

    // A noise: monsters near it that are not chasing go to look.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInvestigate(Vector3 position, float radius)
    {
        foreach (var ep in enemiesSpawned)
        {
            var e = ep != null && ep.Spawned ? ep.Enemy : null;
            if (e == null || e.CurrentState == EnemyState.Chase || Vector3.Distance(e.transform.position, position) > radius) continue;
            e.CurrentState = EnemyState.Investigate;
            e.investigatePoint = position;
        }
    }
}

public partial class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public Enemy Enemy;
    public bool Spawned = true;
    public bool SetupDone;
    public bool firstSpawnPointUsed;
    public float SpawnedTimer = 300f;
    public float DespawnedTimer;
    public float spawnedTimerPause;

    void Awake()
    {
        Enemy = GetComponentInChildren<Enemy>(true);
        if (Enemy != null) Enemy.enemyParent = this;
        var ed = EnemyDirector.instance;
        if (ed != null && !ed.enemiesSpawned.Contains(this)) ed.enemiesSpawned.Add(this);
    }

    public void SpawnedTimerPause(float time) { spawnedTimerPause = time; }

    // Leaves the level for a while; the director brings it back.
    public void Despawn()
    {
        Spawned = false;
        DespawnedTimer = 60f;
        if (Enemy != null) { Enemy.TargetPlayerAvatar = null; Enemy.CurrentState = EnemyState.Despawn; Enemy.gameObject.SetActive(false); }
    }

    // Back at a level point away from the truck, at full health.
    public void Spawn()
    {
        Spawned = true;
        SpawnedTimer = 300f;
        if (Enemy == null) return;
        var pts = SemiFunc.LevelPointsGetAll().Where(p => !p.Truck).ToList();
        Enemy.gameObject.SetActive(true);
        if (pts.Count > 0) Enemy.EnemyTeleported(pts[Mathf.Abs(GetInstanceID() + Time.frameCount) % pts.Count].transform.position);
        Enemy.CurrentState = EnemyState.Roaming;
        var h = Enemy.GetComponent<EnemyHealth>();
        if (h != null) h.health = h.healthMax;
    }
}

public partial class Enemy : MonoBehaviour
{
    public EnemyParent enemyParent;
    public EnemyState CurrentState = EnemyState.Roaming;
    public PlayerAvatar TargetPlayerAvatar;
    public Vector3 investigatePoint;
    public float speed = 2.5f;
    public float chaseDisabledTimer;
    float _stateTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetChaseTarget(PlayerAvatar playerAvatar)
    {
        if (chaseDisabledTimer > 0f || playerAvatar == null) return;
        TargetPlayerAvatar = playerAvatar;
        CurrentState = EnemyState.ChaseBegin;
    }

    public void DisableChase(float time)
    {
        chaseDisabledTimer = time;
        TargetPlayerAvatar = null;
    }

    public void EnemyTeleported(Vector3 teleportPosition)
    {
        transform.position = teleportPosition;
        var rb = GetComponent<Rigidbody>();
        if (rb != null) rb.linearVelocity = Vector3.zero;
    }

    void Update()
    {
        if (chaseDisabledTimer > 0f) chaseDisabledTimer -= Time.deltaTime;
        var p = TargetPlayerAvatar;
        switch (CurrentState)
        {
            case EnemyState.ChaseBegin: CurrentState = EnemyState.Chase; break;
            case EnemyState.Chase:
            case EnemyState.ChaseSlow:
                if (p == null || p.deadSet || chaseDisabledTimer > 0f) { CurrentState = EnemyState.ChaseEnd; _stateTimer = 1f; break; }
                Step(p.transform.position);
                var hc = GetComponentInChildren<HurtCollider>();
                if (hc != null && (_stateTimer -= Time.deltaTime) <= 0f && Vector3.Distance(transform.position, p.transform.position) < 1.2f)
                { hc.PlayerHurt(p); _stateTimer = 1f; }
                break;
            case EnemyState.Investigate:
                if (Step(investigatePoint)) CurrentState = EnemyState.Roaming;
                break;
            case EnemyState.ChaseEnd:
                TargetPlayerAvatar = null;
                if ((_stateTimer -= Time.deltaTime) <= 0f) CurrentState = EnemyState.Roaming;
                break;
        }
    }

    // Walks towards a point; true when there.
    bool Step(Vector3 to)
    {
        Vector3 d = to - transform.position; d.y = 0f;
        if (d.magnitude < 1f) return true;
        transform.position += d.normalized * (speed * Time.deltaTime);
        return false;
    }
}

public partial class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthMax = 100;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        var e = GetComponent<Enemy>();
        if (health <= 0 || e == null || e.enemyParent == null || !e.enemyParent.Spawned) return;
        health = Mathf.Max(0, health - _damage);
        if (health > 0) return;
        Debug.Log("[game] " + e.enemyParent.enemyName + " died");
        e.enemyParent.Despawn();
    }
}

public partial class EnemyVision : MonoBehaviour
{
    public float range = 8f;
    float _timer;

    void Update()
    {
        if ((_timer -= Time.deltaTime) > 0f) return;
        _timer = 0.5f;
        var e = GetComponent<Enemy>();
        if (e == null || e.CurrentState == EnemyState.Chase || e.CurrentState == EnemyState.ChaseBegin || e.chaseDisabledTimer > 0f) return;
        var blind = EnemyDirector.instance != null ? EnemyDirector.instance.debugNoVision : null;
        foreach (var p in SemiFunc.PlayerGetAllPlayerAvatarWithinRangeAndVision(range, transform.position))
        {
            if (blind != null && blind.Contains(p.steamID)) continue;
            VisionTrigger(p.photonView != null ? p.photonView.ViewID : 0, p, false, false);
            break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VisionTrigger(int playerID, PlayerAvatar player, bool culled, bool playerNear)
    {
        var e = GetComponent<Enemy>();
        if (e != null && player != null && !player.deadSet) e.SetChaseTarget(player);
    }
}

// Spawn data of one seasonal monster (instantiation data for Photon).
public partial class EnemyFloaterHalloweenState : MonoBehaviour
{
    public static object[] SpawnData(PrefabRef prefab) => new object[] { prefab != null ? prefab.PrefabName : "" };
}

// Damage zone of a monster or a weapon: hurts players it touches and, while active, the enemies near it.
public partial class HurtCollider : MonoBehaviour
{
    public Enemy enemyHost;
    public int playerDamage = 10;
    public int enemyDamage = 25;
    public float radius = 2f;
    public float activeTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerHurt(PlayerAvatar _player)
    {
        if (_player != null && _player.playerHealth != null) _player.playerHealth.HurtOther(playerDamage, transform.position, false, -1);
    }

    void Update()
    {
        if (activeTimer <= 0f) return;
        activeTimer = 0f;   // one hit per activation
        var ed = EnemyDirector.instance;
        if (ed == null) return;
        foreach (var ep in ed.enemiesSpawned.ToArray())
        {
            var e = ep != null && ep.Spawned ? ep.Enemy : null;
            if (e == null || e == enemyHost || Vector3.Distance(e.transform.position, transform.position) > radius) continue;
            var h = e.GetComponent<EnemyHealth>();
            if (h != null) h.Hurt(enemyDamage, e.transform.position - transform.position);
        }
    }
}
