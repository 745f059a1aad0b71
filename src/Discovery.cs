/*
 * Splits a keyword string on commas, semicolons and spaces, then walks every type in
 * Reflect.GameTypes and collects a Hit for each type, field, property or method whose name
 * contains any keyword, ignoring case. Fields and properties are both reported as the Field kind,
 * and a method also counts when its declaring type's name matches. An exception while reflecting
 * one type is swallowed, so the scan goes on to the next type. Results are sorted by Spec, logged
 * in one block with the type and assembly counts, and returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ConstanceDebug
{
    /// <summary>What a Discover result is; the order is that of the Fields/Methods/Types toolbar.</summary>
    internal enum HitKind { Field, Method, Type }

    /// <summary>One Discover result: the Type.Member spec and a short detail such as the member's type.</summary>
    internal class Hit
    {
        public HitKind Kind;
        public string Spec;
        public string Detail;
    }

    /// <summary>Searches the detected game assemblies for a keyword.</summary>
    internal static class Discovery
    {
        /// <summary>
        /// Checked once before each type, so the members of the last type scanned can take the
        /// total somewhat past this number.
        /// </summary>
        public const int MaxHits = 600;

        /// <summary>
        /// DeclaredOnly keeps an inherited member from being listed again under every subclass,
        /// while both static and instance members of any visibility are included.
        /// </summary>
        private const BindingFlags ScanFlags = BindingFlags.DeclaredOnly | BindingFlags.Instance |
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static List<Hit> Scan(string keywords, HitKind kind)
        {
            // A null keyword string counts as empty; for example "health, hp" gives the keywords
            // "health" and "hp".
            var kws = (keywords ?? "").Split(new[] { ',', ';', ' ' },
                StringSplitOptions.RemoveEmptyEntries);
            var hits = new List<Hit>();
            // With no keywords the method returns an empty list at once and writes nothing to the
            // log.
            if (kws.Length == 0) return hits;

            foreach (var t in Reflect.GameTypes)
            {
                if (hits.Count >= MaxHits) break;
                if (t.Name.Contains("<") || t.IsGenericTypeDefinition) continue;
                var tn = t.FullName;

                try
                {
                    switch (kind)
                    {
                        case HitKind.Type:
                        {
                            // Detail shows the base type's name after a colon, or stays empty when
                            // BaseType is null.
                            if (Match(t.Name, kws))
                                hits.Add(new Hit { Kind = kind, Spec = tn,
                                    Detail = t.BaseType != null ? ": " + t.BaseType.Name : "" });
                            break;
                        }
                        case HitKind.Field:
                        {
                            foreach (var f in t.GetFields(ScanFlags))
                                if (!f.Name.Contains("<") && Match(f.Name, kws))
                                    hits.Add(new Hit { Kind = kind, Spec = tn + "." + f.Name,
                                        Detail = f.FieldType.Name });
                            // Only properties without index parameters are listed, because a
                            // Type.Member spec carries no index argument.
                            foreach (var p in t.GetProperties(ScanFlags))
                                if (p.GetIndexParameters().Length == 0 && Match(p.Name, kws))
                                    hits.Add(new Hit { Kind = kind, Spec = tn + "." + p.Name,
                                        Detail = p.PropertyType.Name + " (prop)" });
                            break;
                        }
                        case HitKind.Method:
                        {
                            foreach (var m in t.GetMethods(ScanFlags))
                            {
                                if (m.IsSpecialName) continue;   // skip property accessors and events
                                if (m.Name.Contains("<")) continue;
                                // A match on the type name lists all of that type's own methods,
                                // so a class keyword is enough to see what it can do.
                                if (!Match(m.Name, kws) && !Match(t.Name, kws)) continue;
                                // Builds a signature such as "Single amount, Boolean force" from
                                // the parameter type names and parameter names.
                                var ps = string.Join(", ", m.GetParameters()
                                    .Select(x => x.ParameterType.Name + " " + x.Name).ToArray());
                                hits.Add(new Hit { Kind = kind, Spec = tn + "." + m.Name,
                                    Detail = m.ReturnType.Name + " (" + ps + ")" });
                            }
                            break;
                        }
                    }
                }
                catch { }
            }

            // Every Spec begins with the full type name, so sorting groups each type's members
            // together in the log and the returned list.
            hits = hits.OrderBy(h => h.Spec).ToList();
            var sb = new StringBuilder();
            sb.AppendLine("[Discovery] searched " + Reflect.GameTypes.Count + " types in "
                + Reflect.GameAssemblyNames.Count + " assemblies: " + string.Join(", ",
                    Reflect.GameAssemblyNames.ToArray()));
            sb.AppendLine("[Discovery] '" + keywords + "' (" + kind + "): " + hits.Count + " hit(s)");
            foreach (var h in hits) sb.AppendLine("  " + h.Spec + "   " + h.Detail);
            Plugin.Log.LogInfo(sb.ToString());
            return hits;
        }

        /// <summary>
        /// True when any keyword occurs anywhere in the name, compared ordinally without case; for
        /// example "hp" matches "maxHp".
        /// </summary>
        private static bool Match(string name, string[] kws)
        {
            foreach (var k in kws)
                if (name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }
}
