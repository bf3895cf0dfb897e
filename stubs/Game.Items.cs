// Stand-in for the game's items (global namespace): the Item asset and prefab reference, item attributes,
// batteries, guns, grenades and equippable items (inventory state synced by RPC).
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

// A prefab by its resource path (the Photon instantiate key).
public partial class PrefabRef
{
    public GameObject Prefab;
    public string ResourcePath;
    public string PrefabName => Prefab != null ? Prefab.name : ResourcePath;
    public bool IsValid() => Prefab != null && !string.IsNullOrEmpty(ResourcePath);
}

public partial class Item : ScriptableObject
{
    public SemiFunc.itemType itemType;
    public PrefabRef prefab;
}

public partial class ItemAttributes : MonoBehaviour
{
    public Item item;
}

// 0..100; drains by drainPerSecond while that is above 0.
public partial class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public float drainPerSecond;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (drainPerSecond > 0f && batteryLife > 0f) batteryLife = Mathf.Max(0f, batteryLife - drainPerSecond * Time.deltaTime);
    }
}

public partial class ItemGun : MonoBehaviour
{
    public float batteryDrain = 10f;
    public bool batteryDrainFullBar;
    public int batteryDrainFullBars = 1;
    public float range = 15f;
    public HurtCollider hurtCollider;
    public int bulletEnemyDamage = 25;

    // A trigger pull: spends battery (a fixed drain, or whole bars of 20), then fires at the nearest monster in range.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootRPC()
    {
        var bat = GetComponent<ItemBattery>();
        float cost = batteryDrainFullBar ? batteryDrainFullBars * 20f : batteryDrain;
        if (bat != null)
        {
            if (cost > 0f && bat.batteryLife <= 0f) return;
            bat.batteryLife = Mathf.Max(0f, bat.batteryLife - cost);
        }
        Vector3 end = transform.position + transform.forward * range;
        var ed = EnemyDirector.instance;
        var target = ed == null ? null : ed.enemiesSpawned.Where(p => p != null && p.Spawned && p.Enemy != null)
            .Select(p => p.Enemy).OrderBy(e => Vector3.Distance(e.transform.position, transform.position))
            .FirstOrDefault(e => Vector3.Distance(e.transform.position, transform.position) <= range);
        if (target != null) end = target.transform.position;
        ShootBulletRPC(end, target != null);
    }

    // The bullet: the hurt collider takes the bullet's damage, goes to where it landed and hits once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootBulletRPC(Vector3 _endPosition, bool _hit)
    {
        if (hurtCollider == null) return;
        hurtCollider.enemyDamage = bulletEnemyDamage;
        hurtCollider.transform.position = _endPosition;
        hurtCollider.activeTimer = 0.1f;
        if (EnemyDirector.instance != null) EnemyDirector.instance.SetInvestigate(transform.position, 15f);
    }
}

public partial class ItemGrenade : MonoBehaviour
{
    public bool isActive;
    public float tickTime = 3f;
    public float radius = 4f;
    float _timer;

    // Pulls the pin.
    public void TickStart()
    {
        if (isActive) return;
        isActive = true;
        _timer = tickTime;
    }

    void Update()
    {
        if (isActive && (_timer -= Time.deltaTime) <= 0f) { isActive = false; TickEndRPC(); }
    }

    // The blast: hurts monsters and players in range, knocks loot about, and is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TickEndRPC()
    {
        Vector3 at = transform.position;
        var ed = EnemyDirector.instance;
        if (ed != null)
            foreach (var ep in ed.enemiesSpawned.ToArray())
            {
                var e = ep != null && ep.Spawned ? ep.Enemy : null;
                if (e != null && Vector3.Distance(e.transform.position, at) <= radius) e.GetComponent<EnemyHealth>()?.Hurt(150, e.transform.position - at);
            }
        var gd = GameDirector.instance;
        if (gd != null)
            foreach (var p in gd.PlayerList.ToArray())
                if (p != null && Vector3.Distance(p.transform.position, at) <= radius) p.playerHealth.Hurt(50);
        foreach (var d in Object.FindObjectsByType<PhysGrabObjectImpactDetector>(FindObjectsSortMode.None))
            if (d != null && d.gameObject != gameObject && Vector3.Distance(d.transform.position, at) <= radius) d.Impact(300f);
        if (ed != null) ed.SetInvestigate(at, 25f);
        Debug.Log("[game] " + name + " exploded");
        Destroy(gameObject);
    }
}

// An item that goes into a player's inventory. currentState 2 = equipped; ownerPlayerId = the owner's avatar view id.
public partial class ItemEquippable : MonoBehaviour
{
    public int currentState;
    public int inventorySpotIndex;
    public int ownerPlayerId;

    public bool IsEquipped() => currentState == 2;

    public PlayerAvatar GetOwnerPlayerAvatar()
    {
        // Any live avatar: one whose player just left is still there until the end of the frame.
        return ownerPlayerId == 0 ? null : Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None).FirstOrDefault(p => p.photonView != null && p.photonView.ViewID == ownerPlayerId);
    }

    public void RPC_UpdateItemState(int state, int spot, int ownerId, PhotonMessageInfo info)
    {
        currentState = state; inventorySpotIndex = spot; ownerPlayerId = ownerId;
    }

    // An equipped item travels with its owner.
    void Update()
    {
        if (!IsEquipped()) return;
        var o = GetOwnerPlayerAvatar();
        if (o != null && GameDirector.instance != null && GameDirector.instance.PlayerList.Contains(o)) transform.position = o.transform.position + Vector3.up * 0.5f;
    }
}
