using System;
using System.Linq;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace LobbyWarden
{
    /// Extra inventory slots after the game's three (spot indexes 3..9), each on its own key. An
    /// item put there is equipped through the game's own item-state RPC, so every client sees it.
    /// Own slots (host or offline) come with the next level; slots the host grants come at once.
    internal static class Slots
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> Extra;
        internal static ConfigEntry<KeyCode>[] Keys;
        /// Slots granted over the network (LateSync owns the grants).
        internal static int Remote;
        /// Extra slots that exist right now.
        internal static int Live;

        const int First = 3;
        static PlayerController _body;
        static int _own;

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Slots", "MoreInventorySlots", false, "Extra inventory slots next to your three (as host or offline). Active from the next level.");
            Extra = c.Bind("Slots", "ExtraSlots", 3, new ConfigDescription("How many extra slots (1-7). Also how many the host grants to players.", new AcceptableValueRange<int>(1, 7)));
            KeyCode[] def = { KeyCode.Alpha4, KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9, KeyCode.Alpha0 };
            Keys = def.Select((k, i) => c.Bind("Slots", "Slot" + (i + 4) + "Key", k, "Key for extra slot " + (i + 4) + ": puts what you hold there, or takes it out.")).ToArray();
        }

        // A new body means a new level: the own slots are read again then.
        static bool Refresh()
        {
            var body = PlayerController.instance;
            if (body == null) { _body = null; Live = 0; return false; }
            if (body != _body)
            {
                _body = body; Live = 0;
                _own = Enabled.Value && (!PhotonNetwork.InRoom || Game.IsHost()) ? Extra.Value : 0;
            }
            return true;
        }

        /// Makes the live slots match the wanted count (a guest gets only what the host grants).
        internal static void EnsureLive()
        {
            try
            {
                if (!Refresh()) return;
                int want = PhotonNetwork.InRoom && !Game.IsHost() ? Remote : Math.Max(_own, Remote);
                want = Mathf.Clamp(want, 0, 7);
                if (want == Live) return;
                // Items in slots that go away drop out of them.
                for (int s = First + want; s < First + Live; s++) { var it = InSpot(s); if (it != null) SetState(it, 0, -1, 0); }
                Live = want;
                Plugin.Log.LogInfo("[SLOTS] " + want + " extra slot(s)" + (want > 0 ? " (keys " + string.Join(" ", Keys.Take(want).Select(k => k.Value.ToString()).ToArray()) + ")" : ""));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[SLOTS] live: " + e.Message); }
        }

        /// Every frame: the slots outside rooms (LateSync keeps them in rooms) and the slot keys.
        internal static void Tick()
        {
            try
            {
                if (!PhotonNetwork.InRoom) EnsureLive();
                if (Live == 0 || HostMenu.IsOpen) return;
                for (int i = 0; i < Live && i < Keys.Length; i++)
                    if (Plugin.Pressed(Keys[i])) Use(First + i);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[SLOTS] keys: " + e.Message); }
        }

        // Takes the item out of the slot, or puts the held item in.
        static void Use(int spot)
        {
            var me = Game.Me();
            if (me == null || me.photonView == null) return;
            var inSpot = InSpot(spot);
            if (inSpot != null) { SetState(inSpot, 0, -1, 0); Plugin.Log.LogInfo("[SLOTS] " + inSpot.name + " out of slot " + (spot + 1)); return; }
            var g = PhysGrabber.instance;
            var held = g != null && g.grabbedPhysGrabObject != null ? g.grabbedPhysGrabObject.GetComponent<ItemEquippable>() : null;
            if (held == null || held.IsEquipped()) return;
            g.grabbedPhysGrabObject = null;
            SetState(held, 2, spot, me.photonView.ViewID);
            Plugin.Log.LogInfo("[SLOTS] " + held.name + " in slot " + (spot + 1));
        }

        static ItemEquippable InSpot(int spot)
        {
            var me = Game.Me();
            if (me == null || me.photonView == null) return null;
            int id = me.photonView.ViewID;
            return UnityEngine.Object.FindObjectsByType<ItemEquippable>(FindObjectsSortMode.None)
                .FirstOrDefault(i => i != null && i.IsEquipped() && i.inventorySpotIndex == spot && i.ownerPlayerId == id);
        }

        // The game's own item-state message (2 = equipped), to everybody.
        static void SetState(ItemEquippable it, int state, int spot, int owner)
        {
            var pv = it.GetComponent<PhotonView>();
            if (pv != null) pv.RPC("RPC_UpdateItemState", RpcTarget.All, state, spot, owner);
        }
    }
}
