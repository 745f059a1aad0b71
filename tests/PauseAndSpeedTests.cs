/*
 * Job 3: "Pause the game while a menu window is open" stops the game's timer while the menu is
 * open, the game speed slider and its Reset drive the game, and the in-game timer bound with Tm
 * follows the speed; a game that paused itself stays paused after the menu closes, and the timer
 * is only corrected when one is bound, writable and following is switched on.
 */
using System;
using Constance;
using ConstanceDebug;
using UnityEngine;
using Xunit;

namespace ConstanceDebugMenu.Tests
{
    [Collection("Game")]
    public class PauseAndSpeedTests
    {
        private const string TimerField = "Constance.CConSpeedrunTimer.elapsedSeconds";

        private static double Elapsed
        {
            get { return CConSceneRegistry.Instance.Get<CConSpeedrunTimer>().Elapsed.TotalSeconds; }
        }

        /// <summary>How many seconds the game's timer counts in one real second (60 frames).</summary>
        private static double TimerSecondsPerSecond()
        {
            double t = Elapsed;
            Game.Do("frames 60");
            return Elapsed - t;
        }

        private static void Restore()
        {
            Game.CloseMenu();
            Features.PauseWhileOpen = false;
            Features.GameSpeed = 1f;
            Features.TimerFollowsSpeed = true;
            Game.Do("frames 1");
        }

        [Fact]
        public void PauseWhileOpenStopsTheTimerAndTheSpeedSliderDrivesIt()
        {
            Features.Assign(Features.TimerE, TimerField, false);
            Features.PauseWhileOpen = false;
            Features.GameSpeed = 1f;
            Game.OpenMenu("Player");
            try
            {
                Game.Do("click Pause the game");
                Assert.Contains("[x] Pause the game while a menu window is open", Game.Screen);
                Assert.Equal(0, TimerSecondsPerSecond(), 3);

                Game.Do("slide 1 2");
                Assert.Contains("Game speed x2.00", Game.Screen);
                Game.Do("press F6");
                Assert.Equal(2, TimerSecondsPerSecond(), 1);

                Game.Do("press F6", "click Reset");
                Assert.Contains("Game speed x1.00", Game.Screen);
                Game.Do("click Pause the game", "press F6");
                Assert.Equal(1, TimerSecondsPerSecond(), 1);
                Assert.Equal(1f, Time.timeScale);
            }
            finally
            {
                Restore();
            }
        }

        [Fact]
        public void AGamePausedOnItsOwnStaysPausedWhenTheMenuCloses()
        {
            Game.CloseMenu();
            Features.PauseWhileOpen = true;
            Time.timeScale = 0f;
            try
            {
                Game.Do("press F6", "frames 2", "press F6", "frames 2");
                Assert.Equal(0f, Time.timeScale);
            }
            finally
            {
                Time.timeScale = 1f;
                Restore();
            }
        }

        [Fact]
        public void TimerFollowsTheSpeedOnlyWhenBoundWritableAndSwitchedOn()
        {
            string timer = Features.TimerE.Value;
            Features.PauseWhileOpen = false;
            Features.GameSpeed = 2f;
            Game.OpenMenu("Player");
            try
            {
                Features.Assign(Features.TimerE, "", false);
                Assert.Equal(1, TimerSecondsPerSecond(), 1);
                Assert.Contains("Timer: no timer bound yet", Game.Screen);

                Features.Assign(Features.TimerE, "Constance.CConSpeedrunTimer.Elapsed", false);
                Assert.Equal(1, TimerSecondsPerSecond(), 1);
                Assert.Contains("Timer: the bound timer is read-only", Game.Screen);

                Features.Assign(Features.TimerE, TimerField, false);
                Game.Do("click In-game timer follows");
                Assert.Equal(1, TimerSecondsPerSecond(), 1);
                Assert.Contains("Timer: switched off", Game.Screen);
            }
            finally
            {
                Features.Assign(Features.TimerE, timer, false);
                Restore();
            }
        }
    }
}
