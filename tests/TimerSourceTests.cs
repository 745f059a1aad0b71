/*
 * Job 9, timer source: with the timer bound to the read-only CConSpeedrunTimer.Elapsed, "Find
 * what it is calculated from" lists the private double and "Use as timer" binds through it, so
 * frame-step can write it; the search's rules: only the fields that move the value are listed,
 * every field it tried is put back, an unbound value and a bad source spec give their messages.
 */
using Constance;
using ConstanceDebug;
using UnityEngine;
using Xunit;

namespace ConstanceDebugMenu.Tests
{
    [Collection("Game")]
    public class TimerSourceTests
    {
        [Fact]
        public void SourceOfTheReadOnlyTimerMakesItWritable()
        {
            FrameStep.SetActive(false);
            FrameStep.Fps = 30f;
            FrameStep.TimerOnlyIfMoved = false;
            Features.SetTimerUnits(1f);
            Features.Assign(Features.TimerE, "Constance.CConSpeedrunTimer.Elapsed", false);
            var timer = CConSceneRegistry.Instance.Get<CConSpeedrunTimer>();
            Game.OpenMenu("Tools");
            try
            {
                Assert.False(Features.Timer.CanWrite);
                Game.Do("click Find what it is calculated from", "frames 1");
                Assert.Contains("elapsedSeconds : Double = ", Game.Screen);
                Game.Do("click Use as timer", "frames 1");
                Assert.True(Features.Timer.CanWrite);
                Assert.Contains("   Constance.CConSpeedrunTimer.Elapsed => elapsedSeconds * 1", Game.Screen);

                // The game only counts 1/60 s in a step; 1/30 s more comes through the binding.
                Game.Do("press F8", "frames 1");
                double held = timer.Elapsed.TotalSeconds;
                Game.Do("press F9", "frames 2");
                Assert.Equal(held + 1.0 / 30, timer.Elapsed.TotalSeconds, 1e-6);
            }
            finally
            {
                FrameStep.SetActive(false);
                FrameStep.Fps = 60f;
                Game.ResetMenu();
            }
        }

        [Fact]
        public void SourceSearchRulesAndMessages()
        {
            CConPlayer player = GameObject.FindWithTag("Player").GetComponent<CConPlayer>();
            player.health = 3f;
            player.paint = 40;

            var hits = SourceFinder.Find(new Binding("Constance.CConPlayer.maxHealth"));
            Assert.Equal("maxHealth", Assert.Single(hits).Path);
            Assert.Equal(1.0, hits[0].Scale, 1e-6);
            Assert.Equal(3f, player.health);
            Assert.Equal(5f, player.maxHealth);
            Assert.Equal(40, player.paint);
            player.health = 5f;
            player.paint = 100;

            Assert.Empty(SourceFinder.Find(new Binding("")));
            Assert.Equal("Nothing is bound (not configured).", SourceFinder.Status);

            Features.Assign(Features.TimerE, "Constance.CConSpeedrunTimer.Elapsed => elapsedSeconds", false);
            Game.OpenMenu("Tools");
            Assert.Contains("not bound (bad source, use: Type.Value => field.path * scale)", Game.Screen);
            Features.Assign(Features.TimerE, "", false);
            Game.ResetMenu();
        }
    }
}
