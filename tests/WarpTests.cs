/*
 * Job 14: the quick-warp window (F3 / the Tools tab's button): its area toolbar, warping by a
 * level load, the position method when no level answers (with the room call replayed for the
 * room object and the after-teleport actions), Save here, Forget, learned entry points and the
 * warp file (BepInEx/config/constance_warps.txt) kept and read back.
 */
using System.IO;
using Constance;
using ConstanceDebug;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ConstanceDebugMenu.Tests
{
    /// <summary>
    /// Shared "Game" collection: these tests run one at a time because they drive one game, one
    /// warp window and one warp file.
    /// </summary>
    [Collection("Game")]
    public class WarpTests
    {
        /// <summary>
        /// Current-room binding used by the tests that need a known room.
        /// </summary>
        private const string RoomSpec = "Constance.CConRoomManager.currentRoom";

        /// <summary>
        /// The player is looked up by tag on every use, so after a scene load it refers to whatever
        /// object carries the tag then.
        /// </summary>
        private static Transform Player { get { return GameObject.FindWithTag("Player").transform; } }

        /// <summary>Room P01, no window open, the given current-room binding and level template.</summary>
        private static void Setup(string room, string template)
        {
            Game.CloseMenu();
            // F3 toggles the warp window, so it is pressed only when the window is open.
            if (Plugin.WarpWindowOpen) Game.Do("press F3");
            Rooms.StartReapply(new Vector3(), 0);   // no re-apply window left from an earlier warp
            Features.Assign(Features.RoomE, room, false);
            Features.LevelNameTemplateE.Value = template;
            // Every test starts in P01 with the given room binding and level-name template.
            SceneManager.LoadScene("Prod_P01");
            Game.Do("frames 1");
        }

        private static void TearDown()
        {
            // Every setting that the tests change is cleared, and any open window is closed, even
            // when a test failed.
            Features.Assign(Features.RoomE, "", false);
            Features.LevelNameTemplateE.Value = "";
            Features.ExtraRoomsE.Value = "";
            Features.Assign(Features.RoomMethodE, "", false);
            Features.AfterTeleportE.Value = "";
            Rooms.StartReapply(new Vector3(), 0);
            if (Plugin.WarpWindowOpen) Game.Do("press F3");
            Game.CloseMenu();
        }

        [Fact]
        public void ToolsButtonOpensTheWindowAndARoomButtonLoadsItsLevel()
        {
            Setup("", "");
            // "x01" adds an extra room, which shows under the X area as X01 with no position yet.
            Features.ExtraRoomsE.Value = "x01";
            // V01's saved point is forgotten, so its warp goes through the level load.
            Warps.Forget("V01");
            try
            {
                Game.OpenMenu("Tools");
                // Back to the Player tab, where other tests expect the menu to open.
                Game.Do("click Quick warp window", "click Player");
                Game.CloseMenu();
                // The warp window is still drawn after the menu closes.
                string s = Game.Screen;
                Assert.Contains("== Quick warp   [F3 to close] ==", s);
                Assert.Contains("Current room: unknown - bind the current-room value", s);
                Assert.Contains("<P (blue)> | V (teal) | F (orange) | J (magenta) | A (purple) | C (red) | VD (dark) | X", s);
                Game.Do("click X");
                Assert.Contains("(X01)  no position known yet", Game.Screen);

                // Warping to V01 by a level load puts the player at that level's entrance, x 200.
                Game.Do("click V (teal)", "click V01", "frames 4");
                Assert.Contains("Room V01", Game.Screen);
                Assert.Contains("Arrived in Prod_V01", Game.Screen);
                Assert.Equal(200f, Player.position.x, 3);
                // Close hides the window without using F3.
                Game.Do("click Close", "frames 1");
                Assert.DoesNotContain("Quick warp", Game.Screen);
            }
            finally
            {
                TearDown();
            }
        }

        [Fact]
        public void WithNoLevelTheWarpPlacesThePlayerOnASavedPointOrTheRoomObject()
        {
            // The template gives "Nowhere_P01", which is no level, so the warp falls back to the
            // position method.
            Setup("", "Nowhere_{id}");
            Warps.Forget("P01");
            try
            {
                // The game's last room change, ChangeRoom("P02"), is replayed with the id of the
                // room object; an action's plain number is seconds for a TimeSpan.
                Features.Assign(Features.RoomMethodE, "Constance.CConRoomManager.ChangeRoom", false);
                // The plain number 90 is passed as seconds to TimeSpan negation, which the message
                // shows as -00:01:30.
                Features.AfterTeleportE.Value = "System.TimeSpan.op_UnaryNegation(90)";
                CConRoomManager.Instance.ChangeRoom("P02");
                Game.Do("frames 2");
                // Removing any call recorded for P01 makes the warp replay the last call,
                // ChangeRoom("P02"), with P01's id.
                Warps.CallsById.Remove("P01");
                SceneManager.LoadScene("Prod_P01");
                Game.Do("frames 1");
                Player.position = new Vector3(-3f, 1f, 0f);
                Game.Do("press F3", "click P (blue)", "click P01", "frames 1");
                Assert.Contains("Game teleport not used (the game has no level Nowhere_P01). Warped to P01 via centre of scene object 'P01'"
                                + "  [replayed CConRoomManager.ChangeRoom; System.TimeSpan.op_UnaryNegation(90): OK -> -00:01:30", Game.Screen);
                Assert.Contains("Room P01", Game.Screen);
                // With no saved point, the player lands on the centre of scene object P01, which
                // is at x 0.
                Assert.Equal(0f, Player.position.x, 3);
                // With the room binding and the room method empty, the current room is unknown, so
                // Save here refuses.
                Features.Assign(Features.RoomMethodE, "", false);
                Game.Do("click Save here", "frames 1");
                Assert.Contains("The current room is not known, so there is nothing to save it under", Game.Screen);

                Features.Assign(Features.RoomE, RoomSpec, false);
                Game.Do("frames 50");
                Player.position = new Vector3(5f, 1f, 0f);
                Game.Do("click Save here", "frames 1");
                Assert.Contains("Current room: P01", Game.Screen);
                Assert.Contains("Saved warp point for P01 at (5.0, 1.0)", Game.Screen);
                // Each saved point is one line in the warp file with fields separated by "|": id,
                // x, y, z, scene, a flag that is 0 here and 1 for learned entries, and a label.
                Assert.Contains("P01|5|1|0|Prod_P01|0|P01 (CConRoom)", File.ReadAllText(Warps.FilePath));

                Player.position = new Vector3(-3f, 1f, 0f);
                Game.Do("click P01", "frames 1");
                // Once P01 has a saved point, the warp uses it instead of the scene object.
                Assert.Contains("Warped to P01 via saved point", Game.Screen);
                Assert.Equal(5f, Player.position.x, 3);

                Game.Do("click Forget", "frames 1");
                Assert.Contains("(P01)  no position known yet", Game.Screen);
                // Forget removes P01's line from the file as well as from the window.
                Assert.DoesNotContain("P01|", File.ReadAllText(Warps.FilePath));
            }
            finally
            {
                TearDown();
            }
        }

        [Fact]
        public void EnteringARoomLearnsItsEntryWhichTheFileKeepsAndALevelWarpUses()
        {
            Setup(RoomSpec, "");
            Warps.Forget("P02");
            try
            {
                // The log length is marked, so only the lines written during the walk are
                // searched.
                int mark = Game.Log.Length;
                Game.Do("hold D 150", "frames 70");
                Assert.Contains("[Warp] learned entry point for P02", Game.Log.Substring(mark));
                // The expected x uses round-trip, culture-invariant formatting, so it matches the
                // value that was learned.
                string line = "P02|" + Warps.Points["P02"].X.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|1|0|Prod_P02|1|P02 (CConRoom)";
                Assert.Contains(line, File.ReadAllText(Warps.FilePath));

                // The file is read back: a point moved in it is where the level warp puts the player.
                File.WriteAllText(Warps.FilePath, "P02|104|1|0|Prod_P02|1|P02 (CConRoom)\n");
                // Load rereads the edited file, so the moved point replaces the learned one.
                Warps.Load();
                Assert.Equal("learned entry point (104.0, 1.0), scene Prod_P02", Warps.Describe("P02"));
                // Warping to P01 first makes the move to P02 a fresh level load that uses the
                // learned entry.
                Game.Do("press F3", "click P (blue)", "click P01", "frames 4", "click P02", "frames 4");
                Assert.Contains("Arrived in Prod_P02 at the learned entry point", Game.Screen);
                Assert.Contains("Room P02", Game.Screen);
                Assert.Equal(104f, Player.position.x, 3);
            }
            finally
            {
                TearDown();
            }
        }

        [Fact]
        public void ALevelWarpRightAfterAnotherLeavesThePlayerAtTheNewRoomsEntrance()
        {
            Setup(RoomSpec, "");
            Warps.Forget("P02");
            try
            {
                Player.position = new Vector3(3f, 1f, 0f);
                // A point is saved in P01 at x 3, and the warp to P01 uses it just before the P02
                // warp.
                Game.Do("frames 50", "press F3", "click P (blue)", "click Save here", "click P01", "frames 3");
                int mark = Game.Log.Length;
                Game.Do("click P02", "frames 70");
                Assert.Contains("Room P02", Game.Screen);
                // The player ends at P02's entrance, x 100, not at the point carried over from the
                // P01 warp, and that entry is learned and written to the file.
                Assert.Equal(100f, Player.position.x, 3);
                Assert.Contains("[Warp] learned entry point for P02", Game.Log.Substring(mark));
                Assert.Contains("P02|100|1|0|Prod_P02|1|P02 (CConRoom)", File.ReadAllText(Warps.FilePath));
            }
            finally
            {
                TearDown();
            }
        }
    }
}
