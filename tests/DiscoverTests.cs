/*
 * Job 5: the Discover tab. A Fields scan for "health" with HP and Max binds the player's health for
 * the Player tab; Methods and Types scans give their own buttons (Rm, Blk, Frz; Inspect opens the
 * Inspector on the type); properties count as fields, a class name matches all its methods, and a
 * scan with no hits says where it looked.
 */
using System;
using Constance;
using ConstanceDebug;
using Xunit;

namespace ConstanceDebugMenu.Tests
{
    [Collection("Game")]
    public class DiscoverTests
    {

        [Fact]
        public void FieldsScanBindsHealthForThePlayerTab()
        {
            string health = Features.HealthE.Value, max = Features.MaxHealthE.Value;
            Game.Player.maxHealth = 5f;
            Game.Player.health = 4f;
            Game.OpenMenu("Discover");
            try
            {
                Game.Do("type 1 health", "click Fields", "click Scan", "frames 1");
                Assert.Contains("Constance.CConPlayer.health   Single  (HP)  (Max)  (Pt)  (MaxPt)  (Tm)  (Room)  (Copy)", Game.Screen);
                // Rows: health, maxHealth; the first row's "MaxPt" also starts with "Max".
                Game.Do("click HP", "frames 1", "click Max #3", "frames 1");
                Assert.Contains("Bound MaxHealth -> Constance.CConPlayer.maxHealth", Game.Screen);
                Game.Do("click Player");
                Assert.Contains("Health:  4 / 5", Game.Screen);
            }
            finally
            {
                Features.Assign(Features.HealthE, health, false);
                Features.Assign(Features.MaxHealthE, max, false);
                Game.Player.health = 5f;
                Game.CloseMenu();
            }
        }

        [Fact]
        public void MethodAndTypeResultsGetTheirOwnButtons()
        {
            string rm = Features.RoomMethodE.Value, blk = Features.BlockMethodsE.Value, frz = Features.FreezeMethodsE.Value;
            Game.OpenMenu("Discover");
            try
            {
                // A class name matches all of that class's own methods.
                Game.Do("type 1 CConRoomManager", "click Methods", "click Scan", "frames 1");
                Assert.Contains("Constance.CConRoomManager.Awake   Void ()  (Rm)  (Blk)  (Frz)  (Copy)", Game.Screen);
                Assert.Contains("Constance.CConRoomManager.ChangeRoom   Void (String roomId)  (Rm)  (Blk)  (Frz)  (Copy)", Game.Screen);
                Game.Do("click Rm #2", "frames 1", "click Blk #2", "frames 1", "click Frz #2", "frames 1");
                Assert.Equal("Constance.CConRoomManager.ChangeRoom", Features.RoomMethodE.Value);
                Assert.EndsWith("Constance.CConRoomManager.ChangeRoom", Features.BlockMethodsE.Value);
                Assert.EndsWith("Constance.CConRoomManager.ChangeRoom", Features.FreezeMethodsE.Value);

                Game.Do("type 1 SpeedrunTimer", "click Types", "click Scan", "frames 1");
                Assert.Contains("Constance.CConSpeedrunTimer   : MonoBehaviour  (Inspect)  (Copy)", Game.Screen);
                // "Inspect" #1 is the Inspector tab itself.
                Game.Do("click Inspect #2", "frames 1");
                Assert.Contains("<Inspector>", Game.Screen);
                Assert.Contains("{#1 Constance.CConSpeedrunTimer}", Game.Screen);
                Assert.Contains("CConSpeedrunTimer: 2 member(s)", Game.Screen);
            }
            finally
            {
                Features.Assign(Features.RoomMethodE, rm, false);
                Features.Assign(Features.BlockMethodsE, blk, false);
                Features.Assign(Features.FreezeMethodsE, frz, false);
                Game.CloseMenu();
            }
        }

        [Fact]
        public void PropertiesCountAsFieldsAndNoHitsSaysWhereItLooked()
        {
            Game.OpenMenu("Discover");
            try
            {
                Game.Do("type 1 Elapsed", "click Fields", "click Scan", "frames 1");
                Assert.Contains("Constance.CConSpeedrunTimer.Elapsed   TimeSpan (prop)  (HP)", Game.Screen);
                Assert.Contains("Constance.CConSpeedrunTimer.elapsedSeconds   Double  (HP)", Game.Screen);
                Game.Do("click Types", "click Scan", "frames 1");
                Assert.DoesNotContain("CConSpeedrunTimer", Game.Screen);
                Assert.Contains("0 results. Searched " + Reflect.GameTypes.Count + " types in "
                    + Reflect.GameAssemblyNames.Count + " assemblies (", Game.Screen);
            }
            finally
            {
                Game.CloseMenu();
            }
        }
    }
}
