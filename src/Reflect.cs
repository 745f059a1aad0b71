/*
 * Resolves text specs of the form "Type.Member.Member[objName]" against loaded types. It reads and
 * writes the named field or property and invokes named methods through reflection. Reflect finds
 * types, members and live instances, whether by a static singleton member, by Unity object name or
 * by the first object of the type, and caches instances per type and name. Binding parses its spec
 * once in the constructor and stores the member chain; every get or set fetches the root instance
 * again, so a destroyed or reloaded object is found anew. ActionBinding parses "Type.Method(args)"
 * and converts its string arguments with Reflect.Coerce at call time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace ConstanceDebug
{
    internal static class Reflect
    {
        /// <summary>
        /// All covers instance and static, public and non-public members. Declared adds
        /// DeclaredOnly, so each step of a base-chain walk returns only that type's own members.
        /// This lets the Find methods reach private members of base classes, which a plain
        /// inherited lookup would not return.
        /// </summary>
        public const BindingFlags All = BindingFlags.Instance | BindingFlags.Static
                                      | BindingFlags.Public | BindingFlags.NonPublic;
        public const BindingFlags Declared = All | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Tried in this order by Lookup, each as a static property and then as a static field. The
        /// first one that yields a non-null value of the requested type wins.
        /// </summary>
        static readonly string[] SingletonNames =
            { "Instance", "instance", "Current", "current", "Singleton", "singleton", "I" };

        /// <summary>
        /// The key is the assembly-qualified type name, then "|", then the object name (empty when
        /// there is none). The cached value is the last instance found, and null is stored for a
        /// miss.
        /// </summary>
        static readonly Dictionary<string, object> Cache = new Dictionary<string, object>();
        /// <summary>
        /// Holds, per Cache key, the earliest realtime at which a missed instance may be searched
        /// for again.
        /// </summary>
        static readonly Dictionary<string, float> NextLookup = new Dictionary<string, float>();

        // Assemblies that never hold game code.
        static readonly string[] SkipPrefixes =
        {
            "System", "mscorlib", "netstandard", "Mono.", "MonoMod", "Microsoft",
            "UnityEngine", "UnityEditor", "Unity.", "BepInEx", "0Harmony",
            "HarmonyXInterop", "Newtonsoft", "ConstanceDebugMenu",
            "Accessibility", "I18N", "nunit", "Anonymously Hosted", "Steamworks"
        };
        /// <summary>
        /// Per-assembly result of IsGameType, so the name test runs only once per assembly.
        /// </summary>
        static readonly Dictionary<Assembly, bool> GameAsmCache = new Dictionary<Assembly, bool>();

        /// <summary>
        /// Filled as a side effect of the GameTypes getter and empty until that getter first runs.
        /// </summary>
        public static List<string> GameAssemblyNames = new List<string>();

        /// <summary>
        /// GetTypes throws ReflectionTypeLoadException when some types fail to load; the loadable
        /// types are taken from the exception. Any other failure gives an empty set, so one bad
        /// assembly never aborts a scan.
        /// </summary>
        static IEnumerable<Type> SafeTypes(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
            catch { return new Type[0]; }
        }

        /// <summary>
        /// Case-insensitive prefix test. "UnityEngine.CoreModule" and "unityengine.ui" both match
        /// "UnityEngine" and are rejected, while any name with no listed prefix counts as game
        /// code.
        /// </summary>
        static bool IsGameAssembly(string name)
        {
            foreach (var p in SkipPrefixes)
                if (name.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// Dynamic assemblies never count, which matches the filter used in GameTypes.
        /// </summary>
        public static bool IsGameType(Type t)
        {
            var a = t.Assembly;
            bool v;
            if (!GameAsmCache.TryGetValue(a, out v))
            {
                v = !a.IsDynamic && IsGameAssembly(a.GetName().Name);
                GameAsmCache[a] = v;
            }
            return v;
        }

        /// <summary>
        /// Types from all non-dynamic game assemblies loaded at the first call that found any. Once
        /// the list is non-empty, assemblies loaded later are not added.
        /// </summary>
        static List<Type> _gameTypes;
        public static List<Type> GameTypes
        {
            get
            {
                // An empty load is never kept, so the list is retried.
                if (_gameTypes == null || _gameTypes.Count == 0)
                {
                    var asms = AppDomain.CurrentDomain.GetAssemblies()
                        .Where(a => !a.IsDynamic && IsGameAssembly(a.GetName().Name)).ToList();
                    GameAssemblyNames = asms.Select(a => a.GetName().Name).ToList();
                    _gameTypes = asms.SelectMany(SafeTypes).ToList();
                }
                return _gameTypes;
            }
        }

        // Searches every loaded assembly, capped at max hits.
        public static List<Type> SearchTypes(string text, int max)
        {
            // Matches a case-insensitive substring of the short type name across all assemblies,
            // including the skipped ones. Blank text returns an empty list. Results follow
            // AppDomain assembly order, so with max 50 the first 50 matches in that order are
            // returned.
            var hits = new List<Type>();
            if (string.IsNullOrWhiteSpace(text)) return hits;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic) continue;
                foreach (var t in SafeTypes(asm))
                {
                    if (t.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Generated closures/display classes carry these.
                    if (t.Name.Contains("<")) continue;
                    hits.Add(t);
                    if (hits.Count >= max) return hits;
                }
            }
            return hits;
        }

        /// <summary>
        /// The input is trimmed, then tried as an exact full name among game types, then as a short
        /// name among game types (the first in load order if several share it). Last comes
        /// Assembly.GetType on every assembly, which needs a namespace-qualified name. Blank or
        /// unknown names give null.
        /// </summary>
        public static Type FindType(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            name = name.Trim();
            // Prefer game types over same-named types elsewhere.
            var t = GameTypes.FirstOrDefault(x => x.FullName == name)
                 ?? GameTypes.FirstOrDefault(x => x.Name == name);
            if (t != null) return t;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { t = asm.GetType(name, false); } catch { t = null; }
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>
        /// Walks from t up to, but not including, object, so a most-derived declaration wins over a
        /// base-class field of the same name.
        /// </summary>
        public static FieldInfo FindField(Type t, string name)
        {
            for (var c = t; c != null && c != typeof(object); c = c.BaseType)
            {
                var f = c.GetField(name, Declared);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>
        /// Indexers have index parameters and are skipped, so only plain properties match; the most
        /// derived one wins.
        /// </summary>
        public static PropertyInfo FindProperty(Type t, string name)
        {
            for (var c = t; c != null && c != typeof(object); c = c.BaseType)
            {
                var p = c.GetProperties(Declared).FirstOrDefault(
                    x => x.Name == name && x.GetIndexParameters().Length == 0);
                if (p != null) return p;
            }
            return null;
        }

        // Walks the base-type chain, so inherited and overridden methods are
        // all listed.
        public static List<MethodInfo> FindMethods(Type t, string name)
        {
            // Generic method definitions are left out because they cannot be invoked without type
            // arguments. An override and its base declaration both appear, the derived one first.
            var r = new List<MethodInfo>();
            for (var c = t; c != null && c != typeof(object); c = c.BaseType)
                r.AddRange(c.GetMethods(Declared).Where(m => m.Name == name && !m.IsGenericMethodDefinition));
            return r;
        }

        /// <summary>
        /// Returns the live instance of t, or the Unity object named objName. A found non-Unity
        /// object stays cached for good. A Unity object stays cached until it is destroyed.
        /// </summary>
        public static object Instance(Type t, string objName = null)
        {
            var key = t.AssemblyQualifiedName + "|" + objName;
            object cached;
            Cache.TryGetValue(key, out cached);
            // The cast makes the comparison use UnityEngine.Object's equality, which reports a
            // destroyed object as null; a plain reference test would keep the dead object.
            if (cached is UnityEngine.Object && (UnityEngine.Object)cached == null) cached = null;
            if (cached != null) return cached;
            // Lookups for a missing instance are throttled to twice a second.
            var now = Time.realtimeSinceStartup;
            float next;
            if (NextLookup.TryGetValue(key, out next) && now < next) return null;
            NextLookup[key] = now + 0.5f;
            cached = Lookup(t, objName);
            Cache[key] = cached;
            return cached;
        }

        /// <summary>
        /// A named lookup is tried first. Otherwise each singleton name is tried, and then the
        /// first scene object of the type. Exceptions are logged at debug level and give null.
        /// </summary>
        static object Lookup(Type t, string objName)
        {
            try
            {
                // A named object is matched by name only, with no singleton fallback.
                if (objName != null && typeof(UnityEngine.Object).IsAssignableFrom(t))
                {
                    // With an unsorted result, when several objects share the name the first one
                    // returned is used.
                    var objs = UnityEngine.Object.FindObjectsByType(t, FindObjectsSortMode.None);
                    foreach (var o in objs) if (o != null && o.name == objName) return o;
                    return null;
                }
                foreach (var sn in SingletonNames)
                {
                    var p = FindProperty(t, sn);
                    var g = p != null ? p.GetGetMethod(true) : null;
                    if (g != null && g.IsStatic)
                    {
                        var v = p.GetValue(null, null);
                        // The value must be an instance of t; a static member of the same name
                        // holding another type is ignored and the search goes on.
                        if (v != null && t.IsInstanceOfType(v)) return v;
                    }
                    var f = FindField(t, sn);
                    if (f != null && f.IsStatic)
                    {
                        var v = f.GetValue(null);
                        if (v != null && t.IsInstanceOfType(v)) return v;
                    }
                }
                // Only Unity object types can be found in the scene, so other types with no
                // singleton give null.
                if (typeof(UnityEngine.Object).IsAssignableFrom(t))
                    return UnityEngine.Object.FindFirstObjectByType(t);
            }
            catch (Exception e) { Plugin.Log.LogDebug("Instance lookup failed for " + t.Name + ": " + e.Message); }
            return null;
        }

        /// <summary>
        /// Nullable&lt;T&gt; is unwrapped first, so int? targets int, and null passes through
        /// unchanged. For example, "00:01:30" becomes a 90-second TimeSpan, 1.5 or "1.5" becomes 1.5
        /// seconds, and an enum name is parsed ignoring case. Numeric strings use the invariant
        /// culture, so "3.5" is read with a dot. Bad input throws, and callers catch it.
        /// </summary>
        public static object Coerce(object v, Type t)
        {
            if (v == null) return null;
            t = Nullable.GetUnderlyingType(t) ?? t;
            if (t.IsInstanceOfType(v)) return v;
            if (t == typeof(TimeSpan))
                return v is string && ((string)v).Contains(":")
                    ? TimeSpan.Parse((string)v, CultureInfo.InvariantCulture)
                    : TimeSpan.FromSeconds(Convert.ToDouble(v, CultureInfo.InvariantCulture));
            if (t.IsEnum) return v is string ? Enum.Parse(t, (string)v, true) : Enum.ToObject(t, v);
            return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Display text: "null" for null, "?" when ToString throws, and "(empty)" for an empty
        /// string.
        /// </summary>
        public static string SafeText(object o)
        {
            if (o == null) return "null";
            string s;
            // ToString on a live game object can throw.
            try { s = o.ToString(); } catch { s = "?"; }
            return string.IsNullOrEmpty(s) ? "(empty)" : s;
        }

        /// <summary>
        /// True only for a Unity object that has been destroyed; plain null and non-Unity objects
        /// give false.
        /// </summary>
        public static bool IsDestroyed(object o) { return o is UnityEngine.Object && (UnityEngine.Object)o == null; }

        /// <summary>
        /// Bool and string are refused even though Convert would accept them, so only number-like
        /// values count. An enum goes through its underlying integer type, so a member with value 2
        /// gives 2.0. On failure it returns false and d stays 0.
        /// </summary>
        public static bool TryDouble(object o, out double d)
        {
            d = 0;
            if (o == null || o is bool || o is string) return false;
            // TimeSpan does not convert; it is shown in seconds.
            if (o is TimeSpan) { d = ((TimeSpan)o).TotalSeconds; return true; }
            try
            {
                if (o is Enum) o = Convert.ChangeType(o, Enum.GetUnderlyingType(o.GetType()), CultureInfo.InvariantCulture);
                d = Convert.ToDouble(o, CultureInfo.InvariantCulture);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Same rules as TryDouble, giving a float.
        /// </summary>
        public static bool TryFloat(object o, out float f)
        {
            f = 0;
            if (o == null || o is bool || o is string) return false;
            if (o is TimeSpan) { f = (float)((TimeSpan)o).TotalSeconds; return true; }
            try
            {
                if (o is Enum) o = Convert.ChangeType(o, Enum.GetUnderlyingType(o.GetType()), CultureInfo.InvariantCulture);
                f = Convert.ToSingle(o, CultureInfo.InvariantCulture);
                return true;
            }
            catch { return false; }
        }
    }

    // "Type.Member.Member" plus an optional [objectName] - needed for
    // MonoBehaviours that exist in several copies.
    internal class Binding
    {
        /// <summary>
        /// Trimmed text as given, including any [objName] and " =&gt; " part.
        /// </summary>
        public readonly string Spec;
        Type _type;
        string _objName;    // non-null = match by UnityEngine.Object name instead of singleton
        /// <summary>
        /// The final bound member. After Resolve at most one of these is set, and both are null
        /// when resolution failed.
        /// </summary>
        FieldInfo _f;
        PropertyInfo _p;
        // Members from the type down to the bound one; all but the last are
        // walked to reach the owner.
        readonly List<MemberInfo> _chain = new List<MemberInfo>();

        public string Error { get; private set; }   // null when resolved
        /// <summary>
        /// Last path segment; it stays the whole spec if parsing stops before the segments are
        /// split.
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// The spec without its " =&gt; path * scale" part.
        /// </summary>
        public string BaseSpec { get; private set; }
        // "Type.Value => path * scale": changes to the value are written to the
        // source member, divided by the scale.
        Binding _src;
        /// <summary>
        /// Non-zero factor parsed after '*'; Resolve rejects zero, so the division in SetViaSource
        /// is always defined.
        /// </summary>
        double _scale;

        /// <summary>
        /// Resolution runs only here. A type or member not yet loaded leaves Error set, and the
        /// binding stays unbound for its lifetime. A null spec becomes empty and gives "not
        /// configured".
        /// </summary>
        public Binding(string spec)
        {
            Spec = (spec ?? "").Trim();
            BaseSpec = Spec;
            Name = Spec;
            Resolve();
        }

        /// <summary>
        /// With a source present, the source must be bound too, so a broken source makes the whole
        /// binding unbound.
        /// </summary>
        public bool IsBound
        {
            get { return (_f != null || _p != null) && (_src == null || _src.IsBound); }
        }

        public Type DeclaringType
        {
            get { return _f != null ? _f.DeclaringType : (_p != null ? _p.DeclaringType : null); }
        }

        /// <summary>
        /// Gives the object holding the final member. For a single static member the owner is null
        /// and the result is still true. Exceptions from getters along the chain give false.
        /// </summary>
        public bool TryGetOwner(out object owner)
        {
            owner = null;
            if (_chain.Count == 0 || (_f == null && _p == null)) return false;
            try { return ResolveOwner(out owner); }
            catch { return false; }
        }

        /// <summary>
        /// This is the root instance found by Reflect.Instance, not the owner reached through the
        /// chain. It is null when unbound or when the root is not a Unity object.
        /// </summary>
        public UnityEngine.Object RootObject
        {
            get { return IsBound && _type != null ? Reflect.Instance(_type, _objName) as UnityEngine.Object : null; }
        }

        public Type ValueType
        {
            get { return _f != null ? _f.FieldType : (_p != null ? _p.PropertyType : null); }
        }

        /// <summary>
        /// With a source, writability follows the source. Constants are never writable, and
        /// readonly fields count as writable only when they are instance fields.
        /// </summary>
        public bool CanWrite
        {
            get
            {
                if (_src != null) return _src.CanWrite;
                if (_f != null) return !_f.IsLiteral && (!_f.IsInitOnly || !_f.IsStatic);
                return _p != null && _p.CanWrite;
            }
        }

        // A property counts as static when its getter (or setter) is.
        static bool IsStaticMember(MemberInfo m)
        {
            var f = m as FieldInfo;
            if (f != null) return f.IsStatic;
            var p = (PropertyInfo)m;
            var g = p.GetGetMethod(true) ?? p.GetSetMethod(true);
            return g != null && g.IsStatic;
        }

        /// <summary>
        /// o is null for static members.
        /// </summary>
        static object GetMember(MemberInfo m, object o)
        {
            var f = m as FieldInfo;
            return f != null ? f.GetValue(o) : ((PropertyInfo)m).GetValue(o, null);
        }

        /// <summary>
        /// Steps in order: split off " =&gt; path * scale" into a source Binding, strip one
        /// [objName], and split on dots. Then find the longest dotted prefix that names a type.
        /// Each remaining segment is resolved as a field or, failing that, a property of the
        /// previous member's type.
        /// </summary>
        void Resolve()
        {
            if (Spec.Length == 0) { Error = "not configured"; return; }
            var spec = Spec;
            int ai = spec.IndexOf(" => ", StringComparison.Ordinal);
            if (ai > 0)
            {
                var right = spec.Substring(ai + 4).Trim();
                spec = spec.Substring(0, ai).Trim();
                BaseSpec = spec;
                int star = right.LastIndexOf('*');
                int dot = spec.LastIndexOf('.');
                double k;
                if (star <= 0 || dot <= 0
                    || !double.TryParse(right.Substring(star + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out k)
                    || k == 0)
                { Error = "bad source, use: Type.Value => field.path * scale"; return; }
                _scale = k;
                // The source path is rooted at the type part of the left side. "Player.Health =>
                // stats.hp * 2" builds a source on "Player.stats.hp" with scale 2, and an
                // [objName] on the left carries over into it.
                _src = new Binding(spec.Substring(0, dot) + "." + right.Substring(0, star).Trim());
            }
            // Only the first bracket pair counts, and a leading '[' is ignored. "Enemy[Boss 2].hp"
            // sets _objName to "Boss 2" and continues with "Enemy.hp", so dots inside the name
            // never reach the split.
            int open = spec.IndexOf('['), close = spec.IndexOf(']');
            if (open > 0 && close > open)
            {
                _objName = spec.Substring(open + 1, close - open - 1);
                spec = spec.Substring(0, open) + spec.Substring(close + 1);
            }
            var parts = spec.Split('.');
            if (parts.Length < 2) { Error = "use the form Type.Member"; return; }
            Name = parts[parts.Length - 1];
            // Longest type prefix first.
            int split = parts.Length - 1;
            for (; split >= 1; split--)
            {
                _type = Reflect.FindType(string.Join(".", parts, 0, split));
                if (_type != null) break;
            }
            if (_type == null) { Error = "type not found"; return; }
            var cur = _type;
            // Each segment is looked up on the declared type of the previous member, not on its
            // runtime type.
            for (int i = split; i < parts.Length; i++)
            {
                var f = Reflect.FindField(cur, parts[i]);
                var p = f == null ? Reflect.FindProperty(cur, parts[i]) : null;
                if (f == null && p == null)
                {
                    Error = "member '" + parts[i] + "' not found";
                    _chain.Clear();
                    return;
                }
                _chain.Add(f != null ? f : p);
                cur = f != null ? f.FieldType : p.PropertyType;
            }
            var last = _chain[_chain.Count - 1];
            _f = last as FieldInfo; _p = last as PropertyInfo;
            // Replacing the chain's last entry keeps ResolveOwner and SetChain unchanged. Without
            // such a field the read-only property stays bound and CanWrite is false.
            if (_p != null && !_p.CanWrite)
            {
                // Get-only auto-property: bind its backing field instead.
                var backing = Reflect.FindField(_p.DeclaringType, "<" + _p.Name + ">k__BackingField");
                if (backing != null) { _chain[_chain.Count - 1] = backing; _f = backing; _p = null; }
            }
            // A bad source sets Error but leaves _f/_p set; IsBound still reports false through
            // _src.
            if (_src != null && !_src.IsBound) Error = "source field: " + _src.Error;
        }

        /// <summary>
        /// The walk starts from null when the first member is static, otherwise from the root
        /// instance. Any null along the way gives false, for example "Player.weapon.damage" while
        /// weapon is null.
        /// </summary>
        bool ResolveOwner(out object owner)
        {
            owner = null;
            object cur = null;
            if (!IsStaticMember(_chain[0]))
            {
                cur = Reflect.Instance(_type, _objName);
                if (cur == null) return false;
            }
            // Every member before the last leads to the owner of the last.
            for (int i = 0; i < _chain.Count - 1; i++) { cur = GetMember(_chain[i], cur); if (cur == null) return false; }
            owner = cur;
            return true;
        }

        /// <summary>
        /// Getter exceptions are swallowed and give false, the same result as a missing instance.
        /// </summary>
        public bool TryGet(out object value)
        {
            value = null;
            if (!IsBound) return false;
            try
            {
                object owner;
                if (!ResolveOwner(out owner)) return false;
                value = _f != null ? _f.GetValue(owner) : _p.GetValue(owner, null);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Both fail on bool, string or other non-numeric values, through Reflect.TryFloat and
        /// TryDouble.
        /// </summary>
        public bool TryGetFloat(out float f) { f = 0; object v; return TryGet(out v) && Reflect.TryFloat(v, out f); }
        public bool TryGetDouble(out double d) { d = 0; object v; return TryGet(out v) && Reflect.TryDouble(v, out d); }

        // The change from the current value is scaled onto the source member.
        bool SetViaSource(object value)
        {
            if (!IsBound || !_src.CanWrite) return false;
            double v, cur;
            if (!Reflect.TryDouble(value, out v) || !TryGetDouble(out cur)) return false;
            double b;
            object sv;
            if (!_src.TryGet(out sv) || !Reflect.TryDouble(sv, out b)) return false;
            // _src.TrySet converts the double to the source member's type with Convert, so an
            // integer source given 6.5 becomes 6 (rounding to even).
            return _src.TrySet(b + (v - cur) / _scale);
        }

        /// <summary>
        /// The root instance is fetched fresh, and the value is converted to the bound member's
        /// type before the chain is walked. Conversion and setter failures are logged at debug
        /// level and give false.
        /// </summary>
        public bool TrySet(object value)
        {
            if (_src != null) return SetViaSource(value);
            if (!IsBound || !CanWrite) return false;
            try
            {
                object owner = null;
                if (!IsStaticMember(_chain[0]))
                {
                    owner = Reflect.Instance(_type, _objName);
                    if (owner == null) return false;
                }
                return SetChain(owner, 0, Reflect.Coerce(value, ValueType));
            }
            catch (Exception e) { Plugin.Log.LogDebug("Set " + Spec + " failed: " + e.Message); return false; }
        }

        static void SetMember(MemberInfo m, object owner, object v)
        {
            var f = m as FieldInfo;
            if (f != null) f.SetValue(owner, v);
            else ((PropertyInfo)m).SetValue(owner, v, null);
        }

        /// <summary>
        /// Recurses down the chain from index i. For "Player.body.pos.x" with pos a struct, pos is
        /// read as a boxed copy and x is set on the box. The box is then written back to body.pos;
        /// without that write-back the change would be lost.
        /// </summary>
        bool SetChain(object cur, int i, object v)
        {
            var m = _chain[i];
            if (i == _chain.Count - 1) { SetMember(m, cur, v); return true; }
            var sub = GetMember(m, cur);
            if (sub == null) return false;
            // A struct intermediate is a copy, so it is written back after
            // the change.
            bool copied = sub.GetType().IsValueType;
            if (!SetChain(sub, i + 1, v)) return false;
            if (copied) SetMember(m, cur, sub);
            return true;
        }
    }

    // Invoke a method by name. Parameters are strings, coerced to
    // the matching parameter type (enums by name, TimeSpan from seconds).
    internal class ActionBinding
    {
        public readonly string Spec;
        /// <summary>
        /// Label becomes "Method(arg, arg)" once parsing gets that far, otherwise it is the raw
        /// spec. Error is null when parsing succeeded and the type was found.
        /// </summary>
        public string Label, Error;
        Type _type;
        string _method;
        /// <summary>
        /// Every comma splits, so an argument cannot itself contain a comma.
        /// </summary>
        string[] _args = new string[0];

        /// <summary>
        /// The arguments are the text between the first '(' and the last ')', and the type is
        /// everything before the last dot of the head. "Game.Manager.Spawn(Enemy, 3)" gives type
        /// "Game.Manager", method "Spawn" and args "Enemy" and "3".
        /// </summary>
        public ActionBinding(string spec)
        {
            Spec = spec.Trim();
            Label = Spec;
            int open = Spec.IndexOf('('), close = Spec.LastIndexOf(')');
            if (open < 0 || close < open) { Error = "bad syntax, use Type.Method(args)"; return; }
            var head = Spec.Substring(0, open).Trim();
            var a = Spec.Substring(open + 1, close - open - 1).Trim();
            _args = a.Length == 0 ? new string[0] : a.Split(',').Select(x => x.Trim()).ToArray();
            int dot = head.LastIndexOf('.');
            if (dot <= 0) { Error = "bad syntax, use Type.Method(args)"; return; }
            _method = head.Substring(dot + 1);
            _type = Reflect.FindType(head.Substring(0, dot));
            if (_type == null) Error = "type not found";
            Label = _method + "(" + string.Join(", ", _args) + ")";
        }

        /// <summary>
        /// Overloads are told apart only by parameter count; among equal counts the first from
        /// FindMethods (most derived first) is used. Instance methods run on Reflect.Instance with
        /// no object name. The result is a status text: "OK", "OK -&gt; " plus the return value, or
        /// a message. A thrown method exception arrives wrapped, so its inner message is shown.
        /// </summary>
        public string Invoke()
        {
            if (Error != null) return Error;
            try
            {
                var m = Reflect.FindMethods(_type, _method)
                    .FirstOrDefault(x => x.GetParameters().Length == _args.Length);
                if (m == null) return "no method '" + _method + "' with " + _args.Length + " parameter(s)";
                object owner = null;
                if (!m.IsStatic)
                {
                    owner = Reflect.Instance(_type);
                    if (owner == null) return "no live " + _type.Name + " instance (are you in a level?)";
                }
                var ps = m.GetParameters();
                var a = new object[ps.Length];
                // "3" for an int parameter gives 3 and enums parse by name ignoring case. A failed
                // conversion throws and becomes the returned message.
                for (int i = 0; i < ps.Length; i++) a[i] = Reflect.Coerce(_args[i], ps[i].ParameterType);
                var r = m.Invoke(owner, a);
                return "OK" + (r != null ? " -> " + r : "");
            }
            catch (Exception e) { return (e.InnerException ?? e).Message; }
        }
    }
}
