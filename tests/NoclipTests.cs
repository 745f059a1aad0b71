/*
 * Job 7, noclip: F7 moves the player by the arrow keys / WASD with the menu closed; the
 * "Physics body off" mode switches the body off and the trigger key (LeftControl) back on while
 * held, "Ignore walls" ignores the solid pairs and gives them back when noclip goes off; a method
 * added to the block list with Blk (Discover > Methods) is skipped only while noclip is on, a
 * blocked coroutine does nothing, and x takes the method off the list.
 */
using System.Linq;
using Constance;
using ConstanceDebug;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ConstanceDebugMenu.Tests
{
    [Collection("Game")]
    public class NoclipTests
    {
        private static GameObject Player()
        {
            SceneManager.LoadScene("Prod_P01");
            Game.Do("frames 2");
            return GameObject.FindWithTag("Player");
        }

        private static Collider2D Collider(string objectName)
        {
            return Object.FindObjectsByType(typeof(Collider2D), FindObjectsSortMode.None)
                .Cast<Collider2D>().First(c => c.gameObject.name == objectName);
        }

        [Fact]
        public void NoclipMovesThePlayerWithTheKeys()
        {
            Transform player = Player().transform;
            Game.OpenMenu("Tools");
            Assert.Equal("", Game.Do("click Ignore walls", "slide 1 8"));
            Game.ResetMenu();
            Vector3 start = player.position;
            try
            {
                Game.Do("press F7", "hold W 30", "hold RightArrow 15");
                // 8 units a second: 30 frames up and 15 frames right.
                Assert.Equal(start.y + 4f, player.position.y, 1e-3f);
                Assert.Equal(start.x + 2f, player.position.x, 1e-3f);
            }
            finally
            {
                NoClip.SetActive(false);
            }
        }

        [Fact]
        public void BodyOffModeTriggerKeyAndIgnoredWalls()
        {
            GameObject player = Player();
            var body = player.GetComponent<Rigidbody2D>();
            Collider2D own = player.GetComponent<Collider2D>();
            Game.OpenMenu("Tools");
            try
            {
                Game.Do("click Physics body off", "press F7");
                Assert.False(body.simulated);
                Game.Do("hold LeftControl 2");
                Assert.True(body.simulated);
                Game.Do("frames 1");
                Assert.False(body.simulated);

                // Switching mode while on gives the body back and ignores the solid colliders only.
                Game.Do("click Ignore walls", "frames 1");
                Assert.True(body.simulated);
                Assert.True(Physics2D.GetIgnoreCollision(own, Collider("Floor")));
                Assert.False(Physics2D.GetIgnoreCollision(own, Collider("Spikes")));
                Assert.Contains("Pairs ignored: 3.", Game.Screen);
                Game.Do("press F7");
                Assert.False(Physics2D.GetIgnoreCollision(own, Collider("Floor")));
                Assert.Contains("Status: off", Game.Screen);
            }
            finally
            {
                NoClip.SetActive(false);
                NoClip.SetMode(NoclipMode.IgnoreSolids);
                Game.ResetMenu();
            }
        }

        [Fact]
        public void BlockedMethodsAreSkippedOnlyWhileNoclipIsOn()
        {
            CConPlayer player = Player().GetComponent<CConPlayer>();
            Features.Assign(Features.BlockMethodsE, "", false);
            Game.OpenMenu("Discover");
            // The rows are DieRoutine then Respawn.
            Game.Do("type 1 Respawn DieRoutine", "click Methods", "click Scan", "frames 1", "click Blk");
            try
            {
                // Death starts the blocked coroutine, which ends at once: nobody respawns him.
                Game.Do("press F7");
                player.health = 0f;
                Game.Do("frames 15");
                Assert.Equal(0f, player.health);
                player.Respawn();
                Assert.Equal(5f, player.health);

                Game.Do("click Blk #2", "frames 1");
                player.health = 1f;
                player.Respawn();
                Assert.Equal(1f, player.health);
                Game.Do("press F7");
                player.Respawn();
                Assert.Equal(5f, player.health);

                Game.OpenMenu("Tools");
                Assert.Contains("patched 2 method(s) from 2 entries", Game.Screen);
                Game.Do("click x #2", "frames 1");
                Assert.DoesNotContain("Constance.CConPlayer.Respawn  (x)", Game.Screen);
                Game.Do("press F7");
                player.health = 2f;
                player.Respawn();
                Assert.Equal(5f, player.health);
            }
            finally
            {
                NoClip.SetActive(false);
                Features.Assign(Features.BlockMethodsE, "", false);
                player.Respawn();
                Game.ResetMenu();
            }
        }
    }
}
