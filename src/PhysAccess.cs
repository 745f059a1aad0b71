/*
 * Zeroes a GameObject's 2D rigidbody velocity and forces a 2D physics transform sync, using member
 * handles looked up by Init. Every public entry calls Init first, and Init runs only once, even if
 * it fails, so later calls use whatever handles it found. A null RbType or AnimType means that
 * feature is off, and all failures are swallowed, leaving the game untouched.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace ConstanceDebug
{
    // Rigidbody2D, Physics2D and Animator are reached by reflection, so the
    // plugin needs no reference to their modules; a miss switches that part off.
    internal static class PhysAccess
    {
        public static Type RbType;
        public static Type AnimType;
        public static PropertyInfo RbVel;
        public static PropertyInfo RbAng;
        public static PropertyInfo AnimLayers;
        public static PropertyInfo InfoHash;
        public static PropertyInfo InfoTime;
        public static MethodInfo AnimGetState;
        public static MethodInfo AnimPlay;
        public static MethodInfo AnimUpdate;
        public static MethodInfo SyncTransforms;
        /// <summary>
        /// Set before the lookups, so an exception part-way through leaves the remaining handles
        /// null for good.
        /// </summary>
        static bool _done;

        public static void Init()
        {
            if (_done) return;
            _done = true;
            try
            {
                RbType = Type.GetType("UnityEngine.Rigidbody2D, UnityEngine.Physics2DModule");
                if (RbType != null)
                {
                    // "linearVelocity" is preferred, and "velocity" is used when it is absent, so
                    // both API namings work.
                    RbVel = RbType.GetProperty("linearVelocity") ?? RbType.GetProperty("velocity");
                    RbAng = RbType.GetProperty("angularVelocity");
                    // Both velocity properties must exist, or rigidbody support is switched off.
                    if (RbVel == null || RbAng == null) RbType = null;
                }
                var physics = Type.GetType("UnityEngine.Physics2D, UnityEngine.Physics2DModule");
                if (physics != null) SyncTransforms = physics.GetMethod("SyncTransforms", Type.EmptyTypes);
                AnimType = Type.GetType("UnityEngine.Animator, UnityEngine.AnimationModule");
                if (AnimType != null)
                {
                    AnimLayers = AnimType.GetProperty("layerCount");
                    AnimGetState = AnimType.GetMethod("GetCurrentAnimatorStateInfo", new[] { typeof(int) });
                    AnimPlay = AnimType.GetMethod("Play", new[] { typeof(int), typeof(int), typeof(float) });
                    AnimUpdate = AnimType.GetMethod("Update", new[] { typeof(float) });
                    if (AnimLayers != null && AnimGetState != null)
                    {
                        InfoHash = AnimGetState.ReturnType.GetProperty("fullPathHash");
                        InfoTime = AnimGetState.ReturnType.GetProperty("normalizedTime");
                    }
                    // All of these are required for Animator support; AnimUpdate is not.
                    if (AnimLayers == null || AnimGetState == null || AnimPlay == null || InfoHash == null || InfoTime == null)
                        AnimType = null;
                }
            }
            catch { }
        }

        public static void ZeroVelocity(GameObject go)
        {
            try
            {
                Init();
                if (RbType == null) return;
                var rb = go.GetComponent(RbType);
                if (rb == null) return;
                // Clearing both linear and angular velocity stops the body where it is.
                RbVel.SetValue(rb, new Vector2(0f, 0f), null);
                RbAng.SetValue(rb, 0f, null);
            }
            catch { }
        }

        /// <summary>
        /// Physics2D.SyncTransforms pushes transform changes into the physics world, so a moved
        /// body's collider follows at once. Nothing happens when the method was not found.
        /// </summary>
        public static void Sync()
        {
            try
            {
                Init();
                if (SyncTransforms != null) SyncTransforms.Invoke(null, null);
            }
            catch { }
        }
    }
}
