/*
 * Stand-in for the Unity engine's 2D physics (which the engine ships in its Physics2D module; the
 * UnityEngine.Physics2DModule stand-in forwards to these types): Rigidbody2D, Collider2D with
 * BoxCollider2D and CircleCollider2D, and Physics2D. The simulation is plain: each fixed step moves
 * every simulated dynamic body by its velocity. There is no gravity and there are no contacts;
 * collider bounds come straight from the transform, and ignored collider pairs are only recorded.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RigidbodyType2D
    {
        Dynamic = 0,
        Kinematic = 1,
        Static = 2,
    }

    public class Rigidbody2D : Component
    {
        public bool simulated { get; set; } = true;
        public RigidbodyType2D bodyType { get; set; } = RigidbodyType2D.Dynamic;
        public Vector2 linearVelocity { get; set; }

        /// <summary>Degrees a second; kept only, as nothing rotates in the stand-in.</summary>
        public float angularVelocity { get; set; }

        /// <summary>One fixed step for this body: a simulated dynamic body on an active object moves by velocity * dt.</summary>
        internal void Step(float dt)
        {
            if (!simulated || bodyType != RigidbodyType2D.Dynamic || !gameObject.activeInHierarchy) return;
            Vector2 v = linearVelocity;
            if (v.x == 0f && v.y == 0f) return;
            Transform t = transform;
            Vector3 p = t.position;
            t.position = new Vector3(p.x + v.x * dt, p.y + v.y * dt, p.z);
        }
    }

    /// <summary>The base of the 2D colliders; its bounds follow the transform's position and scale.</summary>
    public class Collider2D : Behaviour
    {
        internal Collider2D()
        {
        }

        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public bool usedByComposite { get; set; }

        /// <summary>The Rigidbody2D on this object or, failing that, on the nearest parent that has one.</summary>
        public Rigidbody2D attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.ParentRaw)
                {
                    var body = t.gameObject.GetComponent<Rigidbody2D>();
                    if (body != null) return body;
                }
                return null;
            }
        }

        /// <summary>World box: centred on position + offset * lossyScale, sized by the shape times |lossyScale|.</summary>
        public Bounds bounds
        {
            get
            {
                Transform t = transform;
                Vector3 s = t.lossyScale, p = t.position;
                Vector2 o = offset;
                var abs = new Vector2(Math.Abs(s.x), Math.Abs(s.y));
                Vector2 size = ShapeSize(abs);
                return new Bounds(new Vector3(p.x + o.x * s.x, p.y + o.y * s.y, p.z), new Vector3(size.x, size.y, 0f));
            }
        }

        /// <summary>The shape's width and height in the world for the given absolute scale.</summary>
        internal virtual Vector2 ShapeSize(Vector2 scale)
        {
            return Vector2.zero;
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(1f, 1f);

        internal override Vector2 ShapeSize(Vector2 scale)
        {
            Vector2 s = size;
            return new Vector2(s.x * scale.x, s.y * scale.y);
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;

        /// <summary>A circle scales by the larger of the two axes.</summary>
        internal override Vector2 ShapeSize(Vector2 scale)
        {
            float d = 2f * radius * Math.Max(scale.x, scale.y);
            return new Vector2(d, d);
        }
    }

    public static class Physics2D
    {
        /// <summary>Unordered pairs of instance ids whose collisions are ignored.</summary>
        private static readonly HashSet<long> Ignored = new HashSet<long>();

        private static long Key(Collider2D a, Collider2D b)
        {
            if (Object.IsNull(a)) throw new ArgumentNullException("collider1");
            if (Object.IsNull(b)) throw new ArgumentNullException("collider2");
            int lo = Math.Min(a.Id, b.Id), hi = Math.Max(a.Id, b.Id);
            return ((long)lo << 32) | (uint)hi;
        }

        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore = true)
        {
            long key = Key(collider1, collider2);
            if (ignore) Ignored.Add(key);
            else Ignored.Remove(key);
        }

        public static bool GetIgnoreCollision(Collider2D collider1, Collider2D collider2)
        {
            return Ignored.Contains(Key(collider1, collider2));
        }

        /// <summary>The stand-in's colliders read the transforms directly, so there is nothing to push.</summary>
        public static void SyncTransforms()
        {
        }

        /// <summary>One fixed step of the whole 2D world.</summary>
        internal static void Simulate(float dt)
        {
            foreach (Object o in World.LiveObjects())
            {
                Rigidbody2D body = o as Rigidbody2D;
                if (body != null && body.gameObject != null) body.Step(dt);
            }
        }
    }
}
