/*
 * Searches the object holding a bound value for numeric fields that drive it. Find resolves the
 * owner and its spec, Walk gathers numeric field paths up to three levels deep and at most 500
 * fields, and each path is then written with large offsets through a Binding, the value read back,
 * and the field restored before the next offset. Paths whose change moves the value become
 * SourceHits carrying the ratio of value change to offset, and Status holds the outcome message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ConstanceDebug {

    internal class TraceEntry {
        public MethodBase Method;
        public string     Spec;
        public int        Count;
        public float      First;
        public string     Args;
    }

    /// <summary>Finds where a value comes from by varying the object's own number fields and
    /// watching what the value does.
    ///
    /// Each numeric field is raised by a few large steps in turn; a field whose change moves the
    /// value well beyond the difference between two plain reads is reported with the scale of
    /// that change. Every trial restores the field afterwards.</summary>
    internal static class SourceFinder {
        /// <summary>
        /// Message from the last Find call; cleared at its start.
        /// </summary>
        public static string Status = "";
        /// <summary>
        /// MaxNodes caps the fields looked at in one search, MaxDepth how many nested objects Walk
        /// enters.
        /// </summary>
        private const int MaxNodes = 500, MaxDepth = 3;
        /// <summary>
        /// Offsets added to each field in turn, all large so a real effect stands well above the
        /// value's own drift.
        /// </summary>
        private static readonly double[] Deltas = { 1000.0, 1.0E6, 1.0E9 };

        /// <summary>
        /// Primitive types that hold numbers; bool, char and the pointer-sized integers are
        /// excluded.
        /// </summary>
        private static bool IsNumber(Type t) {
            if (!t.IsPrimitive) return false;
            return t != typeof(bool) && t != typeof(char) && t != typeof(IntPtr) && t != typeof(UIntPtr);
        }

        public static List<SourceHit> Find(Binding value) {
            var results = new List<SourceHit>();
            Status = "";
            if (!value.IsBound) { Status = "Nothing is bound (" + value.Error + ")."; return results; }
            object owner;
            if (!value.TryGetOwner(out owner)) {
                Status = "The object that holds this value is not in the scene right now (load a save first)."; return results;
            }

            string baseSpec = value.BaseSpec;
            // The value's spec minus its last segment names its object, and each field path found
            // is appended to that, e.g. 'Owner.value' gives 'Owner', and path 'a.b' becomes
            // 'Owner.a.b'.
            int dot = baseSpec.LastIndexOf('.');
            if (dot <= 0) { Status = "Cannot work out where the value lives."; return results; }
            string objectSpec = baseSpec.Substring(0, dot);

            // Collect field paths
            var paths = new List<string>();
            int nodes = 0;
            var seen = new HashSet<object>(new RefEquality());
            // With no owner object the declaring type is searched, and Walk then takes its static
            // fields.
            Type rootType = owner != null ? owner.GetType() : value.DeclaringType;
            if (rootType == null) { Status = "Cannot work out where the value lives."; return results; }
            // Marking the root as seen keeps Walk from entering it again through a field pointing
            // back to it.
            if (owner != null) seen.Add(owner);
            Walk(rootType, owner, "", 0, paths, seen, ref nodes);

            foreach (string path in paths) {
                var binding = new Binding(objectSpec + "." + path);
                if (!binding.IsBound || !binding.CanWrite) continue;
                object orig;
                if (!binding.TryGet(out orig) || orig == null) continue;
                double origNum;
                if (!Reflect.TryDouble(orig, out origNum)) continue;

                // Two plain reads before any change measure how much the value moves on its own,
                // e.g. a running clock; that gap sets the bar each trial must clear.
                double baseVal, originVal;
                if (!value.TryGetDouble(out baseVal)) continue;
                if (!value.TryGetDouble(out originVal)) continue;
                double originalGap = Math.Abs(originVal - baseVal);

                // Try each step; a change well beyond the gap between two plain reads counts, and the
                // last such step sets the scale.
                double scale = 0.0; bool anyStep = false;
                foreach (double delta in Deltas) {
                    // A step that cannot be written is skipped and the field keeps its value.
                    if (!binding.TrySet(origNum + delta)) continue;
                    double movedLarge;
                    bool gotLarge = value.TryGetDouble(out movedLarge);
                    binding.TrySet(orig);                       // always restore before the next trial
                    if (!gotLarge) continue;
                    double diff = movedLarge - originVal;
                    // E.g. a gap of 0.02 needs a change above 0.2; if adding 1000 moves the value
                    // by 500 the scale is 0.5, and a later step that also clears the bar
                    // overwrites it.
                    if (Math.Abs(diff) > originalGap * 10.0 + 1e-12) {
                        scale = diff / delta;                   // last step-effective scale wins
                        anyStep = true;
                    }
                }

                // Fields with no effect, or with a zero, NaN or infinite ratio, give no result.
                if (!anyStep || scale == 0.0 || Double.IsNaN(scale) || Double.IsInfinity(scale)) continue;
                results.Add(new SourceHit {
                    Path = path, Spec = binding.Spec,
                    TypeName = binding.ValueType != null ? binding.ValueType.Name : "?",
                    Current = orig.ToString(),
                    Scale = scale,
                    VirtualSpec = baseSpec + " => " + path + " * " + scale.ToString("R", CultureInfo.InvariantCulture)
                });
            }

            // Sort: positive scaling first, then shallower paths, then by path name for a stable order.
            results = results
                .OrderBy(h => h.Scale > 0 ? 0 : 1)
                .ThenBy(h => h.Path.Count(c => c == '.'))
                .ThenBy(h => h.Path, StringComparer.Ordinal)
                .ToList();

            Status = results.Count == 0
                ? "No field changed the value (searched " + paths.Count + " numbers). It may be calculated from something outside this object (a static, another object, the real clock); try 'Frz class' on the class that advances it."
                : results.Count + " field(s) change the value. Use the one whose scale fits (positive = raises it); a Stopwatch / DateTime based clock may show two.";
            Plugin.Log.LogInfo("[Source] " + baseSpec + ": " + Status + "  " +
                string.Join("; ", results.Select(h => h.Path + " x" + h.Scale.ToString("0.#####", CultureInfo.InvariantCulture)).ToArray()));
            return results;
        }

        /// <summary>Numeric fields of <paramref name="t"/> and its base types, down to MaxDepth levels.</summary>
        private static void Walk(Type t, object obj, string path, int depth,
                                 List<string> found, HashSet<object> seen, ref int nodes) {
            // Takes the declared fields of the type and each base, stopping at object, ValueType
            // or a UnityEngine base class; the starting type itself is searched even when it is in
            // UnityEngine.
            for (Type cur = t; cur != null && cur != typeof(object) && cur != typeof(ValueType); cur = cur.BaseType) {
                if (cur != t && (cur.Namespace ?? "").StartsWith("UnityEngine")) break;
                FieldInfo[] fields;
                try {
                    fields = cur.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                } catch { continue; }
                foreach (FieldInfo f in fields) {
                    if (f.IsLiteral) continue;
                    if (f.IsStatic != (obj == null)) continue;      // only fields that belong to this object
                    // Counts every field looked at across the whole search; past 500 this level
                    // returns and each outer level returns on its next field.
                    if (++nodes > MaxNodes) return;
                    string p = path.Length == 0 ? f.Name : path + "." + f.Name;
                    Type ft = f.FieldType;
                    if (IsNumber(ft)) { found.Add(p); continue; }
                    // Non-numeric primitives, enums, pointers and strings have nothing to walk
                    // into; Unity objects, delegates and collections are left out as well.
                    if (ft.IsPrimitive || ft.IsEnum || ft.IsPointer || ft == typeof(string)) continue;
                    if (typeof(UnityEngine.Object).IsAssignableFrom(ft) || typeof(Delegate).IsAssignableFrom(ft)
                        || typeof(System.Collections.IEnumerable).IsAssignableFrom(ft)) continue;
                    if (depth >= MaxDepth) continue;
                    object inner; try { inner = f.GetValue(obj); } catch { continue; }
                    if (inner == null) continue;
                    // Structs are entered by their declared type without the seen check; class
                    // instances by their runtime type and only once each.
                    if (ft.IsValueType) Walk(ft, inner, p, depth + 1, found, seen, ref nodes);
                    else if (seen.Add(inner)) Walk(inner.GetType(), inner, p, depth + 1, found, seen, ref nodes);
                }
            }
        }
    }

    /// <summary>
    /// One field found to drive the value, as returned by SourceFinder.Find.
    /// </summary>
    internal class SourceHit {
        public string Path;      // field path relative to the value's object
        public string Spec;      // full spec for Get/Set
        public string TypeName;
        /// <summary>
        /// The field's value as text at the time it was found.
        /// </summary>
        public string Current;
        public double Scale;     // change of the value per unit change of the field
        /// <summary>
        /// Text of the form 'baseSpec =&gt; path * scale', with the scale in round-trip format.
        /// </summary>
        public string VirtualSpec;
    }
}
