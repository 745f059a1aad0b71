/*
 * Job 1: the menu key opens and closes the debug menu.
 */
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
            int mark = Game.Log.Length;
            Game.Do("press F6");
            Assert.Contains("== Constance Debug Menu   [F6 to hide] ==", Game.Screen);
            Assert.Contains("Menu opened (key detected via Update)", Game.Log.Substring(mark));
            Assert.Contains("Hunt | Tools | Unlocks", Game.Screen);
            Game.Do("press F6");
            Assert.DoesNotContain("Constance Debug Menu", Game.Screen);
        }
    }
}
