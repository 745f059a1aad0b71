/*
 * The start: does the host's part for the plugin. Start boots the stand-in game (its boot scene,
 * then the first room) and does what the BepInEx loader does: a BepInEx_Manager object kept over
 * scene loads, with the plugin added to it as a component. Main then reads commands from standard
 * input, one a line, until quit or the end of input; Run carries out one command. The tests start
 * the program through the same two methods.
 */
using System;
using System.Globalization;
using System.IO;
using Constance;
using ConstanceDebug;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ConstanceDebugMenu.Example
{
    public static class Host
    {
        public const string Help = "commands: frames N, press KEY, hold KEY N, click TEXT [#N], type N TEXT, slide N VALUE, screen, quit";

        public static Plugin Start()
        {
            GameBoot.Boot();
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            return manager.AddComponent<Plugin>();
        }

        public static void Main()
        {
            Start();
            string line;
            while ((line = Console.ReadLine()) != null && Run(line, Console.Out)) { }
        }

        /// <summary>Carries out one command line; false for quit.</summary>
        public static bool Run(string line, TextWriter output)
        {
            string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            string rest = words.Length > 1 ? words[1] : "";
            string[] args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int n;
            float f;
            KeyCode key;
            switch (words[0])
            {
                case "quit":
                    return false;
                case "screen":
                    output.WriteLine(StandInPlayer.ScreenText);
                    break;
                case "frames" when args.Length == 1 && int.TryParse(args[0], out n) && n >= 0:
                    Frames(n);
                    break;
                case "press" when args.Length == 1 && Enum.TryParse(args[0], out key):
                    StandInPlayer.KeyDown(key);
                    StandInPlayer.Frame();
                    StandInPlayer.KeyUp(key);
                    break;
                case "hold" when args.Length == 2 && Enum.TryParse(args[0], out key) && int.TryParse(args[1], out n) && n >= 0:
                    StandInPlayer.KeyDown(key);
                    Frames(n);
                    StandInPlayer.KeyUp(key);
                    break;
                case "click" when rest.Length > 0:
                    // The text is taken as typed after "click ", so "click    yellow" reaches a
                    // control whose text starts with spaces.
                    rest = line.Trim().Substring(words[0].Length + 1);
                    // "click Set #2" clicks the second control whose text starts with "Set".
                    int hash = rest.LastIndexOf(" #", StringComparison.Ordinal);
                    if (hash > 0 && int.TryParse(rest.Substring(hash + 2), out n)) rest = rest.Substring(0, hash);
                    else n = 1;
                    StandInPlayer.Click(rest, n);
                    StandInPlayer.Frame();
                    if (!StandInPlayer.LastClickHit) output.WriteLine("no control starting with '" + rest + "' (#" + n + ")");
                    break;
                case "type" when args.Length >= 1 && int.TryParse(args[0], out n):
                    StandInPlayer.Type(n, rest.Length > args[0].Length ? rest.Substring(args[0].Length + 1) : "");
                    StandInPlayer.Frame();
                    break;
                case "slide" when args.Length == 2 && int.TryParse(args[0], out n)
                                  && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out f):
                    StandInPlayer.Slide(n, f);
                    StandInPlayer.Frame();
                    break;
                default:
                    output.WriteLine("not understood: '" + line.Trim() + "' (" + Help + ")");
                    break;
            }
            return true;
        }

        private static void Frames(int n)
        {
            for (int i = 0; i < n; i++) StandInPlayer.Frame();
        }
    }
}
