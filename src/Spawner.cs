/*
 * Builds a sorted catalog of spawnable enemies, items, valuables and crates from the game's
 * directors, then creates chosen entries in front of the local player. Creation goes through Make,
 * which instantiates locally in singleplayer and as a Photon room object otherwise. Objects made
 * through Make are recorded by Track in the shared Spawned list. SpawnedCount, Clear, ClearLast,
 * IsOurs, Retire and KeepEnemies read that list and drop entries whose GameObject has since been
 * destroyed. Removal goes through Destroy. Enemy removals first take the EnemyParent out of the
 * director's enemiesSpawned list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LobbyWarden;

/// <summary>
/// Host-side spawning: enemies, valuables, items and crates, placed in front of the host, plus
/// toggling whether spawned enemies stay. Multiplayer goes through PhotonNetwork.InstantiateRoomObject
/// so every client sees them; singleplayer instantiates locally.
/// </summary>
internal static class Spawner
{
    /// <summary>
    /// Build sorts by this enum first, so the declaration order (Enemy, Item, Valuable, Crate) is
    /// also the order of groups in the catalog.
    /// </summary>
    internal enum Kind
    {
        Enemy,
        Item,
        Valuable,
        Crate
    }

    /// <summary>
    /// Ref holds a different type per Kind: an EnemySetup for enemies, an Item for items, a
    /// PrefabRef for valuables and a SemiFunc.Rarity for crates. SpawnRoutine casts it according to
    /// Kind, so the two must match.
    /// </summary>
    internal class Entry
    {
        public Kind Kind;
        public string Label;
        public string Category; // items only (Extras category names)
        public object Ref;
        public int Tier; // difficulty band, 1..3 (monsters, valuables) - 0 for items and crates
    }

    /// <summary>
    /// One record per object created through Track. Go compares equal to null once Unity destroys
    /// the object, and the pruning passes below rely on that.
    /// </summary>
    internal class Tracked
    {
        public GameObject Go;
        public Kind Kind;
        public string Label;
    }

    /// <summary>
    /// Backed directly by the config entry, so KeepEnemies sees a change on its next call.
    /// </summary>
    internal static bool EnemiesStay
    {
        get => Cfg.EnemiesStay.Value;
        set => Cfg.EnemiesStay.Value = value;
    }

    /// <summary>Everything spawnable, sorted.</summary>
    internal static List<Entry> Build()
    {
        var list = new List<Entry>();

        try
        {
            var ed = EnemyDirector.instance;
            if (ed != null)
            {
                // Collects each enemy once per difficulty table it appears in. Grouping by name
                // then keeps one entry per name with the highest tier, so an enemy listed in
                // tables 1 and 3 gets Tier 3.
                var seen = new List<(EnemySetup enemy, int tier)>();
                foreach (var e in ed.enemiesDifficulty1 ?? new EnemySetup[0]) seen.Add((e, 1));
                foreach (var e in ed.enemiesDifficulty2 ?? new EnemySetup[0]) seen.Add((e, 2));
                foreach (var e in ed.enemiesDifficulty3 ?? new EnemySetup[0]) seen.Add((e, 3));
                foreach (var g in seen.Where(x => x.enemy != null).GroupBy(x => x.enemy.name))
                {
                    var first = g.First();
                    list.Add(new Entry { Kind = Kind.Enemy, Label = Bestiary.Title(first.enemy.name), Ref = first.enemy, Tier = g.Max(x => x.tier) });
                }

                // Read by field name through Game.Get. Debug enemies not already listed are added
                // with the middle tier, 2.
                var dbg = Game.Get<EnemySetup[]>(ed, "debugEnemy");
                if (dbg != null)
                {
                    // HashSet.Add returns false for a name already present, so the check on the
                    // next lines both filters and records in one step.
                    var have = new HashSet<string>(list.Where(x => x.Kind == Kind.Enemy).Select(x => (x.Ref as EnemySetup)?.name));
                    foreach (var e in dbg)
                    {
                        if (e != null && have.Add(e.name))
                            list.Add(new Entry { Kind = Kind.Enemy, Label = Bestiary.Title(e.name), Ref = e, Tier = 2 });
                    }
                }

                // Last resort: any loaded monster the difficulty tables don't list.
                try
                {
                    var have = new HashSet<string>(list.Where(x => x.Kind == Kind.Enemy).Select(x => (x.Ref as EnemySetup)?.name));
                    // FindObjectsOfTypeAll also returns loaded assets that are not in the scene.
                    // This inner try lets a failure here keep the enemies already gathered.
                    foreach (var e in Resources.FindObjectsOfTypeAll<EnemySetup>())
                    {
                        if (e == null || string.IsNullOrEmpty(e.name) || have.Contains(e.name)) continue;
                        have.Add(e.name);
                        list.Add(new Entry { Kind = Kind.Enemy, Label = Bestiary.Title(e.name), Ref = e, Tier = 2 });
                        Plugin.Log.LogInfo($"[SPAWN] extra enemy found: {e.name}");
                    }
                }
                catch (System.Exception ex) { Plugin.Log.LogWarning($"Enemy scan: {ex.Message}"); }
            }
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning($"Enemy list: {ex.Message}"); }

        // Each category has its own try block. A failure in one category is logged, and the
        // entries from the other categories still reach the result.
        try
        {
            // One entry per item name - the dictionary can alias.
            foreach (var item in StatsManager.instance.itemDictionary.Values.Where(x => x != null).GroupBy(x => x.name).Select(g => g.First()))
                list.Add(new Entry { Kind = Kind.Item, Label = ShortItemName(item.name), Category = Extras.CategoryOf(item.itemType), Ref = item });
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning($"Item list: {ex.Message}"); }

        try
        {
            var have = new HashSet<string>();
            // Whole difficulty span: every level's presets, de-duped by prefab name.
            var vlist = new List<Entry>();
            var vvals = new List<float>();
            foreach (var level in RunManager.instance.levels)
            {
                if (level == null || level.ValuablePresets == null) continue;
                foreach (var preset in level.ValuablePresets)
                {
                    if (preset == null) continue;
                    // All size buckets are joined, and have deduplicates by PrefabName across
                    // every level and preset. The first occurrence wins.
                    foreach (var pr in preset.tiny.Concat(preset.small).Concat(preset.medium)
                                 .Concat(preset.big).Concat(preset.wide).Concat(preset.tall).Concat(preset.veryTall))
                    {
                        if (pr == null || !pr.IsValid() || !have.Add(pr.PrefabName)) continue;
                        // The label drops a leading "Valuable " from the prefab name. A value of
                        // -1 stays if the prefab has no ValuableObject or value preset.
                        var en = new Entry { Kind = Kind.Valuable, Label = Regex.Replace(pr.PrefabName, @"^Valuable ", ""), Ref = pr };
                        var val = -1f; // midpoint of the prefab's own value range - the difficulty signal
                        try
                        {
                            var vo = pr.Prefab != null ? pr.Prefab.GetComponent<ValuableObject>() : null;
                            if (vo != null && vo.valuePreset != null) val = (vo.valuePreset.valueMin + vo.valuePreset.valueMax) * 0.5f;
                        }
                        catch { }
                        vlist.Add(en);
                        vvals.Add(val);
                    }
                }
            }
            // Tiers come from thirds of the sorted known values. With [10,20,30,40,50,60], vlow is
            // vall[2]=30 and vhigh is vall[4]=50. A value of 25 then gives tier 1, 45 gives 2 and
            // 55 gives 3. Unknown values (-1) always get tier 2, which also covers the case where
            // no value is known and both cut-offs are 0.
            var vall = vvals.Where(v => v >= 0).OrderBy(v => v).ToList();
            var vlow = vall.Count > 0 ? vall[vall.Count / 3] : 0;
            var vhigh = vall.Count > 0 ? vall[vall.Count * 2 / 3] : 0;
            for (int i = 0; i < vlist.Count; i++)
            {
                var v = vvals[i];
                vlist[i].Tier = v < 0 ? 2 : v <= vlow ? 1 : v <= vhigh ? 2 : 3;
            }
            list.AddRange(vlist);
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning($"Valuable list: {ex.Message}"); }

        try
        {
            // One crate entry per enum value. CratePrefab later indexes the level's setups by the
            // enum's integer value, so an entry only spawns where that index exists. The regex
            // splits camel case, for example "VeryRare" becomes "Very Rare crate".
            foreach (SemiFunc.Rarity r in System.Enum.GetValues(typeof(SemiFunc.Rarity)))
            {
                list.Add(new Entry { Kind = Kind.Crate, Label = Regex.Replace(r.ToString(), @"([a-z])([A-Z])", "$1 $2") + " crate", Ref = r });
            }
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning($"Crate list: {ex.Message}"); }

        // Stable order: by Kind in enum order, then alphabetically by label within each kind.
        return list.OrderBy(x => x.Kind).ThenBy(x => x.Label).ToList();
    }

    /// <summary>Turns an item's code name into something readable.</summary>
    internal static string ShortItemName(string raw)
    {
        var s = Regex.Replace(raw ?? "", @"^Item ", "");
        // The upgrades that Extras gives are item prefabs too - name them the menu's way, not by their code names.
        var code = s.Replace(" ", "").ToLowerInvariant();
        foreach (var kv in Extras.Methods)
            if (code == kv.Value.ToLowerInvariant()) return Extras.Pretty(kv.Key);
        // Upgrades read i.e. "Upgrade Player Energy" - the prefixes only add noise in a dropdown.
        s = Regex.Replace(s, @"^(Upgrade Player |Upgrade Map |Upgrade )", "");
        s = Regex.Replace(s, @"^(Melee|Gun) ", "");
        // If stripping left nothing, as with raw "Item ", the untouched raw name is returned
        // instead of an empty label.
        return s.Length > 0 ? s : raw;
    }

    /// <summary>A world point a bit in front of and above the local player.</summary>
    internal static Vector3 FrontSpot(PlayerAvatar me, int index, int count)
    {
        // Lays out spawns as rows of up to 3 across, 4 rows deep, then stacks the next 12 half a
        // unit higher. With count 5, index 0 lands 0.6 to the left at distance 2.2. Index 4 (along
        // 1, across 1) lands centred at distance 2.8, both 0.9 up. Mathf.Max keeps perRow at least
        // 1, so a count of 0 cannot cause a division by zero.
        var forward = Game.AimForward(me);
        // The cross product of up and forward points to the player's right, which gives the
        // sideways offset its direction.
        var right = Vector3.Cross(Vector3.up, forward);
        // 3 per row so spawning many at once makes a grid, not a line.
        var perRow = Mathf.Max(1, Mathf.Min(count, 3));
        var along = index % perRow;
        var across = (index / perRow) % 4;
        var height = index / (perRow * 4);
        var sideways = (along - (perRow - 1) / 2f) * 0.6f;
        return me.transform.position + forward * (2.2f + across * 0.6f) + right * sideways + Vector3.up * (0.9f + height * 0.5f);
    }

    /// <summary>
    /// A gameMode of 0 is treated as singleplayer and uses the prefab directly. Otherwise Photon
    /// instantiates by resource path in group 0, with the optional data passed to every client.
    /// </summary>
    private static GameObject Make(PrefabRef r, Vector3 pos, Quaternion rot, object[] data = null)
    {
        if (GameManager.instance.gameMode == 0) return UnityEngine.Object.Instantiate(r.Prefab, pos, rot); // singleplayer
        return PhotonNetwork.InstantiateRoomObject(r.ResourcePath, pos, rot, 0, data);
    }

    /// <summary>
    /// Kept in spawn order. ClearLast depends on this, because it removes the final element.
    /// </summary>
    internal static readonly List<Tracked> Spawned = new();

    /// <summary>
    /// A null GameObject is not recorded, so failed creations never show up in counts or clears.
    /// </summary>
    private static void Track(GameObject go, Kind kind, string label)
    {
        if (go != null) Spawned.Add(new Tracked { Go = go, Kind = kind, Label = label });
    }

    /// <summary>The prefab for a given crate rarity, straight off the level's own cosmetic-object setups.</summary>
    internal static PrefabRef CratePrefab(SemiFunc.Rarity rarity)
    {
        // Returns null when there is no ValuableDirector or no setup list, or when the rarity's
        // integer is outside the list. Callers treat null as "cannot spawn here".
        var vd = ValuableDirector.instance;
        if (vd == null || vd.cosmeticWorldObjectSetups == null) return null;
        var i = (int)rarity;
        if (i < 0 || i >= vd.cosmeticWorldObjectSetups.Count) return null;
        return vd.cosmeticWorldObjectSetups[i].prefab;
    }

    /// <summary>Spawns one crate of the given rarity and tracks it.</summary>
    internal static GameObject SpawnCrate(SemiFunc.Rarity rarity, Vector3 pos)
    {
        var prefab = CratePrefab(rarity);
        // Logged and returned as null. SpawnRoutine then stops the whole batch.
        if (prefab == null) { Plugin.Log.LogWarning($"[SPAWN] no crate prefab for {rarity} (only inside a level)"); return null; }
        var go = Make(prefab, pos, Quaternion.identity);
        Track(go, Kind.Crate, rarity + " crate");
        return go;
    }

    /// <summary>
    /// Coroutine that creates one spawn per frame. It checks for a local player, host status and
    /// being inside a level, and reports through say before doing anything.
    /// </summary>
    internal static IEnumerator SpawnRoutine(Entry e, int count, System.Action<string> say)
    {
        var me = Game.Me();
        if (me == null) { say("No local player."); yield break; }
        if (!Game.IsHost()) { say("Only the host can spawn."); yield break; }
        if (!Game.InLevel()) { say("Spawning only works inside a level."); yield break; }

        var done = 0;
        for (var i = 0; i < count; i++)
        {
            var pos = FrontSpot(me, i, count);
            try
            {
                if (e.Kind == Kind.Item)
                {
                    Track(Make(((Item)e.Ref).prefab, pos, Quaternion.identity), e.Kind, e.Label);
                }
                else if (e.Kind == Kind.Valuable)
                {
                    var go = Make((PrefabRef)e.Ref, pos, Quaternion.identity);
                    var vo = go != null ? go.GetComponent<ValuableObject>() : null;
                    if (vo != null) vo.DollarValueSetLogic();
                    Track(go, e.Kind, e.Label);
                }
                else if (e.Kind == Kind.Crate)
                {
                    var crateGo = SpawnCrate((SemiFunc.Rarity)e.Ref, pos);
                    // A failed crate ends the routine at once, so the final "Spawned" message is
                    // not shown for that batch.
                    if (crateGo == null) { say("Could not spawn a crate here."); yield break; }
                }
                else
                {
                    // Every spawn object of the setup is created at the same position for this
                    // iteration.
                    var setup = (EnemySetup)e.Ref;
                    foreach (var spawnObject in setup.spawnObjects)
                    {
                        object[] earlyData = null;
                        try
                        {
                            // Looks up a static SpawnData method by reflection. If it exists, its
                            // result becomes the Photon instantiation data. Any failure leaves the
                            // data null.
                            var sd = AccessTools.Method(typeof(EnemyFloaterHalloweenState), "SpawnData");
                            if (sd != null) earlyData = (object[])sd.Invoke(null, new object[] { spawnObject });
                        }
                        catch { }
                        var go = Make(spawnObject, pos, Quaternion.identity, earlyData);
                        if (go != null)
                        {
                            Track(go, e.Kind, e.Label);
                            var parent = go.GetComponent<EnemyParent>();
                            if (parent != null)
                            {
                                // Sets the parent's SetupDone and firstSpawnPointUsed fields
                                // through reflection. The ?. skips a field that does not exist.
                                // The enemy is then teleported to the chosen position.
                                AccessTools.Field(typeof(EnemyParent), "SetupDone")?.SetValue(parent, true);
                                AccessTools.Field(typeof(EnemyParent), "firstSpawnPointUsed")?.SetValue(parent, true);
                                var enemy = go.GetComponentInChildren<Enemy>();
                                if (enemy != null) enemy.EnemyTeleported(pos);
                            }
                        }
                    }
                }
                // Counts iterations that finished without an exception. An item whose Make
                // returned null is still counted, and an enemy counts once however many spawn
                // objects it has.
                done++;
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"Spawn {e.Label} failed: {ex.Message}"); }
            // Yielding here spreads a large batch over frames, one spawn per frame.
            yield return null;
        }
        say($"Spawned {done}x {e.Label}");
    }

    /// <summary>Rule-run setup: drops <paramref name="count"/> random upgrades on level points. Call when a level generates.</summary>
    internal static int ScatterUpgrades(int count)
    {
        // Host-only and level-only. The function returns how many upgrades were actually created,
        // which can be fewer than count.
        var done = 0;
        try
        {
            if (!Game.IsHost() || !Game.InLevel()) return 0;
            // Each excluded entry from Cfg.Split is lowercased with its spaces removed. Any
            // upgrade whose compacted, lowercased name contains one of these entries is left out
            // of the pool.
            var skip = Cfg.Split(Cfg.MapUpgradesExclude.Value).Select(s => s.Replace(" ", "").ToLowerInvariant()).ToList();
            var pool = StatsManager.instance.itemDictionary.Values
                .Where(i => i != null && i.itemType == SemiFunc.itemType.player_upgrade && !skip.Any(s => i.name.Replace(" ", "").ToLowerInvariant().Contains(s)))
                .ToList();
            var points = SemiFunc.LevelPointsGetAll();
            if (pool.Count == 0 || points == null || points.Count == 0) return 0;

            // Item and point are drawn independently each time, so the same upgrade or the same
            // point can repeat. A null point is skipped without a retry.
            var rng = new System.Random();
            for (var i = 0; i < count; i++)
            {
                var item = pool[rng.Next(pool.Count)];
                var lp = points[rng.Next(points.Count)];
                if (lp == null) continue;
                var go = Make(item.prefab, lp.transform.position + Vector3.up * 0.6f, Quaternion.identity);
                Track(go, Kind.Item, ShortItemName(item.name));
                if (go != null) done++;
            }
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning($"[RULES] scatter upgrades: {ex.Message}"); }
        return done;
    }

    /// <summary>Spawns one item whose name contains the given substring (used for the potion-shop starter).</summary>
    internal static bool SpawnItemNamed(string contains)
    {
        try
        {
            var me = Game.Me();
            if (me == null || !Game.IsHost() || !Game.InLevel()) return false;
            // Takes the first match in dictionary order, with the match ignoring case. A null
            // argument throws inside the lambda, and the catch below returns false.
            var item = StatsManager.instance.itemDictionary.Values.FirstOrDefault(x => x != null && x.name.ToLowerInvariant().Contains(contains.ToLowerInvariant()));
            if (item == null) return false;
            var go = Make(item.prefab, FrontSpot(me, 0, 1), Quaternion.identity);
            Track(go, Kind.Item, ShortItemName(item.name));
            return go != null;
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning($"[SPAWN] item named {contains}: {ex.Message}"); return false; }
    }

    /// <summary>
    /// Singleplayer destroys locally. Otherwise the PhotonView is looked up on the object, then on
    /// its parents. Photon destroys the view's own GameObject, which can be a parent of go. Without
    /// a view, the object is destroyed locally.
    /// </summary>
    internal static void Destroy(GameObject go)
    {
        if (go == null) return;
        try
        {
            if (GameManager.instance.gameMode == 0) { UnityEngine.Object.Destroy(go); return; }
            var pv = go.GetComponent<PhotonView>();
            if (pv == null) pv = go.GetComponentInParent<PhotonView>();
            if (pv != null) PhotonNetwork.Destroy(pv.gameObject);
            else UnityEngine.Object.Destroy(go);
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning($"[SPAWN] destroy failed: {ex.Message}"); }
    }

    internal static int SpawnedCount(Kind? kind = null)
    {
        // Prunes destroyed and null entries before counting, so the count reflects live objects
        // only.
        Spawned.RemoveAll(t => t == null || t.Go == null);
        return kind.HasValue ? Spawned.Count(t => t.Kind == kind) : Spawned.Count;
    }

    internal static int Clear(Kind? kind = null)
    {
        var done = 0;
        if (!Game.IsHost()) return 0;
        // A snapshot taken with ToList, because destruction happens while the batch is being
        // enumerated.
        var batch = Spawned.Where(t => t != null && t.Go != null && (kind == null || t.Kind == kind)).ToList();
        foreach (var t in batch)
        {
            try
            {
                var ep = t.Go.GetComponent<EnemyParent>();
                if (ep != null)
                {
                    // The enemy is taken off the director's list before destruction. Errors from
                    // that step are ignored so the destroy still runs.
                    try { EnemyDirector.instance.enemiesSpawned.Remove(ep); } catch { }
                }
                Destroy(t.Go);
                done++;
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"[SPAWN] clear: {ex.Message}"); }
        }
        // Unity destroys objects at the end of the frame, so Go is not yet null here. The batch
        // entries are therefore removed explicitly with Contains.
        Spawned.RemoveAll(t => t == null || t.Go == null || batch.Contains(t));
        Plugin.Log.LogInfo($"[SPAWN] cleared {done}" + (kind == null ? " object(s)" : $" {kind}(s)"));
        return done;
    }

    internal static bool ClearLast()
    {
        // Pruning first means a destroyed final entry does not hide the most recent live one.
        Spawned.RemoveAll(t => t == null || t.Go == null);
        // The host check comes before anything is removed, so non-hosts leave the list unchanged.
        if (Spawned.Count == 0 || !Game.IsHost()) return false;
        var last = Spawned[Spawned.Count - 1];
        Spawned.RemoveAt(Spawned.Count - 1);
        EnemyParent lastEp = last.Go.GetComponent<EnemyParent>();
        if (lastEp != null) { try { EnemyDirector.instance.enemiesSpawned.Remove(lastEp); } catch { } }
        Destroy(last.Go);
        return true;
    }

    /// <summary>
    /// Deletes the in-world PhysGrabObject the local player is holding or looking at. Host only;
    /// players are never deleted. For an enemy, removes the whole EnemyParent.
    /// </summary>
    internal static string DeleteLookedAt()
    {
        try
        {
            if (!Game.IsHost()) return "Only the host can delete things.";
            var pg = PhysGrabber.instance;
            if (pg == null) return "Nothing to delete (no grabber).";
            // The grabbed object takes precedence. The object being looked at is used only when
            // nothing is held.
            var target = Game.Get<PhysGrabObject>(pg, "grabbedPhysGrabObject");
            if (target == null) target = Game.Get<PhysGrabObject>(pg, "currentlyLookingAtPhysGrabObject");
            if (target == null) return "Look at an item first.";
            // Refuses anything carrying PlayerTumble or sitting under a PlayerAvatar.
            if (target.GetComponent<PlayerTumble>() != null || target.GetComponentInParent<PlayerAvatar>() != null) return "That is a player - not deleted.";
            var what = target.name;
            var ep = target.GetComponentInParent<EnemyParent>();
            // For an enemy, the whole EnemyParent is removed from the director and destroyed.
            // Spawned is not touched here; its entry drops out at the next prune once Go becomes
            // null.
            if (ep != null) { try { EnemyDirector.instance.enemiesSpawned.Remove(ep); } catch { } Destroy(ep.gameObject); }
            else Destroy(target.gameObject);
            return "Deleted " + what;
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning($"[SPAWN] delete looked-at: {ex.Message}"); return "Could not delete that."; }
    }

    /// <summary>True if <paramref name="ep"/> is one of our own tracked spawned enemies right now.</summary>
    internal static bool IsOurs(EnemyParent ep)
    {
        try
        {
            // Linear scan of tracked enemies, comparing the EnemyParent on each tracked root
            // object.
            return ep != null && Spawned.Any(x => x != null && x.Go != null && x.Kind == Kind.Enemy && x.Go.GetComponent<EnemyParent>() == ep);
        }
        catch { return false; }
    }

    /// <summary>Schedules our own spawned enemy for removal after <paramref name="delay"/> seconds.</summary>
    internal static void Retire(EnemyParent ep, float delay)
    {
        try
        {
            // Only tracked enemies are retired. The coroutine runs on the plugin instance, because
            // a static class cannot start coroutines itself.
            if (ep == null || Plugin.Instance == null || !IsOurs(ep)) return;
            Plugin.Instance.StartCoroutine(RetireRoutine(ep, delay));
        }
        catch { }
    }

    private static IEnumerator RetireRoutine(EnemyParent ep, float delay)
    {
        yield return new WaitForSeconds(delay);
        // The enemy may have been destroyed during the wait. Unity's null check then ends the
        // routine without doing anything.
        if (ep == null) yield break;
        try
        {
            EnemyDirector.instance.enemiesSpawned.Remove(ep);
            // Drops every tracked entry for this parent, along with any dead ones, before the
            // object is destroyed.
            Spawned.RemoveAll(x => x == null || x.Go == null || x.Go.GetComponent<EnemyParent>() == ep);
            Destroy(ep.gameObject);
            Plugin.Log.LogInfo($"[SPAWN] retired a spawned monster for good");
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning($"[SPAWN] retire: {ex.Message}"); }
    }

    /// <summary>If "keep spawned enemies" is on, keeps our spawned enemies pushed off the director's timer so they stay - call every couple of seconds.</summary>
    internal static void KeepEnemies()
    {
        // Each call pauses the spawn timer of each tracked enemy for 5 seconds. Calling it every
        // couple of seconds renews the pause before it lapses. An exception stops the rest of that
        // pass.
        if (!Cfg.EnemiesStay.Value) return;
        try
        {
            foreach (var t in Spawned)
            {
                if (t == null || t.Go == null || t.Kind != Kind.Enemy) continue;
                var ep = t.Go.GetComponent<EnemyParent>();
                if (ep != null) ep.SpawnedTimerPause(5f);
            }
        }
        catch { }
    }
}
