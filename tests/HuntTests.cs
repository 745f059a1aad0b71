/*
 * Job 4: the Hunt tab. A Snapshot of the player's values narrowed by what the game did (X spends
 * paint) leaves the paint value, and Pt binds it for the Player tab; each filter keeps only what its
 * rule allows; references and nested objects come with their options and Text finds the current
 * room for Room; Time finds the timer as the screen shows it and Tm binds it with its units; the
 * row buttons Copy, HP, MaxPt, Frz, Inspect and Start over.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Constance;
using ConstanceDebug;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ConstanceDebugMenu.Tests
{
    /// <summary>
    /// Drives the debug menu's Hunt tab with the Game helper's text commands (type, click, press,
    /// frames) and checks two things: the rendered screen text and the candidate list in
    /// Tracker.Cands. Each test begins with Start, which reloads P01, pins health and paint to
    /// known maxima so candidate values are predictable, and sets the three search options to a
    /// known state. Every test puts back in finally what it changed: player values, feature
    /// bindings, option ticks and the open menu. This matters because the "Game" collection shares
    /// one running game between tests.
    /// </summary>
    [Collection("Game")]
    public class HuntTests
    {

        /// <summary>The player at P01's entrance with full health and paint, the Hunt tab open.</summary>
        private static void Start(bool nested, bool statics, bool flags)
        {
            // Reloading gives each test the same player. The frame that follows lets the load take
            // effect before the player's fields are written.
            SceneManager.LoadScene("Prod_P01");
            Game.Do("frames 1");
            // The tests rely on these starting numbers: a CConPlayer snapshot holds four
            // candidates (health, maxHealth, paint, maxPaint) at 5, 5, 100, 100.
            Game.Player.health = Game.Player.maxHealth = 5f;
            Game.Player.paint = Game.Player.maxPaint = 100;
            Game.OpenMenu("Hunt");
            Tick("Look inside nested objects", nested);
            Tick("Include static fields", statics);
            Tick("Also track", flags);
        }

        /// <summary>
        /// Sets an option rather than flipping it: the checkbox state is read from the screen's
        /// "[x] " prefix, and the option is clicked only when that state differs from the wanted
        /// one, so repeated calls with the same value change nothing.
        /// </summary>
        private static void Tick(string text, bool on)
        {
            if (Game.Screen.Contains("[x] " + text) != on) Game.Do("click " + text);
        }

        /// <summary>
        /// The paths come in Tracker order, and Assert.Equal compares them in that order, so health
        /// always precedes paint here.
        /// </summary>
        private static string[] Paths { get { return Tracker.Cands.Select(c => c.Path).ToArray(); } }

        [Fact]
        public void PaintSpentIsFoundByDecreasedAndPtShowsIt()
        {
            Start(true, false, false);
            try
            {
                // Box 1 holds the type to search, and Snapshot records each candidate field's
                // current value.
                Game.Do("type 1 CConPlayer", "click 1. Snapshot", "frames 1");
                Assert.Contains("Candidates: 4", Game.Screen);
                // X spends paint (100 to 90) and nothing else in the snapshot falls, so Decreased
                // leaves one row, shown with its start value.
                Game.Do("press X", "click Decreased", "frames 1");
                Assert.Contains("Candidates: 1", Game.Screen);
                Assert.Contains("CConPlayer.paint = 90   (start 100)", Game.Screen);
                // Pt binds the surviving candidate as the paint value, and the Player tab then
                // reads the live 90 through that binding.
                Game.Do("click Pt", "frames 1", "click Player");
                Assert.Contains("Paint:  90 / ", Game.Screen);
            }
            finally
            {
                // Runs even when an assertion fails, so the next test finds paint at 100.
                Game.Player.paint = 100;
                Game.CloseMenu();
            }
        }

        [Fact]
        public void EachFilterKeepsOnlyWhatItsRuleAllows()
        {
            Start(true, false, false);
            try
            {
                Game.Do("type 1 CConPlayer", "click 1. Snapshot", "frames 1");
                // Against the snapshot (5, 5, 100, 100), lowering health to 4 and paint to 90
                // makes Decreased keep exactly those two.
                Game.Player.health = 4f;
                Game.Player.paint = 90;
                Game.Do("click Decreased", "frames 1");
                Assert.Equal(new[] { "health", "paint" }, Paths);
                // Compared with what the last filter kept (4), not with the snapshot's 5.
                Game.Player.health = 4.5f;
                // Health rose from 4 to 4.5 while paint stayed at 90, so only health survives.
                Game.Do("click Increased", "frames 1");
                Assert.Equal(new[] { "health" }, Paths);
                // Nothing has moved since Increased kept 4.5, so Changed empties the list.
                Game.Do("click Changed", "frames 1");
                Assert.Empty(Paths);

                // A fresh snapshot restarts from all four fields at 4.5, 5, 90, 100.
                Game.Do("click 1. Snapshot", "frames 1");
                Game.Player.paint = 80;
                // Paint moved from 90 to 80, so Unchanged keeps the other three.
                Game.Do("click Unchanged", "frames 1");
                Assert.Equal(new[] { "health", "maxHealth", "maxPaint" }, Paths);
                // Box 2 is the target and box 3 the tolerance. With target 5 and tolerance 0.6,
                // health (4.5, off by 0.5) and maxHealth (5) stay, while maxPaint (100) goes.
                Game.Do("type 2 5", "type 3 0.6", "click Equals", "frames 1");
                Assert.Equal(new[] { "health", "maxHealth" }, Paths);
                // A tolerance that is no number falls back to 0.02.
                Game.Do("type 3 x", "click Equals", "frames 1");
                // Under 0.02, health's 0.5 gap is too wide, leaving only maxHealth.
                Assert.Equal(new[] { "maxHealth" }, Paths);
                Game.Do("click Start over", "frames 1");
                Assert.Contains("Cleared.   Candidates: 0", Game.Screen);
            }
            finally
            {
                // Box text outlives the test, so the default tolerance is typed back.
                Game.Do("type 3 0.02");
                Game.Player.health = 5f;
                Game.Player.paint = 100;
                Game.CloseMenu();
            }
        }

        [Fact]
        public void ReferencesAndNestedValuesComeWithTheirOptionsAndTextFindsTheRoom()
        {
            // The room binding is saved here and reassigned in finally.
            string room = Features.RoomE.Value;
            Start(true, false, false);
            try
            {
                Game.Do("type 1 CConSceneRegistry", "click 1. Snapshot", "frames 1");
                // With nested objects on but "Also track" off, the registry offers nothing;
                // ticking it brings in nested members such as Inventory.collected.
                Assert.Empty(Paths);
                Tick("Also track", true);
                Game.Do("click 1. Snapshot", "frames 1");
                Assert.Contains("Inventory.collected", Paths);
                Tick("Look inside nested objects", false);
                Game.Do("click 1. Snapshot", "frames 1");
                // Without nested objects, only the top-level _objects field remains.
                Assert.Equal(new[] { "_objects" }, Paths);

                Tick("Include static fields", true);
                Game.Do("type 1 RoomManager", "click 1. Snapshot", "frames 1");
                // Static members are tagged "(static)", and a reference value is shown as its
                // object name followed by its type.
                Assert.Contains("CConRoomManager.Instance  (static) = GameSystems (CConRoomManager)", Game.Screen);
                // Box 4 holds text, and Text narrows the candidates to the one whose value matches
                // the current room's name P01.
                Game.Do("type 4 P01", "click Text", "frames 1");
                Assert.Equal(new[] { "currentRoom" }, Paths);
                Game.Do("click Room", "frames 1");
                // Room stores the binding as a namespace-qualified path, and reading it back
                // yields the live room object.
                Assert.Equal("Constance.CConRoomManager.currentRoom", Features.RoomE.Value);
                object current;
                Assert.True(Features.Room.TryGet(out current));
                Assert.Equal("P01", ((CConRoom)current).name);
            }
            finally
            {
                Features.Assign(Features.RoomE, room, false);
                // Options persist between tests, so they are returned to Start's defaults.
                Tick("Include static fields", false);
                Tick("Also track", false);
                Tick("Look inside nested objects", true);
                Game.CloseMenu();
            }
        }

        [Fact]
        public void TimeFindsTheTimerAsShownAndTmBindsIt()
        {
            string timer = Features.TimerE.Value;
            // The frame-step key comes from the plugin's config, so the test presses whatever key
            // is set there.
            string step = "press " + Plugin.FrameStepKey.Value;
            Start(true, false, false);
            try
            {
                // A value with four colon parts is refused with the format hint instead of being
                // used as a filter.
                Game.Do("type 1 SpeedrunTimer", "click 1. Snapshot", "frames 1", "type 5 1:2:3:4", "click Time");
                Assert.Contains("Type the timer as shown, e.g. 12:34.56 or 754.5", Game.Screen);
                // A well-formed time that the timer does not hold removes every candidate.
                Game.Do("type 5 9:59.99", "click Time", "frames 1");
                Assert.Empty(Paths);

                // Stepping frames freezes the game, so the timer on screen stops changing while it
                // is copied.
                Game.Do("click 1. Snapshot", "frames 1", step, "frames 2");
                Assert.True(FrameStep.Active);
                // Captures the on-screen timer as minutes:seconds.hundredths, e.g. "0:03.47" from
                // "Time 0:03.47".
                string shown = Regex.Match(Game.Screen, @"Time (\d+:\d\d\.\d\d)").Groups[1].Value;
                Game.Do("type 5 " + shown, "click Time", "frames 1");
                Assert.Equal(new[] { "elapsedSeconds" }, Paths);
                Game.Do("click Tm", "frames 1");
                // Tm stores the field with a units-per-second factor; elapsedSeconds counts 1 unit
                // per second.
                Assert.Contains("Timer bound: Constance.CConSpeedrunTimer.elapsedSeconds  (1 units per second)", Game.Screen);
                Assert.Equal("Constance.CConSpeedrunTimer.elapsedSeconds", Features.TimerE.Value);
            }
            finally
            {
                // Steps out again only when still frozen, so later tests get a running game.
                if (FrameStep.Active) Game.Do(step);
                Features.Assign(Features.TimerE, timer, false);
                Game.CloseMenu();
            }
        }

        [Fact]
        public void RowButtonsCopyBindFreezeAndInspect()
        {
            string health = Features.HealthE.Value, maxPaint = Features.MaxPaintE.Value, freeze = Features.FreezeMethodsE.Value;
            Start(true, false, false);
            try
            {
                // Copy #3 is the third row's button; the rows run health, maxHealth, paint,
                // maxPaint, so it copies paint's full path.
                Game.Do("type 1 CConPlayer", "click 1. Snapshot", "frames 1", "click Copy #3");
                Assert.Equal("Constance.CConPlayer.paint", GUIUtility.systemCopyBuffer);
                // Rows: health, maxHealth, paint, maxPaint; "MaxPt" also starts with "Max".
                Game.Do("click HP", "frames 1", "click MaxPt #4", "frames 1", "click Frz", "frames 1");
                Assert.Equal("Constance.CConPlayer.health", Features.HealthE.Value);
                Assert.Equal("Constance.CConPlayer.maxPaint", Features.MaxPaintE.Value);
                // Frz adds the row's class Update method to the freeze list, which may already
                // hold other entries; hence Contains.
                Assert.Contains("Constance.CConPlayer.Update", Features.FreezeMethodsE.Value);
                // "Inspect" #1 is the Inspector tab itself, #2 the first row's button.
                Game.Do("click Inspect #2", "frames 1");
                Assert.Contains("<Inspector>", Game.Screen);
                // The Inspector opens with the row's type typed into its box 1 and its live
                // instance found.
                Assert.Contains("{#1 Constance.CConPlayer}", Game.Screen);
                Assert.Contains("Live instance: Player (Constance.CConPlayer)", Game.Screen);
            }
            finally
            {
                Features.Assign(Features.HealthE, health, false);
                Features.Assign(Features.MaxPaintE, maxPaint, false);
                Features.Assign(Features.FreezeMethodsE, freeze, false);
                Game.CloseMenu();
            }
        }
    }
}
