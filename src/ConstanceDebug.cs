/*
 * Two debugging tools share this file. Trace attaches a Harmony prefix to every eligible method of
 * game classes whose full names match keywords, and records each distinct method's first-call
 * time, call count and latest arguments until Stop removes the patches and logs the list. Tracker
 * takes a snapshot of fields reachable from live MonoBehaviours and ScriptableObjects, and
 * optionally static fields, storing each as a Cand that remembers its owner, field and values.
 * Filter, FilterText and FilterTime then re-read every remaining Cand and replace Tracker.Cands
 * with the survivors, so Snapshot must run first and each filter narrows the result of the
 * previous one.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ConstanceDebug
{
    /// <summary>
    /// Map and Order are read and written only inside lock (Map), including from the prefix that
    /// runs inside patched game methods.
    /// </summary>
    internal static class Trace
    {
        public static bool Running;
        /// <summary>
        /// Start and Stop replace Status with a readable summary, which is also logged.
        /// </summary>
        public static string Status = "Not started.";
        /// <summary>
        /// Order holds one entry per distinct method in the order of its first call; Map points to
        /// the same entries for lookup by method.
        /// </summary>
        public static readonly List<TraceEntry> Order = new List<TraceEntry>();

        private const string HarmonyId = "community.constance.debugmenu.trace";
        /// <summary>
        /// Start stops patching once this many methods are patched and says so in Status.
        /// </summary>
        private const int MaxMethods = 800;
        /// <summary>
        /// Entries called more than this many times are hidden by Snapshot unless noisy entries are
        /// requested.
        /// </summary>
        public const int NoisyCount = 40;

        private static readonly Harmony H = new Harmony(HarmonyId);
        private static readonly Dictionary<MethodBase, TraceEntry> Map = new Dictionary<MethodBase, TraceEntry>();
        /// <summary>
        /// Patched lists exactly what Start patched, so Stop can unpatch those methods one by one.
        /// </summary>
        private static readonly List<MethodBase> Patched = new List<MethodBase>();
        /// <summary>
        /// Methods with these Unity per-frame callback names are never patched, since they run
        /// every frame and would flood the trace.
        /// </summary>
        private static readonly HashSet<string> PerFrame = new HashSet<string>
            {"Update", "LateUpdate", "FixedUpdate", "OnGUI", "OnWillRenderObject", "OnRenderObject", "OnPreCull", "OnPostRender"};

        /// <summary>
        /// Realtime clock value taken at the end of Start; every First time is measured from it.
        /// </summary>
        private static float _startedAt;

        public static void Start(string keywords)
        {
            // Removes any earlier patches first, so a second Start never stacks prefixes.
            Stop();
            lock (Map) { Map.Clear(); Order.Clear(); }
            // Keywords are split on commas, semicolons and spaces, so "door, Player" gives two
            // keywords; a type matches when its full name contains any of them, ignoring case.
            var keys = (keywords ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (keys.Length == 0) { Status = "Enter at least one class-name keyword."; return; }
            // The prefix is looked up by name through reflection, so renaming TracePrefix makes
            // this lookup fail.
            var pre = new HarmonyMethod(typeof(Trace).GetMethod("TracePrefix", BindingFlags.NonPublic | BindingFlags.Static));
            int n = 0, failed = 0, matchedTypes = 0;
            foreach (var ty in Reflect.GameTypes)
            {
                if (n >= MaxMethods) break;
                if (ty.IsGenericTypeDefinition || ty.IsInterface || ty.Name.Contains("<")) continue;
                var full = ty.FullName ?? ty.Name;
                if (!keys.Any(k => full.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                matchedTypes++;
                MethodInfo[] ms;
                // DeclaredOnly keeps inherited methods out, so a base method is patched only when
                // its own declaring type matches; a type whose methods cannot be listed is
                // skipped.
                try { ms = ty.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly); }
                catch { continue; }
                foreach (var m in ms)
                {
                    if (n >= MaxMethods) break;
                    // IsSpecialName removes property and event accessors and operators, so only
                    // ordinary methods are traced.
                    if (m.IsAbstract || m.IsGenericMethodDefinition || m.IsSpecialName || m.Name.Contains("<")) continue;
                    if (PerFrame.Contains(m.Name)) continue;
                    if (m.GetParameters().Any(p => p.ParameterType.IsPointer)) continue;
                    // Any method Harmony refuses is counted as failed instead of ending the loop.
                    try { H.Patch(m, prefix: pre); Patched.Add(m); n++; }
                    catch { failed++; }
                }
            }
            // Timing starts after patching, so First values do not include setup time.
            _startedAt = Time.realtimeSinceStartup;
            // Patches are live while they are added, but the prefix ignores every call until
            // Running is set here.
            Running = true;
            Status = "Tracing " + n + " methods of " + matchedTypes + " classes"
                + (failed > 0 ? " (" + failed + " could not be patched)" : "")
                + (n >= MaxMethods ? " - limit reached, use a narrower keyword" : "")
                + ". Now do the thing you want to find (walk through a door), then press Stop.";
            Plugin.Log.LogInfo("[Trace] " + Status);
        }

        public static void Stop()
        {
            // Returns early only when nothing is running and nothing is patched, so a repeated
            // Stop does not overwrite Status or log again.
            if (!Running && Patched.Count == 0) return;
            Running = false;
            foreach (var m in Patched)
            {
                // Unpatch is limited to prefixes owned by HarmonyId, leaving other patches on the
                // same method in place; errors are ignored so the remaining methods still get
                // unpatched.
                try { H.Unpatch(m, HarmonyPatchType.Prefix, HarmonyId); } catch { }
            }
            Patched.Clear();
            int count;
            lock (Map) { count = Order.Count; }
            Status = "Stopped. " + count + " different methods were called. Methods called very often are per-frame work and are hidden by default.";
            Plugin.Log.LogInfo("[Trace] " + Status);
            DumpToLog();
        }

        public static List<TraceEntry> Snapshot(bool includeNoisy)
        {
            // Returns a new list taken under the lock; the TraceEntry objects in it are the live
            // ones and keep changing if tracing continues.
            lock (Map) { return Order.Where(e => includeNoisy || e.Count <= NoisyCount).ToList(); }
        }

        /// <summary>
        /// Harmony fills __originalMethod and __args by parameter name; the prefix returns void, so
        /// the game method always runs afterwards.
        /// </summary>
        private static void TracePrefix(MethodBase __originalMethod, object[] __args)
        {
            if (!Running) return;
            // Any exception while recording is swallowed, so a failure here never reaches the
            // traced game method.
            try
            {
                lock (Map)
                {
                    TraceEntry e;
                    // The first call of a method creates its entry and stamps First relative to
                    // _startedAt, for example 2.35 s after Start.
                    if (!Map.TryGetValue(__originalMethod, out e))
                    {
                        e = new TraceEntry
                        {
                            Method = __originalMethod,
                            Spec = (__originalMethod.DeclaringType != null ? __originalMethod.DeclaringType.FullName : "?") + "." + __originalMethod.Name,
                            First = Time.realtimeSinceStartup - _startedAt,
                        };
                        Map[__originalMethod] = e;
                        Order.Add(e);
                    }
                    e.Count++;
                    // Args is overwritten on every call, so it shows the arguments of the latest
                    // call only.
                    e.Args = Summarize(__args);
                }
            }
            catch { }
        }

        /// <summary>
        /// Joins argument descriptions with ", " and stops once the text passes 120 characters, so
        /// the argument that crosses the limit is kept whole before " ..." is added; null or empty
        /// input gives an empty result.
        /// </summary>
        public static string Summarize(object[] args)
        {
            if (args == null || args.Length == 0) return "";
            var sb = new StringBuilder();
            for (int i = 0; i < args.Length; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(Cand.Describe(args[i]));
                if (sb.Length > 120) { sb.Append(" ..."); break; }
            }
            return sb.ToString();
        }

        private static void DumpToLog()
        {
            var sb = new StringBuilder("[Trace] methods in call order:\n");
            lock (Map)
            {
                foreach (var e in Order)
                    sb.AppendLine("  t=" + e.First.ToString("0.00") + "s  x" + e.Count + "  " + e.Spec + "(" + e.Args + ")");
            }
            Plugin.Log.LogInfo(sb.ToString());
        }
    }

    /// <summary>How a Hunt candidate's value is read: a number, a bool, a collection's count or a reference.</summary>
    internal enum CandKind { Number, Flag, Count, Ref }

    /// <summary>Hunt filters; Value keeps the candidates near a typed number (the default branch of Filter).</summary>
    internal enum HuntOp { Changed, Unchanged, Increased, Decreased, Value }

    /// <summary>
    /// One snapshot candidate: where a value lives (a Root object or a static type, the Owner
    /// instance, the Field and a dotted Path) and its values at snapshot time and after the latest
    /// filter.
    /// </summary>
    internal class Cand
    {
        /// <summary>
        /// Root is the scanned Unity object and stays null for static candidates; the read methods
        /// check it to detect destroyed roots.
        /// </summary>
        public UnityEngine.Object Root;
        public Type RootType;
        public string RootName;
        /// <summary>
        /// Multi is true when more than one live object of RootType existed at snapshot time;
        /// RootName is then shown to tell them apart.
        /// </summary>
        public bool Multi;
        public bool IsStatic;
        public CandKind Kind;
        /// <summary>
        /// Owner is the object that actually holds Field: Root itself, or a nested object reached
        /// through Path.
        /// </summary>
        public object Owner;
        public FieldInfo Field;
        public string Path;
        /// <summary>
        /// Start and Last hold float forms: 1 or 0 for flags, the element count for collections,
        /// the number otherwise; nothing in this file changes Start after the snapshot.
        /// </summary>
        public float Start;
        public float Last;
        /// <summary>
        /// StartObj and LastObj hold the raw field value; Ref candidates compare these instead of
        /// Start and Last.
        /// </summary>
        public object StartObj;
        public object LastObj;
        /// <summary>
        /// FilterTime sets TimeScale to the divisor that turned the raw value into the searched
        /// seconds, for example 1000 for milliseconds.
        /// </summary>
        public float TimeScale;

        /// <summary>
        /// Destroyed Unity objects print as "null", other Unity objects as their name plus type
        /// name, such as "Hero (PlayerController)".
        /// </summary>
        public static string Describe(object o)
        {
            if (o == null || Reflect.IsDestroyed(o)) return "null";
            var uo = o as UnityEngine.Object;
            if (uo != null) return uo.name + " (" + uo.GetType().Name + ")";
            return Reflect.SafeText(o);
        }

        /// <summary>
        /// Ref candidates show the held object; every other kind formats the float Last.
        /// </summary>
        public string LastText { get { return Kind == CandKind.Ref ? Describe(LastObj) : Format(Last); } }

        public string Format(float v)
        {
            // Flags round at 0.5, counts print as whole numbers, and numbers keep up to three
            // decimals with a dot separator regardless of locale.
            switch (Kind) {
                case CandKind.Flag: return v >= 0.5f ? "true" : "false";
                case CandKind.Count: return "Count " + v.ToString("0", CultureInfo.InvariantCulture);
                default: return v.ToString("0.###", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The full type name, with the object name in brackets only for Multi roots; Spec appends
        /// Path to it.
        /// </summary>
        private string RootText { get { return RootType.FullName + (Multi && RootName != null ? "[" + RootName + "]" : ""); } }
        public string Spec { get { return RootText + "." + Path; } }
        public string RootSpec { get { return RootText; } }
        public string Display
        {
            get
            {
                // Strips auto-property backing-field markers: "<Health>k__BackingField" becomes
                // "Health (auto-property)", including inside nested paths.
                var p = Path.Replace("k__BackingField", "").Replace("<", "").Replace(">", " (auto-property)");
                return RootType.Name + (Multi && RootName != null ? "[" + RootName + "]" : "") + "." + p + (IsStatic ? "  (static)" : "");
            }
        }
    }

    internal static class Tracker
    {
        public static List<Cand> Cands = new List<Cand>();
        public static string Info = "No snapshot yet.";

        /// <summary>
        /// Collection stops at this many candidates, and Snapshot reports it in Info.
        /// </summary>
        private const int Cap = 80000;
        /// <summary>
        /// Smallest difference Filter treats as a change, so float noise below 0.0001 counts as
        /// unchanged.
        /// </summary>
        private const float Eps = 0.0001f;

        private static readonly double[] KnownUnits = { 1, 10, 60, 100, 1000, 1e6, 1e7, 1e9 };
        /// <summary>
        /// FilterTime tries these divisors in this order and stops at the first match: seconds,
        /// then milliseconds, sixtieths, ticks and hundredths.
        /// </summary>
        private static readonly double[] TimeScales = { 1, 1000, 60, 1e7, 100 };

        /// <summary>
        /// Divides raw by seconds and picks the KnownUnits entry closest in log distance, using it
        /// only within a factor of 1.3; otherwise the raw ratio is returned. Example: 130 over 2 s
        /// gives 65, close to 60, so 60; 400 over 1 s is closest to 1000 but too far, so 400.
        /// Non-positive inputs give 1.
        /// </summary>
        public static double GuessUnits(double raw, double seconds)
        {
            if (raw <= 0 || seconds <= 0) return 1;
            double ratio = raw / seconds, best = ratio, bestDist = double.MaxValue;
            foreach (var u in KnownUnits)
            {
                double d = Math.Abs(Math.Log(ratio / u));
                if (d < bestDist) { bestDist = d; best = u; }
            }
            return bestDist < Math.Log(1.3) ? best : ratio;
        }

        /// <summary>
        /// classFilter limits roots by a case-insensitive full-name substring, depth limits nesting
        /// into plain class fields, statics adds static fields, and flags adds bools, enums,
        /// collections, strings and object references.
        /// </summary>
        public static void Snapshot(string classFilter, int depth, bool statics, bool flags)
        {
            classFilter = (classFilter ?? "").Trim();
            var list = new List<Cand>();
            var objs = new List<UnityEngine.Object>();
            objs.AddRange(UnityEngine.Object.FindObjectsByType(typeof(MonoBehaviour), FindObjectsSortMode.None));
            objs.AddRange(UnityEngine.Object.FindObjectsByType(typeof(ScriptableObject), FindObjectsSortMode.None));

            // A first pass counts objects per exact type so that Multi is known before any
            // candidate is made.
            var typeCount = new Dictionary<Type, int>();
            foreach (var o in objs)
            {
                if (o == null) continue;
                Type t = o.GetType();
                int c; typeCount.TryGetValue(t, out c);
                typeCount[t] = c + 1;
            }

            int inspected = 0;
            foreach (var o in objs)
            {
                // Destroyed Unity objects compare equal to null and are skipped.
                if (o == null) continue;
                Type t = o.GetType();
                if (!Reflect.IsGameType(t) || t.IsGenericType) continue;
                if (classFilter.Length > 0 && t.FullName.IndexOf(classFilter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                inspected++;
                var ctx = new Cand { Root = o, RootType = t, RootName = o.name, Multi = typeCount[t] > 1 };
                // Each root gets a fresh seen set, so an object reachable from two roots is
                // collected under both, while cycles within one root still stop.
                Collect(ctx, o, "", 0, depth, flags, new HashSet<object>(new RefComparer()), list);
                if (list.Count >= Cap) break;
            }
            // Statics are appended after instance fields and obey the same class filter and Cap.
            if (statics) CollectStatics(classFilter, flags, list);

            // The new list replaces the old one, discarding earlier filter results.
            Cands = list;
            Info = "Snapshot: " + list.Count + (flags ? " values (numbers, flags, lists) from " : " numeric values from ")
                 + inspected + " objects" + (list.Count >= Cap ? " (limit reached - use the class filter)" : "") + ".";
            Plugin.Log.LogInfo("[Hunt] " + Info);
        }

        private static bool IsEngine(Type c)
        {
            // Collect's walk up the base types stops at these types, so fields of UnityEngine and
            // System base classes are never scanned.
            string ns = c.Namespace ?? "";
            return ns.StartsWith("UnityEngine") || ns.StartsWith("System");
        }

        private static bool IsNumeric(Type t)
        {
            // Enums are excluded first because Type.GetTypeCode reports an enum's underlying
            // integer code, which would make them numbers even with flags off.
            if (t.IsEnum) return false;
            // TimeSpan counts as a number so time fields are snapshotted; char, bool and decimal
            // do not.
            if (t == typeof(TimeSpan)) return true;
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
                case TypeCode.Single: case TypeCode.Double: return true;
            }
            return false;
        }

        public static bool IsCollectionType(Type t)
        {
            if (t == typeof(string) || t.IsPrimitive || t.IsEnum) return false;
            if (t.IsArray || typeof(ICollection).IsAssignableFrom(t)) return true;
            // Covers types such as HashSet<T> that have an int Count but do not implement the
            // non-generic ICollection.
            return typeof(IEnumerable).IsAssignableFrom(t) && t.GetProperty("Count", typeof(int)) != null;
        }

        public static int CountOf(object o)
        {
            // Tries array length, ICollection.Count, then a reflected Count property in the same
            // order as IsCollectionType; null, anything else or a failing getter gives 0.
            if (o == null) return 0;
            var a = o as Array;
            if (a != null) return a.Length;
            var c = o as ICollection;
            if (c != null) return c.Count;
            try {
                var p = o.GetType().GetProperty("Count", typeof(int));
                if (p != null) return (int)p.GetValue(o, null);
            } catch { }
            return 0;
        }

        private static bool ToValue(CandKind kind, object raw, out float v)
        {
            v = 0;
            // Flag fails for a non-bool value, Count always succeeds, Ref succeeds with 0 because
            // refs are compared by object, and Number and enums go through Reflect.TryFloat.
            switch (kind)
            {
                case CandKind.Flag:
                    if (!(raw is bool)) return false;
                    v = (bool)raw ? 1f : 0f; return true;
                case CandKind.Count:
                    v = CountOf(raw); return true;
                case CandKind.Ref:
                    return true;
                default:
                    return Reflect.TryFloat(raw, out v);
            }
        }

        private static bool Classify(Type ft, bool flags, out CandKind kind)
        {
            // Numeric types are always Number; with flags off nothing else qualifies.
            // IsCollectionType rejects string, so strings fall through to Ref.
            kind = CandKind.Number;
            if (IsNumeric(ft)) return true;
            if (!flags) return false;
            if (ft.IsEnum) return true;
            if (ft == typeof(bool)) { kind = CandKind.Flag; return true; }
            if (IsCollectionType(ft)) { kind = CandKind.Count; return true; }
            if (ft == typeof(string) || typeof(UnityEngine.Object).IsAssignableFrom(ft)) { kind = CandKind.Ref; return true; }
            return false;
        }

        private static void Collect(Cand ctx, object owner, string prefix, int level, int maxDepth, bool flags, HashSet<object> seen, List<Cand> list)
        {
            // Stops on a null owner, a full list, or an owner already visited from this root,
            // which ends reference cycles.
            if (owner == null || list.Count >= Cap || !seen.Add(owner)) return;
            // Walks from the runtime type up through its bases; DeclaredOnly makes each level
            // contribute only its own fields, so none is listed twice.
            for (Type ty = owner.GetType(); ty != null && ty != typeof(object) && !IsEngine(ty); ty = ty.BaseType)
            {
                FieldInfo[] fs;
                try { fs = ty.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly); }
                catch { continue; }
                foreach (var f in fs)
                {
                    // Static fields are left to CollectStatics, and constants hold no stored
                    // value.
                    if (f.IsStatic || f.IsLiteral) continue;
                    var ft = f.FieldType;
                    CandKind k;
                    if (Classify(ft, flags, out k))
                    {
                        float v = 0; object raw = null;
                        // A field whose read throws or whose value does not convert is skipped
                        // without ending the scan.
                        try { raw = f.GetValue(owner); if (!ToValue(k, raw, out v)) continue; } catch { continue; }
                        // Copies the root details from ctx and records this owner, so field hp of
                        // the object held in field stats gets Path "stats.hp".
                        list.Add(new Cand { Root = ctx.Root, RootType = ctx.RootType, RootName = ctx.RootName, Multi = ctx.Multi,
                            Owner = owner, Field = f, Path = prefix + f.Name, Kind = k, Start = v, Last = v, StartObj = raw, LastObj = raw });
                    }
                    else if (level < maxDepth && ft.IsClass && ft != typeof(string)
                        && !typeof(UnityEngine.Object).IsAssignableFrom(ft)
                        && !typeof(System.Delegate).IsAssignableFrom(ft)
                        && !typeof(System.Collections.IEnumerable).IsAssignableFrom(ft))
                    {
                        // Recursion covers only plain class fields within the depth limit;
                        // strings, Unity objects, delegates and enumerables are never entered.
                        object child = null;
                        try { child = f.GetValue(owner); } catch { continue; }
                        if (child == null) continue;
                        var ct = child.GetType();
                        // Descends only when the runtime type equals the declared type and is a
                        // non-generic game type, so subclass instances and foreign types stay
                        // unscanned.
                        if (ct != ft || ct.IsGenericType || !Reflect.IsGameType(ct)) continue;
                        Collect(ctx, child, prefix + f.Name + ".", level + 1, maxDepth, flags, seen, list);
                    }
                }
            }
        }

        private static void CollectStatics(string classFilter, bool flags, List<Cand> list)
        {
            foreach (var ty in Reflect.GameTypes)
            {
                if (list.Count >= Cap) break;
                if (ty.IsGenericType || ty.Name.Contains("<")) continue;
                if (classFilter.Length > 0 && ty.FullName.IndexOf(classFilter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                FieldInfo[] fs;
                try { fs = ty.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly); }
                catch { continue; }
                foreach (var f in fs)
                {
                    if (!f.IsStatic || f.IsLiteral) continue;
                    CandKind k;
                    if (!Classify(f.FieldType, flags, out k)) continue;
                    // Readonly statics are skipped unless they are collections, since such a
                    // reference cannot change but a collection's count can.
                    if (f.IsInitOnly && k != CandKind.Count) continue;
                    float v = 0; object raw = null;
                    try { raw = f.GetValue(null); if (!ToValue(k, raw, out v)) continue; } catch { continue; }
                    // Static candidates have no Root or Owner; IsStatic makes the read methods
                    // pass null as the target.
                    list.Add(new Cand { RootType = ty, IsStatic = true, Field = f, Path = f.Name, Kind = k, Start = v, Last = v, StartObj = raw, LastObj = raw });
                }
            }
        }

        /// <summary>
        /// Re-reads the field using the candidate's kind; false when the root is gone or the read
        /// throws, which makes every filter drop the candidate.
        /// </summary>
        public static bool Read(Cand c, out float v)
        {
            v = 0;
            // Root == null uses Unity's comparison, so destroyed roots count as missing.
            if (!c.IsStatic && c.Root == null) return false;
            try { return ToValue(c.Kind, c.Field.GetValue(c.IsStatic ? null : c.Owner), out v); }
            catch { return false; }
        }

        public static bool ReadObj(Cand c, out object o)
        {
            o = null;
            if (!c.IsStatic && c.Root == null) return false;
            try { o = c.Field.GetValue(c.IsStatic ? null : c.Owner); return true; } catch { return false; }
        }

        public static bool ReadDouble(Cand c, out double d)
        {
            d = 0;
            if (!c.IsStatic && c.Root == null) return false;
            // Keeps double precision, which matters for large values such as tick counts.
            try { return Reflect.TryDouble(c.Field.GetValue(c.IsStatic ? null : c.Owner), out d); } catch { return false; }
        }

        private static void Finish(string what, List<Cand> keep)
        {
            // Replaces Cands with the survivors and logs each one only when between 1 and 40
            // remain.
            Cands = keep;
            Info = what + ": " + keep.Count + " candidate(s) left.";
            Plugin.Log.LogInfo("[Hunt] " + Info);
            if (keep.Count > 0 && keep.Count <= 40)
                foreach (var c in keep)
                    Plugin.Log.LogInfo("[Hunt]   " + c.Display + " = " + c.LastText);
        }

        public static void Filter(HuntOp op, float x, float tolerance = 0.02f)
        {
            // Compares each readable candidate with Last, the value kept by the previous filter
            // rather than Start, and updates Last only for survivors.
            var keep = new List<Cand>();
            foreach (var c in Cands)
            {
                if (c.Kind == CandKind.Ref)
                {
                    object raw;
                    if (!ReadObj(c, out raw)) continue;
                    bool sameRef = object.Equals(raw, c.LastObj);
                    // Ref candidates support only Changed and Unchanged, and any other op drops
                    // them; object.Equals makes strings compare by content.
                    bool ok = op == HuntOp.Changed ? !sameRef : op == HuntOp.Unchanged ? sameRef : false;
                    if (ok) { c.LastObj = raw; keep.Add(c); }
                    continue;
                }
                float v;
                if (!Read(c, out v)) continue;
                bool keepIt;
                switch (op)
                {
                    case HuntOp.Changed: keepIt = Math.Abs(v - c.Last) > Eps; break;
                    case HuntOp.Unchanged: keepIt = Math.Abs(v - c.Last) <= Eps; break;
                    case HuntOp.Increased: keepIt = v > c.Last + Eps; break;
                    case HuntOp.Decreased: keepIt = v < c.Last - Eps; break;
                    // Any other op keeps values within tolerance of x, so x 100 with tolerance
                    // 0.02 keeps 99.98 to 100.02.
                    default: keepIt = Math.Abs(v - x) <= tolerance; break;
                }
                if (keepIt) { c.Last = v; keep.Add(c); }
            }
            Finish(op.ToString(), keep);
        }

        public static void FilterText(string text)
        {
            // Keeps only Ref candidates whose current description contains the text, ignoring
            // case; all other kinds are dropped.
            text = (text ?? "").Trim();
            var keep = new List<Cand>();
            foreach (var c in Cands)
            {
                if (c.Kind != CandKind.Ref) continue;
                object raw;
                if (!ReadObj(c, out raw)) continue;
                if (Cand.Describe(raw).IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0) continue;
                c.LastObj = raw;
                keep.Add(c);
            }
            Finish("Text '" + text + "'", keep);
        }

        private static bool IsIntegral(Type t)
        {
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
                    return true;
            }
            return false;
        }

        // Accepts m:ss, m:ss.ff, h:mm:ss, or plain seconds.
        public static bool TryParseTime(string text, out double seconds, out int decimals)
        {
            // Each part is added to the running total times 60, so "1:02:03.5" gives 3723.5 s with
            // 1 decimal; commas count as dots, and a fraction outside the last part, a negative
            // part or more than three parts fail.
            seconds = 0; decimals = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var parts = text.Trim().Replace(',', '.').Split(':');
            if (parts.Length > 3) return false;
            double s = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                double v;
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v) || v < 0) return false;
                if (i < parts.Length - 1 && parts[i].Contains(".")) return false;
                s = s * 60 + v;
            }
            var last = parts[parts.Length - 1];
            int dot = last.IndexOf('.');
            decimals = dot >= 0 ? last.Length - dot - 1 : 0;
            seconds = s;
            return true;
        }

        // Finds fields whose value is the entered number of seconds, possibly stored in milliseconds,
        // sixtieths, hundredths or ticks. TimeSpan fields are never scaled.
        public static void FilterTime(double seconds, int decimals)
        {
            // Tolerance follows the decimals typed, clamped to 0..6: "62.5" gives 0.1 and "62"
            // gives 1. Integral fields also allow one unit of the scale, and 2.5e-7 of the value
            // is allowed for large numbers. Example: an int 62500 searched as 62.5 fails at scale
            // 1 and matches at 1000.
            double tol = Math.Pow(10, -Math.Min(Math.Max(decimals, 0), 6));
            var keep = new List<Cand>();
            foreach (var c in Cands)
            {
                if (c.Kind != CandKind.Number) continue;
                double v;
                if (!ReadDouble(c, out v)) continue;
                var t = c.Field.FieldType;
                bool isSpan = t == typeof(TimeSpan);
                bool integral = IsIntegral(t);
                double found = 0;
                foreach (var u in TimeScales)
                {
                    if (isSpan && u != 1) break;
                    double td = v / u;
                    double tt = tol;
                    if (integral) tt = Math.Max(tt, 1.0 / u);
                    tt = Math.Max(tt, Math.Abs(td) * 2.5e-7);
                    if (Math.Abs(td - seconds) <= tt) { found = u; break; }
                }
                if (found <= 0) continue;
                // Last is set to the raw value, so a following Filter compares against it.
                c.TimeScale = (float)found;
                c.Last = (float)v;
                keep.Add(c);
            }
            Finish("Time " + seconds.ToString("0.####", CultureInfo.InvariantCulture) + " s", keep);
        }

        /// <summary>
        /// Compares by reference identity and identity hash, so game types that override Equals or
        /// GetHashCode cannot merge distinct objects in the seen set.
        /// </summary>
        private sealed class RefComparer : IEqualityComparer<object>
        {
            bool IEqualityComparer<object>.Equals(object a, object b) { return a == b; }
            int IEqualityComparer<object>.GetHashCode(object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }
    }
}
