// The Players tab and the standalone Players panel: scope and ticks, kick, ban and its enforcement, unban, history.
using System.Linq;
using LobbyWarden;
using Photon.Pun;
using UnityEngine;

namespace Tests
{
    /// <summary>
    /// Each test opens with World, so bans and history from an earlier test do not count. The panel
    /// key is set to P because the tests press P.
    /// </summary>
    public class PlayersTests
    {
        const string BobId = "76561190000000003", CarlId = "76561190000000004";

        static void Sees(string text) => Assert.True(H.Screen().Contains(text), "not on screen: " + text + "\n" + H.Screen());
        static bool InRoom(string name) => PhotonNetwork.PlayerList.Any(p => p.NickName == name);
        static PlayerAvatar Avatar(string name) => Game.Players().First(p => Game.NameOf(p) == name);
        /// <summary>
        /// This marker line appears in the screen text while the standalone panel is drawn. The
        /// tests check for it or for its absence.
        /// </summary>
        const string Panel = "== window 4738901 ==";

        // A level with nobody banned and an empty history.
        static void World(bool guest = false)
        {
            H.NewWorld(guest: guest);
            // EnsureLoaded runs before the lists are emptied. BannedPlayerIsKickedWhenBack shows
            // that a later forced load reads bans back from the file.
            Moderation.EnsureLoaded(); Moderation.Bans.Clear(); Moderation.History.Clear();
            Cfg.PlayersPanelKey.Value = KeyCode.P;
        }

        static void PlayersTab() { H.OpenMenu(); H.Click("PLAYERS"); H.Click("People"); }

        [Fact]
        public void TickAllScopesTheButtons()
        {
            World();
            H.Join("Bob", BobId); H.Join("Carl", CarlId);
            PlayersTab();
            // Tick all followed by Untick all leaves nobody ticked, so Kill must refuse and nobody
            // dies.
            H.Click("Tick all"); H.Click("Untick all");
            H.Click("Kill");
            Sees("Tick at least one player first.");
            Assert.DoesNotContain(Game.Players(), Game.IsDead);
            // After Tick all, both guests die but the local player does not, so Tick all leaves
            // the host out.
            H.Click("Tick all"); H.Click("Kill"); H.Frames(5);
            Assert.True(Game.IsDead(Avatar("Bob")) && Game.IsDead(Avatar("Carl")));
            Assert.False(Game.IsDead(Game.Me()));
        }

        [Fact]
        public void KickAsksFirst()
        {
            World();
            H.Join("Bob", BobId);
            PlayersTab();
            H.Click("Kick"); H.Click("Yes");
            Assert.True(InRoom("Bob"));          // Yes arms after a quarter second
            H.Frames(20); H.Click("Yes");
            Assert.False(InRoom("Bob"));
            Sees("Bob was kicked (can join again later)");
            Assert.Equal("Kicked", Moderation.History.Last().Action);
        }

        [Fact]
        public void BannedPlayerIsKickedWhenBack()
        {
            World();
            H.Join("Bob", BobId);
            PlayersTab();
            H.Click("Ban"); H.Click("7 days");
            // A ban also removes the player from the room at once.
            Assert.False(InRoom("Bob"));
            Sees("Bob is banned for 7 days");
            Assert.True(Moderation.IsBanned(BobId));
            // Bob rejoins with the same id and is removed again. Carl has a different id, so he
            // stays in.
            H.Join("Bob", BobId); H.Frames(90);
            Assert.False(InRoom("Bob"));
            Assert.Contains(H.Log, l => l.Contains("banned player Bob is back - kicked again"));
            H.Join("Carl", CarlId); H.Frames(90);
            Assert.True(InRoom("Carl"));
            // After a restart a timed ban stays timed, though the name holds the file's separator.
            Moderation.BanId(CarlId, "Carl|Jr", 7);
            // Clearing the private _loaded flag makes EnsureLoaded read the file again. The ban
            // must come back timed, with the whole name and its history entry.
            typeof(Moderation).GetField("_loaded", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            Moderation.EnsureLoaded();
            var ban = Moderation.Bans.Single(b => b.Id == CarlId);
            Assert.False(ban.Forever);
            Assert.Equal("Carl|Jr", ban.Name);
            Assert.Equal(CarlId, Moderation.History.Last().Id);
        }

        [Fact]
        public void UnbanFromThePlayersTab()
        {
            World();
            Moderation.BanId(BobId, "Bob", 0);
            PlayersTab();
            Sees("BANNED PLAYERS (1)");
            H.Click("Unban");
            // Unban clears the ban at once, and the banned list disappears from the page. Bob can
            // then join and stay in.
            Assert.False(Moderation.IsBanned(BobId));
            Sees("Bob is unbanned");
            Assert.DoesNotContain("BANNED PLAYERS", H.Screen());
            H.Join("Bob", BobId); H.Frames(90);
            Assert.True(InRoom("Bob"));
        }

        [Fact]
        public void HistoryInThePanel()
        {
            World();
            H.Join("Bob", BobId);
            H.Key(KeyCode.P); H.Click("Actions");
            // The Actions page shows this line only while history is empty. One kick replaces it
            // with the "Kicked" entry.
            Sees("Nothing has happened yet.");
            H.Click("Players"); H.Click("Kick"); H.Frames(20); H.Click("Yes");
            H.Click("Actions");
            Sees("Kicked");
            Assert.DoesNotContain("Nothing has happened yet.", H.Screen());
        }

        [Fact]
        public void PanelKeyOpensAndCloses()
        {
            World();
            H.Join("Bob", BobId);
            H.Key(KeyCode.P);
            // P opens the standalone panel without opening the host menu.
            Assert.False(HostMenu.IsOpen);
            Sees(Panel); Sees("P = close"); Sees("Bob");
            H.Click("Banned players");
            Sees("Nobody is banned right now.");
            H.Key(KeyCode.P);
            Assert.DoesNotContain(Panel, H.Screen());
        }

        [Fact]
        public void PanelIsHostOnly()
        {
            World(guest: true);
            H.Key(KeyCode.P);
            Assert.DoesNotContain(Panel, H.Screen());
            World();
            H.Key(KeyCode.P);
            Sees(Panel);
            PhotonNetwork.JoinRemote("Boss", BobId, true); H.Frames(3);
            // After this remote join, the panel must be gone within three frames, matching the
            // test's host-only rule.
            Assert.DoesNotContain(Panel, H.Screen());
        }

        [Fact]
        public void KickAndBanRefusals()
        {
            World();
            // Kicking yourself or null returns false. The reason for the first is left in
            // Game.LastError.
            Assert.False(Moderation.Kick(Game.Me()));
            Assert.Equal("that is you", Game.LastError);
            Assert.False(Moderation.Kick(null));
            H.Join("Nobody", "");
            PlayersTab();
            H.Click("Ban"); H.Click("Forever");
            // A player with an empty id cannot be banned, so no ban entry is written.
            Sees("Ban failed: no Steam id yet, try again in a second");
            Assert.Empty(Moderation.Bans);
            World(guest: true);
            // On a guest, even a valid avatar cannot be kicked.
            Assert.False(Moderation.Kick(Avatar("Boss")));
            Assert.Equal("only the host can kick", Game.LastError);
        }
    }
}
