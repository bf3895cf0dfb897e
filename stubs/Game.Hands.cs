// Stand-in for what players and the game do with their hands (host side, not a game class): the local player grabs,
// uses and hits things, a blow lands on a player or a monster, a microphone hears something. The example's grab, use,
// hit and voice commands call it; each step goes through the game class that the game itself would use.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Hands
{
    static PlayerAvatar Me => PlayerController.instance != null ? PlayerController.instance.playerAvatarScript : null;

    // The one nearest the local player whose object name contains the name.
    static T Nearest<T>(IEnumerable<T> all, string name) where T : Component
    {
        var me = Me;
        Vector3 at = me != null ? me.transform.position : Vector3.zero;
        return all.Where(c => c != null && c.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderBy(c => Vector3.Distance(c.transform.position, at)).FirstOrDefault();
    }

    /// The local player looks at and holds the nearest grabbable named so; no name lets go. Returns what is held.
    public static PhysGrabObject Grab(string name)
    {
        var g = PhysGrabber.instance ?? throw new InvalidOperationException("grab: no local player in this level");
        if (g.grabbedPhysGrabObject != null) g.grabbedPhysGrabObject.grabbed = false;
        g.grabbedPhysGrabObject = g.currentlyLookingAtPhysGrabObject = null;
        if (string.IsNullOrEmpty(name)) return null;
        var me = Me;
        var pgo = Nearest(Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None).Where(o => me == null || o.gameObject != me.gameObject), name)
                  ?? throw new ArgumentException("grab: nothing named " + name);
        pgo.grabbed = true;
        return g.grabbedPhysGrabObject = g.currentlyLookingAtPhysGrabObject = pgo;
    }

    /// The held thing is used: a gun's trigger, a grenade's pin, an upgrade pickup upgrades its user by one and is gone.
    public static string Use()
    {
        var held = PhysGrabber.instance?.grabbedPhysGrabObject ?? throw new InvalidOperationException("use: nothing held");
        var gun = held.GetComponent<ItemGun>();
        if (gun != null) { gun.ShootRPC(); return held.name + ": trigger pulled"; }
        var grenade = held.GetComponent<ItemGrenade>();
        if (grenade != null) { grenade.TickStart(); return held.name + ": pin pulled"; }
        var item = held.GetComponent<ItemAttributes>()?.item;
        if (item == null || item.itemType != SemiFunc.itemType.player_upgrade) throw new InvalidOperationException("use: " + held.name + " can't be used");
        // "Item Upgrade Player Health" -> PunManager.UpgradePlayerHealth.
        string method = "UpgradePlayer" + item.name.Split(' ').Last();
        int level = (int)typeof(PunManager).GetMethod(method).Invoke(PunManager.instance, new object[] { Me.steamID, 1 });
        Grab(null);
        Object.Destroy(held.gameObject);
        return item.name + " used: " + Me.playerName + " now at level " + level;
    }

    /// A blow of the given strength on the nearest player, monster or breakable named so.
    public static string Hit(string name, int strength)
    {
        var player = Nearest(GameDirector.instance.PlayerList, name);
        if (player != null)
        {
            player.playerHealth.Hurt(strength);
            player.tumble.TumbleSet(true, false, true);
            return player.playerName + " hit for " + strength;
        }
        var monster = Nearest(EnemyDirector.instance.enemiesSpawned.Where(e => e.Spawned && e.Enemy != null), name);
        if (monster != null)
        {
            var me = Me;
            monster.Enemy.GetComponent<EnemyHealth>().Hurt(strength, me != null ? monster.Enemy.transform.position - me.transform.position : Vector3.forward);
            return monster.name + " hit for " + strength;
        }
        var thing = Nearest(Object.FindObjectsByType<PhysGrabObjectImpactDetector>(FindObjectsSortMode.None), name)
                    ?? throw new ArgumentException("hit: nothing named " + name);
        thing.Impact(strength);
        return thing.name + " hit for " + strength;
    }

    /// That player's microphone hears this loudness (0..1) until changed.
    public static void Voice(string name, float loudness)
    {
        var player = Nearest(GameDirector.instance.PlayerList, name) ?? throw new ArgumentException("voice: no player " + name);
        player.voiceChat.clipLoudness = Mathf.Clamp01(loudness);
    }
}
