/*
 * Moves the player to rooms named by short ids and keeps what is needed to do it again. Rooms
 * reads the current room value, pulls the id out of text, and replays the recorded room-change
 * call, optionally with a different destination object; Record is fed each observed call and bumps
 * Calls. Warps keeps a per-id table of positions and of the call that led to each room, saved to a
 * text file, and learns both once a second from AutoLearnTick, which Rooms.LateTick drives. Warp
 * tries the game teleport first and otherwise places the player, runs AfterTeleport, then opens a
 * re-apply window in which LateTick keeps pinning the player to the target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ConstanceDebug {

    /// <summary>What the game was asked to do most recently when you walked through a door.</summary>
    internal static class Rooms {
        /// <summary>
        /// Object the last observed room-change call ran on; replayed when a warp has no learned
        /// call for its target.
        /// </summary>
        public static object   LastInstance;
        public static object[] LastArgs;
        public static int      Calls;

        /// <summary>
        /// Stores a copy of the argument array, so later changes to the caller's array leave the
        /// recording alone, though the elements themselves are shared. Calls grows on every record,
        /// and Warps.AutoLearnTick compares it with its own counter to tell a new crossing from one
        /// already linked to a room.
        /// </summary>
        public static void Record(object instance, object[] args) {
            LastInstance = instance;
            LastArgs     = args == null ? null : (object[])args.Clone();
            Calls++;
        }

        /// <summary>
        /// Null both when the room value cannot be read and when it reads as null.
        /// </summary>
        public static object CurrentValue() { object v; return Features.Room.TryGet(out v) ? v : null; }
        public static string CurrentText()  { object v = CurrentValue(); return v == null ? null : Cand.Describe(v); }
        public static string CurrentId()    { return IdFromText(CurrentText()); }   // "P05", "J06", ...

        /// <summary>
        /// The strict pattern only forbids an uppercase letter or digit before the id, so in
        /// 'LevelP05' the lowercase 'l' still lets 'P05' match; the loose pattern forbids any
        /// letter there but also finds 'p05' in 'room_p05'. Both reject a following letter or
        /// digit, so 'P051' and 'P05a' give no match.
        /// </summary>
        private static readonly Regex StrictId = new Regex(@"(?<![A-Z0-9])(VD|[PVFJAC])(\d{2})(?![0-9A-Za-z])");
        private static readonly Regex LooseId  = new Regex(@"(?<![A-Za-z0-9])(VD|[PVFJAC])(\d{2})(?![0-9A-Za-z])",
                                                           RegexOptions.IgnoreCase);

        /// <summary>The bare id a piece of text names, in canonical case ("p05" -> "P05"), or null.
        /// An exact-case match is preferred over a case-insensitive one.</summary>
        public static string IdFromText(string text) {
            if (string.IsNullOrEmpty(text)) return null;
            Match m = StrictId.Match(text);
            if (!m.Success) m = LooseId.Match(text);
            // Only the letter part is upper-cased; the two digits are copied as matched, e.g.
            // 'j06' gives 'J06'.
            return m.Success ? m.Groups[1].Value.ToUpperInvariant() + m.Groups[2].Value : null;
        }

        /// <summary>The configured "Type.Method" overload that takes <paramref name="argCount"/> arguments.</summary>
        private static MethodInfo FindRoomMethod(string spec, int argCount, out Type type) {
            type = null;
            // Splits at the last dot, so 'Ns.Type.Method' gives type 'Ns.Type' and method
            // 'Method'; no dot, or a leading one, returns null with type left null.
            int dot = spec.LastIndexOf('.');
            if (dot <= 0) return null;
            type = Reflect.FindType(spec.Substring(0, dot));
            if (type == null) return null;
            // Overloads are told apart by argument count only; the first one with the right count
            // is taken.
            return Reflect.FindMethods(type, spec.Substring(dot + 1))
                          .FirstOrDefault(m => m.GetParameters().Length == argCount);
        }

        /// <summary>The room in the form a parameter of <paramref name="paramType"/> accepts, or null.</summary>
        private static object ForParameter(Transform room, Type paramType) {
            if (room == null) return null;
            // Checked in this order: a parameter that can hold a Transform gets the room itself, a
            // GameObject parameter its game object, any other component type whatever GetComponent
            // finds there, which may be null and then counts as no fit. A string parameter gets
            // the id in the room's name.
            if (paramType.IsAssignableFrom(typeof(Transform))) return room;
            if (paramType == typeof(GameObject) || paramType == typeof(UnityEngine.Object)) return room.gameObject;
            if (typeof(Component).IsAssignableFrom(paramType)) return room.GetComponent(paramType);
            if (paramType == typeof(string)) return IdFromText(room.name);
            return null;
        }

        /// <summary>
        /// Calls the configured room-change method again with recorded arguments and reports the
        /// outcome as a short message instead of throwing. With otherRoom set, one argument is
        /// swapped for the destination; without it the recorded call is repeated as it was.
        /// </summary>
        public static string Replay(object[] args, object instance, Transform otherRoom) {
            string spec = Features.RoomMethodE.Value;
            if (string.IsNullOrWhiteSpace(spec)) return "no room-change method configured";
            if (args == null) return "no room change observed yet - cross one door normally first";
            try {
                // The overload must take exactly as many parameters as were recorded, so the
                // recorded array lines up with it position by position.
                Type type; MethodInfo m = FindRoomMethod(spec.Trim(), args.Length, out type);
                if (m == null) return "room-change method not found (" + spec + ")";
                // A copy, so the swap below never alters the arguments kept in LastArgs or
                // CallsById.
                object[] passed = (object[])args.Clone();

                if (otherRoom != null) {
                    // Put the destination where the game puts it. Match by what the value looks like
                    // now, which also covers strings holding ids.
                    ParameterInfo[] ps = m.GetParameters();
                    bool replaced = false;
                    // Only the first argument that passes both tests is replaced: for recorded
                    // (door, "P05") where door is a Transform and the first parameter accepts one,
                    // door is replaced and "P05" stays.
                    for (int i = 0; i < passed.Length && !replaced; i++) {
                        object o = ForParameter(otherRoom, ps[i].ParameterType);
                        bool isRoomish = passed[i] is UnityEngine.Object
                                         || (passed[i] is string && IdFromText((string)passed[i]) != null);
                        if (o != null && isRoomish) { passed[i] = o; replaced = true; }
                    }
                    // Stops rather than calling with the old destination, which would only repeat
                    // the last crossing.
                    if (!replaced) return "could not find which argument is the room";
                }

                object instObj = null;
                if (!m.IsStatic) {
                    // The recorded instance may be gone after a scene change; then whatever live
                    // instance Reflect.Instance returns is used.
                    instObj = Reflect.IsDestroyed(instance) ? null : instance;
                    if (instObj == null) instObj = Reflect.Instance(type, null);
                    if (instObj == null) return "no live " + type.Name + " to call it on";
                }

                var result = m.Invoke(instObj, passed);
                var co = result as System.Collections.IEnumerator;
                // A method returning IEnumerator does nothing until started as a coroutine; it
                // runs on the target when that is a MonoBehaviour, otherwise on Plugin.Self.
                if (co != null) ((instObj as MonoBehaviour) ?? Plugin.Self).StartCoroutine(co);
                return "replayed " + type.Name + "." + m.Name;
            } catch (Exception ex) {
                // Invoke wraps the called method's own exception, so the inner message is the one
                // that explains the failure.
                return "failed: " + (ex.InnerException ?? ex).Message;
            }
        }

        /// <summary>After a teleport: replay the room-change call, set the current room, run the
        /// configured actions and optionally snap the camera. Each step is separately best-effort.</summary>
        public static string AfterTeleport(object[] args, object instance, object roomValue,
                                           Transform otherRoom, bool replay = true) {
            // Every attempted step adds one part, so the caller sees which steps ran; an empty
            // result means none did.
            var parts = new List<string>();
            if (replay && !string.IsNullOrWhiteSpace(Features.RoomMethodE.Value)) parts.Add(Replay(args, instance, otherRoom));

            // Writes roomValue only when the value is bound and writable; a failed write adds
            // nothing.
            if (roomValue != null && Features.Room.IsBound && Features.Room.CanWrite
                && Features.Room.TrySet(roomValue)) parts.Add("current room set");

            // Action names are separated by semicolons, and blank entries are skipped, e.g. ' a;
            // ;b' runs a then b.
            foreach (string s in (Features.AfterTeleportE.Value ?? "").Split(';')) {
                string name = s.Trim();
                if (name.Length == 0) continue;
                parts.Add(name + ": " + new ActionBinding(name).Invoke());
            }
            if (Features.SnapCameraE.Value && SnapCamera()) parts.Add("camera snapped");
            return string.Join("; ", parts.ToArray());
        }

        /// <summary>Moves the main camera over the player; the camera keeps its depth.</summary>
        private static bool SnapCamera() {
            Camera cam = Camera.main;
            Transform p = PlayerLocator.Get();
            if (cam == null || p == null) return false;
            Vector3 c = cam.transform.position;
            cam.transform.position = new Vector3(p.position.x, p.position.y, c.z);
            return true;
        }

        // --- re-apply window (the world rolls the player back for a few frames) ---------------------
        private static Vector3 _reapplyPos;
        private static int     _reapplyLeft;
        private static bool    _reapplyKeepVelocity;

        /// <summary>
        /// A negative frames argument means the configured count; a negative configured count
        /// becomes zero, which opens no window. Calling again restarts the window at the new
        /// position.
        /// </summary>
        public static void StartReapply(Vector3 worldPos, int frames = -1, bool keepVelocity = false) {
            _reapplyPos = worldPos;
            _reapplyKeepVelocity = keepVelocity;
            _reapplyLeft = Math.Max(0, frames >= 0 ? frames : Features.ReapplyFramesE.Value);
        }

        /// <summary>
        /// AutoLearnTick waits while this is true, so a position forced by the plugin is not
        /// learned as an entrance.
        /// </summary>
        public static bool Reapplying { get { return _reapplyLeft > 0; } }

        /// <summary>
        /// Each call uses up one frame of the window; the player is moved back only when more than
        /// 0.01 units away (squared distance 0.0001), so a player already in place is left alone.
        /// Auto-learning is driven from here on every call, window or not.
        /// </summary>
        public static void LateTick() {
            if (_reapplyLeft > 0) {
                _reapplyLeft--;
                Transform p = PlayerLocator.Get();
                if (p != null && (p.position - _reapplyPos).sqrMagnitude > 0.0001f) {
                    p.position = _reapplyPos;
                    // Zero the body's own speed too, unless asked to keep it.
                    if (!_reapplyKeepVelocity)
                        PhysAccess.ZeroVelocity(p.gameObject);
                    PhysAccess.Sync();
                    NoClip.Resync();
                }
            }
            Warps.AutoLearnTick();
        }
    }

    /// <summary>
    /// Position, scene name and room text of a warp target; Auto marks a point learned on entry, as
    /// opposed to one saved with SaveHere.
    /// </summary>
    internal class WarpPoint {
        public float X, Y, Z;
        public string Scene = "";
        public string RoomText = "";
        public bool Auto;
    }

    internal static class Warps {
        /// <summary>
        /// Keyed by the canonical id from Rooms.IdFromText, e.g. 'P05'.
        /// </summary>
        public static readonly Dictionary<string, WarpPoint> Points = new Dictionary<string, WarpPoint>();
        public static string Status = "";

        public class RoomCall {
            public object[] Args;
            public object Instance;
        }
        /// <summary>The argument set last passed to the room-change method while each room value was in
        /// force — i.e. how the game reached that room. Learned by watching doorway crossings; replaying
        /// the recorded set is what makes warping to a doorway-only room possible.</summary>
        public static readonly Dictionary<string, RoomCall> CallsById = new Dictionary<string, RoomCall>();
        /// <summary>
        /// The Rooms.Calls value already linked to a room; starting at -1 lets the first tick link
        /// whatever call is recorded.
        /// </summary>
        private static int _assocCalls = -1;
        /// <summary>
        /// Earliest real time at which AutoLearnTick does its work again.
        /// </summary>
        private static float _nextLearn;

        public static string FilePath {
            get { return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "constance_warps.txt"); }
        }

        /// <summary>
        /// One line per point: id|x|y|z|scene|auto|roomtext. Floats use the round-trip 'R' format
        /// in the invariant culture so they read back exactly on any locale; a '|' inside scene or
        /// room text becomes '/' so it cannot split the line. Points are written in key order.
        /// </summary>
        public static string Serialize() {
            var sb = new System.Text.StringBuilder();
            foreach (var kv in Points.OrderBy(k => k.Key)) {
                WarpPoint p = kv.Value;
                sb.Append(kv.Key).Append('|')
                  .Append(p.X.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                  .Append(p.Y.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                  .Append(p.Z.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                  .Append((p.Scene ?? "").Replace('|', '/')).Append('|')
                  .Append(p.Auto ? "1" : "0").Append('|')
                  .Append((p.RoomText ?? "").Replace('|', '/')).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replaces the whole table. Lines with fewer than six fields or an unreadable coordinate
        /// are skipped, the seventh field is optional and defaults to empty, and a repeated id
        /// keeps its last line.
        /// </summary>
        public static void Deserialize(string text) {
            Points.Clear();
            foreach (string line in (text ?? "").Split('\n')) {
                string[] f = line.Trim().Split('|');
                if (f.Length < 6) continue;
                float x, y, z;
                if (!float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)) continue;
                if (!float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) continue;
                if (!float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) continue;
                Points[f[0]] = new WarpPoint {
                    X = x, Y = y, Z = z, Scene = f[4], Auto = f[5] == "1", RoomText = f.Length > 6 ? f[6] : ""
                };
            }
        }

        /// <summary>
        /// A missing file leaves the table as it is; a read error is only logged.
        /// </summary>
        public static void Load() {
            try { if (System.IO.File.Exists(FilePath)) Deserialize(System.IO.File.ReadAllText(FilePath)); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not read warp points: " + e.Message); }
        }

        /// <summary>
        /// Rewrites the whole file from the table after every change.
        /// </summary>
        private static void Save() {
            try { System.IO.File.WriteAllText(FilePath, Serialize()); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not write warp points: " + e.Message); }
        }

        /// <summary>
        /// Overwrites any point for the id, learned or saved, and marks it as saved, so
        /// auto-learning will not replace it.
        /// </summary>
        public static string SaveHere(string id) {
            Transform p = PlayerLocator.Get();
            if (p == null) return "player not found";
            Vector3 v = p.position;
            Points[id] = new WarpPoint {
                X = v.x, Y = v.y, Z = v.z,
                Scene = SceneManager.GetActiveScene().name,
                RoomText = Rooms.CurrentText() ?? "",
                Auto = false
            };
            Save();
            return "Saved warp point for " + id + " at (" + v.x.ToString("0.0", CultureInfo.InvariantCulture)
                   + ", " + v.y.ToString("0.0", CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>Forget a point — for one that proved unreachable or stale, so the next visit
        /// re-learns it instead of warping back to the same broken position.</summary>
        public static void Forget(string id)
        {
            // The file is written only if something was actually removed.
            if (Points.Remove(id)) Save();
        }

        public static string Describe(string id) {
            WarpPoint p;
            if (!Points.TryGetValue(id, out p))
                return "no position known yet";
            return (p.Auto ? "learned entry point" : "saved point")
                   + " (" + p.X.ToString("0.0", CultureInfo.InvariantCulture)
                   + ", " + p.Y.ToString("0.0", CultureInfo.InvariantCulture) + ")"
                   + (string.IsNullOrEmpty(p.Scene) ? "" : ", scene " + p.Scene);
        }

        /// <summary>Record entrance positions automatically as rooms become current.</summary>
        public static void AutoLearnTick() {
            // Does its work at most once per second of real time, however often it is called.
            if (Time.realtimeSinceStartup < _nextLearn) return;
            _nextLearn = Time.realtimeSinceStartup + 1f;
            // No learning while no-clip is on or a re-apply window is open, since the player is
            // then where the plugin put them, not where the game let them in.
            if (!Features.Room.IsBound || NoClip.Active || Rooms.Reapplying) return;
            string text = Rooms.CurrentText();
            string id = Rooms.IdFromText(text);
            if (id == null) return;
            // Remember the call that produced this room — it is the replay recipe.
            if (Rooms.Calls != _assocCalls) {
                _assocCalls = Rooms.Calls;
                if (Rooms.LastArgs != null)
                    CallsById[id] = new RoomCall { Args = (object[])Rooms.LastArgs.Clone(), Instance = Rooms.LastInstance };
            }
            if (Points.ContainsKey(id)) return;     // never overwrite a saved or earlier-learned place
            Transform p = PlayerLocator.Get();
            if (p == null) return;
            Vector3 v = p.position;
            Points[id] = new WarpPoint {
                X = v.x, Y = v.y, Z = v.z,
                Scene = SceneManager.GetActiveScene().name,
                RoomText = text, Auto = true
            };
            Save();
            Plugin.Log.LogInfo("[Warp] learned entry point for " + id);
        }

        /// <summary>The scene object whose name carries the room id. Prefer the shallowest such object,
        /// and among equally deep ones the one with the most children.</summary>
        public static Transform FindRoomObject(string id) {
            // Same boundary rules as Rooms.IdFromText, applied to object names; a match by either
            // pattern is enough.
            var strict = new Regex(@"(?<![A-Z0-9])" + Regex.Escape(id) + @"(?![0-9A-Za-z])");
            var loose  = new Regex(@"(?<![A-Za-z0-9])" + Regex.Escape(id) + @"(?![0-9A-Za-z])", RegexOptions.IgnoreCase);
            Transform best = null; int bestDepth = int.MaxValue; int bestChildren = -1;
            // Inactive objects count too; the search order is unspecified, so between objects of
            // equal depth and child count whichever is met first stays.
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsByType(
                         typeof(Transform), FindObjectsInactive.Include, FindObjectsSortMode.None)) {
                Transform t = o as Transform;
                if (t == null || !(strict.IsMatch(t.name) || loose.IsMatch(t.name))) continue;
                int depth = 0;
                for (Transform p = t.parent; p != null; p = p.parent) depth++;
                // E.g. a 'P05' object at depth 2 loses to one at depth 0 however many children it
                // has; at equal depth 8 children beat 3.
                if (depth < bestDepth || (depth == bestDepth && t.childCount > bestChildren)) {
                    best = t; bestDepth = depth; bestChildren = t.childCount;
                }
            }
            return best;
        }

        /// <summary>Warp the local player to a room: the game's own teleport first, the position
        /// method when that is not used.</summary>
        public static string Warp(string id) {
            string reason;
            // When the game teleport is used, its message is returned as is and nothing below
            // runs.
            if (GameTeleport.ToLevel(id, RoomData.LabelOf(id), out reason)) return reason;
            try { return "Game teleport not used (" + reason + "). " + WarpByPosition(id); }
            catch (Exception e) { Plugin.Log.LogError(e);
                return "Game teleport not used (" + reason + "). The position method failed as well: " + GameTeleport.Where(e); }
        }

        /// <summary>Move the player to the learned or saved entrance of a room, or to the centre of the
        /// scene object named after it, then run the after-teleport steps.</summary>
        private static string WarpByPosition(string id) {
            Transform player = PlayerLocator.Get();
            if (player == null) return "player not found (bind health in Hunt, or set PlayerObject)";
            WarpPoint p;
            Points.TryGetValue(id, out p);          // learned entrance wins over scene-object guesswork
            Transform obj = FindRoomObject(id);
            Vector3 pos;
            string how;
            if (p != null) {
                pos = new Vector3(p.X, p.Y, p.Z);
                how = p.Auto ? "learned entry point" : "saved point";
                string now = SceneManager.GetActiveScene().name;
                // A point saved in another scene is still used; the message only notes the
                // mismatch.
                if (!string.IsNullOrEmpty(p.Scene) && p.Scene != now)
                    how += " (saved in scene '" + p.Scene + "', you are in '" + now + "')";
            } else if (obj != null) {
                // Without a point, the centre of the object's renderer bounds is used, or its own
                // position if it has no renderers, keeping the player's current z.
                TryCenter(obj, out pos);
                pos = new Vector3(pos.x, pos.y, player.position.z);
                how = "centre of scene object '" + obj.name + "'";
            } else {
                return "No position known for " + id + ". Visit it once (with the current-room value bound it is learned automatically) or stand there and press 'Save here'.";
            }
            Teleport(player, pos);
            // A learned argument set is replayed for that room. Falls back to the triggering object.
            RoomCall call;
            // A call learned for this very room is replayed unchanged, with no argument swapped.
            // Otherwise the last observed call is replayed with obj as the new destination; if obj
            // is null that call is repeated exactly.
            string note = CallsById.TryGetValue(id, out call)
                ? Rooms.AfterTeleport(call.Args, call.Instance, null, null)
                : Rooms.AfterTeleport(Rooms.LastArgs, Rooms.LastInstance, null, obj);
            // Opened after the teleport, the replayed call and the actions, so a pull to another
            // place by any of them, or by the game, during the next frames is undone by LateTick.
            Rooms.StartReapply(pos);   // last of all
            return "Warped to " + id + " via " + how + (note.Length > 0 ? "  [" + note + "]" : "");
        }

        /// <summary>
        /// Places the player: sets the position, clears the velocity, then calls PhysAccess.Sync
        /// and NoClip.Resync, the same sequence LateTick uses.
        /// </summary>
        public static void Teleport(Transform player, Vector3 pos) {
            player.position = pos;
            PhysAccess.ZeroVelocity(player.gameObject);
            PhysAccess.Sync();
            NoClip.Resync();
        }

        /// <summary>
        /// Returns false, leaving the transform's own position, when no renderer is found;
        /// GetComponentsInChildren without arguments skips inactive children.
        /// </summary>
        private static bool TryCenter(Transform t, out Vector3 center) {
            center = t.position;
            bool any = false; Bounds b = default(Bounds);
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>()) {
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            if (any) center = b.center;
            return any;
        }

    }
}
