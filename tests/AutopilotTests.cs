// The cart runner (Cart options > Cart runner): buttons, keys, cart choice, stop, HUD, and its refusals.
using System.Linq;
using LobbyWarden;
using UnityEngine;

namespace Tests
{
    /// <summary>
    /// Each test drives the cart runner from the Cart options tab or by key, then advances frames
    /// and measures where the carts ended up.
    /// </summary>
    public class AutopilotTests
    {
        /// <summary>
        /// Fixes speed and stuck timeout so frame counts below are predictable. Passing false
        /// checks the refusal when the runner is switched off.
        /// </summary>
        static void Runner(bool on = true)
        {
            Cfg.AutopilotEnabled.Value = on;
            Cfg.AutopilotSpeed.Value = 5f;
            Cfg.AutopilotStuckTimeout.Value = 3f;
            H.OpenMenu();
            H.Click("CART OPTIONS");
        }

        /// <summary>
        /// Compares positions with height ignored, since a cart never sits at the same height as a
        /// player or the truck spot.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }

        static void Says(string text) => Assert.Contains(text, H.Screen());

        [Fact]
        public void ComeToMeByButton()
        {
            H.NewWorld();
            Runner();
            H.Click("Come here");
            Assert.Contains("Cart runner: cart 1: coming to you", H.Screen());
            H.Frames(240);
            // Within 240 frames cart 1 must get to within 2 flat units of the host.
            Assert.True(Flat(Autopilot.Carts()[0].transform.position, Game.Me().transform.position) <= 2f);
            Says("Now: cart 1 arrived at you");
            // The driven cart is cleared once the job reports arrival.
            Assert.True(Autopilot.DrivenCart == null);
        }

        [Fact]
        public void ToTheTruckByKey()
        {
            H.NewWorld();
            Runner();
            Cfg.KeyCartToTruck.Value = KeyCode.F6;
            // Carts()[1] is the cart shown as 2 on the menu.
            var cart = Autopilot.Carts()[1];
            H.Click("2");
            Says("Cart 2 chosen");
            H.Key(KeyCode.F6);
            // The key starts the truck job on the chosen cart, not on cart 1.
            Assert.True(Autopilot.DrivenCart == cart);
            H.Frames(240);
            Game.TruckSpot(out var truck, out _);
            Assert.True(Flat(cart.transform.position, truck) <= 1.5f);
        }

        [Fact]
        public void SelectKeyCyclesCarts()
        {
            H.NewWorld();
            Runner();
            Cfg.KeyCartSelect.Value = KeyCode.F7;
            H.Click("1");
            H.Key(KeyCode.F7);
            // With two carts the key cycles 1 to 2 and back to 1.
            Assert.Equal(2, Autopilot.SelectedNumber());
            H.Key(KeyCode.F7);
            Assert.Equal(1, Autopilot.SelectedNumber());
        }

        [Fact]
        public void IntoTheOpenExtraction()
        {
            H.NewWorld();
            // Opens the second extraction before the runner starts, so Go in has a target. ep is
            // the one it must reach.
            Assert.True(Round.Open(Round.Extractions()[1].Point, out _));
            var ep = RoundDirector.instance.extractionPointActive;
            Runner();
            H.Click("Go in");
            H.Frames(600);
            // Any cart counts, since no cart was chosen before the click.
            Assert.True(Autopilot.Carts().Any(c => Flat(c.transform.position, ep.transform.position) <= 1f));
            Says("arrived at the extraction");
        }

        [Fact]
        public void OpenItAndDriveIn()
        {
            H.NewWorld();
            Runner();
            // The setting is static, so the finally block resets it for later tests.
            Cfg.CartExtractionFurthest.Value = true;
            try
            {
                H.Click("Open it");
                var ep = RoundDirector.instance.extractionPointActive;
                Assert.NotNull(ep);
                // Furthest means the largest distance from the world origin, which is the last one
                // in the magnitude order.
                Assert.Equal(Round.Extractions().OrderBy(e => e.Point.transform.position.magnitude).Last().Point, ep);
                H.Frames(600);
                Assert.True(Flat(Autopilot.Carts()[0].transform.position, ep.transform.position) <= 1f);
            }
            finally { Cfg.CartExtractionFurthest.Value = false; }
        }

        [Fact]
        public void PressAgainOrStopButtonStops()
        {
            H.NewWorld();
            Runner();
            H.Click("Come here");
            // A first Stop is checked by job, and a second stop by the driven cart and its speed.
            H.Click("Stop");
            Says("Stopped");
            Assert.False(Autopilot.IsActive(Autopilot.Job.ToPlayer));
            H.Click("To the truck");
            H.Click("Stop the cart");
            Assert.True(Autopilot.DrivenCart == null);
            // Stopping also zeroes the cart's velocity, so it does not coast on.
            Assert.Equal(Vector3.zero, Autopilot.Carts()[0].GetComponent<Rigidbody>().linearVelocity);
            Says("Now: stopped: stopped from the menu");
        }

        [Fact]
        public void RuleOff()
        {
            H.NewWorld();
            Runner(false);
            H.Click("Come here");
            Says("Switch 'Cart runner' on first.");
            Assert.True(Autopilot.DrivenCart == null);
        }

        [Fact]
        public void NoCart()
        {
            // The Lobby level has no carts, and the card says so before any click.
            H.NewWorld("Lobby");
            Runner();
            Says("none in this level");
            H.Click("Come here");
            Says("No cart in this level.");
        }

        [Fact]
        public void NotHost()
        {
            H.NewWorld(guest: true);
            Cfg.AutopilotEnabled.Value = true;
            // Press returns its refusal as text, so a guest's press can be checked without the
            // menu.
            Assert.Equal("Only the host can drive carts.", Autopilot.Press(Autopilot.Job.ToPlayer));
        }

        [Fact]
        public void GivesUpWhenStuck()
        {
            H.NewWorld();
            Runner();
            // A kinematic rigidbody ignores forces, so the cart cannot move. The three-second
            // stuck timeout ends the job within the 240 frames.
            Autopilot.Carts()[0].GetComponent<Rigidbody>().isKinematic = true;
            H.Click("Come here");
            H.Frames(240);
            Says("Now: stopped: stuck");
            Assert.True(Autopilot.DrivenCart == null);
        }
    }
}
