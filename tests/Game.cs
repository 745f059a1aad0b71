/*
 * Test helpers: starts the game and the plugin once for the whole run (the plugin keeps its state
 * in static classes) and drives them with the example's own commands. Every test class belongs to
 * the one "Game" collection, so tests never run in parallel.
 */
using System;
using Constance;
using System.IO;
using ConstanceDebugMenu.Example;
using UnityEngine;
using Xunit;

namespace ConstanceDebugMenu.Tests
{
    public sealed class GameFixture
    {
        public GameFixture()
        {
            // No settings, log or warp file left from an earlier run.
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            Host.Start();
            StandInPlayer.Frame();
        }
    }

    [CollectionDefinition("Game", DisableParallelization = true)]
    public class GameCollection : ICollectionFixture<GameFixture> { }

    public static class Game
    {
        /// <summary>Runs the command lines as typed into the start, and returns what they printed.</summary>
        public static string Do(params string[] lines)
        {
            var output = new StringWriter();
            foreach (string line in lines) Host.Run(line, output);
            return output.ToString();
        }

        public static string Screen { get { return StandInPlayer.ScreenText; } }

        /// <summary>The game's player, whichever room is loaded.</summary>
        public static CConPlayer Player { get { return CConSceneRegistry.Instance.Get<CConPlayer>(); } }

        /// <summary>Everything the plugin logged so far (BepInEx/LogOutput.log).</summary>
        public static string Log { get { return File.ReadAllText(Path.Combine("BepInEx", "LogOutput.log")); } }

        /// <summary>Opens the debug menu if it is closed, then clicks the tab when one is named.</summary>
        public static void OpenMenu(string tab = null)
        {
            if (!Screen.Contains("== Constance Debug Menu")) Do("press F6");
            if (tab != null) Do("click " + tab);
        }

        public static void CloseMenu()
        {
            if (Screen.Contains("== Constance Debug Menu")) Do("press F6");
        }

        /// <summary>Closes the menu on its first tab (Player), as it was at the start.</summary>
        public static void ResetMenu()
        {
            OpenMenu("Player");
            CloseMenu();
        }
    }
}
