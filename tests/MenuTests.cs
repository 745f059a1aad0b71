/*
 * Job 1: the menu key opens and closes the debug menu, showing the cursor while it is open and
 * giving the game back its own cursor state when it closes.
 */
using UnityEngine;
using Xunit;

namespace ConstanceDebugMenu.Tests
{
    [Collection("Game")]
    public class MenuTests
    {
        [Fact]
        public void F6OpensAndClosesTheMenu()
        {
            Game.CloseMenu();
            // The game hides and locks its cursor.
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
            try
            {
                int mark = Game.Log.Length;
                Game.Do("press F6");
                Assert.Contains("== Constance Debug Menu   [F6 to hide] ==", Game.Screen);
                Assert.Contains("Menu opened (key detected via Update)", Game.Log.Substring(mark));
                // The tab toolbar, whichever tab an earlier test left selected.
                Assert.Matches(@"Player>? \| <?Hunt>? \| <?Tools>? \| <?Unlocks", Game.Screen);
                Assert.True(Cursor.visible);
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Game.Do("press F6");
                Assert.DoesNotContain("Constance Debug Menu", Game.Screen);
                Assert.False(Cursor.visible);
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            }
            finally
            {
                Game.CloseMenu();
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }
        }
    }
}
