// The Round tab: extraction points, topping up, the cart bank, maps, levels, doors and the lobby size.
using System.Linq;
using LobbyWarden;
using Photon.Pun;
using UnityEngine;

namespace Tests
{
    public class RoundTests
    {
        /// <summary>
        /// n counts from 1, like the "Point 1" labels, so point 1 is index 0.
        /// </summary>
        static ExtractionPoint Point(int n) => Round.Extractions()[n - 1].Point;

        // The menu caches the point list for 0.4 s: wait until the page shows this world.
        static void RoundPage(string page) { H.OpenMenu(); H.Click("ROUND"); H.Click(page); H.Frames(30); }

        static void Says(string text) => Assert.Contains(text, H.Screen());

        // Loot lying in the points would be paid too: moved behind the truck.
        static void EmptyPoints()
        {
            // A valuable within 4 units of any point is moved to (0, 0.3, -20), so an extraction
            // pays only what the test adds.
            foreach (var v in Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
                if (Round.Extractions().Any(e => Vector3.Distance(e.Point.transform.position, v.transform.position) < 4f))
                    v.transform.position = new Vector3(0f, 0.3f, -20f);
        }

        [Fact]
        public void ChooseThePoint()
        {
            H.NewWorld();
            RoundPage("Extraction");
            H.Click("Point 2");
            // Choosing point 2 renames the finish button to name that point.
            Says("Finish point 2 (no money)");
        }

        [Fact]
        public void NoPointsOutsideALevel()
        {
            H.NewWorld("Lobby");
            RoundPage("Extraction");
            // In the lobby, both the list and the Open action report that points exist only inside
            // a level.
            Says("No extraction points here (only inside a level).");
            H.Click("Open next extraction point");
            Says("Could not open it: only inside a level");
        }

        [Fact]
        public void OpenTheNextPoint()
        {
            H.NewWorld();
            RoundPage("Extraction");
            H.Click("Open next extraction point");
            Says("Opened an extraction point");
            var open = RoundDirector.instance.extractionPointActive;
            Assert.NotNull(open);
            // The opened point becomes RoundDirector's active point, in the Active state.
            Assert.Equal(ExtractionPoint.State.Active, open.currentState);
            H.Click("Open", 2);
            // A second Open is refused while a point is open, and the message names the open
            // point's number.
            Says("Could not open it: point " + Round.Extractions().First(e => e.Point == open).Number + " is already open");
        }

        [Fact]
        public void FinishWithNoMoney()
        {
            H.NewWorld();
            EmptyPoints();
            RoundPage("Extraction");
            var p = Point(1);
            H.Click("Finish (no money)");
            H.Frames(120);
            Assert.Equal(ExtractionPoint.State.Complete, p.currentState);
            // Finishing completes the point but adds 0 to the run's currency.
            Assert.Equal(0, SemiFunc.StatGetRunCurrency());
            Says("Finished point 1 (no money)");
            H.Click("Finish (no money)");
            Says("Point 1 is already finished.");
            H.Click("Open");
            // A finished point cannot be finished again or reopened.
            Says("Could not open it: that one is finished");
        }

        [Fact]
        public void NotHost()
        {
            H.NewWorld(guest: true);
            Assert.False(Round.Open(null, out var why));
            Assert.Contains("only the host", why);
            Assert.False(Round.SetSurplus(5));
            Assert.Equal("Only the host can save the run.", Round.SaveRun());
            Assert.False(Round.SetLobbySize(8));
            // On a guest, every host action refuses: false, or a message starting "Only the host".
            Assert.StartsWith("Only the host", Round.Fill(100, new System.Collections.Generic.List<SemiFunc.Rarity>()));
        }

        [Fact]
        public void TopUpAndClear()
        {
            H.NewWorld();
            EmptyPoints();
            // Crate types are cleared, so the 2 Rare crates come from the Rare click alone.
            Cfg.FillCrateTypes.Value = "";
            RoundPage("Extraction");
            H.Type("Money $", "5000");
            H.Click("Rare");
            H.Click("Fill it up");
            // Typed "5000" comes back formatted as "$5,000", together with the crate count.
            Says("Added $5,000 and 2 crate(s) to point 1");
            Assert.Equal(2, Object.FindObjectsByType<CosmeticWorldObject>(FindObjectsSortMode.None).Count(c => c.rarity == SemiFunc.Rarity.Rare));
            Says("now $5,000");
            H.Click("Clear (0)");
            Says("Extraction cash cleared");
            // Clear sets the surplus back to 0.
            Assert.Equal(0, Round.Surplus());
            // Paid once, by the extraction.
            H.Click("Fill it up");
            H.Click("Finish (no money)");
            H.Frames(120);
            // The $5,000 surplus is paid by the extraction as 5 on the run currency, and the
            // surplus drops to 0. It is not paid twice.
            Assert.Equal(5, SemiFunc.StatGetRunCurrency());
            Assert.Equal(0, Round.Surplus());
        }

        [Fact]
        public void BadMoneyText()
        {
            H.NewWorld();
            Cfg.FillCrateTypes.Value = "";
            RoundPage("Extraction");
            H.Type("Money $", "lots");
            H.Click("Fill it up");
            // Text that is not a number counts as $0, and nothing is added.
            Says("Added $0 and 0 crate(s)");
            Assert.Equal(0, Round.Surplus());
        }

        [Fact]
        public void CartBank()
        {
            H.NewWorld();
            EmptyPoints();
            H.OpenMenu();
            H.Click("CART OPTIONS");
            try
            {
                H.Click("Cart bank");
                // With a vanish time of 0, loot in the cart is banked at once.
                H.Slide("Vanish speed: seconds until loot disappears (0 = at once)", 0f);
                var cart = Autopilot.Carts()[0];
                // The cheapest valuable is used, and its value is rounded to whole dollars as the
                // cart screen shows it.
                var vo = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).OrderBy(v => v.dollarValueCurrent).First();
                int value = Mathf.RoundToInt(vo.dollarValueCurrent);
                vo.transform.position = cart.transform.position;
                H.Frames(15);
                Assert.True(vo == null);
                Assert.Equal(value, cart.GetComponentInChildren<ValueScreen>().valueShown);
                Says("Waiting in carts: $" + value.ToString("N0"));
                // Off: the bank keeps its figure.
                H.Click("Cart bank");
                // Switching the bank off keeps the banked figure. The next click turns it back on.
                Assert.Equal(value, (int)Round.Banked);
                H.Click("Cart bank");
                // At the open extraction the cart unloads once, and the extraction pays it.
                Assert.True(Round.Open(null, out _));
                var ep = RoundDirector.instance.extractionPointActive;
                cart.transform.position = ep.transform.position;
                H.Frames(15);
                // At the open extraction, the bank empties into both the surplus and the point's
                // haul.
                Assert.Equal(0, (int)Round.Banked);
                Assert.Equal(value, Round.Surplus());
                Assert.Equal(value, ep.haulCurrent);
                H.Frames(15);
                // Fifteen frames later the surplus is still the same value, so the cart unloaded
                // only once.
                Assert.Equal(value, Round.Surplus());
            }
            finally { Rules.CartStorage.Value = false; }
        }

