/*
 * Caches the player's Transform and, while nothing is found, re-runs the search at most twice per
 * second. Find tries the configured setting, then the "Player" tag, then the health binding's root
 * object. It records in Source which step succeeded, so the status text can show it. Reset clears
 * both the cache and the throttle.
 */
using UnityEngine;

namespace ConstanceDebug
{
    /// <summary>
    /// Finds the root of the player object as a Transform, for noclip, warping and the other
    /// tools that move or pass the player.
    ///
    /// Order: explicit "Namespace.Type[member]" setting > GameObject tagged "Player" >
    /// health-binding fallback. The result is cached and re-resolved lazily; a destroyed
    /// transform (scene change) drops the cache.
    /// </summary>
    internal static class PlayerLocator
    {
        private static Transform _cached;
        /// <summary>
        /// Real time before which a failed search is not retried.
        /// </summary>
        private static float _next;

        public static void Reset()
        {
            _cached = null;
            _next = 0f;
        }

        public static Transform Get()
        {
            if (_cached != null)   // (Object)null == destroyed too
                return _cached;
            // Real time is used, so the throttle still works when the game's time scale is zero.
            if (Time.realtimeSinceStartup < _next)
                return null;
            // Example: a failed search at t=10.0 makes every call return null until t=10.5.
            _next = Time.realtimeSinceStartup + 0.5f;
            _cached = Find();
            return _cached;
        }

        private static Transform Find()
        {
            // A missing config entry reads as empty and skips this step.
            string spec = Features.PlayerObjectE != null ? Features.PlayerObjectE.Value : "";
            if (!string.IsNullOrWhiteSpace(spec))
            {
                Transform t = FromSpec(spec.Trim());
                if (t != null)
                {
                    Source = "setting";
                    return t;
                }
            }

            // finding via GameObject.FindWithTag raises UnityException when the tag is not
            // defined - that must mean "fall through", not "keep looking"
            try
            {
                GameObject go = GameObject.FindWithTag("Player");
                if (go != null)
                {
                    Source = "tag 'Player'";
                    return go.transform;
                }
            }
            catch { }

            // The cast yields null for a root object that is null or not a Component.
            Component c = Features.Health.RootObject as Component;
            if (c != null)
            {
                Source = "health binding";
                return c.transform;
            }
            Source = "not found";
            return null;
        }

        private static Transform FromSpec(string spec)
        {
            // "Namespace.Type" or "Namespace.Type[member]"
            string member = null;
            // Example: "Game.Player[Instance]" gives lb=11 and rb=20, so the member is "Instance"
            // and the type name is "Game.Player". A bracket at index 0 or an unmatched bracket
            // leaves the whole string as the type name.
            int lb = spec.IndexOf('['), rb = spec.IndexOf(']');
            if (lb > 0 && rb > lb)
            {
                member = spec.Substring(lb + 1, rb - lb - 1);
                spec = spec.Substring(0, lb);
            }
            var type = Reflect.FindType(spec);
            if (type == null)
                return null;
            // The returned object is accepted only if it is a Component or a GameObject; anything
            // else gives null.
            object obj = Reflect.Instance(type, member);
            var comp = obj as Component;
            if (comp != null)
                return comp.transform;
            var go = obj as GameObject;
            return go != null ? go.transform : null;
        }

        /// <summary>
        /// Rewritten on every search and kept unchanged while the cached Transform is still valid.
        /// </summary>
        public static string Source = "not found";
    }
}
