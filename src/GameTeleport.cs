/*
 * Warps by the game's own means: ToLevel loads the level that holds a room, named from the
 * LevelNameTemplate setting or worked out from the loaded scenes, and Tick finishes the warp once
 * the load is done, placing the player on a known warp point for that room. Also holds the small
 * helpers other parts share: Where turns an exception into one line, and FindRegistryType /
 * GenericGet find the game's scene registry and its generic Get<T>().
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ConstanceDebug
{
    internal static class GameTeleport
    {
        private static AsyncOperation _load;
        private static string _id, _level;

        /// <summary>True while a level load started by ToLevel runs.</summary>
        public static bool Busy { get { return _load != null; } }

        /// <summary>
        /// Starts loading the level of room id. Returns false, with the reason, when no level name
        /// is found or the game cannot load it.
        /// </summary>
        public static bool ToLevel(string id, string label, out string reason)
        {
            string level = LevelName(id);
            if (level == null)
            {
                reason = "no level name for " + id + " (set LevelNameTemplate, e.g. Prod_{id})";
                return false;
            }
            if (!Application.CanStreamedLevelBeLoaded(level))
            {
                reason = "the game has no level " + level;
                return false;
            }
            _load = SceneManager.LoadSceneAsync(level);
            Rooms.StartReapply(new Vector3(), 0);   // an earlier warp's re-apply window would pin the player in the old room
            _id = id;
            _level = level;
            reason = "Loading level " + level + (string.IsNullOrEmpty(label) ? "" : " (" + label + ")");
            return true;
        }

        /// <summary>
        /// The template with {id} replaced; with an empty template, the name of a loaded scene
        /// that holds a room id, with that id swapped for this one ("Prod_P01" -> "Prod_V01").
        /// </summary>
        private static string LevelName(string id)
        {
            string template = Features.LevelNameTemplateE.Value;
            if (!string.IsNullOrEmpty(template)) return template.Replace("{id}", id);
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene s = SceneManager.GetSceneAt(i);
                string old = Rooms.IdFromText(s.name);
                if (!s.isLoaded || old == null) continue;
                int at = s.name.IndexOf(old, StringComparison.OrdinalIgnoreCase);
                return s.name.Substring(0, at) + id + s.name.Substring(at + old.Length);
            }
            return null;
        }

        /// <summary>
        /// Each Update: once the load is done, a known warp point for the room places the player,
        /// then the after-teleport steps run without a replay, since the load was the room change.
        /// </summary>
        public static void Tick()
        {
            if (_load == null || !_load.isDone) return;
            _load = null;
            string how = "";
            WarpPoint p;
            Transform player = PlayerLocator.Get();
            if (Warps.Points.TryGetValue(_id, out p) && player != null)
            {
                var pos = new Vector3(p.X, p.Y, p.Z);
                Warps.Teleport(player, pos);
                Rooms.StartReapply(pos);
                how = " at the " + (p.Auto ? "learned entry point" : "saved point");
            }
            string note = Rooms.AfterTeleport(null, null, null, null, false);
            Warps.Status = "Arrived in " + _level + how + (note.Length > 0 ? "  [" + note + "]" : "");
        }

        /// <summary>"Type: message (in Class.Method)" from the innermost stack frame.</summary>
        public static string Where(Exception e)
        {
            var frames = new System.Diagnostics.StackTrace(e, false).GetFrames();
            MethodBase m = frames != null && frames.Length > 0 ? frames[0].GetMethod() : null;
            return e.GetType().Name + ": " + e.Message
                + (m == null ? "" : " (in " + (m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name + ")");
        }

        /// <summary>
        /// The type the CollectMethod setting starts with (the longest dotted prefix that names a
        /// type), else the first game type with SceneRegistry in its name, else null.
        /// </summary>
        public static Type FindRegistryType()
        {
            string[] parts = (Features.CollectMethodE.Value ?? "").Split('.');
            for (int n = parts.Length; n > 0; n--)
            {
                Type t = Reflect.FindType(string.Join(".", parts, 0, n));
                if (t != null) return t;
            }
            return Reflect.GameTypes.FirstOrDefault(t => t.Name.Contains("SceneRegistry"));
        }

        /// <summary>
        /// The generic method definition Get&lt;T&gt;() with no parameters on rt or its bases,
        /// static or not, of any visibility; null when there is none.
        /// </summary>
        public static MethodInfo GenericGet(Type rt)
        {
            for (Type c = rt; c != null; c = c.BaseType)
            {
                MethodInfo m = c.GetMethods(Reflect.Declared).FirstOrDefault(x => x.Name == "Get"
                    && x.IsGenericMethodDefinition && x.GetGenericArguments().Length == 1 && x.GetParameters().Length == 0);
                if (m != null) return m;
            }
            return null;
        }
    }
}
