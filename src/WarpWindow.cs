/*
 * Draws the quick-warp window, a second IMGUI window beside the debug menu with the same UIScale.
 * It shows the current room, a toolbar of map areas and, for the chosen area, one row per room:
 * a button that warps there, what is known about its warp point and, when one is known, Forget.
 * Save here stores the player's position as the current room's point. Every action is handed to
 * Plugin.Defer, so it runs in the next Update rather than inside a GUI pass.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ConstanceDebug
{
    internal class WarpWindow
    {
        private Rect _rect = new Rect(830, 30, 420, 560);
        private Vector2 _scroll;
        /// <summary>Index into the toolbar of areas.</summary>
        private int _area;

        public void Draw()
        {
            float s = Mathf.Clamp(Plugin.UIScale.Value, 0.5f, 3f);
            Matrix4x4 old = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            _rect = GUI.Window(0xC0DF, _rect, Window, "Quick warp   [" + Plugin.WarpKey.Value + " to close]");
            GUI.matrix = old;
        }

        private void Window(int id)
        {
            string current = Rooms.CurrentId();
            GUILayout.Label(Features.Room.IsBound
                ? "Current room: " + (current ?? "? (" + (Rooms.CurrentText() ?? "no value") + ")")
                : "Current room: unknown - bind the current-room value with Room in Discover > Fields");

            // The built-in areas with their colour names come first, then any area that only
            // the ExtraRooms setting brings.
            List<RoomInfo> rooms = RoomData.WithExtras();
            List<string> areas = RoomData.Areas.ToList();
            areas.AddRange(rooms.Select(r => r.Area).Distinct().Where(a => !areas.Contains(a)));
            string[] names = areas.Select((a, i) => i < RoomData.AreaColours.Length ? a + " (" + RoomData.AreaColours[i] + ")" : a).ToArray();
            _area = GUILayout.Toolbar(Mathf.Min(_area, areas.Count - 1), names);

            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.ExpandHeight(true));
            foreach (RoomInfo r in rooms.Where(x => x.Area == areas[_area]))
            {
                string room = r.Id;
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(room + (r.Label != null ? "  " + r.Label : ""), GUILayout.Width(150)))
                    Plugin.Defer(() => { Warps.Status = Warps.Warp(room); });
                GUILayout.Label(Warps.Describe(room));
                if (Warps.Points.ContainsKey(room) && GUILayout.Button("Forget", GUILayout.Width(60)))
                    Plugin.Defer(() => { Warps.Forget(room); Warps.Status = "Forgot the warp point for " + room; });
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Save here", GUILayout.Width(100)))
                Plugin.Defer(() =>
                {
                    string here = Rooms.CurrentId();
                    Warps.Status = here != null ? Warps.SaveHere(here) : "The current room is not known, so there is nothing to save it under";
                });
            if (GUILayout.Button("Close", GUILayout.Width(70))) Plugin.Defer(Plugin.ToggleWarpWindow);
            GUILayout.EndHorizontal();
            GUILayout.Label(Warps.Status);
            GUI.DragWindow(new Rect(0, 0, 10000, 20));
        }
    }
}
