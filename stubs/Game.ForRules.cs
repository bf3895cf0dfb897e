// Stand-in for the game pieces the rules act on (global namespace): the truck's charging station, the level
// generator's "done" step, the pocket cart (a cart that goes into an inventory slot), the Hauler vehicle with its own
// storage limits, and the world's part that makes them and prints them for `state`.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

// Charges the batteries of items lying in it, out of its own charge, until that runs empty.
public partial class ChargingStation : MonoBehaviour
{
    public float charge = 100f, chargeMax = 100f;
    public float chargeRate = 20f;   // battery points a second
    public float radius = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        foreach (var b in Object.FindObjectsByType<ItemBattery>(FindObjectsSortMode.None))
        {
            if (charge <= 0f) return;
            if (b.batteryLife >= 100f || Vector3.Distance(b.transform.position, transform.position) > radius) continue;
            float give = Mathf.Min(Mathf.Min(chargeRate * Time.deltaTime, 100f - b.batteryLife), charge);
            b.batteryLife += give;
            charge -= give;
        }
    }
}

// The level generator: its last step, once the level stands.
public partial class LevelGenerator : MonoBehaviour
{
    // The level stands; what runs "when a level generates" hooks here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateDone() { }
}

// A pocket cart in an inventory slot is put away: its cart script stops and what lay in it stays where it was.
public partial class PhysGrabCart
{
    public bool pocketed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PocketSet(bool inSlot)
    {
        pocketed = inSlot;
        enabled = !inSlot;
        if (inSlot) { itemsInCart.Clear(); haulCurrent = 0; }
    }
}

public partial class ItemEquippable
{
    // A cart going into a slot or coming out of it.
    void LateUpdate()
    {
        var cart = GetComponent<PhysGrabCart>();
        if (cart != null && cart.pocketed != IsEquipped()) cart.PocketSet(IsEquipped());
    }
}

// A loot vehicle: valuables put in its box ride along, within its own limits: none bigger than maxVolume (TOO BIG), at
// most `slots` of them (TOO FULL), up to valueMax dollars (VALUE CAP). Refused loot is pushed out of the box.
public partial class ItemVehicle : MonoBehaviour
{
    public float radius = 1.5f;
    public int slots = 3;
    public ValuableObject.Volume maxVolume = ValuableObject.Volume.Medium;
    public float valueMax = 20000f;
    public List<ValuableObject> stored = new List<ValuableObject>();
    public string screen = "";
    Vector3 _last;
    bool _seen;

    void FixedUpdate()
    {
        Vector3 pos = transform.position;
        if (_seen && pos != _last) foreach (var v in stored) if (v != null) v.transform.position += pos - _last;
        _last = pos; _seen = true;
        stored.RemoveAll(v => v == null || Vector3.Distance(v.transform.position, pos) > radius);
        foreach (var v in Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
        {
            if (stored.Contains(v) || Vector3.Distance(v.transform.position, pos) > radius) continue;
            if (CanStore(v)) { stored.Add(v); screen = ""; continue; }
            Vector3 d = v.transform.position - pos; d.y = 0f;
            if (d.sqrMagnitude < 0.01f) d = Vector3.right;
            v.transform.position = pos + d.normalized * (radius + 0.5f);
        }
    }

    // The vehicle's own limits; a refusal shows on its screen.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanStore(ValuableObject v)
    {
        if (v.volumeType > maxVolume) { screen = "TOO BIG"; return false; }
        if (stored.Count >= slots) { screen = "TOO FULL"; return false; }
        if (stored.Sum(s => s.dollarValueCurrent) + v.dollarValueCurrent > valueMax) { screen = "VALUE CAP"; return false; }
        return true;
    }
}

public static partial class GameWorld
{
    // Spawnable from the item list; not placed in levels.
    static void MakeRuleAssets()
    {
        AddItem("Item Cart Pocket", SemiFunc.itemType.pocket_cart, go => go.AddComponent<PhysGrabCart>().radius = 0.8f);
        AddItem("Item Vehicle Hauler", SemiFunc.itemType.item_vehicle, go => go.AddComponent<ItemVehicle>());
    }

    static void RuleState(List<string> r)
    {
        r.Add("physics: sleep threshold " + Physics.sleepThreshold + ", solver " + Physics.defaultSolverIterations + "/" + Physics.defaultSolverVelocityIterations
              + ", fixed step " + Time.fixedDeltaTime.ToString("0.0000") + ", max catch-up " + Time.maximumDeltaTime.ToString("0.000"));
        foreach (var c in Object.FindObjectsByType<ChargingStation>(FindObjectsSortMode.None))
            r.Add("charging station: charge " + c.charge.ToString("0") + "/" + c.chargeMax.ToString("0") + " at " + Pos(c.transform.position));
        foreach (var m in Object.FindObjectsByType<CosmeticShopMachine>(FindObjectsSortMode.None))
            r.Add("token machine: next token in " + m.stateTimer.ToString("0.0") + " s, tokens " + m.tokens);
        foreach (var h in Object.FindObjectsByType<ItemVehicle>(FindObjectsSortMode.None))
            r.Add("vehicle: " + h.name + " at " + Pos(h.transform.position) + " loot " + h.stored.Count(x => x != null)
                  + " value $" + h.stored.Where(x => x != null).Sum(x => x.dollarValueCurrent) + (h.screen != "" ? " screen " + h.screen : ""));
    }
}
