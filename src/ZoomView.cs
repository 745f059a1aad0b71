/*
 * Zooms the game camera without touching the game's own camera code. Hook subscribes to the
 * engine's per-camera callbacks: just before the target camera renders, while zoomed, its
 * projection is scaled by Factor, and right after it renders the projection is reset, so the game
 * never sees the change. Tick reads the zoom keys each Update while no menu window is open.
 * ViewProj gives Hitboxes the matrix the camera rendered with, since OnGUI runs after the reset.
 */
using System;
using UnityEngine;

namespace ConstanceDebug
{
    internal static class ZoomView
    {
        /// <summary>
        /// 1 = normal, 2 = twice as close. The Reset button assigns it directly; everything else
        /// goes through SetFactor.
        /// </summary>
        public static float Factor = 1f;
        /// <summary>
        /// Camera renders the zoom reached; the Hitboxes tab warns while zoomed and this is still 0.
        /// </summary>
        public static int Applications;
        /// <summary>
        /// True between a zoomed onPreCull and the onPostRender that resets the projection.
        /// </summary>
        private static bool _applied;

        public static bool Zoomed { get { return Math.Abs(Factor - 1f) > 0.001f; } }
        public static Camera Target { get { return Camera.main; } }

        /// <summary>Clamped to the slider's range, 0.2 to 8.</summary>
        public static void SetFactor(float f) { Factor = Mathf.Clamp(f, 0.2f, 8f); }

        public static void Hook()
        {
            Camera.onPreCull += PreCull;
            Camera.onPostRender += PostRender;
        }

        public static void Unhook()
        {
            Camera.onPreCull -= PreCull;
            Camera.onPostRender -= PostRender;
        }

        private static Matrix4x4 ZoomScale() { return Matrix4x4.Scale(new Vector3(Factor, Factor, 1f)); }

        private static void PreCull(Camera cam)
        {
            if (!Zoomed || cam == null || cam != Target) return;
            cam.projectionMatrix = ZoomScale() * cam.projectionMatrix;
            _applied = true;
            Applications++;
        }

        private static void PostRender(Camera cam)
        {
            if (!_applied || cam != Target) return;
            _applied = false;
            cam.ResetProjectionMatrix();
        }

        /// <summary>
        /// Holding the zoom-in key doubles Factor per second of real time and the zoom-out key
        /// halves it, so zooming also works while the game is paused; the reset key sets 1.
        /// </summary>
        public static void Tick()
        {
            if (Plugin.MenuOpen) return;
            float perFrame = Mathf.Pow(2f, Time.unscaledDeltaTime);
            if (Keys.Held(Plugin.ZoomInKey.Value)) SetFactor(Factor * perFrame);
            if (Keys.Held(Plugin.ZoomOutKey.Value)) SetFactor(Factor / perFrame);
            if (Keys.Down(Plugin.ZoomResetKey.Value)) Factor = 1f;
        }

        /// <summary>World to clip space as the camera rendered it: zoom, projection, view.</summary>
        public static Matrix4x4 ViewProj(Camera cam)
        {
            return ZoomScale() * cam.projectionMatrix * cam.worldToCameraMatrix;
        }
    }
}
