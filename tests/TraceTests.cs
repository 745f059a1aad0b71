/*
 * Job 11: the Trace tab (Start / Stop, the methods in call order, the noisy-method toggle,
 * Rm / Blk / Frz / Copy, room calls recorded through the Rm patch, Replay, clearing Rm) and its
 * error messages.
 */
using System;
using System.Linq;
using Constance;
using ConstanceDebug;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ConstanceDebugMenu.Tests
{
    /// <summary>
    /// The shared "Game" collection makes xUnit run these tests one at a time with the other
    /// classes in that collection, which matters because they all drive one running game and the
    /// same Features settings.
    /// </summary>
    [Collection("Game")]
    public class TraceTests
    {
        /// <summary>
        /// Full type-and-method spec that the trace rows show and that Rm writes into the
        /// room-method setting.
        /// </summary>
        private const string ChangeRoom = "Constance.CConRoomManager.ChangeRoom";

        /// <summary>The player at P01's entrance, no room-change method, the Trace tab open.</summary>
        private static void Start()
        {
            // A fresh load of P01 puts the player back at its entrance; the two frames let the
            // load finish before anything is typed or clicked.
            SceneManager.LoadScene("Prod_P01");
            Game.Do("frames 2");
            // The room-change method is cleared, so each test starts from the "not set" state that
            // the Replay messages depend on.
            Features.Assign(Features.RoomMethodE, "", false);
            Game.OpenMenu("Trace");
        }

        /// <summary>
        /// Shared cleanup: the trace is stopped even when a test failed while it was running, and
        /// the menu is left on the Player tab.
        /// </summary>
        private static void End()
        {
            Trace.Stop();
            Features.Assign(Features.RoomMethodE, "", false);
            Game.Do("click Player");
            Game.CloseMenu();
        }

        [Fact]
        public void TraceFindsTheDoorsRoomChangeAndRmRecordsAndReplaysIt()
        {
            Start();
            try
            {
                // Field 1 takes the class keyword "room". Holding D for 150 frames walks the
                // player from P01 into P02 while the trace runs, as the next assert checks.
                Game.Do("type 1 room", "click Start", "press F6", "hold D 150", "frames 5", "press F6", "click Stop", "frames 1");
                Assert.Contains("Room P02", Game.Screen);
                // Only the text after "Stopped." is searched, so earlier mentions of ChangeRoom on
                // the screen cannot match.
                string list = Game.Screen.Substring(Game.Screen.IndexOf("Stopped.", StringComparison.Ordinal));
                int change = list.IndexOf("x1   " + ChangeRoom + "(P02)  (Rm)  (Blk)  (Frz)  (Copy)", StringComparison.Ordinal);
                // The range 0 to the index of CConRoom.Start() fails both when the ChangeRoom row
                // is missing (-1) and when it comes after Start, so the row must be present and
                // listed first.
                Assert.InRange(change, 0, list.IndexOf("Constance.CConRoom.Start()", StringComparison.Ordinal));

                // Rm binds ChangeRoom as the room-change method, and the status line then shows
                // Rooms.Calls as counted by the Rm patch.
                Game.Do("click Rm", "frames 1");
                Assert.Contains("Room-change method: " + ChangeRoom + "      calls seen: " + Rooms.Calls, Game.Screen);
                // The count is taken before the second walk, which must raise it by exactly one
                // (the change to V01).
                int calls = Rooms.Calls;
                Game.Do("press F6", "hold D 150", "frames 5", "press F6");
                Assert.Contains("Room V01", Game.Screen);
                Assert.Contains("calls seen: " + (calls + 1), Game.Screen);

                // Replay repeats ChangeRoom("V01"): the room is loaded again and puts the player at its entrance.
                Game.Do("press F6", "hold A 30", "press F6");
                Transform player = GameObject.FindWithTag("Player").transform;
                // Holding A moves the player off V01's entrance at x 200, so the check after
                // Replay can only pass if the replay really moved the player.
                Assert.NotEqual(200f, player.position.x);
                Game.Do("click Replay", "frames 3");
                Assert.Contains("replayed CConRoomManager.ChangeRoom", Game.Screen);
                Assert.Equal(200f, player.position.x);
            }
            finally
            {
                End();
            }
        }

        [Fact]
        public void RowButtonsBindCopyAndClearAndEmptyInputsAreRefused()
        {
            Start();
            // Both method lists are saved here and put back in finally, because Blk and Frz append
            // to them.
            string block = Features.BlockMethodsE.Value, freeze = Features.FreezeMethodsE.Value;
            Features.BlockMethodsE.Value = "Constance.CConPlayer.Respawn";
            Features.FreezeMethodsE.Value = "Constance.CConCrawler.Update";
            // The last recorded room-change arguments are saved, because this test overwrites
            // them.
            object[] lastArgs = Rooms.LastArgs;
            try
            {
                // An empty keyword field is refused before a trace starts, and Replay with no
                // method configured gives its own message.
                Game.Do("type 1 ", "click Start", "frames 1");
                Assert.Contains("Enter at least one class-name keyword.", Game.Screen);
                Assert.False(Trace.Running);
                Game.Do("click Replay", "frames 1");
                Assert.Contains("no room-change method configured", Game.Screen);

                Game.Do("type 1 RoomManager", "click Start", "frames 1");
                // A direct call yields a single ChangeRoom row, so each row button below acts on
                // that one method.
                CConRoomManager.Instance.ChangeRoom("P01");
                Game.Do("frames 2", "click Stop", "frames 1", "click Blk", "click Frz", "click Copy", "click Rm", "frames 1");
                // Blk and Frz append the spec after the existing entries with a ";" separator,
                // Copy puts it on the clipboard, and Rm stores it as the room-change method.
                Assert.Equal("Constance.CConPlayer.Respawn;" + ChangeRoom, Features.BlockMethodsE.Value);
                Assert.Equal("Constance.CConCrawler.Update;" + ChangeRoom, Features.FreezeMethodsE.Value);
                Assert.Equal(ChangeRoom, GUIUtility.systemCopyBuffer);
                Assert.Equal(ChangeRoom, Features.RoomMethodE.Value);

                // With no recorded arguments, Replay reports that no room change has been seen
                // yet.
                Rooms.LastArgs = null;
                Game.Do("click Replay", "frames 1");
                Assert.Contains("no room change observed yet", Game.Screen);
                // Two arguments, where the game's call took one, give the not-found message that
                // names the spec.
                Rooms.LastArgs = new object[] { "P01", "extra" };
                Game.Do("click Replay", "frames 1");
                Assert.Contains("room-change method not found (" + ChangeRoom + ")", Game.Screen);

                Game.Do("click Clear the room-change method", "frames 1");
                Assert.Contains("Room-change method: not set", Game.Screen);
                int calls = Rooms.Calls;
                CConRoomManager.Instance.ChangeRoom("P01");
                // Once the method is cleared, a direct ChangeRoom no longer adds to Rooms.Calls.
                Assert.Equal(calls, Rooms.Calls);
            }
            finally
            {
                Rooms.LastArgs = lastArgs;
                Features.BlockMethodsE.Value = block;
                // The freeze list is restored through Assign and the block list by setting its
                // Value directly.
                Features.Assign(Features.FreezeMethodsE, freeze, false);
                End();
            }
        }

        [Fact]
        public void MethodsCalledVeryOftenShowOnlyWithTheToggle()
        {
            Start();
            try
            {
                // Every CConPlayer.Update calls CheckDeath: 60 frames pass the 40 calls of a noisy method.
                Game.Do("type 1 CConPlayer", "click Start", "frames 60", "click Stop", "frames 1");
                // Snapshot(true) also returns noisy methods. CheckDeath must have been called more
                // than NoisyCount times, and at most 100 times, in the 60 frames.
                Assert.InRange(Trace.Snapshot(true).Single(e => e.Spec == "Constance.CConPlayer.CheckDeath").Count, Trace.NoisyCount + 1, 100);
                // Without the toggle, a method above the noisy count is left out of the list.
                Assert.DoesNotContain("CConPlayer.CheckDeath()", Game.Screen);
                Game.Do("click Also show methods called very often", "frames 1");
                Assert.Contains("Constance.CConPlayer.CheckDeath()  (Rm)", Game.Screen);
            }
            finally
            {
                // The toggle is switched back off if it is still on, so later tests see the
                // default list.
                if (Game.Screen.Contains("[x] Also show")) Game.Do("click Also show methods called very often");
                End();
            }
        }
    }
}
