// Mods, Perms and Slots: what copies of the plugin tell each other. A remote player's side is its
// custom properties, set as its copy of the plugin would set them.
using System.Linq;
using BepInEx.Bootstrap;
using LobbyWarden;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Tests
{
    /// <summary>
    /// Every test starts from World or H.NewWorld, so grants, slot lists and shared switches left
    /// by an earlier test do not carry over. Tests that change a config value put it back in a
    /// finally block or at their end.
    /// </summary>
    public class NetTests
    {
        /// <summary>
        /// Me is the local player's id: the host's lw.perm and lw.slots values must name it before
        /// the guest tests get anything. BobId is the id Bob joins with, and it is the key the host
        /// writes into those same properties for him.
        /// </summary>
        const string Me = "76561190000000001", BobId = "76561190000000003";

        static PlayerAvatar Avatar(string name) => Game.Players().First(p => Game.NameOf(p) == name);
        /// <summary>
        /// A missing key gives null here, and so does a value that is not a string. The tests read
        /// null as "not published".
        /// </summary>
        static string Prop(Player p, string key) => p.CustomProperties[key] as string;
        /// <summary>
        /// The failure message carries the whole screen text, so a failed check shows what was
        /// drawn instead.
        /// </summary>
        static void Sees(string text) => Assert.True(H.Screen().Contains(text), "not on screen: " + text + "\n" + H.Screen());

        // A guest who runs the plugin, as its copy publishes itself.
        static Player Bob(string version = "2.4.5")
        {
            // Bob counts as running the plugin only once lw.ver is set on him. Its value decides
            // whether he can be allowed: 1.4.2 falls below the 1.5.0 floor in
            // OldVersionCannotBeAllowed. The default 2.4.5 matches the local copy's own lw.ver.
            var bob = H.Join("Bob", BobId);
            PhotonNetwork.SetRemoteProp(bob, "lw.ver", version);
            return bob;
        }

        // A new world with nobody granted anything and the shared switches off.
        static void World(string level = "Level 1", bool guest = false, int seed = 1)
        {
            H.NewWorld(level, guest, seed);
            // Every grant set is emptied, not only Allowed. A scope letter left over from another
            // test would change which requests get carried out.
            Perms.Allowed.Clear(); Perms.AllowValuables.Clear(); Perms.AllowOtherPlayers.Clear(); Perms.AllowExtraction.Clear(); Perms.AllowFull.Clear();
            // SlotsFor is emptied so that no guest starts with extra slots. Both shared switches
            // go off, so tests expecting lw.mods to be null start from that state.
            LateSync.SlotsFor.Clear(); Rules.ShareModList.Value = false; Rules.Anticheat.Value = false; Perms.LastLine = null;
        }

        [Fact]
        public void ConflictWarning()
        {
            Chainloader.AddForeign("com.someone.teamupgrades", "Team Upgrades Plus", "1.0.0");
            // The foreign plugin is removed in finally even when an assertion fails. Otherwise
            // every later test would open on a reported conflict.
            try
            {
                H.NewWorld();
                H.OpenMenu(); H.Click("HOME");
                Sees("Mod conflicts found (1)");
                Assert.Contains(H.Log, l => l.Contains("[CONFLICT] Team Upgrades Plus"));
            }
            finally { Chainloader.PluginInfos.Remove("com.someone.teamupgrades"); }
            // Once the plugin is gone, ActiveClashes must come back empty, so a result seen on the
            // earlier menu visit must not stay.
            H.Frames(2);
            Assert.Empty(Mods.ActiveClashes());
        }

        [Fact]
        public void GrantGuest()
        {
            World();
            Bob();
            H.OpenMenu(); H.Click("PLAYERS"); H.Click("People"); H.Frames(100);
            H.Click("Allow Lobby Warden");
            Assert.Equal(BobId + "=A", Prop(PhotonNetwork.LocalPlayer, "lw.perm"));
            H.Click("Allow item teleport");
            Assert.Equal(BobId + "=AV", Prop(PhotonNetwork.LocalPlayer, "lw.perm"));
            H.Click("Allow Lobby Warden");
            Assert.Null(Prop(PhotonNetwork.LocalPlayer, "lw.perm"));
        }

        [Fact]
        public void OldVersionCannotBeAllowed()
        {
            World();
            Bob("1.4.2");
            H.OpenMenu(); H.Click("PLAYERS"); H.Click("People"); H.Frames(100);
            // A guest below the minimum version gets this note and no allow button, so nothing can
            // be granted to an old copy.
            Sees("(too old - needs 1.5.0)");
            Assert.DoesNotContain("[btn] Allow Lobby Warden", H.Screen());
        }

        [Fact]
        public void HostCarriesOutRequestOnce()
        {
            World();
            var bob = Bob(); H.Frames(15);
            Perms.SetAllowed(Avatar("Bob"), true);
            PhotonNetwork.SetRemoteProp(bob, "lw.req", "b1|0||-1");
            H.Frames(15);
            Assert.True(Game.TruckSpot(out var truck, out _));
            // A distance under 3 units from TruckSpot's position counts as having been teleported.
            Assert.True(Vector3.Distance(Avatar("Bob").transform.position, truck) < 3f);
            H.OpenMenu();
            Sees("ALLOWED  Bob: me to the truck");
            // The same request again is not carried out twice.
            Avatar("Bob").transform.position = new Vector3(40f, 0f, 40f);
            PhotonNetwork.SetRemoteProp(bob, "lw.req", "b1|0||-1");
            H.Frames(15);
            // The identical value is written again, yet x stays 40 and the log holds a single
            // ALLOWED line. A request already carried out is therefore recognised and skipped, not
            // repeated.
            Assert.Equal(40f, Avatar("Bob").transform.position.x);
            Assert.Single(H.Log, l => l.Contains("[PERM] ALLOWED"));
        }

        [Fact]
        public void RequestWithoutPermissionOrScopeIsRefused()
        {
            World();
            var bob = Bob(); H.Frames(15);
            var start = Avatar("Bob").transform.position;
            PhotonNetwork.SetRemoteProp(bob, "lw.req", "b1|0||-1");
            H.Frames(15);
            // Before any grant, the request is refused with "(not allowed)" and nobody moves.
            Assert.Contains(H.Log, l => l.Contains("refused Bob: me to the truck (not allowed)"));
            Perms.SetAllowed(Avatar("Bob"), true);
            // This write has a new leading part (b2), so it cannot be skipped as a repeat of b1.
            // It also asks for another action with Me as the target. Base access without scope
            // letters refuses it as "(not allowed)".
            PhotonNetwork.SetRemoteProp(bob, "lw.req", "b2|4|" + Me + "|-1");
            H.Frames(15);
            Assert.Contains(H.Log, l => l.Contains("(not allowed for this)"));
            Assert.Equal(start, Avatar("Bob").transform.position);
        }

        [Fact]
        public void PropertyWritesOutsideARoomAreRefused()
        {
            World(guest: true);
            // The host first grants this guest AV, so any refusal that follows comes from having
            // left the room, not from missing rights.
            PhotonNetwork.SetRemoteProp(PhotonNetwork.MasterClient, "lw.perm", Me + "=AV");
            H.Frames(40);
            PhotonNetwork.LeaveRoom();
            // After LeaveRoom, each path that writes properties must report failure: NewProps
            // gives null, and SetLocalProps and Request give false.
            Assert.Null(Mods.NewProps());
            Assert.False(Mods.SetLocalProps(new ExitGames.Client.Photon.Hashtable { ["lw.req"] = "x" }));
            Assert.False(Perms.Request(0, "", -1));
        }

        [Fact]
        public void GuestSendsRequest()
        {
            World(guest: true);
            var boss = PhotonNetwork.MasterClient;
            H.OpenMenu(); H.Click("GUEST");
            // Until the host's lw.perm names this player with the V letter, the valuables button
            // is not shown at all.
            Assert.DoesNotContain("Bring valuables to me", H.Screen());
            PhotonNetwork.SetRemoteProp(boss, "lw.perm", Me + "=AV");
            H.Frames(40);
            H.Click("Me to the truck");
            Sees("Request sent: me to the truck");
            // The guest's own "Me to the truck" request ends with "|0||-1", the same tail the host
            // tests write for that action.
            Assert.EndsWith("|0||-1", Prop(PhotonNetwork.LocalPlayer, "lw.req"));
            // A second request right after it has to wait.
            H.Click("Bring valuables to me");
            // A second click straight after the first is answered with a wait message instead of
            // "Request sent".
            Sees("Wait a moment and try again.");
            H.Frames(70);
            H.Click("Bring valuables to me");
            Sees("Request sent: valuables to me");
            // Once the wait has passed the click is accepted. The valuables request ends with
            // "|6||0", so its tail differs from the truck request's.
            Assert.EndsWith("|6||0", Prop(PhotonNetwork.LocalPlayer, "lw.req"));
        }

        [Fact]
        public void MapSharedWithGuests()
        {
            World(seed: 7);
            var rooms = Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None);
            // Exactly two rooms are marked, so the guest side can be checked by counting.
            rooms[0].SetExplored(); rooms[1].SetExplored();
            H.OpenMenu(); H.Click("PLAYERS"); H.Click("People"); H.Click("Sync map now");
            string map = Prop(PhotonNetwork.LocalPlayer, "lw.map");
            Assert.NotNull(map);
            // The same level on a guest's PC: the host's property uncovers those rooms.
            H.NewWorld(guest: true, seed: 7);
            PhotonNetwork.SetRemoteProp(PhotonNetwork.MasterClient, "lw.map", map);
            H.Frames(5);
            Assert.Equal(2, Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None).Count(r => r.Explored));
        }

        [Fact]
        public void OwnExtraSlots()
        {
            World();
            // Both slot settings are set before H.NewWorld("Level 2"), and Live reads 2
            // afterwards. Only Enabled is switched back in finally.
            Slots.Enabled.Value = true; Slots.Extra.Value = 2;
            try
            {
                H.NewWorld("Level 2");
                Assert.Equal(2, Slots.Live);
                var item = Hands.Grab("Drone Battery").GetComponent<ItemEquippable>();
                H.Key(KeyCode.Alpha5);
                Assert.True(item.IsEquipped(), string.Join("\n", H.Log));
                // With 2 extra slots, key 5 puts the battery in spot index 4, counted from 0.
                // Pressing 5 again takes it out.
                Assert.Equal(4, item.inventorySpotIndex);
                H.Key(KeyCode.Alpha5);
                Assert.False(item.IsEquipped());
                // A key past the slots there are does nothing.
                Hands.Grab("Drone Battery");
                // With Extra at 2, key 5 is the highest key that works, so key 6 leaves the
                // battery unequipped.
                H.Key(KeyCode.Alpha6);
                Assert.False(item.IsEquipped());
            }
            finally { Slots.Enabled.Value = false; }
        }

        [Fact]
        public void SlotsGrantedToGuest()
        {
            World();
            Bob(); H.OpenMenu(); H.Click("PLAYERS"); H.Click("People");
            H.Click("Extra slots");
            // The host's lw.slots value reads "count|id". Here the count is the configured Extra
            // value and the id is Bob's.
            Assert.Equal(Slots.Extra.Value + "|" + BobId, Prop(PhotonNetwork.LocalPlayer, "lw.slots"));
            // On the guest's side: the host's property gives the slots at once.
            H.NewWorld(guest: true);
            // On the guest, "2|" plus this player's id raises Live to 2. Setting the property to
            // null takes Live back to 0.
            PhotonNetwork.SetRemoteProp(PhotonNetwork.MasterClient, "lw.slots", "2|" + Me);
            H.Frames(2);
            Assert.Equal(2, Slots.Live);
            PhotonNetwork.SetRemoteProp(PhotonNetwork.MasterClient, "lw.slots", null);
            H.Frames(2);
            Assert.Equal(0, Slots.Live);
        }

        [Fact]
        public void EachPlayersMods()
        {
            World();
            var bob = Bob();
            // Each lw.mods entry holds a name, a version and an id, separated by tabs. One entry
            // gives "1 mods" on Bob's line.
            PhotonNetwork.SetRemoteProp(bob, "lw.mods", "Fancy Hats\t1.2.0\tcom.someone.hats");
            var carl = H.Join("Carl", "76561190000000004");
            // Carl publishes no lw.ver. His hats.color key is not the plugin's own, so it is
            // listed under extra data from his mods.
            PhotonNetwork.SetRemoteProp(carl, "hats.color", "red");
            H.OpenMenu(); H.Click("PLAYERS"); H.Click("Cheat flags"); H.Frames(100);
            string s = H.Screen();
            Assert.Contains("Lobby Warden 2.4.5  -  1 mods", s);
            Assert.Contains("Fancy Hats 1.2.0", s);
            Assert.Contains("Extra data published by their mods: hats.color", s);
        }

        [Fact]
        public void AntiCheatFlagsSharedMod()
        {
            World();
            Guard.Flags.Clear();
            Rules.Anticheat.Value = true;
            var bob = Bob();
            PhotonNetwork.SetRemoteProp(bob, "lw.mods", "Speedhack Deluxe\t1.0.0\tcom.someone.sh");
            H.Join("Carl", "76561190000000004");
            H.Frames(130);
            Assert.Contains(Guard.Flags, f => f.Player == "Bob" && f.Why == "running 'Speedhack Deluxe'");
            // Bob is flagged for the mod he lists. Carl, who publishes no mod list at all, is
            // flagged with a "not shared" reason.
            Assert.Contains(Guard.Flags, f => f.Player == "Carl" && f.Why.Contains("not shared"));
            // This reset is not in a finally block. If an assertion fails, Anticheat stays on
            // until the next World turns it off.
            Rules.Anticheat.Value = false;
        }

        [Fact]
        public void AntiCheatFlagsARevivedPlayerOnceTheIgnoreTimeIsUp()
        {
            World();
            Guard.Flags.Clear();
            var bob = Bob();
            PhotonNetwork.SetRemoteProp(bob, "lw.mods", "Flyhack Pro\t1.0.0\tcom.someone.sh");
            H.OpenMenu(); H.Click("PLAYERS"); H.Click("People"); H.Click("Everyone");
            H.Click("Kill"); H.Click("Revive everyone there");
            // Anti-cheat is switched on by this click, because World left it off. It comes right
            // after the kill and the revive.
            H.Click("Cheat flags"); H.Click("Anti-cheat");
            H.Frames(300);
            // Bob is not flagged during the first 300 frames after the revive. His flag appears
            // only after 500 more, so a revived player is ignored for a while.
            Assert.DoesNotContain(Guard.Flags, f => f.Player == "Bob");
            H.Frames(500);
            Assert.Contains(Guard.Flags, f => f.Player == "Bob" && f.Why == "running 'Flyhack Pro'");
            Rules.Anticheat.Value = false;
        }

        [Fact]
        public void ShareMyModList()
        {
            World();
            H.Frames(70);
            var me = PhotonNetwork.LocalPlayer;
            // lw.ver is published even while ShareModList is off.
            Assert.Equal("2.4.5", Prop(me, "lw.ver"));
            Assert.Null(Prop(me, "lw.mods"));
            Rules.ShareModList.Value = true;
            H.Frames(70);
            // With the switch on, the local list includes the plugin itself under the id
            // lobbywarden.
            Assert.Contains("Lobby Warden\t2.4.5\tlobbywarden", Prop(me, "lw.mods"));
            Rules.ShareModList.Value = false;
            H.Frames(70);
            Assert.Null(Prop(me, "lw.mods"));
            // Switching off removes lw.mods but leaves lw.ver in place.
            Assert.Equal("2.4.5", Prop(me, "lw.ver"));
        }

        [Fact]
        public void ModsOnThisPc()
        {
            H.NewWorld();
            H.OpenMenu(); H.Click("SETTINGS"); H.Click("Mods");
            Sees("lobbywarden");
            Chainloader.AddForeign("com.someone.hats", "Fancy Hats", "1.2.0");
            try
            {
                // Fancy Hats appears only after Refresh is clicked, not on the page opened
                // earlier.
                H.Click("Refresh");
                Sees("Fancy Hats");
                H.Type("Search", "hats");
                // Split turns the screen into lines, so this checks that no line is exactly
                // "lobbywarden" once the search "hats" is typed.
                Assert.DoesNotContain("lobbywarden", H.Screen().Split('\n'));
            }
            finally { Chainloader.PluginInfos.Remove("com.someone.hats"); Mods.Mine(true); }
        }
    }
}
