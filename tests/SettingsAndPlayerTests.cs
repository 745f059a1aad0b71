/*
 * Jobs 1 and 2: settings made in the menu are saved in the .cfg, a key rebound there takes effect
 * after "Reload config", which also rebuilds the bindings; the Player tab shows and changes the
 * bound health and paint (Set, +, -, Fill to max, Set max, infinite health/paint while spikes
 * hurt), and says why a value it cannot reach is left alone.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Constance;
using ConstanceDebug;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ConstanceDebugMenu.Tests
{
    /// <summary>
    /// Checks the round trip between the menu and its BepInEx config file, and how the Player tab
    /// reads and writes bound health and paint values. BindPlayerValues points the four bindings at
    /// the player's own fields by their namespace-qualified names. Tests that alter bindings save
    /// the old strings first and reassign them in finally. The lock test walks into P01's spikes
    /// for real damage, so it needs the game running while the menu is open.
    /// </summary>
    [Collection("Game")]
    public class SettingsAndPlayerTests
    {
        /// <summary>
        /// A relative path, resolved against the working directory, which is expected to be the
        /// game folder.
        /// </summary>
        private const string Cfg = "BepInEx/config/community.constance.debugmenu.cfg";


        private static void BindPlayerValues()
        {
            Features.Assign(Features.HealthE, "Constance.CConPlayer.health", false);
            Features.Assign(Features.MaxHealthE, "Constance.CConPlayer.maxHealth", false);
            Features.Assign(Features.PaintE, "Constance.CConPlayer.paint", false);
            Features.Assign(Features.MaxPaintE, "Constance.CConPlayer.maxPaint", false);
        }

        [Fact]
        public void MenuKeyRebindsInTheFileAndReloadConfigRereadsIt()
        {
            string health = Features.HealthE.Value;
            // Health is set below its maximum so that, after the reload, "3 / " proves the Health
            // binding points back at health.
            Game.Player.health = 3f;
            Game.OpenMenu("Discover");
            try
            {
                // A binding made in the menu is saved in the file at once.
                Game.Do("type 1 maxpaint", "click Scan", "frames 1", "click HP", "frames 1");
                string text = File.ReadAllText(Cfg);
                // (?m) anchors ^ and $ at each line, so one whole cfg line must match.
                Assert.Matches("(?m)^Health = Constance.CConPlayer.maxPaint$", text);

                // The user edits the file, then clicks Reload config.
                text = text.Replace("ToggleKey = F6", "ToggleKey = F5");
                // Both edits go into one write: the toggle key becomes F5 and Health is rebound to
                // the health field.
                File.WriteAllText(Cfg, Regex.Replace(text, "(?m)^Health = .*$", "Health = Constance.CConPlayer.health"));
                Game.Do("click Player", "click Reload config", "frames 1");
                Assert.Contains("[F5 to hide]", Game.Screen);
                Assert.Contains("Health:  3 / ", Game.Screen);

                // After the reload F6 no longer toggles the menu, which stays open, while F5
                // closes and reopens it.
                Game.Do("press F6");
                Assert.Contains("Constance Debug Menu", Game.Screen);
                Game.Do("press F5");
                Assert.DoesNotContain("Constance Debug Menu", Game.Screen);
                Game.Do("press F5");
                Assert.Contains("Constance Debug Menu", Game.Screen);
            }
            finally
            {
                // The key is set back through its config entry so later tests' F6 presses work.
                Plugin.ToggleKey.Value = KeyCode.F6;
                Features.Assign(Features.HealthE, health, false);
                Game.Player.health = Game.Player.maxHealth;
                Game.CloseMenu();
            }
        }

        [Fact]
        public void PlayerTabSetsHealthAndPaintAndKeepsThemAtMax()
        {
            BindPlayerValues();
            Game.Player.maxHealth = 5f;
            Game.Player.health = 5f;
            Game.Player.paint = Game.Player.maxPaint = 100;
            // The game must keep running with the menu open, for the lock frames and the spike
            // damage.
            Features.PauseWhileOpen = false;
            SceneManager.LoadScene("Prod_P01");
            Game.Do("frames 1");
            Game.OpenMenu("Player");
            try
            {
                Assert.Contains("Health:  5 / 5", Game.Screen);
                Assert.Contains("Paint:  100 / 100", Game.Screen);
                // Box 1 feeds the health buttons. Set 2 gives 2, + adds the box's 2 to reach 4,
                // and - with 3 drops it to 1.
                Game.Do("type 1 2", "click Set");
                Assert.Contains("HP 2/5", Game.Screen);
                Game.Do("click +");
                Assert.Contains("HP 4/5", Game.Screen);
                Game.Do("type 1 3", "click -");
                Assert.Contains("HP 1/5", Game.Screen);
                Game.Do("click Fill to max");
                Assert.Contains("HP 5/5", Game.Screen);
                // Set max makes 8 the maximum, and Fill then copies it into the current value.
                Game.Do("type 1 8", "click Set max", "click Fill to max");
                Assert.Contains("HP 8/8", Game.Screen);
                // The third Set button is paint's, after health's Set and Set max, and paint reads
                // box 2.
                Game.Do("type 2 40", "click Set #3");
                Assert.Contains("Paint 40/100", Game.Screen);

                // Within a frame the locks raise health and paint to their maxima.
                Game.Do("click Infinite health", "click Infinite paint", "frames 1");
                Assert.Contains("HP 8/8   Paint 100/100", Game.Screen);
                // The lock only raises a value: more than the maximum stays.
                Game.Do("type 1 10", "click Set", "frames 2");
                Assert.Contains("HP 10/8", Game.Screen);
                // Fill copies the maximum back in, taking health from 10 down to 8.
                Game.Do("click Fill to max");

                // Walk onto the spikes and stay there for three seconds.
                Game.Do("press F6", "hold A 80", "frames 180");
                string screen = Game.Screen;
                // A hit can show for the one frame before the lock fills it up again.
                Game.Do("frames 1");
                Assert.Contains("HP 8/8", screen + Game.Screen);
                // Two X presses spend paint, and the paint lock refills it.
                Game.Do("press X", "press X");
                Assert.Contains("Paint 100/100", Game.Screen);

                // Without the lock the spikes do hurt.
                Game.OpenMenu("Player");
                // With only the health lock off, 130 frames on the spikes must cost at least 2 of
                // the 8 health.
                Game.Do("click Infinite health", "press F6", "frames 130");
                Assert.True(Game.Player.health <= 6f);
            }
            finally
            {
                Features.LockHealth = Features.LockPaint = false;
                Game.Player.maxHealth = Game.Player.health = 5f;
                Game.CloseMenu();
                // Reloading puts the player back at the entrance, off the spikes.
                SceneManager.LoadScene("Prod_P01");
                Game.Do("frames 1");
            }
        }

        [Fact]
        public void PlayerTabSaysWhyAValueIsNotChanged()
        {
            string[] saved = { Features.HealthE.Value, Features.MaxHealthE.Value, Features.PaintE.Value, Features.MaxPaintE.Value };
            // Each binding is broken a different way: empty, missing member, read-only property,
            // unknown type.
            Features.Assign(Features.HealthE, "", false);
            Features.Assign(Features.MaxHealthE, "Constance.CConPlayer.nothing", false);
            Features.Assign(Features.PaintE, "Constance.CConSpeedrunTimer.Elapsed", false);
            Features.Assign(Features.MaxPaintE, "NoSuchType.maxPaint", false);
            Game.OpenMenu("Player");
            try
            {
                Assert.Contains("current value: not configured  (bind it in the Discover tab)", Game.Screen);
                Assert.Contains("max value: member 'nothing' not found  (needed for Fill / Lock)", Game.Screen);
                Assert.Contains("max value: type not found", Game.Screen);
                // Each button reports why it did nothing instead of writing.
                Game.Do("click Set");
                Assert.Contains("Not bound yet", Game.Screen);
                Game.Do("click +");
                Assert.Contains("Could not read value", Game.Screen);
                Game.Do("click Fill to max");
                Assert.Contains("Max value is not bound", Game.Screen);
                // The timer's Elapsed is bound but read-only.
                Game.Do("type 2 40", "click Set #3");
                Assert.Contains("Could not set Elapsed (no live instance yet? read-only?)", Game.Screen);
            }
            finally
            {
                Features.Assign(Features.HealthE, saved[0], false);
                Features.Assign(Features.MaxHealthE, saved[1], false);
                Features.Assign(Features.PaintE, saved[2], false);
                Features.Assign(Features.MaxPaintE, saved[3], false);
                Game.CloseMenu();
            }
        }
    }
}
