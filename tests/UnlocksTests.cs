/*
 * Job 10: the Unlocks tab (Refresh with the type filter, the type grid, search, Unlock, Unlock all
 * shown, Check, Find registry / Use) and the ways Collect finds the game's inventory when the
 * configured path fails (registry picked automatically, the registry's Get<T>, a method prefix).
 */
using System.Linq;
using Constance;
using ConstanceDebug;
using Xunit;

namespace ConstanceDebugMenu.Tests
{
    /// <summary>
    /// These tests share the "Game" collection, so they run one at a time against the same game and
    /// inventory.
    /// </summary>
    [Collection("Game")]
    public class UnlocksTests
    {
        /// <summary>
        /// Default collect path: the registry type, its Inventory member, and the Collect method on
        /// that member.
        /// </summary>
        private const string Method = "Constance.CConSceneRegistry.Inventory.Collect";

        /// <summary>
        /// The inventory is read from the registry on every access, so it returns null while a test
        /// has cleared the registry's Inventory.
        /// </summary>
        private static CConInventory Inventory { get { return CConSceneRegistry.Instance.Inventory; } }

        /// <summary>Default collect settings and nothing collected; the Unlocks tab open when asked.</summary>
        private static void Start(bool menu = true)
        {
            // The collect settings are reset and the collected list is emptied, so every "Unlocked
            // n" count starts from zero.
            Features.CollectMethodE.Value = Method;
            Features.CollectablesE.Value = "Constance.CConSceneRegistry.Collectables";
            Inventory.collected.Clear();
            if (menu) Game.OpenMenu("Unlocks");
        }

        [Fact]
        public void UnlockAndUnlockAllShownCollectIntoTheGame()
        {
            Start();
            try
            {
                // The type filter in field 1 keeps only one collectable type, which holds 2 items.
                Game.Do("type 1 SConCollectable_InspirationDrawing", "click Refresh", "frames 1");
                Assert.Contains("2 collectable(s) in 1 type(s).", Game.Screen);
                Assert.DoesNotContain("Skill_Pogo", Game.Screen);

                // The prefix "SConCollectable_" matches two types. "type 2 " empties search field
                // 2 so the grid shows every row.
                Game.Do("type 1 SConCollectable_", "click Refresh", "frames 1", "type 2 ");
                // The "All types" count of 4 is the sum of both types' counts, 2 + 2.
                Assert.Contains("<All types (4)> | SConCollectable_InspirationDrawing (2) | SConCollectable_Skill (2)", Game.Screen);
                // Choosing the Skill type and searching for "dash" leaves one row, which shows the
                // registry member it comes from.
                Game.Do("click SConCollectable_Skill", "type 2 dash");
                Assert.Contains("Skill_Dash   [Constance.CConSceneRegistry.Collectables.SkillDash]  (Unlock)", Game.Screen);
                Assert.DoesNotContain("Skill_Pogo", Game.Screen);
                // #1 is the Unlocks tab, #2 "Unlock all shown", #3 the only row.
                Game.Do("click Unlock #3", "frames 1");
                // The row's Unlock reports the item it collected, and the counter shows 1.
                Assert.Contains("Collected Skill_Dash", Game.Screen);
                Assert.Contains("Unlocked 1", Game.Screen);

                // With the search empty, both Skill rows are shown. Both count as unlocked even
                // though Dash was already collected, yet the inventory holds Dash only once,
                // followed by Pogo.
                Game.Do("type 2 ", "click Unlock all shown", "frames 1");
                Assert.Contains("Unlocked 2 of 2", Game.Screen);
                Assert.Contains("Unlocked 2", Game.Screen);
                Assert.Equal(new[] { "Skill_Dash", "Skill_Pogo" }, Inventory.collected.Select(c => c.name).ToArray());
            }
            finally
            {
                // The search is cleared and the Player tab is reselected, so the next test finds
                // the menu in its usual state.
                Game.Do("type 2 ", "click Player");
                Game.CloseMenu();
            }
        }

