/*
 * Installs Harmony prefixes on game methods named in three semicolon-separated config lists.
 * Methods in the block list are skipped while noclip is on. Methods in the freeze list run only
 * outside frame-step mode or on a step frame. Methods in the room list pass each call's instance
 * and arguments to Rooms. Apply removes every prefix it added before, patches all three lists
 * again and stores a summary per list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace ConstanceDebug
{
    internal static class Patches
    {
        private static readonly Harmony H = new Harmony(Plugin.PluginGuid);
        private static readonly List<MethodBase> Patched = new List<MethodBase>();

        // Apply (or re-apply) the "never run" method list from the config.
        public static void Apply(string blockSpecs, string freezeSpecs, string roomSpec)
        {
            // Removing earlier prefixes first keeps repeated Apply calls from stacking a second
            // prefix on the same method. Unpatch errors are ignored.
            foreach (var m in Patched) { try { H.Unpatch(m, HarmonyPatchType.Prefix, H.Id); } catch {} }
            Patched.Clear();
            BlockStatus = PatchList(blockSpecs, "BlockPrefix", declaredOnly: false, enumAware: true);
            FreezeStatus = PatchList(freezeSpecs, "FreezePrefix", declaredOnly: true, enumAware: false);
            RoomStatus = PatchList(roomSpec, "RoomCallPrefix", declaredOnly: false, enumAware: false);
        }

        private static string PatchList(string specs, string prefixName, bool declaredOnly, bool enumAware)
        {
            // Null is treated as empty and blank entries are dropped, so "A.B.M; ;C.D.N" gives two
            // entries. An empty result reports "not configured" without patching anything.
            var parts = (specs ?? "").Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            if (parts.Count == 0) return "not configured";
            int total = 0; var problems = new List<string>();
            foreach (var p in parts)
            {
                string err;
                // Failures are collected per entry and do not stop later entries.
                int n = PatchOne(p, prefixName, declaredOnly, enumAware, out err);
                total += n;
                if (err != null) problems.Add(p + ": " + err);
            }
            string summary = "patched " + total + " method(s) from " + parts.Count + " entr" + (parts.Count == 1 ? "y" : "ies");
            return problems.Count == 0 ? summary : summary + "; problems: " + string.Join("; ", problems.ToArray());
        }

        // spec: "Namespace.Type.MethodName"  - every overload of that method is patched.
        private static int PatchOne(string spec, string prefixName, bool declaredOnly, bool enumAware, out string error)
        {
            error = null;
            try
            {
                // Splits at the last dot, so "Ns.Player.Move" gives type "Ns.Player" and method
                // "Move". A spec with no dot, or only a leading one, is rejected.
                int dot = spec.LastIndexOf('.');
                if (dot <= 0) { error = "use the form Type.Method"; return 0; }
                Type type = Reflect.FindType(spec.Substring(0, dot));
                if (type == null) { error = "type not found"; return 0; }
                // Abstract methods have no body to prefix and are skipped. declaredOnly also drops
                // overloads inherited from base types.
                var methods = Reflect.FindMethods(type, spec.Substring(dot + 1))
                                     .Where(m => !m.IsAbstract && (!declaredOnly || m.DeclaringType == type))
                                     .ToList();
                if (methods.Count == 0) { error = "method not found"; return 0; }
                int n = 0;
                foreach (var m in methods)
                {
                    // Coroutines (IEnumerator methods) get an empty sequence instead of null.
                    string chosen = (enumAware && m.ReturnType == typeof(IEnumerator)) ? "BlockEnumPrefix" : prefixName;
                    // Prefixes are looked up by name among this class's private static methods.
                    // Renaming one makes the patch call throw, and the error is caught below.
                    var prefix = new HarmonyMethod(typeof(Patches).GetMethod(chosen, BindingFlags.Static | BindingFlags.NonPublic));
                    H.Patch(m, prefix: prefix);
                    // Each method is recorded as soon as it is patched. If a later overload
                    // throws, the earlier ones stay patched and the next Apply removes them,
                    // though this call reports 0 for the entry.
                    Patched.Add(m);
                    n++;
                }
                return n;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(e);
                error = "patch failed: " + e.Message;
                return 0;
            }
        }

        // true = run the original method, false = skip it.
        private static bool BlockPrefix() { return !NoClip.Active; }

        // Hands the patched call's instance and arguments to Rooms before the original runs.
        private static void RoomCallPrefix(object __instance, object[] __args) { Rooms.Record(__instance, __args); }
        /// <summary>
        /// While noclip is on, a coroutine method returns a sequence that ends on its first
        /// MoveNext, so a caller that starts it gets a routine that does nothing.
        /// </summary>
        private static bool BlockEnumPrefix(ref IEnumerator __result)
        {
            if (!NoClip.Active) return true;
            __result = EmptyRoutine();
            return false;
        }
        private static IEnumerator EmptyRoutine() { yield break; }

        // true = let the original run. Lets exactly one frame through while freezing.
        private static bool FreezePrefix() { return !FrameStep.Active || FrameStep.IsSteppedFrame; }

        /// <summary>
        /// Summaries from the last Apply. Each stays "not configured" until Apply runs.
        /// </summary>
        public static string RoomStatus = "not configured";
        public static string BlockStatus = "not configured";
        public static string FreezeStatus = "not configured";
    }
}
