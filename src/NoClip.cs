/*
 * LateTick runs noclip once per frame: it finds the player through PlayerLocator and re-attaches
 * when the target changes. It then moves a stored position by the held direction keys, writes that
 * position to the Transform and zeroes the body's velocity. Attach and Detach are the paired entry
 * and exit. Attach stores the start position and, in FreezeBody mode, saves Rigidbody2D.simulated
 * and then switches it off. Detach writes that saved value back and has SolidIgnore undo its
 * collision pairs. SetActive, SetMode and Resync are the outside controls, and each keeps Attach
 * and Detach paired.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace ConstanceDebug
{
    /// <summary>How the player's physics behaves while noclip is on, in the order of the Tools tab toolbar.</summary>
    internal enum NoclipMode { Plain, IgnoreSolids, FreezeBody }

    /// <summary>
    /// Move freely through walls: while active the located player object's Transform is driven
    /// directly along the WASD/arrow axes. In IgnoreSolids mode the player's colliders ignore
    /// all other solid colliders (SolidIgnore); in FreezeBody mode the player's Rigidbody2D is
    /// taken out of the simulation.
    ///
    /// Rigidbody2D is reached through reflection (resolved once) so no physics module is
    /// referenced. Runs from LateUpdate; the body's velocity is zeroed every frame.
    /// </summary>
    internal static class NoClip
    {
        /// <summary>
        /// LateTick does nothing while this is false.
        /// </summary>
        public static bool Active;
        public static float Speed = 8f;          // units per second
        public static float FastMultiplier = 3f;
        /// <summary>
        /// Text for the menu, rewritten by SetActive and by every LateTick.
        /// </summary>
        public static string Status = "off";

        private static Transform _t;
        /// <summary>
        /// The position the player is held at. Each tick it is advanced by input and written to the
        /// Transform, so game movement is overwritten unless it jumps more than 5 units.
        /// </summary>
        private static Vector3 _pos;

        // Rigidbody2D of the player, only held in FreezeBody mode.
        private static Type _rbType;
        /// <summary>
        /// Makes the Rigidbody2D type lookup run once, even when it finds nothing.
        /// </summary>
        private static bool _rbTypeLooked;
        private static Component _rb;
        private static PropertyInfo _simProp, _velProp;
        /// <summary>
        /// The body's simulated value from before attaching, written back by Detach and used while
        /// the trigger key is held.
        /// </summary>
        private static bool _prevSimulated;

        /// <summary>IgnoreSolids = walk through walls only (hitboxes/triggers keep working);
        /// FreezeBody = switch the body's simulation off, the trigger key turns it back on
        /// while held.</summary>
        public static NoclipMode Mode = NoclipMode.IgnoreSolids;
        private static bool _simOn;        // what we last wrote to simulated
        private static float _nextRefresh; // solid-mode colliders are re-scanned, 1s cadence

        public static void Toggle()
        {
            SetActive(!Active);
        }

        public static void SetActive(bool on)
        {
            // A call that matches the current state does nothing, so Detach is not run twice for
            // one attach.
            if (on == Active)
                return;
            // Turning off releases the body and the collision pairs before Active changes; turning
            // on attaches only on the next LateTick.
            if (!on)
                Detach();
            Active = on;
            Status = on ? "on" : "off";
            Plugin.Log.LogInfo("Noclip " + (on ? "on" : "off") + " (" + Mode + ")");
        }

        /// <summary>Re-base the noclip position onto the player's current position without
        /// releasing the body or turning the mode off. Used by the warp and its re-apply
        /// window: after a discrete reposition the noclip tick must not see a large position
        /// delta and treat it as a position correction again.</summary>
        public static void Resync()
        {
            if (!Active || _t == null)
                return;
            _pos = _t.position;
        }

        /// <summary>Switch mode while active (no toggle off/on, keeps position).</summary>
        public static void SetMode(NoclipMode m)
        {
            if (m == Mode)
                return;
            // Copied before Detach, which clears _t, so the same object can be re-attached under
            // the new mode.
            Transform t = _t;
            // When inactive or not attached, only Mode changes, and it takes effect at the next
            // Attach.
            if (Active && t != null)
                Detach();
            Mode = m;
            if (Active && t != null)
                Attach(t);
        }

        public static void LateTick()
        {
            if (!Active)
                return;

            Transform t = PlayerLocator.Get();
            if (t == null)
            {
                // target object gone (scene change) - drop the cached reference
                if (_t != null)
                    Detach();
                Status = "player object not found - bind health (Hunt tab) or set PlayerObject (Inspector)";
                return;
            }
            Status = "on  -  " + t.name + "  (found via " + PlayerLocator.Source + ")";
            // Also true on the first tick after activation, when _t is still null; Detach then
            // only restores SolidIgnore pairs.
            if (t != _t)
            {
                Detach();
                Attach(t);
            }

            // the game moved the player more than 5 units (respawn, teleport) - follow it
            if ((t.position - _pos).sqrMagnitude > 25f)
                _pos = t.position;

            // Movement is suppressed while the menu is open: otherwise the player drifts
            // around while cycling hotkeys in the menu.
            if (!Plugin.MenuOpen)
            {
                float ax = 0f, ay = 0f;
                if (Keys.Held(KeyCode.A) || Keys.Held(KeyCode.LeftArrow)) ax -= 1f;
                if (Keys.Held(KeyCode.D) || Keys.Held(KeyCode.RightArrow)) ax += 1f;
                if (Keys.Held(KeyCode.S) || Keys.Held(KeyCode.DownArrow)) ay -= 1f;
                if (Keys.Held(KeyCode.W) || Keys.Held(KeyCode.UpArrow)) ay += 1f;

                float spd = Speed * (Keys.Held(KeyCode.LeftShift) ? FastMultiplier : 1f);
                // Unscaled time keeps speed independent of time scale. Example: Speed 8 with Shift
                // held is 24 units per second, or 0.4 units in a 1/60 s frame. The axes are not
                // normalized, so diagonal moves cover about 1.41 times that distance.
                _pos += new Vector3(ax, ay, 0f) * (spd * Time.unscaledDeltaTime);
            }
            t.position = _pos;
            ZeroVelocity();   // don't let the locomotion script read leftover movement speed

            // solid mode: keep tracking the player's physical colliders. Throttled to 1Hz:
            // colliders added by checkpoint/area loads must be picked up, but this is not
            // per-frame work.
            if (Mode == NoclipMode.IgnoreSolids && Time.realtimeSinceStartup >= _nextRefresh)
            {
                _nextRefresh = Time.realtimeSinceStartup + 1f;
                SolidIgnore.Refresh(t);
            }
            else if (Mode == NoclipMode.FreezeBody)
                HandleTriggerKey();
        }

        private static void Attach(Transform t)
        {
            _t = t;
            _pos = t.position;
            // Clears per-object state so nothing from a previous target carries over to this one.
            _rb = null;
            _simProp = null;
            _velProp = null;
            _simOn = false;
            // Zero makes the first IgnoreSolids tick after attaching scan colliders at once.
            _nextRefresh = 0f;
            if (Mode == NoclipMode.FreezeBody)
                AttachBody(t);
        }

        private static void AttachBody(Transform t)
        {
            try
            {
                if (!_rbTypeLooked)
                {
                    _rbTypeLooked = true;
                    // If the type is not found, FreezeBody has no body to freeze, but movement
                    // through the Transform still works.
                    _rbType = Type.GetType("UnityEngine.Rigidbody2D, UnityEngine.Physics2DModule");
                }
                if (_rbType == null)
                    return;
                // Only a Rigidbody2D on the located object itself is used, not one on a child or a
                // parent.
                Component rb = t.GetComponent(_rbType);
                if (rb == null)
                    return;
                _rb = rb;
                _simProp = _rbType.GetProperty("simulated");
                // The property named velocity is used when linearVelocity does not exist; if
                // neither does, ZeroVelocity does nothing.
                _velProp = _rbType.GetProperty("linearVelocity") ?? _rbType.GetProperty("velocity");
                if (_simProp != null)
                {
                    // Saved before switching off, so a body that was already unsimulated is
                    // restored as unsimulated.
                    _prevSimulated = (bool)_simProp.GetValue(_rb, null);
                    _simProp.SetValue(_rb, false, null);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Noclip attach: " + e.Message);
            }
        }

        private static void HandleTriggerKey()
        {
            if (_rb == null || _simProp == null || Plugin.NoclipTriggerKey == null)
                return;
            // Holding the key writes back the saved simulated value and releasing it switches
            // simulation off. Only changes are written, tracked through _simOn.
            bool want = Keys.Held(Plugin.NoclipTriggerKey.Value);
            if (want == _simOn)
                return;
            _simOn = want;
            // With _prevSimulated false, holding the key leaves the body off.
            try { _simProp.SetValue(_rb, want ? _prevSimulated : false, null); }
            catch { }
        }

        private static void Detach()
        {
            try
            {
                if (_rb != null)
                {
                    // zero the stale velocity BEFORE physics comes back, so it can't fling us
                    ZeroVelocity();
                    if (_simProp != null)
                        _simProp.SetValue(_rb, _prevSimulated, null);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Noclip detach: " + e.Message);
            }
            // Runs in both modes and outside the try, so the pairs are restored even when
            // restoring the body threw.
            SolidIgnore.RestoreAll();
            _rb = null;
            // Clearing _t makes the next LateTick treat the player as a new target and attach
            // again.
            _t = null;
        }

        private static void ZeroVelocity()
        {
            if (_rb == null || _velProp == null)
                return;
            // Called on every tick and by Detach; an exception from the setter is ignored.
            try { _velProp.SetValue(_rb, new Vector2(0f, 0f), null); } catch { }
        }
    }
}
