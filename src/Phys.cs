/*
 * Resolves Unity's 2D and 3D collider and rigidbody types and the game's own collider wrapper
 * types by full name. It then builds one compiled accessor for each property or method the hitbox
 * overlay reads. After Init, every public field holds either a working delegate or null, and
 * callers must treat null as "this member cannot be read". Types are searched in every loaded
 * assembly, so nothing here depends on which Unity module defines them. Init ends by logging which
 * physics families were found and by warning about each game wrapper whose state cannot be read.
 */
using System;
using UnityEngine;

namespace ConstanceDebug
{
    /// <summary>
    /// Reads UnityEngine physics collider types and per-instance fields via reflection into
    /// compiled accessors (Acc). Hitboxes never references the Physics modules; when a module
    /// is absent its types are simply not found.
    ///
    /// bounds / isTrigger / enabled / usedByComposite are inherited from the abstract base, and
    /// the expression body casts `o` to the declaring type, so they are bound once on Collider2D.
    /// </summary>
    internal static class Phys
    {
        /// <summary>
        /// Set at the start of Init, so any later call returns at once, even if the first call
        /// stopped partway.
        /// </summary>
        private static bool _init;

        /// <summary>
        /// Each of these is null when no loaded assembly defines that full name.
        /// </summary>
        public static Type Collider2D, Box2D, Circle2D, Capsule2D, Polygon2D, Edge2D, Composite2D, Collider3D;
        public static Type AttackCollision2D, EntityHitBox2D, ConstanceCollider2D;

        /// <summary>
        /// These accessors are bound on the base Collider2D type and apply to every concrete 2D
        /// collider.
        /// </summary>
        public static Func<object, Bounds> Bounds2D;
        public static Func<object, bool> Trigger2D, Enabled2D, UsedByComposite;
        public static Func<object, bool> Simulated2D;
        public static Func<object, Vector2> Offset;

        /// <summary>
        /// These shape accessors are null whenever their concrete collider type was not found.
        /// </summary>
        public static Func<object, Vector2> BoxSize, CapsuleSize;
        public static Func<object, float> CircleRadius;
        /// <summary>
        /// BodyType holds Rigidbody2D.bodyType converted to its integer value by Acc's enum
        /// handling.
        /// </summary>
        public static Func<object, int> CapsuleDirection, PolygonPathCount, CompositePathCount, BodyType;
        public static Func<object, int, Vector2[]> PolygonPath;
        public static Func<object, Vector2[]> EdgePoints;
        public static Func<object, int, int> CompositePointCount;
        public static Func<object, int, Vector2[], int> CompositePath;
        public static Func<object, object> Body2D;

        /// <summary>
        /// The 3D counterparts are filled only when UnityEngine.Collider or UnityEngine.Rigidbody
        /// resolves.
        /// </summary>
        public static Func<object, Bounds> Bounds3D;
        public static Func<object, bool> Trigger3D, Enabled3D;
        public static Func<object, bool> Kinematic3D, DetectCollisions3D;
        public static Func<object, object> Body3D;

        /// <summary>Constance runtime state. The generic scanner can see colliders, but the game
        /// also disables/enables these wrappers, their owners, layers, and rigidbodies while
        /// the same Collider2D remains enabled. Draw must use the game's current state.</summary>
        public static Func<object, bool> AttackCollisionEnabled, EntityHitBoxEnabled;
        public static Func<object, bool> ConstanceColliderSimulated;
        public static Func<object, object> ConstanceColliderCollider;

