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
            Game.Do("press F6");
            Assert.Contains("== Constance Debug Menu   [F6 to hide] ==", Game.Screen);
            Assert.Contains("<Player> | Hunt | Tools", Game.Screen);
            Game.Do("press F6");
            Assert.DoesNotContain("Constance Debug Menu", Game.Screen);
        }
    }
}
