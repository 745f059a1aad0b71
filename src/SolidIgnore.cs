/*
 * Records every pair of player and world colliders it has told Physics2D to ignore, so that
 * turning noclip off re-enables exactly those pairs. Refresh may be called repeatedly. It drops
 * pairs that hold destroyed colliders and collects the player's enabled non-trigger colliders. It
 * then adds an ignore for each new pairing with an enabled non-trigger collider outside the
 * player's hierarchy. RestoreAll reverses the recorded pairs and empties both collections, so the
 * next Refresh starts over.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ConstanceDebug
{
    /// <summary>
    /// Per-collider solid noclip: IgnoreCollision between the player's physical colliders and
    /// every other physical collider, so the player passes through walls but keeps hitboxes,
    /// triggers and all game state (unlike body-off noclip, which switches off everything).
    ///
    /// Physics2D/Collider2D via reflection - no Physics module reference, same rule as
    /// everywhere else. Pairs are recorded for an exact restore.
    /// </summary>
    internal static class SolidIgnore
    {
        /// <summary>
        /// Each entry is {player collider, other collider}, in the argument order passed to
        /// IgnoreCollision.
        /// </summary>
        private static readonly List<Component[]> Pairs = new List<Component[]>();
        /// <summary>
        /// Packed instance-id keys of pairs already ignored, so repeated Refresh calls skip them.
        /// </summary>
        private static readonly HashSet<long> Seen = new HashSet<long>();

        private static Type _colType;
        private static MethodInfo _ignore;
        private static PropertyInfo _isTrigger;
        /// <summary>
        /// _initDone makes the reflection lookup run once; _ok holds its result and also gates
        /// RestoreAll.
        /// </summary>
        private static bool _initDone, _ok;

        public static int Count { get { return Pairs.Count; } }

        private static bool Init()
        {
            if (_initDone)
                return _ok;
            _initDone = true;
            try
            {
                _colType = Type.GetType("UnityEngine.Collider2D, UnityEngine.Physics2DModule");
                Type phys = Type.GetType("UnityEngine.Physics2D, UnityEngine.Physics2DModule");
                if (_colType == null || phys == null)
                    return false;
                _ignore = phys.GetMethod("IgnoreCollision", new Type[] { _colType, _colType, typeof(bool) });
                _isTrigger = _colType.GetProperty("isTrigger");
                // isTrigger is required because IsSolid reads it on every candidate collider.
                _ok = _ignore != null && _isTrigger != null;
            }
            catch { _ok = false; }
            return _ok;
        }

        private static bool IsSolid(Component c)
        {
            // A component that is not a Behaviour, or is disabled, never counts as solid.
            Behaviour b = c as Behaviour;
            if (b == null || !b.enabled)
                return false;
            // An exception while reading isTrigger counts as not solid.
            try { return !(bool)_isTrigger.GetValue(c, null); }
            catch { return false; }
        }

        /// <summary>Ignores collision between the player's solid colliders and all other
        /// solid colliders in the scene.</summary>
        public static void Refresh(Transform player)
        {
            if (!Init())
                return;
            try
            {
                // colliders that got destroyed in the meantime must not be passed to
                // IgnoreCollision - it would throw on the destroyed native object
                Pairs.RemoveAll(p => p[0] == null || p[1] == null);

                var mine = new List<Component>();
                foreach (Component c in player.GetComponentsInChildren(_colType))
                    if (IsSolid(c))
                        mine.Add(c);
                // With no solid player colliders there is nothing to pair, so the scene scan is
                // skipped.
                if (mine.Count == 0)
                    return;

                // all loaded colliders; only the solid ones get pairs
                UnityEngine.Object[] all = UnityEngine.Object.FindObjectsByType(_colType, FindObjectsSortMode.None);
                foreach (UnityEngine.Object o in all)
                {
                    Component c = o as Component;
                    // IsChildOf is also true for the player itself, so the player's own colliders
                    // are never paired with each other.
                    if (c == null || c.transform.IsChildOf(player) || !IsSolid(c))
                        continue;
                    foreach (Component m in mine)
                    {
                        // pack both instance ids into one key
                        long key = ((long)m.GetInstanceID() << 32) ^ (uint)c.GetInstanceID();
                        if (!Seen.Add(key))
                            continue;
                        // The key is added before Invoke, so if Invoke throws, that pair is marked
                        // seen without being recorded, and the rest of this Refresh is abandoned.
                        _ignore.Invoke(null, new object[] { m, c, true });
                        Pairs.Add(new Component[] { m, c });
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Ignore solids: " + e.Message);
            }
        }

        /// <summary>Undo every pair (noclip off or mode change).</summary>
        public static void RestoreAll()
        {
            // Skipped when Init never succeeded, since _ignore is null in that case.
            if (_ok)
            {
                foreach (Component[] p in Pairs)
                {
                    // a pair may hold destroyed colliders (scene unload) - re-enabling
                    // collision on those throws on their destroyed native objects
                    if (p[0] == null || p[1] == null)
                        continue;
                    try { _ignore.Invoke(null, new object[] { p[0], p[1], false }); }
                    catch { }
                }
            }
            Pairs.Clear();
            // Clearing Seen lets a later Refresh ignore the same pairs again.
            Seen.Clear();
        }
    }
}
