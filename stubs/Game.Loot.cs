// Stand-in for the game's loot and level furniture (global namespace): levels and their valuable presets, valuables,
// grabbable objects and their impact detector, carts and their value screen, extraction points, level points,
// doors, rooms, cosmetic crates and the cosmetic shop machine. Overlaps are plain distance tests.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Level : ScriptableObject
{
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}

// One level's valuable prefabs by size class.
public partial class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new List<PrefabRef>(), small = new List<PrefabRef>(), medium = new List<PrefabRef>(),
        big = new List<PrefabRef>(), wide = new List<PrefabRef>(), tall = new List<PrefabRef>(), veryTall = new List<PrefabRef>();
}

// A valuable's price range in dollars.
public partial class ValueRange : ScriptableObject
{
    public float valueMin, valueMax;
}

public partial class ValuableObject : MonoBehaviour
{
    public enum Volume { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
    public Volume volumeType;
    public ValueRange valuePreset;
    public float dollarValueCurrent;
    public bool dollarValueSet;

    // Rolls the price once, in whole hundreds.
    public void DollarValueSetLogic()
    {
        if (dollarValueSet || valuePreset == null) return;
        dollarValueCurrent = Mathf.Round(Random.Range(valuePreset.valueMin, valuePreset.valueMax) / 100f) * 100f;
        dollarValueSet = true;
    }

    void Start() { DollarValueSetLogic(); }
}

public partial class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public bool grabbed;
    public float indestructibleTimer;

    void Awake() { rb = GetComponent<Rigidbody>(); }

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        if (rb != null) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
    }

    public void OverrideIndestructible(float time) { indestructibleTimer = Mathf.Max(indestructibleTimer, time); }

    public bool Indestructible => indestructibleTimer > 0f;

    void FixedUpdate()
    {
        if (indestructibleTimer > 0f) indestructibleTimer -= Time.fixedDeltaTime;
        // Fell out of the level: the game destroys it.
        if (transform.position.y < -50f) GetComponent<PhysGrabObjectImpactDetector>()?.DestroyObject();
    }
}

