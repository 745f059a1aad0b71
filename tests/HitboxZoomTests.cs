/*
 * Jobs 12 and 13: the hitbox overlay (F10, the Hitboxes tab's colour categories, the word lists,
 * the report and its copy) and the camera zoom (J / K held, L, the slider and Reset zoom).
 * The warp window (job 14) is in WarpTests.cs.
 */
using ConstanceDebug;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ConstanceDebugMenu.Tests
{
    /// <summary>
    /// The hitbox state lives in static members of Hitboxes, so each test puts back in finally what
    /// Setup does not reset.
    /// </summary>
    [Collection("Game")]
    public class HitboxTests
    {
        /// <summary>Room P01 with its six colliders, no window open, the overlay off, default words.</summary>
        private static void Setup()
        {
            Game.CloseMenu();
            // F3 toggles the warp window, so it is pressed only when the window is open; an
            // unconditional press would open it.
            if (Plugin.WarpWindowOpen) Game.Do("press F3");
            SceneManager.LoadScene("Prod_P01");
            // The word lists decide each collider's colour, and the second test changes them, so
            // both tests start from the defaults.
            Hitboxes.HazardWords = Hitboxes.DefaultHazard;
            Hitboxes.EnemyWords = Hitboxes.DefaultEnemy;
            Hitboxes.GroundWords = Hitboxes.DefaultGround;
            // Toggle flips the overlay, so it is called only when the overlay is on, which leaves
            // it off.
            if (Hitboxes.Enabled) Hitboxes.Toggle();
            Game.Do("frames 1");
        }

        private static void TearDown()
        {
            if (Hitboxes.Enabled) Hitboxes.Toggle();
            Game.CloseMenu();
        }

        [Fact]
        public void F10CountsTheCollidersPerColourAndReportsThem()
        {
            Setup();
            try
            {
                // The colour counts below add up to 2 + 2 + 1 + 1 = 6, which matches the total of
                // colliders found.
                Game.Do("press F10", "frames 50");
                Game.OpenMenu("Hitboxes");
                string s = Game.Screen;
                Assert.Contains("[x] Show hitboxes   [F10]", s);
                Assert.Contains("yellow - Environmental hazards   (2)", s);   // Spikes, Saw
                Assert.Contains("red - Enemies / player   (2)", s);           // Crawler, Player
                Assert.Contains("turquoise - Ground / solid   (1)", s);       // Floor
                Assert.Contains("purple - Triggers / sensors   (1)", s);      // Door_P02
                Assert.Contains("Colliders found: 6", s);

                // The leading spaces match the yellow checkbox row, whose label begins with spaces
                // ("[ ]    yellow"). Mirror turns FlipY from true to false, and "slide 1 5" sets
                // the first slider, the line width, to 5.
                Game.Do("click    yellow", "click Mirror", "slide 1 5");
                Assert.Contains("[ ]    yellow - Environmental hazards", Game.Screen);
                Assert.False(Hitboxes.Shown(HitCat.Hazard));
                Assert.False(Hitboxes.FlipY);
                Assert.Equal(5f, Hitboxes.Width);

                // The clipboard is emptied first, so the StartsWith check can only pass on the
                // report that was just copied.
                GUIUtility.systemCopyBuffer = "";
                Game.Do("click Report layers", "frames 1", "click Copy this report");
                Assert.Contains("Default: yellow 2, red 2, turquoise 1, purple 1", Game.Screen);
                Assert.StartsWith("Hitboxes: 6 colliders (2D 6, 3D 0)", GUIUtility.systemCopyBuffer);
                Assert.Contains("P01/Crawler: collider=True", GUIUtility.systemCopyBuffer);
            }
            finally
            {
                // Setup does not reset the shown categories, FlipY or Width, so they go back here
                // to the values the first assertions expect.
                Hitboxes.SetShown(HitCat.Hazard, true);
                Hitboxes.FlipY = true;
                Hitboxes.Width = 2f;
                TearDown();
            }
        }

        [Fact]
        public void WordsDecideTheColourInTheirOrderAndGoBackToDefaults()
        {
            Setup();
            try
            {
                Game.Do("press F10", "frames 50");
                Game.OpenMenu("Hitboxes");
                // No hazard or enemy words, "door" as a ground word: a moving body stays red,
                // a ground word beats the trigger test, a solid with no word falls back to ground.
                Game.Do("type 1 nothing", "type 2 nothing", "type 3 door", "click Apply words", "frames 2");
                string s = Game.Screen;
                // The same six colliders are sorted again with the new words: 0 + 2 + 3 + 1 = 6.
                Assert.Contains("yellow - Environmental hazards   (0)", s);
                Assert.Contains("red - Enemies / player   (2)", s);           // Crawler, Player
                Assert.Contains("turquoise - Ground / solid   (3)", s);       // Floor, Door_P02, Saw
                Assert.Contains("purple - Triggers / sensors   (1)", s);      // Spikes
                Assert.Equal("door", Hitboxes.GroundWords);

                Game.Do("click Back to defaults", "frames 2");
                s = Game.Screen;
                Assert.Contains("yellow - Environmental hazards   (2)", s);
                Assert.Contains("purple - Triggers / sensors   (1)", s);
                // The third text field is shown as "{#3 text}", so this checks that the field was
                // refilled with the default ground words.
                Assert.Contains("{#3 " + Hitboxes.DefaultGround + "}", s);
                Assert.Equal(Hitboxes.DefaultGround, Hitboxes.GroundWords);
            }
            finally
            {
                TearDown();
            }
        }
    }

    /// <summary>
    /// ZoomView.Factor is static, so each test starts it at 1 and puts it back to 1 in finally.
    /// </summary>
    [Collection("Game")]
    public class ZoomTests
    {
        private static void CloseWindows()
        {
            Game.CloseMenu();
            if (Plugin.WarpWindowOpen) Game.Do("press F3");
        }

        [Fact]
        public void HeldKeysZoomTheCameraOnlyWhileItRenders()
        {
            CloseWindows();
            ZoomView.Factor = 1f;
            float during = 0f;
            // Added after the plugin's own callback, so it sees the projection the camera renders with.
            Camera.CameraCallback grab = c => { if (c == Camera.main) during = c.projectionMatrix.m11; };
            // The callback is removed in finally; otherwise it would keep writing to a dead local
            // in later tests.
            Camera.onPreCull += grab;
            try
            {
                // m11 is the projection's vertical scale, so zoom x2 should double it while the
                // camera renders and leave it unchanged otherwise.
                float normal = Camera.main.projectionMatrix.m11;
                int applications = ZoomView.Applications;
                Game.Do("hold J 60");
                Assert.Equal(2f, ZoomView.Factor, 3);
                Assert.Equal(2f * normal, during, 4);
                Assert.Equal(normal, Camera.main.projectionMatrix.m11);
                // The zoom is applied at least once for each held frame after the first.
                Assert.True(ZoomView.Applications >= applications + 59);
                Game.OpenMenu("Hitboxes");
                Assert.Contains("Zoom x2.00", Game.Screen);

                Game.CloseMenu();
                Game.Do("hold K 60");
                Assert.Equal(1f, ZoomView.Factor, 3);
                // L resets the zoom to exactly 1, even after K has lowered it, and the rendered
                // projection is back to normal.
                Game.Do("hold K 30", "press L", "frames 1");
                Assert.Equal(1f, ZoomView.Factor);
                Assert.Equal(normal, during, 4);
            }
            finally
            {
                Camera.onPreCull -= grab;
                ZoomView.Factor = 1f;
            }
        }

        [Fact]
        public void ZoomIsClampedSlidAndResetAndKeysRestWhileAMenuIsOpen()
        {
            CloseWindows();
            ZoomView.Factor = 1f;
            try
            {
                // 300 held frames of K would go past the lower limit, so the factor stops at 0.2.
                Game.Do("hold K 300");
                Assert.Equal(0.2f, ZoomView.Factor, 4);
                Game.Do("press L");
                Game.OpenMenu("Hitboxes");
                // With the menu open, J is ignored, so the factor stays at the 1 that L set.
                Game.Do("hold J 60");
                Assert.Equal(1f, ZoomView.Factor);
                Game.Do("slide 2 3");
                Assert.Contains("Zoom x3.00", Game.Screen);
                Game.Do("click Reset zoom", "frames 1");
                Assert.Contains("Zoom x1.00", Game.Screen);
                // The upper limit is 8, so the factor range runs from 0.2 to 8.
                ZoomView.SetFactor(20f);
                Assert.Equal(8f, ZoomView.Factor);
            }
            finally
            {
                ZoomView.Factor = 1f;
                Game.CloseMenu();
            }
        }
    }
}