        /// <summary>Full type lookup across every loaded assembly.</summary>
        public static Type Find(string fullName)
        {
            // The first assembly that yields the type wins, so the order of loaded assemblies
            // decides between duplicate full names.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // Dynamic assemblies are skipped. GetType is asked not to throw, and an
                    // exception from any one assembly is swallowed so the scan goes on.
                    if (asm.IsDynamic) continue;
                    var type = asm.GetType(fullName, false);
                    if (type != null) return type;
                }
                catch { }
            }
            return null;
        }

        public static void Init()
        {
            if (_init)
                return;
            _init = true;

            Collider2D = Find("UnityEngine.Collider2D");
            Box2D = Find("UnityEngine.BoxCollider2D");
            Circle2D = Find("UnityEngine.CircleCollider2D");
            Capsule2D = Find("UnityEngine.CapsuleCollider2D");
            Polygon2D = Find("UnityEngine.PolygonCollider2D");
            Edge2D = Find("UnityEngine.EdgeCollider2D");
            Composite2D = Find("UnityEngine.CompositeCollider2D");
            Collider3D = Find("UnityEngine.Collider");
            var rb2 = Find("UnityEngine.Rigidbody2D");
            var rb3 = Find("UnityEngine.Rigidbody");
            AttackCollision2D = Find("Constance.CConAttackOnCollision");
            EntityHitBox2D = Find("Constance.CConEntityHitBox");
            ConstanceCollider2D = Find("Constance.CConCollider");
            // These need a public instance property named "enabled" on the game type; if it is
            // missing, the delegate stays null and the warnings below report it.
            if (AttackCollision2D != null) AttackCollisionEnabled = Acc.Prop<bool>(AttackCollision2D, "enabled");
            if (EntityHitBox2D != null) EntityHitBoxEnabled = Acc.Prop<bool>(EntityHitBox2D, "enabled");
            if (ConstanceCollider2D != null)
            {
                // Read as object so the wrapped collider can be handed back to the Collider2D
                // accessors.
                ConstanceColliderCollider = Acc.Prop<object>(ConstanceCollider2D, "Collider");
                ConstanceColliderSimulated = Acc.Prop<bool>(ConstanceCollider2D, "IsSimulated");
            }

            if (Collider2D != null)
            {
                Bounds2D = Acc.Prop<Bounds>(Collider2D, "bounds");
                Trigger2D = Acc.Prop<bool>(Collider2D, "isTrigger");
                Enabled2D = Acc.Prop<bool>(Collider2D, "enabled");
                UsedByComposite = Acc.Prop<bool>(Collider2D, "usedByComposite");
                Offset = Acc.Prop<Vector2>(Collider2D, "offset");
                Body2D = Acc.Prop<object>(Collider2D, "attachedRigidbody");
            }
            if (rb2 != null)
            {
                // bodyType is an enum, so Acc.Prop<int> converts it to its underlying integer.
                BodyType = Acc.Prop<int>(rb2, "bodyType");
                Simulated2D = Acc.Prop<bool>(rb2, "simulated");
            }

            // These calls are not guarded, because Acc returns null for a null type; a missing
            // shape type just leaves its accessors null.
            BoxSize = Acc.Prop<Vector2>(Box2D, "size");
            CircleRadius = Acc.Prop<float>(Circle2D, "radius");
            CapsuleSize = Acc.Prop<Vector2>(Capsule2D, "size");
            CapsuleDirection = Acc.Prop<int>(Capsule2D, "direction");
            PolygonPathCount = Acc.Prop<int>(Polygon2D, "pathCount");
            // PolygonPath returns an array per path index. CompositePath instead fills a buffer
            // the caller supplies and returns the point count. CompositePointCount gives the size
            // that buffer must have.
            PolygonPath = Acc.Call1<Vector2[]>(Polygon2D, "GetPath");
            EdgePoints = Acc.Prop<Vector2[]>(Edge2D, "points");
            CompositePathCount = Acc.Prop<int>(Composite2D, "pathCount");
            CompositePointCount = Acc.Call1<int>(Composite2D, "GetPathPointCount");
            CompositePath = Acc.CallPath(Composite2D, "GetPath");
            if (Collider3D != null)
            {
                Bounds3D = Acc.Prop<Bounds>(Collider3D, "bounds");
                Trigger3D = Acc.Prop<bool>(Collider3D, "isTrigger");
                Enabled3D = Acc.Prop<bool>(Collider3D, "enabled");
                Body3D = Acc.Prop<object>(Collider3D, "attachedRigidbody");
            }
            if (rb3 != null)
            {
                Kinematic3D = Acc.Prop<bool>(rb3, "isKinematic");
                DetectCollisions3D = Acc.Prop<bool>(rb3, "detectCollisions");
            }

            Plugin.Log.LogInfo("[Hitboxes] physics types: 2D " + (Collider2D != null ? "yes" : "no")
                + ", 3D " + (Collider3D != null ? "yes" : "no"));
            // Each pair of warnings tells a missing game type apart from a type whose property
            // could not be bound.
            if (AttackCollision2D == null)
                Plugin.Log.LogWarning("[Hitboxes] Constance attack collision type not found; game attack state cannot be checked");
            else if (AttackCollisionEnabled == null)
                Plugin.Log.LogWarning("[Hitboxes] cannot read CConAttackOnCollision.enabled");
            if (EntityHitBox2D == null)
                Plugin.Log.LogWarning("[Hitboxes] Constance entity hitbox type not found; game hitbox state cannot be checked");
            else if (EntityHitBoxEnabled == null)
                Plugin.Log.LogWarning("[Hitboxes] cannot read CConEntityHitBox.enabled");
            if (ConstanceCollider2D == null)
                Plugin.Log.LogWarning("[Hitboxes] Constance collider type not found; game physics-layer state cannot be checked");
            else if (ConstanceColliderCollider == null || ConstanceColliderSimulated == null)
                Plugin.Log.LogWarning("[Hitboxes] cannot read CConCollider.Collider / IsSimulated");
        }
    }
}
