/*
 * Finds every active 2D and 3D collider in the scene, sorts each into a category by keyword
 * matches on its layer, tag, names and game script types, and outlines it in the GUI repaint pass.
 * Tick drives the work: every 0.75 s Refresh rebuilds _list and _byId, reusing known Info records
 * and queueing new ones, and ClassifyPending spends about 2 ms per frame on that queue. Draw reads
 * the shared list on each repaint, filters by options and by physics and game hitbox state, and
 * emits quads through GL or a GUI texture fallback. A Harmony prefix records entity hitbox casts
 * so a mid-cast hitbox is drawn even with simulation off, and Report turns the last Draw's
 * counters into text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ConstanceDebug
{
    /// <summary>Collider categories, in the order of Hitboxes.Names and Colours.</summary>
    internal enum HitCat { Hazard, Enemy, Ground, Trigger, Other }

    // ======================================================================
    // Hitboxes.
    //
    // Outlines every collider in the scene, coloured by what it is. The scan
    // only enumerates colliders; classifying them is spread over frames (see
    // ClassifyPending). The lines are drawn in the immediate-mode GUI pass.
    //
    // Colliders reached through the game's entity-hitbox wrappers are also
    // listed in the report, so exact entity-hitbox situations can be
    // identified without guessing from colours.
    // ======================================================================

    internal static class Hitboxes
    {
        /// <summary>
        /// Gates Tick, Draw and the cast prefix; Toggle is the way to flip it that also clears cast
        /// tracking and forces an immediate rescan.
        /// </summary>
        public static bool Enabled;

        // Coloured by what the collider IS. A hazard can be a layer, a tag,
        // an object name or just a script attached to the object - so several
        // signals are looked at.
        public static readonly string[] Names =
            { "Environmental hazards", "Enemies / player", "Ground / solid", "Triggers / sensors", "Other / unknown" };

        /// <summary>
        /// Names, ColourNames, Colours, Counts and ShowE are all indexed by (int)HitCat, so the
        /// five arrays must keep the same order as that enum's values.
        /// </summary>
        public static readonly string[] ColourNames =
            { "yellow", "red", "turquoise", "purple", "grey" };

        public static readonly Color[] Colours =
        {
            new Color(1f,   0.9f, 0.1f, 1f),   // yellow  (Environmental hazards)
            new Color(1f,   0.15f, 0.15f, 1f), // red     (Enemies / player)
            new Color(0.1f, 0.95f, 0.85f, 1f), // turquoise (Ground / solid)
            new Color(0.8f, 0.45f, 1f,   1f),  // purple  (Triggers / sensors)
            new Color(0.8f, 0.8f, 0.8f,  1f),  // grey    (Other / unknown)
        };

        /// <summary>
        /// One visibility switch per category, filled by Init; a slot that is still null counts as
        /// shown in Shown.
        /// </summary>
        private static readonly ConfigEntry<bool>[] ShowE = new ConfigEntry<bool>[5];
        private static ConfigEntry<float> _widthE;
        private static ConfigEntry<bool> _flipE;
        private static ConfigEntry<string> _hazardE;
        private static ConfigEntry<string> _enemyE;
        private static ConfigEntry<string> _groundE;

        /// <summary>
        /// A separate Harmony instance with its own id lets Shutdown remove just this prefix and
        /// leave other patches in place.
        /// </summary>
        private const string CastHarmonyId = "community.constance.debugmenu.hitboxcasts";
        private static readonly Harmony CastHarmony = new Harmony(CastHarmonyId);
        /// <summary>
        /// Maps an entity hitbox component's instance id to the Time.frameCount of its latest cast;
        /// written by the prefix, trimmed by PruneActiveCasts and emptied whenever the overlay is
        /// off.
        /// </summary>
        private static readonly Dictionary<int, int> ActiveCastFrames = new Dictionary<int, int>();
        private static MethodBase _castMethod;
        /// <summary>
        /// Set on the first attempt, so the reflection lookup and the patch are tried once per
        /// session even when they fail; _castHookStatus is then shown verbatim in the report.
        /// </summary>
        private static bool _castHookAttempted;
        private static string _castHookStatus = "not installed";

        public static void Init(ConfigFile cfg)
        {
            // Keys use short plural names: k = 0 binds "ShowHazards" with the description "Draw
            // environmental hazards (yellow).".
            for (int k = 0; k < 5; k++)
                ShowE[k] = cfg.Bind("Hitboxes", "Show" + new[] { "Hazards", "Enemies", "Ground", "Triggers", "Other" }[k], true,
                    "Draw " + Names[k].ToLowerInvariant() + " (" + ColourNames[k] + ").");
            // The stored value is not clamped here; the Width property clamps it to 1-10 when
            // reading and writing.
            _widthE = cfg.Bind("Hitboxes", "LineWidth", 2.0f, "Base line width in pixels at 1x zoom; scales with zoom.");
            _flipE  = cfg.Bind("Hitboxes", "FlipVertical", true,
                "The lines are drawn in the GUI pass, where GL's pixel matrix has its origin at the TOP of the screen. If the outlines are " +
                "mirrored (upside down around the middle of the screen), switch this.");
            _hazardE  = cfg.Bind("Hitboxes", "HazardWords", DefaultHazard,
                "Comma-separated words: a collider whose layer / tag / object or parent names / script type names contain one is an " +
                "environmental hazard (yellow).");
            _enemyE   = cfg.Bind("Hitboxes", "EnemyWords", DefaultEnemy,
                "The same for enemies and the player (red). Checked after the hazard words.");
            _groundE  = cfg.Bind("Hitboxes", "GroundWords", DefaultGround,
                "The same for ground / solid (turquoise). Also makes a trigger count as ground.");
        }
        /// <summary>
        /// Reads as flipped before Init, matching the config default; a set before Init is ignored.
        /// </summary>
        public static bool FlipY { get { return _flipE == null || _flipE.Value;  } set { if (_flipE != null) _flipE.Value = value; } }

        public static bool Shown(HitCat c) { return ShowE[(int)c] == null || ShowE[(int)c].Value; }
        public static void SetShown(HitCat c, bool v) { if (ShowE[(int)c] != null) ShowE[(int)c].Value = v; }

        /// <summary>
        /// A stored 25 reads back as 10, a stored 0.5 as 1, and before Init the width is 2.
        /// </summary>
        public static float Width { get { return _widthE != null ? Mathf.Clamp(_widthE.Value, 1f, 10f) : 2f; }
                                    set { if (_widthE != null) _widthE.Value = Mathf.Clamp(value, 1f, 10f); } }

        /// <summary>
        /// Words are matched as plain substrings of lower-cased text, so a short word also hits
        /// longer names containing it, and a two-word entry such as "kill zone" only matches text
        /// that has the space.
        /// </summary>
        public const string DefaultHazard = "hazard,spike,trap,lava,acid,thorn,deadly,killzone,kill zone,damagezone,damage zone,saw,laser,poison,needle,barb,envdamage,burn";
        public const string DefaultEnemy  = "enemy,enemies,boss,player,constance,hurtbox,hitbox,hurt box,hit box,attack,projectile,bullet,minion,foe,monster,creature,weapon";
        public const string DefaultGround = "ground,floor,platform,wall,solid,terrain,geometry,oneway,one way,ceiling,slope,collision,blocker";

        /// <summary>
        /// Each setter calls Reclassify even when the value is unchanged or Init has not run,
        /// requeueing every known collider.
        /// </summary>
        public static string HazardWords { get { return _hazardE != null ? _hazardE.Value : DefaultHazard; }
                                           set { if (_hazardE != null) _hazardE.Value = value; Reclassify(); } }
        public static string EnemyWords  { get { return _enemyE != null ? _enemyE.Value : DefaultEnemy; }
                                           set { if (_enemyE != null) _enemyE.Value = value; Reclassify(); } }
        public static string GroundWords { get { return _groundE != null ? _groundE.Value : DefaultGround; }
                                           set { if (_groundE != null) _groundE.Value = value; Reclassify(); } }

        public static void Toggle()
        {
            Enabled = !Enabled;
            // Cast frames kept while hidden would be stale on showing again; Tick also empties the
            // table while disabled.
            if (!Enabled) ActiveCastFrames.Clear();
            // Pushing _refreshAt far into the past makes the next Tick run Refresh at once instead
            // of waiting up to 0.75 s.
            _refreshAt = -99f;
            Plugin.Log.LogInfo("[Hitboxes] " + (Enabled ? "shown" : "hidden"));
        }

        /// <summary>
        /// Refresh replaces these collections wholesale instead of editing them, and Draw takes a
        /// local reference to the list before looping.
        /// </summary>
        private static List<Info> _list = new List<Info>();
        private static Dictionary<int, Info> _byId = new Dictionary<int, Info>();
        /// <summary>
        /// Number of active colliders found by the last Refresh, equal to _list.Count.
        /// </summary>
        public static int Total;

        // How many colliders were drawn last frame - only those on screen.
        public static int Drawn;

        // Classified colliders per category.
        public static readonly int[] Counts = new int[5];

        /// <summary>
        /// The raw strings last parsed; nulling them (Reclassify) makes RefreshWords parse all
        /// three again on the next Classify.
        /// </summary>
        private static string _hzRaw, _enRaw, _grRaw;
        private static string[] _hz = new string[0], _en = new string[0], _gr = new string[0];

        /// <summary>
        /// Clears Classified and requeues every Info; Draw skips unclassified colliders, so
        /// outlines vanish until ClassifyPending reaches them again. An Info already waiting is
        /// queued twice, and the second copy is skipped once the first is classified.
        /// </summary>
        public static void Reclassify()
        {
            foreach (Info i in _list)
            {
                i.Classified = false;
                Pending.Enqueue(i);
            }
            _grRaw = null; _enRaw = null; _hzRaw = null; // forces a split of the (possibly new) words
        }

        // The periodic scan only re-enumerates the colliders and drops what
        // is gone; a new collider goes into the queue below and is classified
        // a few milliseconds per frame (ClassifyPending).
        private static float _refreshAt = -99f;
        /// <summary>
        /// Entries may be duplicates or belong to destroyed colliders; ClassifyPending drops both
        /// when dequeuing.
        /// </summary>
        private static readonly Queue<Info> Pending = new Queue<Info>();

        // ---- Classification --------------------------------------------

        private sealed class Info
        {
            public Component C;
            public Transform Tr;
            /// <summary>
            /// Both handlers are looked up again on every Refresh; they stay null for 3D colliders
            /// and when no matching game component is found.
            /// </summary>
            public Component AttackHandler;
            public Component EntityHitBoxHandler;
            public int Kind; // 0 bounds, 1 box, 2 circle, 3 capsule, 4 polygon, 5 edge, 6 composite 2D
            /// <summary>
            /// Skip marks a 2D collider used by a composite; the composite's own outline covers it,
            /// so it is neither drawn nor counted.
            /// </summary>
            public bool Is3D, Skip, Classified;
            public HitCat Cat = HitCat.Other;
            public string Layer = "";
            /// <summary>
            /// Names of game script types on the collider's own object only, not its parents; used
            /// by the report's type table.
            /// </summary>
            public string[] Types = new string[0];
            /// <summary>
            /// Cached outlines of kinds 4 to 6 in local space, refreshed by EmitShape when older
            /// than 2 s of real time.
            /// </summary>
            public Vector2[][] Paths;
            public float PathsAt = -99f;
        }

        /// <summary>
        /// A screen segment kept for the GUI fallback, stored in Project's bottom-up pixel
        /// coordinates and its colour at the time.
        /// </summary>
        private struct FbSeg
        {
            public float X0, Y0, X1, Y1;
            public Color C;
        }

        /// <summary>
        /// Returns null for an unknown or not yet classified collider instead of the default Other,
        /// so callers can tell "not known yet" apart.
        /// </summary>
        internal static HitCat? CategoryOf(Component c)
        {
            Info i;
            if (c == null || !_byId.TryGetValue(c.GetInstanceID(), out i) || !i.Classified) return null;
            return i.Cat;
        }

        /// <summary>
        /// Inactive objects are excluded by the search; a failing lookup is logged at debug level
        /// and adds nothing further.
        /// </summary>
        private static void AddAll(Type t, List<Component> into)
        {
            if (t == null) return;
            try
            {
                foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsByType(t, FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    Component c = o as Component;
                    if (c != null) into.Add(c);
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("[Hitboxes] find " + t.Name + ": " + e.Message); }
        }

        // One Info per collider: the type's properties cannot change over
        // its life, so classifying again would only cost calls.
        private static Info MakeInfo(Component c)
        {
            Info i = new Info { C = c, Tr = c.transform };
            // With both base types known, anything that is not a 2D collider is 3D; with only one
            // known the answer follows from which is missing, e.g. no 2D type means every collider
            // is treated as 3D.
            i.Is3D = Phys.Collider3D != null && Phys.Collider2D != null
                ? !Phys.Collider2D.IsInstanceOfType(c)
                : Phys.Collider2D == null;
            if (!i.Is3D)
            {
                // The first matching type wins; Kind stays 0, drawn as world bounds, for 3D
                // colliders and for any 2D shape whose needed accessors are missing.
                if (Phys.Box2D?.IsInstanceOfType(c)       == true && Phys.BoxSize != null)           i.Kind = 1;
                else if (Phys.Circle2D?.IsInstanceOfType(c)  == true && Phys.CircleRadius != null)   i.Kind = 2;
                else if (Phys.Capsule2D?.IsInstanceOfType(c) == true && Phys.CapsuleSize != null)    i.Kind = 3;
                else if (Phys.Polygon2D?.IsInstanceOfType(c) == true && Phys.PolygonPath != null && Phys.PolygonPathCount != null) i.Kind = 4;
                else if (Phys.Edge2D?.IsInstanceOfType(c)    == true && Phys.EdgePoints != null)       i.Kind = 5;
                else if (Phys.Composite2D?.IsInstanceOfType(c) == true && Phys.CompositePath != null
                         && Phys.CompositePointCount != null && Phys.CompositePathCount != null) i.Kind = 6;
            }
            return i;
        }

        /// <summary>
        /// Looks on the collider's object first, then on the body's object, so a handler beside the
        /// body also applies to colliders on child objects.
        /// </summary>
        private static Component FindOnColliderOrBody(Component c, Component body, Type type)
        {
            if (type == null) return null;
            Component found = c.GetComponent(type);
            return found != null || body == null ? found : body.GetComponent(type);
        }

        private static Component FindOnCollider(Component c, Type type)
        {
            return type == null ? null : c.GetComponent(type);
        }

        /// <summary>
        /// Accepts a wrapper only when the collider it wraps is this exact collider, so a wrapper
        /// sitting beside several colliders is tied to just one of them.
        /// </summary>
        private static bool WrapsCollider(Component wrapper, Component collider)
        {
            if (wrapper == null || collider == null || Phys.ConstanceColliderCollider == null) return false;
            Component wrapped = Phys.ConstanceColliderCollider(wrapper) as Component;
            return wrapped == collider;
        }

        private static void Refresh()
        {
            Phys.Init();
            // EnsureCastHook returns at once after its first call, so calling it on every scan
            // costs nothing.
            EnsureCastHook();
            List<Component> cols = new List<Component>();
            AddAll(Phys.Collider2D, cols);
            // The 3D search is skipped when both names resolved to the same type, which would
            // otherwise list every collider twice.
            if (Phys.Collider3D != null && Phys.Collider3D != Phys.Collider2D) AddAll(Phys.Collider3D, cols);

            Dictionary<int, Info> dict = new Dictionary<int, Info>(cols.Count);
            List<Info> list = new List<Info>(cols.Count);
            foreach (Component c in cols)
            {
                // An inactive collider is left out of the new dictionary, so when it comes back it
                // gets a fresh Info and is classified again.
                if (c == null || !c.gameObject.activeInHierarchy) continue;
                int id = c.GetInstanceID();
                Info prev;
                // Known ids keep their Info, with its classification and cached paths; only new
                // ids are queued.
                if (!_byId.TryGetValue(id, out prev))
                {
                    prev = MakeInfo(c);
                    Pending.Enqueue(prev);
                }
                // Handlers are cleared before the lookup so a component removed since the last
                // scan does not linger.
                prev.AttackHandler = null;
                prev.EntityHitBoxHandler = null;
                if (!prev.Is3D)
                {
                    try
                    {
                        Component body = Phys.Body2D != null ? Phys.Body2D(c) as Component : null;
                        prev.AttackHandler = FindOnColliderOrBody(c, body, Phys.AttackCollision2D);
                        Component entity = FindOnCollider(c, Phys.EntityHitBox2D);
                        if (WrapsCollider(entity, c)) prev.EntityHitBoxHandler = entity;
                    }
                    catch (Exception e) { Plugin.Log.LogDebug("[Hitboxes] inspect game hitbox state: " + e.Message); }
                }
                // If reading the composite flag throws, the collider stays drawable.
                try { prev.Skip = !prev.Is3D && Phys.UsedByComposite != null && Phys.UsedByComposite(c); }
                catch { prev.Skip = false; }
                dict[id] = prev;
                list.Add(prev);
            }
            // Swapping in the new collections drops colliders that vanished; their queued Infos
            // are ignored later if the component has been destroyed.
            _byId = dict;
            _list = list;
            Total = list.Count;
            RecountCategories();
        }

        private static void RecountCategories()
        {
            for (int i = 0; i < Counts.Length; i++) Counts[i] = 0;
            // Only classified, non-skipped colliders count, so the totals grow while the queue
            // drains.
            foreach (Info i in _list) if (i.Classified && !i.Skip) Counts[(int)i.Cat]++;
        }

        private static string[] Parse(string raw)
        {
            // Commas, semicolons and newlines all separate words; each is trimmed and lower-cased
            // and empty entries are dropped, e.g. " Spike;;LAVA " gives spike and lava.
            string[] parts = (raw ?? "").Split(new[] { ',', ';', '\n' });
            List<string> ws = new List<string>();
            foreach (string p in parts)
            {
                string w = p.Trim().ToLowerInvariant();
                if (w.Length > 0) ws.Add(w);
            }
            return ws.ToArray();
        }

        private static void RefreshWords()
        {
            // Compares the setting with the last parsed string by value, so parsing happens only
            // after a change or after Reclassify nulled the cache.
            if (_hzRaw != HazardWords) { _hzRaw = HazardWords; _hz = Parse(_hzRaw); }
            if (_enRaw != EnemyWords)  { _enRaw = EnemyWords;  _en = Parse(_enRaw); }
            if (_grRaw != GroundWords) { _grRaw = GroundWords; _gr = Parse(_grRaw); }
        }

        private static bool HasAny(string text, string[] words)
        {
            // Ordinal test on text and words that are both already lower-case; an empty word list
            // never matches.
            foreach (string w in words) if (text.IndexOf(w, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        // Gathers the layer, tag, object names and game script types of a
        // collider, so the categories can be judged by the game's own names.
        private static string BuildText(Info i, out string layerName, out string[] types)
        {
            GameObject go = i.C.gameObject;
            // Text starts as "layer tag name" and then gains parent names and script type names.
            layerName = LayerMask.LayerToName(go.layer) ?? "";
            string tag = "";
            // A failure reading the tag leaves it empty instead of aborting the classification.
            try { tag = go.tag; } catch { }
            StringBuilder text = new StringBuilder();
            text.Append(layerName).Append(' ').Append(tag).Append(' ').Append(go.name);
            List<string> ts = new List<string>();
            // The collider often sits on a child; its parents' names and
            // scripts count too.
            Transform t = go.transform;
            // Walks the collider's object and up to two parents; at up == 0 the object's name is
            // already in the text, so only parents add their names.
            for (int up = 0; t != null && up < 3; up++)
            {
                if (up > 0) text.Append(' ').Append(t.name);
                Component[] comps = t.gameObject.GetComponents<Component>();
                for (int k = 0; k < comps.Length; k++)
                {
                    Component c = comps[k];
                    if (c == null) continue;
                    Type ct = c.GetType();
                    // Only types that Reflect.IsGameType accepts add their names, and only those
                    // on the collider's own object go into Types.
                    if (!Reflect.IsGameType(ct)) continue;
                    text.Append(' ').Append(ct.Name);
                    if (up == 0) ts.Add(ct.Name);
                }
                t = t.parent;
            }
            types = ts.ToArray();
            // Lower-cased once here so HasAny's ordinal search meets the lower-case word lists.
            return text.ToString().ToLowerInvariant();
        }

        private static bool IsTrigger(Info i)
        {
            // A missing trigger accessor makes the collider count as not a trigger.
            if (i.Is3D) return Phys.Trigger3D != null && Phys.Trigger3D(i.C);
            return Phys.Trigger2D != null && Phys.Trigger2D(i.C);
        }

        // These query the collider's own body, because a disabled Rigidbody
        // has the same physical consequence as a disabled collider.
        private static bool Simulated(Info i)
        {
            // 3D counts as simulated when the accessors are missing, the collider has no body, or
            // the body detects collisions.
            if (i.Is3D)
                return Phys.Body3D == null || Phys.DetectCollisions3D == null || Phys.Body3D(i.C) is var b3 && (b3 == null || Phys.DetectCollisions3D(b3));
            // 2D follows the same pattern: without accessors or without a body it is simulated,
            // otherwise the body's simulated flag decides.
            if (Phys.Body2D == null || Phys.Simulated2D == null) return true;
            object b = Phys.Body2D(i.C);
            return b == null || Phys.Simulated2D(b);
        }

        // True for a collider with a body: in 3D any body, in 2D one that is
        // not static.
        private static bool IsMoving(Info i)
        {
            if (i.Is3D)
            {
                object body3 = Phys.Body3D != null ? Phys.Body3D(i.C) : null;
                return body3 != null;
            }
            object body = Phys.Body2D != null ? Phys.Body2D(i.C) : null;
            if (body == null) return false;
            // Without the body type accessor, any 2D body counts as moving.
            if (Phys.BodyType == null) return true;
            return Phys.BodyType(body) != 2;        // RigidbodyType2D.Static == 2; 0 Dynamic, 1 Kinematic
        }

        private static void Classify(Info i)
        {
            // Marked first so a classification that throws is not picked up again from the queue;
            // the catch then sets Other.
            i.Classified = true;
            try
            {
                // Runs per collider but only parses when a word setting changed, so new words take
                // effect without a separate step.
                RefreshWords();
                string layerName;
                string[] types;
                // Example of the order: "SpikeWall" contains "spike" and is a hazard despite
                // "wall"; a non-static body named "platform" is an enemy because the body test
                // comes before the ground words; a trigger named "Floor" is ground because ground
                // words precede the trigger test.
                string text = BuildText(i, out layerName, out types);
                i.Layer = layerName;
                i.Types = types;
                // Categories are checked in priority order and the first one
                // that matches wins.
                if (HasAny(text, _hz)) i.Cat = HitCat.Hazard;
                else if (HasAny(text, _en)) i.Cat = HitCat.Enemy;
                else if (IsMoving(i)) i.Cat = HitCat.Enemy;
                else if (HasAny(text, _gr)) i.Cat = HitCat.Ground;
                else if (IsTrigger(i)) i.Cat = HitCat.Trigger;
                else i.Cat = HitCat.Ground; // a non-trigger solid is normally map geometry
            }
            catch (Exception e)
            {
                // An exception is the only way Classify yields Other.
                i.Cat = HitCat.Other;
                Plugin.Log.LogDebug("[Hitboxes] classify: " + e.Message);
            }
        }

        /// <summary>
        /// Classifies until the queue empties or the budget runs out; with a positive budget the
        /// first item always runs, since elapsed time starts below it.
        /// </summary>
        private static void ClassifyPending(int budgetMs)
        {
            if (Pending.Count == 0) return;
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            bool any = false;
            while (Pending.Count > 0 && sw.ElapsedMilliseconds < budgetMs)
            {
                Info i = Pending.Dequeue();
                if (i.C == null || i.Classified) continue;
                Classify(i);
                any = true;
            }
            // Recounts after real work, or when the queue ended up empty after dequeuing only
            // stale or already classified entries.
            if (any || Pending.Count == 0) RecountCategories();
        }

        private static string _lastError;
        /// <summary>
        /// Per-reason skip counters, reset at the start of each Draw and read by Report, so they
        /// describe the last repaint only.
        /// </summary>
        private static int _skipDisplay, _skipMissing, _skipInactive, _skipDisabled,
                           _skipPhysics, _skipError, _skipAttack, _skipEntity,
                           _skipConstance;
        /// <summary>
        /// Matches count every record with an entity hitbox handler, drawn or not; overrides count
        /// those drawn only because a cast is active.
        /// </summary>
        private static int _entityHitBoxesMatched, _castSimulationOverrides;

        private static void EnsureCastHook()
        {
            if (_castHookAttempted) return;
            _castHookAttempted = true;

            Type entityType = Phys.EntityHitBox2D;
            if (entityType == null) { _castHookStatus = "entity hitbox type not found"; return; }
            // Looks up the instance method taking exactly two bools, public or not; an overload
            // with other parameters is not patched.
            _castMethod = entityType.GetMethod("ExecuteHitBoxCast",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(bool), typeof(bool) }, null);
            if (_castMethod == null)
            {
                _castHookStatus = "ExecuteHitBoxCast not found";
                Plugin.Log.LogWarning("[Hitboxes] CConEntityHitBox.ExecuteHitBoxCast(bool, bool) not found; cast-active hitboxes cannot be shown");
                return;
            }

            try
            {
                // The prefix is found by its name through reflection, so renaming
                // TrackEntityHitBoxCast breaks this lookup.
                HarmonyMethod prefix = new HarmonyMethod(typeof(Hitboxes).GetMethod("TrackEntityHitBoxCast", BindingFlags.Static | BindingFlags.NonPublic));
                CastHarmony.Patch(_castMethod, prefix: prefix);
                _castHookStatus = "installed";
                Plugin.Log.LogInfo("[Hitboxes] tracking active CConEntityHitBox casts");
            }
            catch (Exception e)
            {
                // Clearing _castMethod keeps Shutdown from trying to unpatch something that was
                // never patched.
                _castMethod = null;
                _castHookStatus = "patch failed";
                Plugin.Log.LogError("[Hitboxes] failed to track CConEntityHitBox casts: " + e);
            }
        }

        /// <summary>
        /// Harmony passes the patched object as __instance; the prefix returns void, so the
        /// original cast always runs. Nothing is recorded while the overlay is off.
        /// </summary>
        private static void TrackEntityHitBoxCast(object __instance)
        {
            if (!Enabled) return;
            Component c = __instance as Component;
            if (c != null) ActiveCastFrames[c.GetInstanceID()] = Time.frameCount;
        }

        // A cast seen this frame or the previous one counts as active.
        private static bool IsActiveCast(Info i)
        {
            // Keyed by the handler's id, not the collider's; a cast recorded at frame 100 counts
            // on frames 100 and 101 but not 102.
            if (i.EntityHitBoxHandler == null) return false;
            int frame;
            return ActiveCastFrames.TryGetValue(i.EntityHitBoxHandler.GetInstanceID(), out frame) && Time.frameCount - frame <= 1;
        }

        private static void PruneActiveCasts()
        {
            if (ActiveCastFrames.Count == 0) return;
            // Keeps entries from the previous frame on, matching IsActiveCast's window; at frame
            // 102 an entry from frame 100 is removed.
            int oldest = Time.frameCount - 1;
            List<int> stale = new List<int>();
            foreach (KeyValuePair<int, int> kv in ActiveCastFrames) if (kv.Value < oldest) stale.Add(kv.Key);
            foreach (int id in stale) ActiveCastFrames.Remove(id);
        }

        public static void Shutdown()
        {
            // Removes only this instance's prefix and forgets the method; _castHookAttempted stays
            // set, so a later Refresh does not patch again.
            if (_castMethod != null)
            {
                try { CastHarmony.Unpatch(_castMethod, HarmonyPatchType.Prefix, CastHarmonyId); }
                catch (Exception e) { Plugin.Log.LogError("[Hitboxes] failed to remove cast tracking patch: " + e); }
                _castMethod = null;
            }
            ActiveCastFrames.Clear();
        }

        public static void Tick()
        {
            // Pruning runs before the enabled check; while disabled the table is emptied anyway.
            PruneActiveCasts();
            if (!Enabled) { ActiveCastFrames.Clear(); return; }
            float now = Time.realtimeSinceStartup;
            // realtimeSinceStartup keeps the 0.75 s rescan going while the game's time scale is
            // slowed or zero.
            if (now - _refreshAt > 0.75f)
            {
                _refreshAt = now;
                Refresh();
            }
            // A 2 ms budget spreads a large level's classification over many frames.
            ClassifyPending(2);
        }

        // For code that needs the complete, current picture and cannot wait
        // (the report).
        internal static void RefreshNow()
        {
            // An unbounded budget classifies the whole queue before returning, so this takes as
            // long as the queue needs.
            Refresh();
            ClassifyPending(int.MaxValue);
        }

        // ---- Drawing --------------------------------------------------

        // Immediate-mode drawing into the GUI pass.
        private static bool _useFallback;
        /// <summary>
        /// _n is the number of points waiting in _px, _py and _ok; _segments counts quads emitted
        /// this repaint against MaxSegments.
        /// </summary>
        private static int _n;
        private static int _segments;
        private const int MaxSegments = 80000;
        private static Color _color;
        private static Material _mat;
        /// <summary>
        /// The shader search runs once; if none is found, Draw uses the fallback for the rest of
        /// the session.
        /// </summary>
        private static bool _matTried;
        private static readonly List<FbSeg> Fallback = new List<FbSeg>();

        private static void EnsureMaterial()
        {
            if (_mat != null || _matTried) return;
            _matTried = true;
            // Shaders are tried in order and the first found is kept; the property sets are
            // best-effort, and a failure there still keeps the material.
            string[] names = { "Hidden/Internal-Colored", "Sprites/Default", "UI/Default", "GUI/Text Shader" };
            foreach (string n in names)
            {
                Shader s = Shader.Find(n);
                if (s == null) continue;
                Material m = new Material(s);
                // HideAndDontSave keeps the material out of the scene hierarchy and unsaved, and
                // it is not unloaded with the scene.
                m.hideFlags = HideFlags.HideAndDontSave;
                try
                {
                    m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                    m.SetInt("_ZWrite", 0);
                    m.SetInt("_ZTest", 8);
                }
                catch { }
                _mat = m;
                Plugin.Log.LogInfo("[Hitboxes] drawing with the shader " + n);
                return;
            }
            Plugin.Log.LogWarning("[Hitboxes] no usable shader found: using the slower IMGUI line fallback");
        }

        private static int _skipOffscreen;

        // Whether the projected bounds come near the camera's pixel rect. A
        // corner behind the camera keeps the collider.
        private static bool Visible(Bounds b)
        {
            // Relies on _vp and _pr set at the start of Draw; the extent of the four projected
            // corners is compared with the pixel rect widened by 40 px on every side.
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            Vector3 lo = b.min, hi = b.max;
            float z = b.center.z;
            // The bits of i pick the corner: bit 0 chooses x and bit 1 chooses y, giving (lo,lo),
            // (hi,lo), (lo,hi), (hi,hi), all at the centre depth.
            for (int i = 0; i < 4; i++)
            {
                float sx, sy;
                if (!Project((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, z, out sx, out sy)) return true;
                if (sx < minX) minX = sx; if (sx > maxX) maxX = sx;
                if (sy < minY) minY = sy; if (sy > maxY) maxY = sy;
            }
            const float kCullMargin = 40f;
            return maxX >= _pr.x - kCullMargin && minX <= _pr.x + _pr.width  + kCullMargin &&
                   maxY >= _pr.y - kCullMargin && minY <= _pr.y + _pr.height + kCullMargin;
        }

        // Map coordinates into screen pixels of the camera's pixel rect.
        private static Matrix4x4 _vp, _m;
        private static Rect _pr;
        private static float _widthPx;
        private static bool _flip;
        private static float _screenH;
        /// <summary>
        /// Point buffers start at 256 entries and double when full; they never shrink.
        /// </summary>
        private static float[] _px = new float[256], _py = new float[256];
        private static bool[] _ok = new bool[256];

        private static bool Project(float x, float y, float z, out float sx, out float sy)
        {
            // Multiplies (x, y, z, 1) by the view-projection, divides by w and maps -1..1 onto the
            // pixel rect, e.g. an NDC x of 0 on a rect at x 0 with width 1920 gives 960. A w at or
            // near zero or below is rejected.
            float px = _vp.m00 * x + _vp.m01 * y + _vp.m02 * z + _vp.m03;
            float py = _vp.m10 * x + _vp.m11 * y + _vp.m12 * z + _vp.m13;
            float wc = _vp.m30 * x + _vp.m31 * y + _vp.m32 * z + _vp.m33;
            if (wc <= 0.00001f) { sx = sy = 0; return false; }
            sx = _pr.x + (px / wc * 0.5f + 0.5f) * _pr.width;
            sy = _pr.y + (py / wc * 0.5f + 0.5f) * _pr.height;
            return true;
        }

        private static void PushWorld(float x, float y, float z)
        {
            if (_n == _px.Length)
            {
                int bigger = _n * 2;
                Array.Resize(ref _px, bigger);
                Array.Resize(ref _py, bigger);
                Array.Resize(ref _ok, bigger);
            }
            float sx, sy;
            // A failed projection is stored as not ok with (0, 0), which Flush treats as a break
            // in the line.
            _ok[_n] = Project(x, y, z, out sx, out sy);
            _px[_n] = sx;
            _py[_n] = sy;
            _n++;
        }

        private static void PushLocal(float lx, float ly)
        {
            // Transforms a local XY point with z = 0 by _m, which Draw sets to the collider's
            // localToWorldMatrix before each shape.
            PushWorld(_m.m00 * lx + _m.m01 * ly + _m.m03, _m.m10 * lx + _m.m11 * ly + _m.m13, _m.m20 * lx + _m.m21 * ly + _m.m23);
        }

        // A straight quad between two screen points, with a width of _widthPx.
        // GL.LINES would draw at one pixel regardless of the zoom.
        private static void Seg(float x0, float y0, float x1, float y1)
        {
            float dx = x1 - x0, dy = y1 - y0;
            float len = Mathf.Sqrt(dx * dx + dy * dy);
            // Segments under 0.01 px are dropped, which also keeps the division by len below from
            // reaching zero.
            if (len < 0.01f) return;
            if (_segments >= MaxSegments) return; // bound a pathological bounds box
            _segments++;
            // The fallback stores endpoints before flip and width handling; DrawFallback applies
            // its own flip with Screen.height.
            if (_useFallback)
            {
                Fallback.Add(new FbSeg { X0 = x0, Y0 = y0, X1 = x1, Y1 = y1, C = _color });
                return;
            }
            // Converts Project's bottom-up y to the top-down pixel matrix of the GUI pass; dy is
            // recomputed so the direction follows.
            if (_flip) { y0 = _screenH - y0; y1 = _screenH - y1; dy = y1 - y0; }
            float hw = _widthPx * 0.5f;
            float ux = dx / len, uy = dy / len;
            // extend by half the width at the ends so the corners of a path
            // join instead of leaving a notch
            x0 -= ux * hw; y0 -= uy * hw;
            x1 += ux * hw; y1 += uy * hw;
            // (nx, ny) is the direction turned 90 degrees and scaled to half the width; a
            // horizontal segment of width 4 gives nx 0 and ny 2, and the four vertices go round
            // the quad in order.
            float nx = -uy * hw, ny = ux * hw;
            GL.Vertex3(x0 + nx, y0 + ny, 0);
            GL.Vertex3(x1 + nx, y1 + ny, 0);
            GL.Vertex3(x1 - nx, y1 - ny, 0);
            GL.Vertex3(x0 - nx, y0 - ny, 0);
        }

        // Joins consecutive points; a point that did not project breaks the line.
        private static void Flush(bool closed)
        {
            for (int i = 0; i + 1 < _n; i++)
                if (_ok[i] && _ok[i + 1]) Seg(_px[i], _py[i], _px[i + 1], _py[i + 1]);
            // Closing needs at least three points, so a two-point path is not drawn back over
            // itself.
            if (closed && _n > 2 && _ok[_n - 1] && _ok[0])
                Seg(_px[_n - 1], _py[_n - 1], _px[0], _py[0]);
            // Resets the buffer so the next shape starts empty.
            _n = 0;
        }

        private static void LoadPaths(Info i, float now)
        {
            // Stamped first, so a failing read is not retried for 2 s; paths read before an
            // exception are still kept.
            i.PathsAt = now;
            List<Vector2[]> paths = new List<Vector2[]>();
            try
            {
                if (i.Kind == 4)
                {
                    int count = Phys.PolygonPathCount(i.C);
                    for (int p = 0; p < count; p++)
                    {
                        Vector2[] path = Phys.PolygonPath(i.C, p);
                        // Paths under two points are dropped because they form no segment.
                        if (path != null && path.Length > 1) paths.Add(path);
                    }
                }
                else if (i.Kind == 5)
                {
                    Vector2[] points = Phys.EdgePoints(i.C);
                    if (points != null && points.Length > 1) paths.Add(points);
                }
                else if (i.Kind == 6)
                {
                    int count = Phys.CompositePathCount(i.C);
                    for (int p = 0; p < count; p++)
                    {
                        int points = Phys.CompositePointCount(i.C, p);
                        if (points < 2) continue;
                        // The composite accessor fills a caller-allocated array sized by the point
                        // count.
                        Vector2[] path = new Vector2[points];
                        Phys.CompositePath(i.C, p, path);
                        paths.Add(path);
                    }
                }
            }
            catch (Exception e)
            {
                // Kept for the report's "Last problem" line.
                _lastError = "geometry of " + i.C.name + ": " + e.Message;
            }
            i.Paths = paths.ToArray();
        }

        private static void EmitShape(Info i, Bounds b, float now)
        {
            // The offset applies to 2D shapes only and is added in local space before the
            // transform.
            Vector2 off = Phys.Offset != null && !i.Is3D ? Phys.Offset(i.C) : new Vector2(0f, 0f);
            switch (i.Kind)
            {
                case 1:
                {
                    // Corners are in local space, so the transform's rotation and scale apply;
                    // size (2, 1) with offset (0, 0.5) gives corners from (-1, 0) to (1, 1).
                    Vector2 size = Phys.BoxSize(i.C);
                    float hx = size.x * 0.5f, hy = size.y * 0.5f;
                    PushLocal(off.x - hx, off.y - hy);
                    PushLocal(off.x + hx, off.y - hy);
                    PushLocal(off.x + hx, off.y + hy);
                    PushLocal(off.x - hx, off.y + hy);
                    Flush(true);
                    break;
                }
                case 2:
                {
                    // The centre is transformed, then a 28-point circle is drawn in world XY with
                    // the radius scaled by the larger axis scale: r 0.5 with scale (2, 3) gives
                    // 1.5.
                    float r = Phys.CircleRadius(i.C);
                    float scaleX = Mathf.Sqrt(_m.m00 * _m.m00 + _m.m10 * _m.m10 + _m.m20 * _m.m20);
                    float scaleY = Mathf.Sqrt(_m.m01 * _m.m01 + _m.m11 * _m.m11 + _m.m21 * _m.m21);
                    float radius = r * Mathf.Max(scaleX, scaleY);
                    float cx = _m.m00 * off.x + _m.m01 * off.y + _m.m03;
                    float cy = _m.m10 * off.x + _m.m11 * off.y + _m.m13;
                    float cz = _m.m20 * off.x + _m.m21 * off.y + _m.m23;
                    for (int k = 0; k < 28; k++)
                    {
                        float ang = k * (2f * Mathf.PI / 28f);
                        PushWorld(cx + Mathf.Cos(ang) * radius, cy + Mathf.Sin(ang) * radius, cz);
                    }
                    Flush(true);
                    break;
                }
                case 3:
                {
                    Vector2 size = Phys.CapsuleSize(i.C);
                    // Only a direction value of 1 is read as horizontal; any other value or a
                    // missing accessor gives vertical.
                    bool horizontal = Phys.CapsuleDirection != null && Phys.CapsuleDirection(i.C) == 1;
                    // Radius is half the narrow side and half is the half-length of the straight
                    // part, never negative: a vertical size (1, 3) gives radius 0.5 and half 1.
                    float radius = (horizontal ? size.y : size.x) * 0.5f;
                    float half = Mathf.Max(0f, (horizontal ? size.x : size.y) * 0.5f - radius);
                    // Eleven points trace the top cap from left (angle pi) to right (0), then
                    // eleven the bottom cap from right (2 pi) to left (pi), so closing the loop
                    // adds both straight sides.
                    for (int k = 0; k <= 10; k++)
                    {
                        float ang = Mathf.PI - k * (Mathf.PI / 10f);
                        CapsulePoint(off, horizontal, Mathf.Cos(ang) * radius, half + Mathf.Sin(ang) * radius);
                    }
                    for (int k = 0; k <= 10; k++)
                    {
                        float ang = 2f * Mathf.PI - k * (Mathf.PI / 10f);
                        CapsulePoint(off, horizontal, Mathf.Cos(ang) * radius, -half + Mathf.Sin(ang) * radius);
                    }
                    Flush(true);
                    break;
                }
                case 4:
                case 5:
                case 6:
                {
                    // Outlines are cached and read again every 2 s so changed polygon or composite
                    // points show up; edges (kind 5) are left open.
                    if (i.Paths == null || now - i.PathsAt > 2f) LoadPaths(i, now);
                    foreach (Vector2[] path in i.Paths)
                    {
                        for (int k = 0; k < path.Length; k++) PushLocal(path[k].x + off.x, path[k].y + off.y);
                        Flush(i.Kind != 5);
                    }
                    break;
                }
                default:
                {
                    // Kind 0 draws the world-space axis-aligned bounds at their centre depth,
                    // without using the transform.
                    Vector3 lo = b.min, hi = b.max;
                    float z = b.center.z;
                    PushWorld(lo.x, lo.y, z);
                    PushWorld(hi.x, lo.y, z);
                    PushWorld(hi.x, hi.y, z);
                    PushWorld(lo.x, hi.y, z);
                    Flush(true);
                    break;
                }
            }
        }

        private static void CapsulePoint(Vector2 off, bool horizontal, float x, float y)
        {
            // For a horizontal capsule the x and y roles swap, laying the vertical construction on
            // its side.
            if (horizontal) PushLocal(off.x + y, off.y + x);
            else PushLocal(off.x + x, off.y + y);
        }

        public static void Draw()
        {
            if (!Enabled) return;
            Event ev = Event.current;
            // OnGUI also runs for layout and input events; drawing only on Repaint keeps each
            // frame to one pass.
            if (ev == null || ev.type != EventType.Repaint) return;
            Camera cam = ZoomView.Target;
            if (cam == null) return;
            bool begun = false;
            try
            {
                EnsureMaterial();
                _useFallback = _mat == null;
                Fallback.Clear();
                _segments = 0;
                Drawn = 0;
                _skipDisplay = _skipMissing = _skipInactive = _skipDisabled = _skipPhysics = _skipError = 0;
                _skipAttack = _skipEntity = _skipConstance = _skipOffscreen = _entityHitBoxesMatched = _castSimulationOverrides = 0;
                _flip = FlipY;
                _screenH = Screen.height;
                _vp = ZoomView.ViewProj(cam);
                _pr = cam.pixelRect;
                // Width scales with the zoom factor: width 2 at factor 1.5 gives 3 px quads.
                _widthPx = Width * ZoomView.Factor;
                float now = Time.realtimeSinceStartup;
                if (!_useFallback)
                {
                    GL.PushMatrix();
                    // Marks that a matrix was pushed and GL.Begin is open, so the finally block
                    // closes them even when drawing throws.
                    begun = true;
                    GL.LoadPixelMatrix();
                    _mat.SetPass(0);
                    GL.Begin(GL.QUADS);
                }
                List<Info> list = _list;
                for (int k = 0; k < list.Count; k++)
                {
                    Info i = list[k];
                    if (i.EntityHitBoxHandler != null) _entityHitBoxesMatched++;
                    // Cheapest checks come first, and each skip increments exactly one counter, so
                    // drawn plus all skip counters equals the list size.
                    if (i.Skip || !i.Classified || !Shown(i.Cat)) { _skipDisplay++; continue; }
                    if (i.C == null || i.Tr == null) { _skipMissing++; continue; }
                    try
                    {
                        if (!i.C.gameObject.activeInHierarchy) { _skipInactive++; continue; }
                        bool enabled = i.Is3D
                            ? Phys.Enabled3D == null || Phys.Enabled3D(i.C)
                            : Phys.Enabled2D == null || Phys.Enabled2D(i.C);
                        if (!enabled) { _skipDisabled++; continue; }
                        bool activeCast = IsActiveCast(i);
                        bool simulated = Simulated(i);
                        // A collider whose physics is off is still drawn while its entity hitbox
                        // has a cast this frame or last.
                        if (!simulated && !activeCast) { _skipPhysics++; continue; }
                        // The game's attack and entity switches are checked only when the handler
                        // and accessor exist, and an active cast does not override them.
                        if (i.AttackHandler != null && Phys.AttackCollisionEnabled != null && !Phys.AttackCollisionEnabled(i.AttackHandler))
                        {
                            _skipAttack++;
                            continue;
                        }
                        if (i.EntityHitBoxHandler != null && Phys.EntityHitBoxEnabled != null && !Phys.EntityHitBoxEnabled(i.EntityHitBoxHandler))
                        {
                            _skipEntity++;
                            continue;
                        }
                        // Counts as simulated when there is no entity handler or no accessor for
                        // it.
                        bool gameSimulated = i.EntityHitBoxHandler == null || Phys.ConstanceColliderSimulated == null
                                             || Phys.ConstanceColliderSimulated(i.EntityHitBoxHandler);
                        if (!gameSimulated && !activeCast) { _skipConstance++; continue; }
                        if (activeCast && (!simulated || !gameSimulated)) _castSimulationOverrides++;
                        // A missing bounds accessor gives a zero-size box at the origin, which
                        // Visible then judges by that single point.
                        Bounds bounds = i.Is3D
                            ? (Phys.Bounds3D != null ? Phys.Bounds3D(i.C) : default(Bounds))
                            : (Phys.Bounds2D != null ? Phys.Bounds2D(i.C) : default(Bounds));
                        if (!Visible(bounds)) { _skipOffscreen++; continue; }
                        _color = Colours[(int)i.Cat];
                        if (!_useFallback) GL.Color(_color);
                        // PushLocal and the circle code read _m, and the buffer must start empty
                        // for this shape.
                        _m = i.Tr.localToWorldMatrix;
                        _n = 0;
                        EmitShape(i, bounds, now);
                        Drawn++;
                    }
                    catch (Exception e)
                    {
                        _skipError++;
                        // Drops any points a failed shape left half-pushed.
                        _n = 0;
                        _lastError = e.GetType().Name + ": " + e.Message;
                        Plugin.Log.LogDebug("[Hitboxes] " + e.Message);
                    }
                }
                // _lastError is never reset per frame, so this note only appears when no other
                // problem has been recorded.
                if (_segments >= MaxSegments && _lastError == null)
                    _lastError = "more than " + MaxSegments + " line segments: the rest is not drawn";
            }
            catch (Exception e)
            {
                _lastError = e.GetType().Name + ": " + e.Message;
                Plugin.Log.LogDebug("[Hitboxes] draw: " + e);
            }
            finally
            {
                if (begun)
                {
                    GL.End();
                    GL.PopMatrix();
                }
            }
            // The fallback draws after the GL block has closed, using the segments collected
            // during the loop.
            if (_useFallback) DrawFallback();
        }

        private static void DrawFallback()
        {
            Matrix4x4 matrix = GUI.matrix;
            Color colour = GUI.color;
            // At most 1500 segments are drawn; each one restores the saved GUI.matrix before
            // rotating, so rotations do not accumulate.
            int count = Math.Min(Fallback.Count, 1500);
            float h = Screen.height;
            for (int k = 0; k < count; k++)
            {
                FbSeg s = Fallback[k];
                float x0 = s.X0, y0 = h - s.Y0, x1 = s.X1, y1 = h - s.Y1;
                float dx = x1 - x0, dy = y1 - y0;
                float len = Mathf.Sqrt(dx * dx + dy * dy);
                GUI.matrix = matrix;
                GUIUtility.RotateAroundPivot(Mathf.Atan2(dy, dx) * Mathf.Rad2Deg, new Vector2(x0, y0));
                GUI.color = s.C;
                // The rectangle starts at the first point, runs len long and _widthPx thick around
                // the line, and is rotated about that point.
                GUI.DrawTexture(new Rect(x0, y0 - _widthPx * 0.5f, len, _widthPx), Texture2D.whiteTexture);
            }
            GUI.matrix = matrix;
            GUI.color = colour;
        }

        public static string LastError { get { return _lastError; } }

        // ---- Report ---------------------------------------------------

        private static bool IsInHierarchy(Transform item, Transform root)
        {
            // True when root is the item itself or one of its ancestors.
            for (Transform t = item; t != null; t = t.parent) if (t == root) return true;
            return false;
        }

        private static string TransformPath(Transform transform)
        {
            List<string> names = new List<string>();
            // An object Hitbox under Body under Root gives "Root/Body/Hitbox".
            for (Transform t = transform; t != null; t = t.parent) names.Add(t.name);
            names.Reverse();
            return string.Join("/", names.ToArray());
        }

        public static string Report()
        {
            // Counts and skip figures come from the last Classify and Draw; RefreshNow before this
            // gives a current list.
            StringBuilder sb = new StringBuilder();
            int n2 = 0, n3 = 0;
            // The 2D and 3D totals cover every listed collider, including skipped and unclassified
            // ones, unlike the tables below.
            foreach (Info i in _list) if (i.Is3D) n3++; else n2++;
            sb.Append("Hitboxes: ").Append(_list.Count).Append(" colliders (2D ").Append(n2).Append(", 3D ").Append(n3)
              .Append("), ").Append(Drawn).Append(" drawn last frame");
            if (Phys.Collider2D == null && Phys.Collider3D == null) sb.Append("  [no physics types found]");
            sb.AppendLine();
            for (int k = 0; k < 5; k++)
                sb.Append("  ").Append(ColourNames[k]).Append("  ").Append(Names[k]).Append(": ").Append(Counts[k]).AppendLine();
            sb.Append("Last-frame skips: options ").Append(_skipDisplay).Append(", missing ").Append(_skipMissing)
              .Append(", inactive ").Append(_skipInactive).Append(", disabled ").Append(_skipDisabled)
              .Append(", physics ").Append(_skipPhysics).Append(", attack ").Append(_skipAttack)
              .Append(", entity ").Append(_skipEntity).Append(", Constance simulation ").Append(_skipConstance)
              .Append(", off-screen ").Append(_skipOffscreen).Append(", errors ").Append(_skipError)
              .Append("; exact entity-hitbox matches ").Append(_entityHitBoxesMatched)
              .Append(", cast simulation overrides ").Append(_castSimulationOverrides).AppendLine();
            sb.Append("Attack-cast tracking: ").Append(_castHookStatus).AppendLine();

            Dictionary<string, int[]> layers = new Dictionary<string, int[]>();
            Dictionary<string, int[]> types = new Dictionary<string, int[]>();
            foreach (Info i in _list)
            {
                if (!i.Classified || i.Skip) continue;
                string layer = string.IsNullOrEmpty(i.Layer) ? "(unnamed layer)" : i.Layer;
                int[] row;
                // Each row holds one count per category index.
                if (!layers.TryGetValue(layer, out row)) layers[layer] = row = new int[5];
                row[(int)i.Cat]++;
                // A collider adds one to every script type entry on its object, so a type table
                // can sum to more than the colliders.
                foreach (string t in i.Types)
                {
                    if (!types.TryGetValue(t, out row)) types[t] = row = new int[5];
                    row[(int)i.Cat]++;
                }
            }
            AppendTable(sb, "Layers", layers, 14);
            AppendTable(sb, "Script types on the collider's object", types, 16);

            Transform player = PlayerLocator.Get();
            int matched = 0;
            foreach (Info i in _list)
            {
                if (i.EntityHitBoxHandler == null) continue;
                // The heading is written on the first handler only, so the section is absent when
                // there are none.
                if (matched++ == 0) sb.AppendLine("Exact entity hitboxes (* = player hierarchy):");
                try
                {
                    bool inPlayer = player != null && IsInHierarchy(i.C.transform, player);
                    bool colliderOn = Phys.Enabled2D == null || Phys.Enabled2D(i.C);
                    bool entityOn = Phys.EntityHitBoxEnabled == null || Phys.EntityHitBoxEnabled(i.EntityHitBoxHandler);
                    string simulated = Phys.ConstanceColliderSimulated == null
                        ? "unknown"
                        : Phys.ConstanceColliderSimulated(i.EntityHitBoxHandler).ToString();
                    Bounds bounds = Phys.Bounds2D != null ? Phys.Bounds2D(i.C) : default(Bounds);
                    sb.Append("  ").Append(inPlayer ? "* " : "  ").Append(TransformPath(i.C.transform))
                      .Append(": collider=").Append(colliderOn).Append(", entity=").Append(entityOn)
                      .Append(", simulated=").Append(simulated).Append(", cast active=").Append(IsActiveCast(i))
                      .Append(", center=").Append(bounds.center).AppendLine();
                }
                catch (Exception e)
                {
                    // A failing lookup still lists the collider's path with the exception type.
                    sb.Append("  ").Append(TransformPath(i.C.transform)).Append(": error=").Append(e.GetType().Name).AppendLine();
                }
            }
            if (_lastError != null) sb.AppendLine("Last problem: " + _lastError);
            // TrimEnd removes the final line break.
            return sb.ToString().TrimEnd();
        }

        private static void AppendTable(StringBuilder sb, string title, Dictionary<string, int[]> map, int max)
        {
            List<KeyValuePair<string, int[]>> rows = new List<KeyValuePair<string, int[]>>(map);
            // Rows are sorted by total, largest first; only non-zero colours are printed, and 20
            // layers with max 14 end with "... 6 more".
            rows.Sort((a, b) => Sum(b.Value).CompareTo(Sum(a.Value)));
            sb.AppendLine(title + " (colour counts):");
            for (int r = 0; r < rows.Count && r < max; r++)
            {
                List<string> cells = new List<string>();
                for (int k = 0; k < 5; k++)
                    if (rows[r].Value[k] > 0) cells.Add(ColourNames[k] + " " + rows[r].Value[k]);
                sb.AppendLine("  " + rows[r].Key + ": " + string.Join(", ", cells.ToArray()));
            }
            if (rows.Count > max) sb.AppendLine("  ... " + (rows.Count - max) + " more");
        }

        private static int Sum(int[] values)
        {
            // Row total used as the sort key.
            int total = 0;
            foreach (int v in values) total += v;
            return total;
        }
    }
}