        [Fact]
        public void UseOfAWrongRegistryLeavesNoInventoryUntilTheRightOneIsUsed()
        {
            Start();
            try
            {
                // Find registry lists the candidate types and marks which of them have Inventory
                // and Collectables members.
                Game.Do("type 1 SConCollectable_Skill", "type 2 ", "click Refresh", "click Find registry", "frames 1");
                Assert.Contains("Constance.CConSceneRegistry   [has Inventory]   [has Collectables]  (Use)", Game.Screen);
                Assert.Contains("ConstanceDebug.RegistryCandidate  (Use)", Game.Screen);

                // Use #2 picks the second candidate. Only the type in the collect path changes,
                // and the ".Inventory.Collect" tail is kept.
                Game.Do("click Use #2", "click Check", "click Unlock #3", "frames 1");
                Assert.Equal("ConstanceDebug.RegistryCandidate.Inventory.Collect", Features.CollectMethodE.Value);
                // RegistryCandidate has no Inventory member, so Check and Unlock both fail and
                // nothing reaches the game's inventory.
                Assert.Contains("Inventory: NOT FOUND", Game.Screen);
                Assert.Contains("configured path ConstanceDebug.RegistryCandidate.Inventory: member 'Inventory' not found", Game.Screen);
                Assert.Contains("Could not find the game's inventory.", Game.Screen);
                Assert.Empty(Inventory.collected);

                // Use #1 puts the real registry back. Check then shows the resolved Collect
                // signature, with notify optional and the player passed as parameter 1.
                Game.Do("click Use #1", "click Check", "frames 1");
                Assert.Contains("Using: " + Method, Game.Screen);
                Assert.Contains("Would call: Collect(CConPlayer player, SConCollectable item, Boolean notify?)  (player = parameter 1, CConPlayer)", Game.Screen);
                Assert.Contains("Player argument: CConPlayer 'Player'", Game.Screen);
                Game.Do("click Unlock #3", "frames 1");
                Assert.Contains("Collected Skill_Dash", Game.Screen);
            }
            finally
            {
                Features.CollectMethodE.Value = Method;
                Game.Do("click Player");
                Game.CloseMenu();
            }
        }

        [Fact]
        public void CollectFindsTheInventoryWhenTheConfiguredPathFails()
        {
            // The menu is not opened. Collectables.Refresh is called directly so that Items holds
            // the Inspiration items.
            Start(false);
            Features.CollectTypeE.Value = "SConCollectable_";
            Collectables.Refresh();
            CollectItem garden = Collectables.Items.First(i => i.Name == "Inspiration_Garden");
            // A reference to the inventory is kept, because the registry's Inventory is set to
            // null below and must be restored in finally.
            CConInventory inventory = Inventory;
            try
            {
                // An unknown type: one registry class has an Inventory, so it is used and the setting rewritten.
                Features.CollectMethodE.Value = "Nope.Inventory.Collect";
                // Only CConSceneRegistry qualifies as the registry type. Collect then succeeds and
                // rewrites the setting back to the default path.
                Assert.Equal(typeof(CConSceneRegistry), GameTeleport.FindRegistryType());
                Assert.Equal("Collected Inspiration_Garden", Collectables.Collect(garden));
                Assert.Equal(Method, Features.CollectMethodE.Value);

                // The path holds nothing: the registry's own Get<CConInventory>() gives the inventory.
                inventory.collected.Clear();
                // With the registry's Inventory null, the path resolves to nothing, so Collect has
                // to fall back to the registry's Get<T>.
                CConSceneRegistry.Instance.Inventory = null;
                // GenericGet finds the method named "Get" on the registry and returns null for
                // CConInventory, which has no such method.
                Assert.Equal("Get", GameTeleport.GenericGet(typeof(CConSceneRegistry)).Name);
                Assert.Null(GameTeleport.GenericGet(typeof(CConInventory)));
                Assert.Contains("registry.Get<CConInventory>(): used", Collectables.Diagnose());
                Assert.Equal("Collected Inspiration_Garden", Collectables.Collect(garden));
                // The item lands in the inventory kept from before, the one that
                // Get<CConInventory>() returned.
                Assert.Same(garden.Obj, inventory.collected.Single());

                // A method name that only starts the game's one: the prefix pass finds Collect.
                Features.CollectMethodE.Value = "Constance.CConSceneRegistry.Inventory.Coll";
                // "Coll" matches no method exactly, so Diagnose still finds Collect through the
                // prefix pass.
                Assert.Contains("Would call: Collect(", Collectables.Diagnose());
            }
            finally
            {
                // The registry's inventory is put back even when an assert failed, because later
                // tests read it through the registry.
                CConSceneRegistry.Instance.Inventory = inventory;
                Features.CollectMethodE.Value = Method;
            }
        }
    }
}
