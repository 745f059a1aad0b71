/*
 * Lists the loaded ScriptableObject assets as collectable items and unlocks one by calling a game
 * inventory method through reflection. Refresh fills the shared Items and TypeNames lists and
 * labels each asset with the holder member that refers to it. Collect finds the inventory from the
 * CollectMethod setting, an automatically chosen registry class or a type search, picks the
 * best-fitting overload, finds a player argument, fills the remaining parameters with defaults and
 * invokes the method. Diagnose runs the same steps without invoking anything and stores a report
 * in CheckText. Diagnose tests against Items[0], so Refresh has to run first; FindRegistry fills
 * Candidates for UseRegistry, which rewrites both settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ConstanceDebug
{
    /// <summary>
    /// One listed asset: Obj is the asset itself, TypeName the short name of its runtime type, Name
    /// the asset name, and Member the holder member that refers to it, or null when
    /// BuildMemberNames found none.
    /// </summary>
    internal class CollectItem
    {
        public ScriptableObject Obj;
        public string TypeName;
        public string Name;
        public string Member;
    }

    /// <summary>
    /// A type found by FindRegistry, with flags recording whether it has an Inventory or
    /// Collectables member; the flags feed the ranking in FindRegistry and the pick in
    /// TryAutoRegistry.
    /// </summary>
    internal class RegistryCandidate
    {
        public Type Type;
        public bool HasInventory;
        public bool HasCollectables;
    }

    internal static class Collectables
    {
        /// <summary>
        /// Rebuilt by every Refresh and sorted ordinally by type name, then by asset name.
        /// </summary>
        public static readonly List<CollectItem> Items = new List<CollectItem>();
        /// <summary>
        /// Distinct type names taken from the sorted Items, so they are in ordinal order as well.
        /// </summary>
        public static readonly List<string> TypeNames = new List<string>();
        /// <summary>
        /// Last user-facing message, overwritten by FindRegistry, UseRegistry and Refresh.
        /// </summary>
        public static string Status = "Press Refresh (in a loaded game) to list the collectables.";
        /// <summary>
        /// Filled by FindRegistry, best-ranked first.
        /// </summary>
        public static readonly List<RegistryCandidate> Candidates = new List<RegistryCandidate>();
        /// <summary>
        /// Report from the last Diagnose call.
        /// </summary>
        public static string CheckText = "";

        /// <summary>
        /// A nested type counts as a member because the Collectables path may name a nested class,
        /// which BuildMemberNames also accepts.
        /// </summary>
        private static bool HasMember(Type t, string name)
        {
            return Reflect.FindField(t, name) != null
                || Reflect.FindProperty(t, name) != null
                || t.GetNestedType(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static) != null;
        }

        /// <summary>
        /// Rebuilds Candidates from the types Reflect.SearchTypes returns for "Registry", capped at
        /// the 300 passed in, and ranks them so the likeliest one is listed first.
        /// </summary>
        public static void FindRegistry()
        {
            Candidates.Clear();
            foreach (var t in Reflect.SearchTypes("Registry", 300))
            {
                bool inv = HasMember(t, "Inventory");
                bool col = HasMember(t, "Collectables");
                Candidates.Add(new RegistryCandidate { Type = t, HasInventory = inv, HasCollectables = col });
            }
            // Scores are 4 for "SceneRegistry" in the name, 2 for an Inventory member and 1 for a
            // Collectables member. For example, a SceneRegistry type with only Inventory scores 6
            // and ranks above another type with both members, which scores 3. Higher scores come
            // first, and ties fall back to ordinal full name so the order is stable.
            Candidates.Sort((a, b) =>
            {
                int sa = (a.HasInventory ? 2 : 0) + (a.HasCollectables ? 1 : 0)
                       + (a.Type.Name.IndexOf("SceneRegistry", StringComparison.OrdinalIgnoreCase) >= 0 ? 4 : 0);
                int sb =(b.HasInventory ? 2 : 0) + (b.HasCollectables ? 1 : 0)
                       + (b.Type.Name.IndexOf("SceneRegistry", StringComparison.OrdinalIgnoreCase) >= 0 ? 4 : 0);
                return sb != sa ? sb.CompareTo(sa) : string.CompareOrdinal(a.Type.FullName, b.Type.FullName);
            });
            Status = Candidates.Count == 0
                ? "No class with 'Registry' in its name was found."
                : Candidates.Count + " possible registry class(es) found - press Use on the right one.";
            Plugin.Log.LogInfo("[Collectables] " + Status + "  " + string.Join(", ", Candidates.Select(c => c.Type.FullName).ToArray()));
        }

        /// <summary>
        /// Writes both settings from the full name, so type N.R gives "N.R.Inventory.Collect" and
        /// "N.R.Collectables". Item labels change only on the next Refresh, because
        /// BuildMemberNames reads CollectablesE.
        /// </summary>
        public static void UseRegistry(Type t)
        {
            Features.CollectMethodE.Value = t.FullName + ".Inventory.Collect";
            Features.CollectablesE.Value = t.FullName + ".Collectables";
            Status = "Using " + t.FullName + " - press Refresh.";
        }

        /// <summary>
        /// Picks the registry class automatically when exactly one candidate has an
        /// "Inventory" member (narrowed to game types if there are several).
        /// </summary>
        private static bool TryAutoRegistry()
        {
            // Side effect: this replaces Candidates and Status even when no type gets picked.
            FindRegistry();
            var match = Candidates.Where(c => c.HasInventory).ToList();
            // The game-type filter applies only when several candidates qualify; if it leaves none
            // or still more than one, nothing is chosen.
            if (match.Count > 1) match = match.Where(c => Reflect.IsGameType(c.Type)).ToList();
            if (match.Count != 1) return false;
            UseRegistry(match[0].Type);
            return true;
        }

        public static void Refresh()
        {
            Items.Clear();
            TypeNames.Clear();
            // An empty filter keeps every type; otherwise it keeps types whose short name contains
            // the filter, ignoring case.
            string filter = (Features.CollectTypeE.Value ?? "").Trim();

            // Built once before the scan so each asset needs only one lookup.
            var names = BuildMemberNames();
            var seen = new HashSet<int>();
            // FindObjectsOfTypeAll returns loaded assets as well as scene objects, which is why
            // collectables held only by data assets are found.
            foreach (var o in Resources.FindObjectsOfTypeAll(typeof(ScriptableObject)))
            {
                var so = o as ScriptableObject;
                // Unity's overloaded == also treats destroyed objects as null; the instance-ID set
                // drops any object returned twice.
                if (so == null || !seen.Add(so.GetInstanceID())) continue;
                Type t = so.GetType();
                if (filter.Length > 0 && t.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                string named;
                // When no holder member refers to the asset, named stays null and PathOf falls
                // back to the asset name.
                names.TryGetValue(so, out named);
                Items.Add(new CollectItem { Obj = so, TypeName = t.Name, Name = so.name, Member = named });
            }
            Items.Sort((a, b) =>
            {
                int c = string.CompareOrdinal(a.TypeName, b.TypeName);
                return c != 0 ? c : string.CompareOrdinal(a.Name, b.Name);
            });
            foreach (var it in Items) if (!TypeNames.Contains(it.TypeName)) TypeNames.Add(it.TypeName);

            Status = Items.Count + " collectable(s) in " + TypeNames.Count + " type(s)"
                   + (Items.Count == 0 ? ". Nothing found - load a save first, or change the type filter." : ".");
            Plugin.Log.LogInfo("[Collectables] " + Status);
        }

        /// <summary>
        /// With Member "Sword" and CollectablesE "N.R.Collectables" this gives
        /// "N.R.Collectables.Sword"; it reads the current setting, not the one in force at Refresh.
        /// </summary>
        public static string PathOf(CollectItem it)
        {
            string basePath = Features.CollectablesE.Value;
            return string.IsNullOrEmpty(it.Member) ? it.Name : basePath + "." + it.Member;
        }


        /// <summary>
        /// Returns null on success with inventory set, or otherwise a message for the user.
        /// methodName is the text after the last dot of the setting, so
        /// "SceneRegistry.Inventory.Collect" gives "Collect" and the path "SceneRegistry.Inventory"
        /// to bind. Each step taken is added to trace.
        /// </summary>
        private static string ResolveInventory(out object inventory, out string methodName, List<string> trace)
        {
            inventory = null;
            methodName = "Collect";
            string m = (Features.CollectMethodE.Value ?? "").Trim();
            int dot = m.LastIndexOf('.');
            if (dot > 0) methodName = m.Substring(dot + 1);

            // A value with no dot, or only a leading one, skips the configured path and goes
            // straight to the search.
            if (dot <= 0)
            {
                trace.Add("CollectMethod setting must look like SceneRegistry.Inventory.Collect");
            }
            else
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // The setting is read again on each pass because TryAutoRegistry may have
                // rewritten it through UseRegistry on the first pass.
                m = (Features.CollectMethodE.Value ?? "").Trim();
                dot = m.LastIndexOf('.');
                if (dot <= 0) break;
                methodName = m.Substring(dot + 1);
                var b = new Binding(m.Substring(0, dot));
                if (b.TryGet(out inventory) && inventory != null)
                {
                    trace.Add("configured path " + m.Substring(0, dot) + ": found");
                    return null;
                }
                // The single retry happens only when the type itself could not be found, not when
                // the path bound but held nothing, and only if one registry class could be chosen
                // automatically.
                if (attempt == 0 && !b.IsBound && b.Error == "type not found" && TryAutoRegistry()) continue;
                trace.Add("configured path " + m.Substring(0, dot) + ": " + (b.IsBound ? "nothing there" : b.Error));
                break;
            }

            inventory = FindInventory(trace);
            if (inventory != null) return null;

            return "Could not find the game's inventory.  Tried: " + string.Join("; ", trace.ToArray())
                 + ".  Press 'Check (no changes)' on the Unlocks tab for details.";
        }

        /// <summary>
        /// Steps run in order: asset still loaded, inventory, overload, player, argument array,
        /// invoke. Every outcome, including an exception, comes back as a message for the UI.
        /// </summary>
        public static string Collect(CollectItem it)
        {
            try
            {
                if (Reflect.IsDestroyed(it.Obj)) return it.Name + ": the asset is no longer loaded - press Refresh";

                var trace = new List<string>();
                object inv;
                string methodName;
                string reason = ResolveInventory(out inv, out methodName, trace);
                if (reason != null)
                {
                    Plugin.Log.LogInfo("[Collectables] " + reason);
                    return reason;
                }

                Type invType = inv.GetType();
                Type itemType = it.Obj.GetType();
                // Binding uses the asset's runtime type, so an overload taking that exact type
                // beats one taking a base class.
                Bound sel = PickMethod(invType, itemType, methodName);
                if (sel == null)
                {
                    // On failure it lists up to 10 distinct signatures whose names contain Collect
                    // or Unlock in any case, across the inventory type and its base types.
                    var overloads = MethodsNamed(invType, n => n.IndexOf("Collect", StringComparison.OrdinalIgnoreCase) >= 0
                                                             || n.IndexOf("Unlock", StringComparison.OrdinalIgnoreCase) >= 0)
                        .Select(Sig).Distinct().Take(10).ToList();
                    var sig = overloads.Count == 0 ? "none" : string.Join("; ", overloads.ToArray());
                    Plugin.Log.LogInfo("[Collectables] no " + methodName + " overload accepts " + itemType.FullName + " on " + invType.FullName + ". Overloads: " + sig);
                    return "No " + methodName + "(player, item) overload accepts a " + it.TypeName + " on " + invType.Name
                         + ".  Overloads: " + sig;
                }

                var p = sel.Method.GetParameters();
                object player = ResolvePlayer(p[sel.PlayerIdx].ParameterType, inv, trace);
                if (player == null)
                {
                    string why = "Could not find a " + p[sel.PlayerIdx].ParameterType.Name + " to pass as the player.  Tried: "
                               + string.Join("; ", trace.ToArray());
                    Plugin.Log.LogInfo("[Collectables] " + why);
                    return why;
                }

                // TryBind only accepts methods whose parameters after the first two are optional,
                // so every other slot can take DefaultFor.
                var argsArr = new object[p.Length];
                argsArr[sel.PlayerIdx] = player;
                argsArr[sel.ItemIdx] = it.Obj;
                for (int i = 0; i < p.Length; i++)
                    if (i != sel.PlayerIdx && i != sel.ItemIdx) argsArr[i] = DefaultFor(p[i]);

                // Static methods get a null target; the inventory is passed only as the instance.
                sel.Method.Invoke(sel.Method.IsStatic ? null : inv, argsArr);
                return "Collected " + it.Name;
            }
            catch (Exception ex)
            {
                // Reflection wraps the called method's exception in a TargetInvocationException,
                // so the inner one is logged to show the game's own error.
                Exception real = ex.InnerException ?? ex;
                Plugin.Log.LogError(real);
                return it.Name + ": " + GameTeleport.Where(real);
            }
        }

        /// <summary>First looks for methods named exactly methodName; only then for names that start with it.</summary>
        private static Bound PickMethod(Type invType, Type itemType, string methodName)
        {
            // The exact-name pass is case-sensitive and the prefix pass ignores case. For
            // "Collect", methods such as "CollectAll" are tried only when no method named exactly
            // "Collect" binds. Within a pass the highest Score wins, and on a tie the first one
            // found stays.
            Bound best = null;
            foreach (var matches in new Func<string, bool>[] { n => n == methodName, n => n.StartsWith(methodName, StringComparison.OrdinalIgnoreCase) })
            {
                foreach (var m in MethodsNamed(invType, matches))
                {
                    var b = TryBind(m, itemType);
                    if (b == null) continue;
                    if (best == null || b.Score > best.Score) best = b;
                }
                if (best != null) break;
            }

            return best;
        }

        /// <summary>
        /// Reports each step Collect would take, but invokes nothing. An exception becomes a "Check
        /// failed" line and the report is still stored and logged.
        /// </summary>
        public static string Diagnose()
        {
            var sb = new StringBuilder();
            try
            {
                var trace = new List<string>();
                object inv;
                string methodName;
                string reason = ResolveInventory(out inv, out methodName, trace);
                sb.AppendLine("Inventory: " + (reason == null ? inv.GetType().FullName + " (found)" : "NOT FOUND"));
                foreach (string t in trace) sb.AppendLine("   " + t);

                if (reason == null)
                {
                    Type invType = inv.GetType();
                    var overloads = MethodsNamed(invType, n => n.IndexOf("Collect", StringComparison.OrdinalIgnoreCase) >= 0
                                                             || n.IndexOf("Unlock", StringComparison.OrdinalIgnoreCase) >= 0)
                        .Select(Sig).Distinct().Take(12).ToList();
                    sb.AppendLine("Methods: " + (overloads.Count == 0 ? "none" : string.Join("; ", overloads.ToArray())));

                    if (Items.Count == 0)
                    {
                        sb.AppendLine("Press Refresh to list the collectables; then this check also tests the player argument.");
                    }
                    else
                    {
                        // Only the first listed item is tested, so an overload that fits only
                        // other item types is not shown here.
                        var item = Items[0];
                        Bound best = PickMethod(invType, item.Obj.GetType(), methodName);
                        if (best == null)
                        {
                            sb.AppendLine("No " + methodName + " overload accepts a " + item.TypeName + ".");
                        }
                        else
                        {
                            var pr = best.Method.GetParameters();
                            // The player position is shown counting from 1.
                            sb.AppendLine("Would call: " + Sig(best.Method) + "  (player = parameter " + (best.PlayerIdx + 1)
                                          + ", " + pr[best.PlayerIdx].ParameterType.Name + ")");
                            var ptrace = new List<string>();
                            object player = ResolvePlayer(pr[best.PlayerIdx].ParameterType, inv, ptrace);
                            // The asset name is shown only when the player is a Unity object.
                            Object uo = player as Object;
                            sb.AppendLine("Player argument: " + (player == null ? "NOT FOUND" : player.GetType().Name + (uo != null ? " '" + uo.name + "'" : "")));
                            foreach (string t in ptrace) sb.AppendLine("   " + t);
                        }
                    }
                }
            }
            catch (Exception ex) { sb.AppendLine("Check failed: " + GameTeleport.Where(ex)); }

            CheckText = sb.ToString().TrimEnd();
            Plugin.Log.LogInfo("[Collectables] check:\n" + CheckText);
            return CheckText;
        }


        /// <summary>
        /// The chosen method, closed over the item type when it was generic, with the positions of
        /// the player and item parameters and TryBind's score.
        /// </summary>
        private sealed class Bound
        {
            public MethodInfo Method;
            public int PlayerIdx;
            public int ItemIdx;
            public int Score;
        }

        /// <summary>
        /// Walks the type and its base types, stopping before object, and yields declared public,
        /// non-public, instance and static methods lazily. An override and the method it overrides
        /// both appear, one per level, so the signature lists go through Distinct.
        /// </summary>
        private static IEnumerable<MethodInfo> MethodsNamed(Type t, Func<string, bool> match)
        {
            for (Type c = t; c != null && c != typeof(object); c = c.BaseType)
            {
                foreach (var m in c.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    if (match(m.Name)) yield return m;
            }
        }

        /// <summary>
        /// For example, Collect&lt;T&gt;(Player p, T item, bool notify = false) is shown as
        /// "Collect&lt;T&gt;(Player p, T item, Boolean notify?)".
        /// </summary>
        private static string Sig(MethodInfo m)
        {
            var ga = m.IsGenericMethodDefinition
                ? "<" + string.Join(",", m.GetGenericArguments().Select(a => a.Name).ToArray()) + ">" : "";
            return m.Name + ga + "(" + string.Join(", ", m.GetParameters()
                .Select(p => p.ParameterType.Name + " " + p.Name + (p.IsOptional ? "?" : "")).ToArray()) + ")";
        }


        /// <summary>
        /// Needs at least two parameters, and every parameter after the first two must be optional.
        /// It tries the player-first layout (variant 0) and then item-first (variant 1); the player
        /// parameter's type is not checked here. Scores for item type Weapon: (Player, Weapon) gets
        /// 3, (Weapon, Player) gets 2, (Player, ScriptableObject) gets 1 and (ScriptableObject,
        /// Player) gets 0.
        /// </summary>
        private static Bound TryBind(MethodInfo m, Type itemType)
        {
            var ps = m.GetParameters();
            if (ps.Length < 2) return null;
            for (int i = 2; i < ps.Length; i++) if (!ps[i].IsOptional) return null;

            Bound best = null;
            for (int variant = 0; variant < 2; variant++)
            {
                int playerIdx = variant == 0 ? 0 : 1;
                int itemIdx = variant == 0 ? 1 : 0;
                var method = m;
                if (m.IsGenericMethodDefinition)
                {
                    // A generic method qualifies only with one type argument used directly as the
                    // item parameter. MakeGenericMethod throws when the item type breaks a
                    // constraint, and that layout is then skipped.
                    if (m.GetGenericArguments().Length != 1 || !ps[itemIdx].ParameterType.IsGenericParameter) continue;
                    try { method = m.MakeGenericMethod(itemType); }
                    catch { continue; }
                }

                Type declared = method.GetParameters()[itemIdx].ParameterType;
                if (!declared.IsAssignableFrom(itemType)) continue;
                // 3 for the exact type, 1 for broad types (an interface, object,
                // UnityEngine.Object or ScriptableObject), and 2 for any other base class.
                int score = declared == itemType ? 3
                          : (declared.IsInterface || declared == typeof(object) || declared == typeof(Object) || declared == typeof(ScriptableObject)) ? 1 : 2;
                if (variant == 1) score--;
                if (best == null || score > best.Score)
                    best = new Bound { Method = method, PlayerIdx = playerIdx, ItemIdx = itemIdx, Score = score };
            }
            return best;
        }

        /// <summary>
        /// With no recorded default, value types get a zeroed instance and reference types get
        /// null; an enum default is converted to the parameter's enum type with Enum.ToObject.
        /// </summary>
        private static object DefaultFor(ParameterInfo p)
        {
            object d = p.DefaultValue;
            if (d == null || d is DBNull || d == Type.Missing)
                return p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;
            if (p.ParameterType.IsEnum) return Enum.ToObject(p.ParameterType, d);
            return d;
        }


        /// <summary>
        /// True when the type or any base type has a method, of any visibility, whose name contains
        /// Collect or Unlock in any case.
        /// </summary>
        private static bool HasCollect(Type t)
        {
            return MethodsNamed(t, n => n.IndexOf("Collect", StringComparison.OrdinalIgnoreCase) >= 0
                                     || n.IndexOf("Unlock", StringComparison.OrdinalIgnoreCase) >= 0).Any();
        }

        /// <summary>
        /// Closes the registry's generic getter over t and calls it with no arguments; an instance
        /// getter needs a live registry instance. It returns null with a trace note when the call
        /// yields nothing or throws, and returns null silently when no registry type or getter
        /// exists.
        /// </summary>
        private static object FromRegistry(Type t, List<string> trace)
        {
            Type rt = GameTeleport.FindRegistryType();
            MethodInfo gm = rt != null ? GameTeleport.GenericGet(rt) : null;
            if (gm == null) return null;

            object reg = gm.IsStatic ? null : Reflect.Instance(rt, null);
            if (!gm.IsStatic && reg == null) { trace.Add("registry has no live instance"); return null; }

            try
            {
                object result = gm.MakeGenericMethod(t).Invoke(reg, null);
                if (result == null) trace.Add("registry.Get<" + t.Name + ">() returned nothing");
                return result;
            }
            catch (Exception ex)
            {
                trace.Add("registry.Get<" + t.Name + ">(): " + (ex.InnerException ?? ex).Message);
                return null;
            }
        }

        /// <summary>
        /// Tries three sources in order: the members of a live registry instance, then
        /// registry.Get&lt;T&gt;() for each ranked inventory class, then a live instance of each
        /// class. The first hit is returned.
        /// </summary>
        private static object FindInventory(List<string> trace)
        {
            Type reg = GameTeleport.FindRegistryType();
            object regInst = reg != null ? Reflect.Instance(reg, null) : null;
            trace.Add("registry class: " + (reg == null ? "not found" : reg.FullName + (regInst == null ? " (no live instance)" : " (live instance found)")));

            if (regInst != null)
            {
                // MembersOf goes from the most derived class upward, fields before properties, so
                // the first qualifying member in that order is used.
                foreach (var kv in MembersOf(regInst))
                {
                    if ((kv.Key.IndexOf("Inventory", StringComparison.OrdinalIgnoreCase) < 0
                         && kv.Value.GetType().Name.IndexOf("Inventory", StringComparison.OrdinalIgnoreCase) < 0)
                        || !HasCollect(kv.Value.GetType())) continue;
                    trace.Add("registry member '" + kv.Key + "' (" + kv.Value.GetType().Name + "): used");
                    return kv.Value;
                }
            }

            // Candidate classes with "Player" in the name come first, then shorter names, and only
            // the top 8 are kept. So PlayerInventory comes before Inventory, and Inventory comes
            // before ChestInventory.
            var types = Reflect.SearchTypes("Inventory", 200).Where(t => t.IsClass && !t.IsAbstract && Reflect.IsGameType(t) && HasCollect(t))
                .OrderBy(t => t.Name.IndexOf("Player", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : 1)
                .ThenBy(t => t.Name.Length).Take(8).ToList();
            trace.Add("inventory classes: " + (types.Count == 0 ? "none with a Collect method" : string.Join(", ", types.Select(t => t.Name).ToArray())));

            foreach (var t in types)
            {
                object g = FromRegistry(t, trace);
                if (g != null) { trace.Add("registry.Get<" + t.Name + ">(): used"); return g; }
            }
            foreach (var t in types)
            {
                object live = Reflect.Instance(t, null);
                if (live != null) { trace.Add("live " + t.Name + " object: used"); return live; }
            }
            return null;
        }


        /// <summary>
        /// Resolves a player instance of the parameter's own type: first from the located
        /// player object, then the registry, then a live instance, then a scene search,
        /// then whatever the inventory itself holds.
        /// </summary>
        private static object ResolvePlayer(Type t, object inventory, List<string> trace)
        {
            Transform root = PlayerLocator.Get();
            if (root == null) trace.Add("player object: not located (see the Player tab)");
            else
            {
                // Looks on the player object, then its parents, then its children.
                if (typeof(Component).IsAssignableFrom(t))
                {
                    Component c = root.GetComponent(t) ?? root.GetComponentInParent(t) ?? root.GetComponentInChildren(t);
                    if (c != null) return c;
                    trace.Add("no " + t.Name + " on the player object '" + root.name + "'");
                }
                // A GameObject parameter gets the player object itself; other non-component types
                // fall through without a trace note.
                if (t == typeof(GameObject)) return root.gameObject;
            }

            object reg = FromRegistry(t, trace);
            if (reg != null) return reg;

            object live = null;
            // Exceptions from Reflect.Instance are ignored so the later sources still get a
            // chance.
            try { live = Reflect.Instance(t, null); } catch { }
            if (live != null) return live;

            try
            {
                // Includes inactive objects and is unsorted, so when several match, the one
                // returned is not predictable.
                foreach (var o in Object.FindObjectsByType(typeof(MonoBehaviour), FindObjectsInactive.Include, FindObjectsSortMode.None))
                    if (o != null && t.IsInstanceOfType(o)) return o;
                trace.Add("no live " + t.Name + " in the loaded scenes");
            }
            catch (Exception ex) { trace.Add("scene search: " + ex.Message); }

            foreach (var kv in MembersOf(inventory)) if (t.IsInstanceOfType(kv.Value)) { trace.Add("the inventory's own '" + kv.Key + "': used"); return kv.Value; }
            trace.Add("the inventory holds no " + t.Name);
            return null;
        }


        /// <summary>
        /// Maps each asset referenced by a member of the Collectables holder to that member's name.
        /// The path is first bound to a live object, whose instance members can then be read.
        /// Failing that, it is treated as Owner.Nested or as a type name, and then only static
        /// members are read. Errors are logged at debug level and whatever was mapped so far is
        /// returned.
        /// </summary>
        private static Dictionary<object, string> BuildMemberNames()
        {
            // Keyed with the RefEquality comparer; Refresh looks up the asset objects themselves.
            var map = new Dictionary<object, string>(new RefEquality());
            try
            {
                string path = (Features.CollectablesE.Value ?? "").Trim();
                if (path.Length == 0) return map;

                object holder = null;
                Type holderType = null;
                object exact;
                var b = new Binding(path);
                if (b.TryGet(out exact) && exact != null) { holder = exact; holderType = exact.GetType(); }
                else
                {
                    int dot = path.LastIndexOf('.');
                    Type owner = dot > 0 ? Reflect.FindType(path.Substring(0, dot)) : null;
                    if (owner != null) holderType = owner.GetNestedType(path.Substring(dot + 1), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                    if (holderType == null) holderType = Reflect.FindType(path);
                }
                if (holderType == null) return map;

                foreach (var f in holderType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                {
                    // Instance fields are skipped when only a type, not an object, was found.
                    if (!f.IsStatic && holder == null) continue;
                    AddMember(map, f.Name, SafeGet(() => f.GetValue(f.IsStatic ? null : holder)));
                }
                foreach (var p in holderType.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                {
                    var g = p.GetGetMethod(true);
                    // Indexers and properties without a getter are skipped.
                    if (g == null || p.GetIndexParameters().Length != 0) continue;
                    if (!g.IsStatic && holder == null) continue;
                    AddMember(map, p.Name, SafeGet(() => p.GetValue(g.IsStatic ? null : holder, null)));
                }
            }
            catch (Exception ex) { Plugin.Log.LogDebug("[Collectables] names: " + ex.Message); }
            return map;
        }

        /// <summary>
        /// Lazily yields non-null instance field and property values from the most derived type up
        /// to, but not including, object. Read failures are swallowed, and callers that stop at the
        /// first match never run the remaining getters.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, object>> MembersOf(object target)
        {
            Type t = target.GetType();
            for (; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (f.IsStatic) continue;
                    object v = null;
                    try { v = f.GetValue(target); } catch { }
                    if (v != null) yield return new KeyValuePair<string, object>(f.Name, v);
                }
                foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (p.GetIndexParameters().Length != 0 || !p.CanRead) continue;
                    var g = p.GetGetMethod(true);
                    if (g == null || g.IsStatic) continue;
                    object v = null;
                    try { v = p.GetValue(target, null); } catch { }
                    if (v != null) yield return new KeyValuePair<string, object>(p.Name, v);
                }
            }
        }

        /// <summary>
        /// Any exception from the read becomes null, which AddMember ignores.
        /// </summary>
        private static object SafeGet(Func<object> read) { try { return read(); } catch { return null; } }

        private static void AddMember(Dictionary<object, string> map, string name, object value)
        {
            Object o = value as Object;
            // Only values that are themselves Unity objects are mapped, so assets inside lists get
            // no name; the first member found for an asset keeps it.
            if (o != null && !map.ContainsKey(o)) map[o] = name;
        }
    }
}
