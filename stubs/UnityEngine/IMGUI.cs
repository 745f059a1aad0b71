/*
 * Stand-in for the Unity engine's immediate-mode GUI: GUI, GUILayout, GUILayoutOption, GUIStyle,
 * GUISkin, GUIUtility, Event, EventType and TextClipping. Nothing is drawn; each OnGUI pass turns
 * the controls into lines of text (the form of design.md "Screen text"), and the text of the
 * last Repaint pass is the screen text. An input pass carries at most one input (a key, a click
 * on the Nth control whose text starts with a given text, typing into text field #N, a slide of
 * slider #N); only the control it targets answers it, every other control returns its input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12,
    }

    /// <summary>The event an OnGUI pass handles; non-null during every pass.</summary>
    public class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }

        /// <summary>Marks the event as handled: no later control reacts to it.</summary>
        public void Use()
        {
            type = EventType.Used;
        }
    }

    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1,
    }

    /// <summary>A size hint for a layout control; the text screen has no sizes, so hints are only kept.</summary>
    public sealed class GUILayoutOption
    {
        internal readonly string Kind;
        internal readonly object Value;

        internal GUILayoutOption(string kind, object value)
        {
            Kind = kind;
            Value = value;
        }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
        }

        internal string name { get; set; } = "";
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }

        /// <summary>A style named by a string (BeginVertical("box")) is the skin's style of that name.</summary>
        public static implicit operator GUIStyle(string str)
        {
            return GUI.skin.Find(str);
        }
    }

    /// <summary>The styles the GUI draws with, found by name.</summary>
    public sealed class GUISkin
    {
        private readonly Dictionary<string, GUIStyle> _styles = new Dictionary<string, GUIStyle>(StringComparer.OrdinalIgnoreCase);

        internal GUISkin()
        {
            foreach (string n in new[] { "box", "button", "toggle", "label", "textfield", "window", "horizontalslider" })
            {
                _styles[n] = new GUIStyle { name = n, wordWrap = n == "label" || n == "box" };
            }
        }

        public GUIStyle label { get { return _styles["label"]; } }

        /// <summary>The style of that name; an unknown name gets a plain style of its own.</summary>
        internal GUIStyle Find(string styleName)
        {
            GUIStyle s;
            if (styleName == null) return new GUIStyle();
            if (!_styles.TryGetValue(styleName, out s)) _styles[styleName] = s = new GUIStyle { name = styleName };
            return s;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static readonly GUISkin DefaultSkin = new GUISkin();

        public static GUISkin skin { get { return DefaultSkin; } }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;

        /// <summary>Puts back the state every OnGUI call starts with.</summary>
        internal static void ResetState()
        {
            matrix = Matrix4x4.identity;
            color = Color.white;
        }

        /// <summary>A window: a "== title ==" line, then what the function lays out; the rect comes back as it was.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Gui.BeginWindow(text);
            try
            {
                func(id);
            }
            finally
            {
                Gui.EndWindow();
            }
            return clientRect;
        }

        /// <summary>Windows are only dragged with the mouse, which the stand-in has not got.</summary>
        public static void DragWindow(Rect position)
        {
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        /// <summary>Outside a window (the game's HUD) this is a line of its own.</summary>
        public static void Label(Rect position, string text)
        {
            Gui.Add(text ?? "");
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption("Width", width);
        }

        public static GUILayoutOption ExpandHeight(bool expand)
        {
            return new GUILayoutOption("ExpandHeight", expand);
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            Gui.Add(text ?? "");
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Gui.Add(text ?? "");
        }

        /// <summary>Shown as "(text)"; true in the pass whose click targets it.</summary>
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Gui.Add("(" + text + ")");
            return Gui.Clicked(text);
        }

        /// <summary>Shown as "[x] text" or "[ ] text"; the flipped value in the pass whose click targets it.</summary>
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            Gui.Add((value ? "[x] " : "[ ] ") + text);
            return Gui.Clicked(text) ? !value : value;
        }

        /// <summary>Shown as "{#n text}" (n counts the text fields of the screen); the typed text in a typing pass for #n.</summary>
        public static string TextField(string text, params GUILayoutOption[] options)
        {
            string typed;
            int n = Gui.NextField(out typed);
            Gui.Add("{#" + n + " " + text + "}");
            return typed ?? text;
        }

        /// <summary>
        /// Shown as "~#n value~" (n counts the sliders of the screen; the value in the invariant
        /// "0.##" form, e.g. 1.25 or 5); in a slide pass for #n, the slid value clamped to the range.
        /// </summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            float? slid;
            int n = Gui.NextSlider(out slid);
            Gui.Add("~#" + n + " " + value.ToString("0.##", CultureInfo.InvariantCulture) + "~");
            if (slid == null) return value;
            return Mathf.Clamp(slid.Value, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue));
        }

        /// <summary>Shown as "a | <b> | c" (b selected); each option can be clicked on its own.</summary>
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            return Gui.Choice(selected, texts);
        }

        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options)
        {
            return Gui.Choice(selected, texts);
        }

        public static void Space(float pixels)
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            Gui.BeginRow();
        }

        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options)
        {
            Gui.BeginRow();
        }

        public static void EndHorizontal()
        {
            Gui.EndRow();
        }

        /// <summary>A column puts each control on a line of its own, as the window does (inside a row, on the row).</summary>
        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        /// <summary>The text screen shows the whole content, so the position stays as given.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            return scrollPosition;
        }

        public static void EndScrollView()
        {
        }
    }

    public static class GUIUtility
    {
        private static string _copyBuffer = "";

        /// <summary>The clipboard: a string kept by the stand-in.</summary>
        public static string systemCopyBuffer
        {
            get { return _copyBuffer; }
            set { _copyBuffer = value ?? ""; }
        }

        /// <summary>Turns GUI.matrix by the angle (degrees, clockwise on the screen) about the pivot.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            float r = angle * Mathf.Deg2Rad, cos = Mathf.Cos(r), sin = Mathf.Sin(r);
            Matrix4x4 turn = Matrix4x4.identity;
            turn.m00 = cos;
            turn.m01 = -sin;
            turn.m10 = sin;
            turn.m11 = cos;
            turn.m03 = pivotPoint.x - (cos * pivotPoint.x - sin * pivotPoint.y);
            turn.m13 = pivotPoint.y - (sin * pivotPoint.x + cos * pivotPoint.y);
            GUI.matrix = turn * GUI.matrix;
        }
    }

    /// <summary>The input one OnGUI pass carries to its target control.</summary>
    internal sealed class GuiInput
    {
        internal EventType Type;
        internal KeyCode Key;
        internal string Text;
        internal int Number;
        internal float Value;
    }

    /// <summary>The state of the running OnGUI pass: the lines built so far and the input's target.</summary>
    internal static class Gui
    {
        private static readonly List<string> Lines = new List<string>();
        private static readonly List<string> Row = new List<string>();
        private static int _rowDepth, _fields, _sliders, _matches;
        private static GuiInput _input;

        /// <summary>Whether the last click pass found its control.</summary>
        internal static bool ClickHit;

        internal static void BeginPass(EventType type, GuiInput input)
        {
            Lines.Clear();
            Row.Clear();
            _rowDepth = _fields = _sliders = _matches = 0;
            _input = input;
            if (input != null && input.Type == EventType.MouseDown) ClickHit = false;
            Event.current = new Event { type = type, keyCode = input != null ? input.Key : KeyCode.None };
        }

        /// <summary>Ends the pass and gives its text: the lines joined with "\n".</summary>
        internal static string EndPass()
        {
            FlushRow();
            Event.current = null;
            _input = null;
            return string.Join("\n", Lines.ToArray());
        }

        internal static void Add(string part)
        {
            if (_rowDepth > 0) Row.Add(part);
            else Lines.Add(part);
        }

        internal static void BeginRow()
        {
            _rowDepth++;
        }

        internal static void EndRow()
        {
            if (_rowDepth > 0 && --_rowDepth == 0) FlushRow();
        }

        private static void FlushRow()
        {
            if (Row.Count > 0) Lines.Add(string.Join("  ", Row.ToArray()));
            Row.Clear();
        }

        private static int _savedDepth;

        internal static void BeginWindow(string title)
        {
            FlushRow();
            _savedDepth = _rowDepth;
            _rowDepth = 0;
            Lines.Add("== " + title + " ==");
        }

        internal static void EndWindow()
        {
            FlushRow();
            _rowDepth = _savedDepth;
        }

        /// <summary>True while the pass's input is of that kind and no control has used it yet.</summary>
        private static bool Pending(EventType type)
        {
            return _input != null && _input.Type == type && Event.current != null && Event.current.type == type;
        }

        /// <summary>Counts a clickable control; true (and the click used up) when it is the one the click targets.</summary>
        internal static bool Clicked(string text)
        {
            if (!Pending(EventType.MouseDown) || text == null || !text.StartsWith(_input.Text, StringComparison.Ordinal)) return false;
            if (++_matches != _input.Number) return false;
            ClickHit = true;
            Event.current.Use();
            return true;
        }

        internal static int NextField(out string typed)
        {
            typed = null;
            int n = ++_fields;
            if (Pending(EventType.KeyDown) && _input.Key == KeyCode.None && _input.Number == n)
            {
                typed = _input.Text ?? "";
                Event.current.Use();
            }
            return n;
        }

        internal static int NextSlider(out float? slid)
        {
            slid = null;
            int n = ++_sliders;
            if (Pending(EventType.MouseDrag) && _input.Number == n)
            {
                slid = _input.Value;
                Event.current.Use();
            }
            return n;
        }

        /// <summary>A toolbar or selection grid: one part, and the clicked option's index.</summary>
        internal static int Choice(int selected, string[] texts)
        {
            var shown = new string[texts.Length];
            int result = selected;
            for (int i = 0; i < texts.Length; i++)
            {
                shown[i] = i == selected ? "<" + texts[i] + ">" : texts[i];
                if (Clicked(texts[i])) result = i;
            }
            Add(string.Join(" | ", shown));
            return result;
        }
    }
}