        [Fact]
        public void RefreshDirectorTimers()
        {
            H.NewWorld();
            var m = EnemyDirector.instance.enemiesSpawned[0];
            m.Despawn();
            RoundPage("Monsters");
            H.Click("Refresh director timers");
            Says("Director timers refreshed");
            H.Frames(70);
            // An enemy despawned before the refresh is spawned again within 70 frames.
            Assert.True(m.Spawned);
        }

        [Fact]
        public void SaveRunNextLevelAndLobby()
        {
            H.NewWorld();
            RoundPage("Round");
            H.Click("Save run");
            Says("Run saved");
            // One save makes the stats save count 1.
            Assert.Equal(1, StatsManager.instance.saves);
            H.Click("Launch to the next level");
            H.Frames(3);
            // From the first level, the next level is the shop. "Back to lobby" then returns to
            // the lobby.
            Assert.Equal("Shop", RunManager.instance.levelCurrent.name);
            H.Click("Back to lobby");
            H.Frames(3);
            Assert.Equal("Lobby", RunManager.instance.levelCurrent.name);
        }

        [Fact]
        public void PickTheNextMap()
        {
            H.NewWorld("Lobby");
            Cfg.MapPickSticky.Value = false;
            RoundPage("Map");
            H.Click("Frozen Mine");
            H.Click("Launch to the next level");
            H.Frames(3);
            Assert.Equal("Level - Frozen Mine", RunManager.instance.levelCurrent.name);
            // A non-sticky pick is used for one launch. NextMap is then emptied back to "".
            Assert.Equal("", Round.NextMap);
        }

        [Fact]
        public void StickyPickAndChangeNow()
        {
            H.NewWorld();
            Cfg.MapPickSticky.Value = true;
            try
            {
                RoundPage("Map");
                H.Click("Change map now");
                // "Change map now" needs a pick first.
                Says("Pick a map first.");
                H.Click("Old Manor");
                H.Click("Change map now");
                H.Frames(3);
                Assert.Equal("Level - Old Manor", RunManager.instance.levelCurrent.name);
                // A sticky pick loads the map now and stays in NextMap afterwards. The finally
                // clears it for later tests.
                Assert.Equal("Old Manor", Round.NextMap);
            }
            finally { Cfg.MapPickSticky.Value = false; Round.NextMap = ""; }
        }

        [Fact]
        public void SmashEveryDoor()
        {
            H.NewWorld();
            RoundPage("Round");
            H.Click("Smash every door");
            H.Frames(2);
            Says("Smashed 4 door(s)");
            // The default level has 4 doors, and after smashing no hinge is left.
            Assert.Empty(Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None));
        }

        [Fact]
        public void NoDoorsOutsideALevel()
        {
            H.NewWorld("Lobby");
            RoundPage("Round");
            H.Click("Smash every door");
            Says("Only inside a level.");
        }

        [Fact]
        public void LobbySize()
        {
            H.NewWorld();
            try
            {
                RoundPage("Round");
                H.Click("+");
                // One click on + gives 7.
                Assert.Equal(7, PhotonNetwork.CurrentRoom.MaxPlayers);
                // Out of range: held at the top of the range, and the lobby tick keeps it.
                H.Type("lobbySize", "50");
                H.Click("Set");
                H.Frames(400);
                // 50 is held at 20 in both the room and the GameManager, and it still reads 20
                // after 400 frames.
                Assert.Equal(20, PhotonNetwork.CurrentRoom.MaxPlayers);
                Assert.Equal(20, GameManager.instance.maxPlayers);
                H.Click("Lock lobby for players to join");
                H.Frames(70);
                // Locking closes the room to new joins. Size and lock are both reset in finally.
                Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
            }
            finally { Rules.LobbySize.Value = 0; Cfg.LobbyLock.Value = false; }
        }
    }
}
