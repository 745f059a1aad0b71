/*
 * Job 6: the Inspector tab. A type typed and loaded, filtered to paint and edited with Set changes
 * the game's paint; Open/Up/Root walk into nested members and a bool toggle writes through them;
 * List instances and select object pick one of several objects; Use as player object, Frz class,
 * Tm and Src act on the loaded type; an unknown type, a missing object and a bad edit say so.
 */
using System;
using Constance;
using ConstanceDebug;
using UnityEngine;
using Xunit;

namespace ConstanceDebugMenu.Tests
{
    /// <summary>
    /// Exercises the Inspector tab: a type name, optionally followed by an object name in brackets,
    /// is loaded, and the buttons on each member row are clicked. The checks cover the screen text
    /// and the game objects or settings the clicks change. Load is the shared entry point: it opens
    /// the tab, types the type into box 1 and the member filter into box 2, and waits one frame for
    /// the listing. Text boxes show as "{#n text}", so the first editable member's box is #3. Each
    /// test restores in finally what it touched.
    /// </summary>
    [Collection("Game")]
    public class InspectorTests
    {

        private static void Load(string type, string filter = "")
        {
            Game.OpenMenu("Inspector");
            // The filter is always typed, even when empty, so text left in box 2 by an earlier
            // Load is replaced.
            Game.Do("type 1 " + type, "type 2 " + filter, "click Load", "frames 1");
        }

        [Fact]
        public void LoadedTypeFilteredAndSetChangesTheGamesPaint()
        {
            Game.Player.paint = 100;
            try
            {
                // "pai" matches paint but not health, so the health row must be absent.
                Load("CConPlayer", "pai");
                Assert.Contains("Live instance: Player (Constance.CConPlayer)", Game.Screen);
                Assert.Contains("paint : Int32  {#3 100}  (Set)", Game.Screen);
                Assert.DoesNotContain("health", Game.Screen);
                // Set parses box 3 and writes the live field; the HUD's "Paint 42/" shows that the
                // game itself reads the new value.
                Game.Do("type 3 42", "click Set", "frames 1");
                Assert.Equal(42, Game.Player.paint);
                Assert.Contains("Paint 42/", Game.Screen);
            }
            finally
            {
                Game.Player.paint = 100;
                Game.CloseMenu();
            }
        }

        [Fact]
        public void OpenUpRootWalkNestedMembersAndTheToggleWritesThere()
        {
            // The body is fetched up front so finally can switch simulated back on even after a
            // failed assertion.
            Rigidbody2D body = Game.Player.GetComponent<Rigidbody2D>();
            try
            {
                Load("Constance.CConPlayer");
                // The first Open is the _body field's.
                Game.Do("click Open", "frames 1");
                Assert.Contains("Inside: CConPlayer._body  (Up)  (Root)", Game.Screen);
                Assert.Contains("simulated : Boolean  [x] true", Game.Screen);
                // The toggle's label is its value, so after one click the button to press reads
                // "false".
                Game.Do("click true");
                Assert.False(body.simulated);
                Assert.Contains("simulated : Boolean  [ ] false", Game.Screen);
                Game.Do("click false");
                Assert.True(body.simulated);

                // The next Open inside _body belongs to linearVelocity; Up goes back one level and
                // Root back to the loaded type.
                Game.Do("click Open", "frames 1");
                Assert.Contains("Inside: CConPlayer._body.linearVelocity", Game.Screen);
                Game.Do("click Up", "frames 1");
                Assert.Contains("Inside: CConPlayer._body  (Up)", Game.Screen);
                Game.Do("click Open", "frames 1", "click Root", "frames 1");
                Assert.DoesNotContain("Inside:", Game.Screen);
                Assert.Contains("paint : Int32", Game.Screen);
            }
            finally
            {
                body.simulated = true;
                Game.CloseMenu();
            }
        }

        [Fact]
        public void ListInstancesSelectsOneAndUseAsPlayerObjectSetsIt()
        {
            string playerObject = Features.PlayerObjectE.Value;
            try
            {
                Load("CConAttackOnCollision");
                // Three objects carry this component, and one is picked by its object name; box 1
                // then reads Type[Saw].
                Game.Do("click List instances", "frames 1");
                Assert.Contains("3 instance(s) of CConAttackOnCollision", Game.Screen);
                Game.Do("click select object: Saw", "frames 1");
                Assert.Contains("{#1 Constance.CConAttackOnCollision[Saw]}", Game.Screen);
                Assert.Contains("Live instance: Saw (Constance.CConAttackOnCollision)", Game.Screen);

                Load("CConPlayer[Player]");
                // The bracketed name is stored as the player object setting, and PlayerLocator
                // then resolves it to the player's transform, reporting "setting" as its source.
                Game.Do("click Use as player object", "frames 1");
                Assert.Equal("Constance.CConPlayer[Player]", Features.PlayerObjectE.Value);
                Assert.Same(Game.Player.transform, PlayerLocator.Get());
                Assert.Equal("setting", PlayerLocator.Source);
            }
            finally
            {
                Features.Assign(Features.PlayerObjectE, playerObject, false);
                Game.CloseMenu();
            }
        }

        [Fact]
        public void FrzClassTmAndSrcActOnTheLoadedType()
        {
            string freeze = Features.FreezeMethodsE.Value, timer = Features.TimerE.Value;
            try
            {
                Load("CConRoomManager");
                Game.Do("click Frz class", "frames 1");
                // CConRoomManager has no Update or LateUpdate, so nothing is added; the timer
                // class does have Update.
                Assert.Contains("Freeze list: added 0 method(s); 1 class(es) have no Update/LateUpdate", Game.Screen);
                Load("CConSpeedrunTimer");
                Game.Do("click Frz class", "frames 1");
                Assert.Contains("Constance.CConSpeedrunTimer.Update", Features.FreezeMethodsE.Value);

                // elapsedSeconds is editable (Set, Tm); the read-only Elapsed gets Tm and Src.
                Game.Do("click Tm", "frames 1");
                Assert.Equal("Constance.CConSpeedrunTimer.elapsedSeconds", Features.TimerE.Value);
                // Src lists the fields a read-only property's value is calculated from, with their
                // current values.
                Game.Do("click Src", "frames 1");
                Assert.Contains("Fields that Constance.CConSpeedrunTimer.Elapsed is calculated from:", Game.Screen);
                Assert.Contains("elapsedSeconds : Double = ", Game.Screen);
            }
            finally
            {
                Features.Assign(Features.FreezeMethodsE, freeze, false);
                Features.Assign(Features.TimerE, timer, false);
                Game.CloseMenu();
            }
        }

        [Fact]
        public void UnknownTypeMissingObjectAndBadInputAreReported()
        {
            Game.Player.paint = 100;
            try
            {
                Load("NoSuchType");
                Assert.Contains("Type not found: NoSuchType", Game.Screen);
                Load("CConPlayer[Nobody]", "paint");
                // With no object named Nobody, instance members cannot be read and show "n/a".
                Assert.Contains("No live instance found - only static members can be read.", Game.Screen);
                Assert.Contains("paint : Int32  n/a", Game.Screen);

                Load("CConPlayer", "paint");
                // "abc" cannot become an Int32: an error is shown, the box keeps the typed text,
                // and paint stays at 100.
                Game.Do("type 3 abc", "click Set", "frames 1");
                Assert.Contains("paint could not be set", Game.Screen);
                Assert.Contains("paint : Int32  {#3 abc}", Game.Screen);
                Assert.Equal(100, Game.Player.paint);
            }
            finally
            {
                Game.CloseMenu();
            }
        }
    }
}