// Hits on a grabbable object: a valuable loses value on a hit and breaks on a hard one, unless indestructible.
public partial class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public float breakForce = 200f;
    public bool destroyed;

    public void Impact(float force)
    {
        var pgo = GetComponent<PhysGrabObject>();
        if (destroyed || (pgo != null && pgo.Indestructible)) return;
        var vo = GetComponent<ValuableObject>();
        if (EnemyDirector.instance != null) EnemyDirector.instance.SetInvestigate(transform.position, 10f);
        if (vo == null) return;
        if (force >= breakForce) { DestroyObject(); return; }
        vo.dollarValueCurrent = Mathf.Round(vo.dollarValueCurrent * (1f - Mathf.Clamp01(force / breakForce) * 0.5f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObject()
    {
        if (destroyed) return;
        destroyed = true;
        Debug.Log("[game] " + name + " broke");
        Destroy(gameObject);
    }
}

// A cart: what lies within its radius is in it; loot in it rides along when it moves.
public partial class PhysGrabCart : MonoBehaviour
{
    public float radius = 1.2f;
    public List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
    public int haulCurrent;
    Vector3 _last;
    bool _seen;

    void FixedUpdate()
    {
        Vector3 pos = transform.position;
        if (_seen && pos != _last)
            foreach (var it in itemsInCart) if (it != null) it.transform.position += pos - _last;
        _last = pos; _seen = true;
        var self = GetComponent<PhysGrabObject>();
        itemsInCart = Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None)
            .Where(o => o != self && o.GetComponent<PlayerAvatar>() == null && o.GetComponent<PhysGrabCart>() == null
                        && Vector3.Distance(o.transform.position, pos) <= radius).ToList();
        haulCurrent = Mathf.RoundToInt(itemsInCart.Select(o => o.GetComponent<ValuableObject>()).Where(v => v != null).Sum(v => v.dollarValueCurrent));
        var screen = GetComponentInChildren<ValueScreen>();
        if (screen != null) screen.UpdateValue(haulCurrent);
    }
}

// The small screen on a cart.
public partial class ValueScreen : MonoBehaviour
{
    public int valueShown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateValue(int value) { valueShown = value; }
}

// Where players bring loot. Active: counts the haul (RoundDirector); at the goal it pays it into the run's cash.
public partial class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Success, Complete }
    public State currentState;
    public int haulGoal;
    public int haulCurrent;
    public float radius = 2.5f;
    public List<PhysGrabObject> haulList = new List<PhysGrabObject>();
    float _timer;
    int _toPay;

    // The button: opens this point when no other one is open.
    public void ActivateExtraction()
    {
        var rd = RoundDirector.instance;
        if (currentState != State.Idle || rd == null || (rd.extractionPointActive != null && rd.extractionPointActive != this)) return;
        currentState = State.Active;
        rd.extractionPointActive = this;
        rd.extractionHaulGoal = haulGoal;
        rd.HaulCheck();
    }

    // The valuables lying in it now.
    public List<PhysGrabObject> Inside() => Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)
        .Where(v => Vector3.Distance(v.transform.position, transform.position) <= radius)
        .Select(v => v.GetComponent<PhysGrabObject>()).Where(p => p != null).ToList();

    void Update()
    {
        var rd = RoundDirector.instance;
        if (currentState == State.Active && rd != null)
        {
            haulCurrent = rd.Haul;
            if (haulCurrent < haulGoal) return;
            currentState = State.Success;
            haulList = Inside();
            _toPay = haulCurrent;
            _timer = 1f;
            Debug.Log("[game] extraction reached its goal: $" + haulCurrent);
        }
        else if (currentState == State.Success && (_timer -= Time.deltaTime) <= 0f)
        {
            DestroyAllPhysObjectsInHaulList();
            currentState = State.Complete;
            if (rd != null && rd.extractionPointActive == this) rd.extractionPointActive = null;
        }
    }

    // Pays what was counted and destroys the loot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInHaulList()
    {
        foreach (var o in haulList) if (o != null) Destroy(o.gameObject);
        haulList.Clear();
        if (_toPay > 0) SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + Mathf.RoundToInt(_toPay / 1000f));
        Debug.Log("[game] extraction paid $" + _toPay);
        _toPay = 0;
        if (CurrencyUI.instance != null) CurrencyUI.instance.FetchCurrency();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyTheFirstPhysObjectsInHaulList()
    {
        if (haulList.Count == 0) return;
        if (haulList[0] != null) Destroy(haulList[0].gameObject);
        haulList.RemoveAt(0);
    }
}

// A navigation point of the level; the truck's points are flagged.
public partial class LevelPoint : MonoBehaviour
{
    public bool Truck;
}

// A door's hinge: destroying it breaks the door off.
public partial class PhysGrabHinge : MonoBehaviour
{
    public void DestroyHinge()
    {
        Debug.Log("[game] " + name + " broke off");
        Destroy(this);
    }
}

// A room of the level; explored once a player has been in it.
public partial class RoomVolume : MonoBehaviour
{
    public bool Explored;
    public float radius = 5f;
    float _timer;

    public bool SetExplored()
    {
        if (Explored) return false;
        Explored = true;
        return true;
    }

    void Update()
    {
        if (Explored || (_timer -= Time.deltaTime) > 0f) return;
        _timer = 0.5f;
        var gd = GameDirector.instance;
        if (gd != null && gd.PlayerList.Any(p => p != null && !p.deadSet && Vector3.Distance(p.transform.position, transform.position) <= radius)) SetExplored();
    }
}

// A cosmetic reward crate.
public partial class CosmeticWorldObject : MonoBehaviour
{
    public SemiFunc.Rarity rarity;
}

// The shop machine that hands out a cosmetic token whenever its timer runs out.
public partial class CosmeticShopMachine : MonoBehaviour
{
    public float stateTimer = 30f;
    public int tokens;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if ((stateTimer -= Time.deltaTime) > 0f) return;
        tokens++;
        stateTimer = 30f;
    }
}

public partial class ValuableDirector : MonoBehaviour
{
    public class CosmeticWorldObjectSetup { public PrefabRef prefab; }
    public static ValuableDirector instance;
    public List<CosmeticWorldObjectSetup> cosmeticWorldObjectSetups = new List<CosmeticWorldObjectSetup>();

    void Awake() { instance = this; }
}
