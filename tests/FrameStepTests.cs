/*
 * Job 8, frame-step: F8 freezes the game and the HUD timer, F9 (pressed or held) advances the
 * bound timer by one frame per step; the rules the held timer follows (written back while
 * frozen, a reset during a step followed, "only if moved", the units Apply / Detect units); the
 * frame rate field with Apply and the physics match; the freeze list (Frz in Discover > Methods),
 * whose methods only run on the stepped frame.
 */
using System;
using Constance;
using ConstanceDebug;
using UnityEngine;
using Xunit;

namespace ConstanceDebugMenu.Tests
{
    [Collection("Game")]
    public class FrameStepTests
    {
        private static double TimerSeconds
        {
            get { return CConSceneRegistry.Instance.Get<CConSpeedrunTimer>().Elapsed.TotalSeconds; }
        }


        /// <summary>Frame-step as a test needs it: one step is 1/60 s, the timer counts seconds.</summary>
        private static void Defaults()
        {
            FrameStep.SetActive(false);
            FrameStep.Fps = 60f;
            FrameStep.MatchPhysics = true;
            FrameStep.TimerOnlyIfMoved = false;
            Features.SetTimerUnits(1f);
        }

        [Fact]
        public void FrameStepHoldsTheTimerAndStepsIt()
        {
            Defaults();
            Game.OpenMenu("Discover");
            Game.Do("type 1 elapsedSeconds", "click Fields", "click Scan", "frames 1", "click Tm", "frames 1");
            Assert.Equal("Constance.CConSpeedrunTimer.elapsedSeconds", Features.Timer.Spec);
            Game.ResetMenu();
            try
            {
                Game.Do("press F8", "frames 2");
                string hud = Game.Screen;
                double held = TimerSeconds;
                Game.Do("frames 30");
                Assert.Equal(0f, Time.timeScale);
                Assert.Equal(hud, Game.Screen);
                Assert.Equal(held, TimerSeconds);

                Game.Do("press F9", "frames 2");
                Assert.Equal(held + 1.0 / 60, TimerSeconds, 1e-6);
                Game.Do("hold F9 60", "frames 2");
                Assert.True(FrameStep.StepsDone > 10, "steps: " + FrameStep.StepsDone);
                Assert.Equal(held + FrameStep.StepsDone / 60.0, TimerSeconds, 1e-6);
            }
            finally
            {
                FrameStep.SetActive(false);
            }
        }

        [Fact]
        public void HeldTimerRules()
        {
            Defaults();
            // A "timer" that the game never moves on its own.
            Features.Assign(Features.TimerE, "Constance.CConPlayer.maxHealth", false);
            CConPlayer player = Game.Player;
            Game.OpenMenu("Tools");
            try
            {
                Game.Do("press F8", "frames 1");
                player.maxHealth = 7f;
                Game.Do("frames 1");
                Assert.Equal(5f, player.maxHealth);

                Game.Do("click Only advance the timer", "click Step 1", "frames 2");
                Assert.Equal(1, FrameStep.StepsDone);
                Assert.Equal(5f, player.maxHealth);
                Game.Do("click Only advance the timer", "click Step 1", "frames 2");
                Assert.Equal(5f + 1f / 60, player.maxHealth, 1e-5f);

                // Gone back (a new game) during a step: followed, not written over.
                Game.Do("press F9");
                player.maxHealth = 2f;
                Game.Do("frames 3");
                Assert.Equal(2f, player.maxHealth);

                // 60 units a second: a step adds one unit. Detect finds 60 from what the HUD would show.
                Game.Do("type 2 60", "click Apply #2", "click Step 1", "frames 2");
                Assert.Equal(3f, player.maxHealth, 1e-5f);
                Game.Do("type 2 1", "click Apply #2", "type 3 0:00.05", "click Detect units", "frames 1");
                Assert.Equal(60f, Features.TimerUnits);
                Game.Do("type 3 soon", "click Detect units");
                Assert.Contains("Bind the timer first, then type the time as shown", Game.Screen);
            }
            finally
            {
                FrameStep.SetActive(false);
                FrameStep.TimerOnlyIfMoved = false;
                Game.Do("type 2 1", "click Apply #2");
                Features.Assign(Features.TimerE, "", false);
                player.maxHealth = 5f;
                Game.ResetMenu();
            }
        }

        [Fact]
        public void FrameRateApplyAndPhysicsMatch()
        {
            Defaults();
            Game.OpenMenu("Tools");
            try
            {
                Game.Do("press F8", "type 1 30", "click Apply");
                Assert.Equal(30, Time.captureFramerate);
                Assert.Equal(1f / 30, Time.fixedDeltaTime, 1e-6f);
                Assert.Contains("One step = 1/30 s", Game.Screen);
                Game.Do("click Match the physics");
                Assert.Equal(0.02f, Time.fixedDeltaTime, 1e-6f);
                // Below 1 is not a frame rate: nothing changes.
                Game.Do("type 1 0", "click Apply");
                Assert.Equal(30f, FrameStep.Fps);
                Game.Do("press F8");
                Assert.Equal(0, Time.captureFramerate);
                Assert.Equal(0.02f, Time.fixedDeltaTime, 1e-6f);
            }
            finally
            {
                Defaults();
                Game.Do("type 1 60");
                Game.ResetMenu();
            }
        }

        [Fact]
        public void FrozenMethodsOnlyRunOnTheSteppedFrame()
        {
            Defaults();
            Features.LockPaint = false;
            Features.Assign(Features.FreezeMethodsE, "", false);
            CConPlayer player = Game.Player;
            player.paint = 100;
            Game.OpenMenu("Discover");
            Game.Do("type 1 CConPlayer", "click Methods", "click Scan", "frames 1");
            int row = Array.FindIndex(Game.Screen.Split('\n'), l => l.StartsWith("Constance.CConPlayer.Update"))
                      - Array.FindIndex(Game.Screen.Split('\n'), l => l.StartsWith("Constance.CConPlayer.")) + 1;
            Game.Do("click Frz #" + row);
            Game.ResetMenu();
            try
            {
                Assert.Equal("Constance.CConPlayer.Update", Features.FreezeMethodsE.Value);
                Game.Do("press F8", "press X", "frames 1");
                Assert.Equal(100, player.paint);
                // X goes down on the frame that the F9 step lets run.
                Game.Do("press F9", "press X", "frames 1");
                Assert.Equal(90, player.paint);

                Game.OpenMenu("Tools");
                Game.Do("click x", "frames 1");
                Assert.Equal("not configured", Patches.FreezeStatus);
                Game.ResetMenu();
                Game.Do("press X", "frames 1");
                Assert.Equal(80, player.paint);
            }
            finally
            {
                FrameStep.SetActive(false);
                Features.Assign(Features.FreezeMethodsE, "", false);
                player.paint = 100;
                Game.ResetMenu();
            }
        }
    }
}
