/*
 * Draws the debug window with Unity's immediate-mode GUI. Draw scales the GUI matrix and opens one
 * draggable window. Window then picks the tab body from _tab, wraps it in a scroll view and adds a
 * status line and a config reload button. The Player tab reads and writes health and paint through
 * Binding objects held by Features. The Set, Add and FillMax helpers report every outcome in
 * _status, the message line shown under every tab. The class is partial, and every tab shares the
 * fields declared here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace ConstanceDebug { internal partial class DebugWindow {
/// <summary>
/// Window position and size in unscaled GUI units. Draw stores back the rect that GUI.Window
/// returns, so dragging persists between frames.
/// </summary>
private Rect _rect = new Rect(30, 30, 780, 660);
/// <summary>
/// Index into Tabs; the switch in Window must follow the same order.
/// </summary>
private int _tab;
private Vector2 _scroll;
private string _status = "";
private string _hpAmt = "1", _ptAmt = "1";

private List<CollectItem> _ulView = new List<CollectItem>();
private string _ulFilterBuf = "", _ulSearch = "";
private string _srcFor = "";
private List<SourceHit> _srcHits = new List<SourceHit>();
private GUIStyle _clip;
private string _trKw = "room,transition,screen,camera,door,scene";
private List<TraceEntry> _trView = new List<TraceEntry>();
private int _ulType;

private string _huntClass = "", _huntValue = "", _huntTol = "0.02", _huntText = "", _huntTime = "";
private bool _huntNested = true, _trShowNoisy, _huntStatics, _huntFlags;

private string _kw = "health,hp,paint,ink,mana,damage,hurt,timer,room";
private int _kind;
private List<Hit> _hits = new List<Hit>();

private Type _inspectType;
private string _inspectName;
private List<string> _instanceNames = new List<string>();
private string _typeName = "", _filter = "";
private List<string> _inspectPath = new List<string>();
private string _inspectRootSpec;
private List<Binding> _rows = new List<Binding>();
private List<Binding> _view = new List<Binding>();
/// <summary>
/// Text typed into Inspector rows, keyed by binding spec, so an unfinished edit survives redraws
/// until Set succeeds.
/// </summary>
private Dictionary<string, string> _buf = new Dictionary<string, string>();

private static readonly string[] Tabs = { "Player", "Hunt", "Tools", "Unlocks", "Trace", "Discover", "Inspector", "Hitboxes" };

public void Draw()
{
    // Created on first Draw rather than as a field initializer because it copies GUI.skin.label,
    // which needs an active GUI skin.
    if (_clip == null) _clip = new GUIStyle(GUI.skin.label) { wordWrap = false, clipping = TextClipping.Clip };
    // Window scale (Plugin.UIScale, 1 = normal size).
    // IMGUI mouse input is interpreted against the GUI matrix, so clicks stay accurate.
    float s = Mathf.Clamp(Plugin.UIScale.Value, 0.5f, 3f);
    // The previous matrix is restored after the window so other GUI drawing is not scaled. With s
    // = 2 a window at (30,30) appears at (60,60), twice as large.
    Matrix4x4 old = GUI.matrix;
    GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
    _rect = GUI.Window(0xC0DE, _rect, Window, "Constance Debug Menu   [" + Plugin.ToggleKey.Value + " to hide]");
    GUI.matrix = old;
}

private void Window(int id)
{
    _tab = GUILayout.Toolbar(_tab, Tabs);
    GUILayout.Space(6);
    _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.ExpandHeight(true));
    switch (_tab)
    {
        case 0: PlayerTab(); break;
        case 1: HuntTab(); break;
        case 2: ToolsTab(); break;
        case 3: UnlocksTab(); break;
        case 4: TraceTab(); break;
        case 5: DiscoverTab(); break;
        case 6: InspectorTab(); break;
        case 7: HitboxTab(); break;
    }
    GUILayout.EndScrollView();
    GUILayout.BeginHorizontal();
    GUILayout.Label(_status);
    if (GUILayout.Button("Reload config", GUILayout.Width(110))) { Features.Reload(); _status = "Config reloaded"; }
    GUILayout.EndHorizontal();
    // The drag strip is the 20 px title bar; the large width just covers any window width.
    GUI.DragWindow(new Rect(0, 0, 10000, 20));
}

private void PlayerTab()
{
    Stat("Health", Features.Health, Features.MaxHealth, ref _hpAmt, ref Features.LockHealth);
    Stat("Paint", Features.Paint, Features.MaxPaint, ref _ptAmt, ref Features.LockPaint);
    GUILayout.BeginVertical("box");
    bool pause = GUILayout.Toggle(Features.PauseWhileOpen, "Pause the game while a menu window is open");
    // Plugin.OnPauseToggled is only called when the toggle actually changes.
    if (pause != Features.PauseWhileOpen) { Features.PauseWhileOpen = pause; Plugin.OnPauseToggled(pause); }
    GUILayout.BeginHorizontal();
    GUILayout.Label("Game speed x" + Features.GameSpeed.ToString("0.00", CultureInfo.InvariantCulture), GUILayout.Width(140));
    float sp = GUILayout.HorizontalSlider(Features.GameSpeed, 0.05f, 5f);
    // Snaps to steps of 0.05. For example, a slider value of 1.37 gives 27.4, rounds to 27, and
    // becomes 1.35.
    if (!Mathf.Approximately(sp, Features.GameSpeed)) Features.GameSpeed = Mathf.Round(sp * 20f) / 20f;
    if (GUILayout.Button("Reset", GUILayout.Width(60))) Features.GameSpeed = 1f;
    GUILayout.EndHorizontal();
    GUILayout.Label("Applied while the game is running - not while it is paused by the game, by a window or by frame-step mode.");
    Features.TimerFollowsSpeed = GUILayout.Toggle(Features.TimerFollowsSpeed, "In-game timer follows the game speed (uses the timer bound with Tm; set its units on the Tools tab)");
    GUILayout.Label("   Timer: " + SpeedTimer.Status);
    GUILayout.EndVertical();
}

private void Stat(string label, Binding cur, Binding max, ref string amt, ref bool lockIt)
{
    GUILayout.BeginVertical("box");
    GUILayout.Label(label + ":  " + Show(cur) + " / " + Show(max));
    if (!cur.IsBound) GUILayout.Label("   current value: " + cur.Error + "  (bind it in the Discover tab)");
    if (!max.IsBound) GUILayout.Label("   max value: " + max.Error + "  (needed for Fill / Lock)");
    GUILayout.BeginHorizontal();
    amt = GUILayout.TextField(amt, GUILayout.Width(70));
    // Parsed on every redraw. Empty or unparseable text counts as 0, so Set would then write 0.
    float n = ParseF(amt);
    if (GUILayout.Button("Set")) Set(cur, n);
    if (GUILayout.Button("+")) Add(cur, n);
    if (GUILayout.Button("-")) Add(cur, -n);
    if (GUILayout.Button("Fill to max")) FillMax(cur, max);
    if (GUILayout.Button("Set max")) Set(max, n);
    GUILayout.EndHorizontal();
    // lockIt is passed by ref, so the toggle writes straight into the Features lock flag the
    // caller passed.
    lockIt = GUILayout.Toggle(lockIt, "Infinite " + label.ToLower() + " (keep at max)");
    GUILayout.EndVertical();
}

private static string Clock(double seconds)
{
    // Negative, NaN or infinite input shows as "?" instead of a broken clock.
    if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) return "?";
    // Example: 3725.5 gives h = 1, m = 62 % 60 = 2 and s = 5.5, so "1:02:05.50". For 754.5, h is 0
    // and the result is "12:34.50".
    int h = (int)(seconds / 3600), m = (int)(seconds / 60) % 60;
    double s = seconds - h * 3600 - m * 60;
    return (h > 0 ? h + ":" + m.ToString("00") : m.ToString()) + ":" + s.ToString("00.00", CultureInfo.InvariantCulture);
}

private static string Show(Binding b) { object v; return b.TryGet(out v) && v != null ? Reflect.SafeText(v) : "?"; }

private static float ParseF(string s)
{
    float v;
    // Invariant culture makes "1.5" parse the same on every system locale; failure yields 0.
    return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
}

private void Set(Binding b, float v)
{
    // Three outcomes: a written value, a bound value that refused the write, or a binding that is
    // not resolved at all.
    _status = b.TrySet(v) ? b.Name + " = " + v : (b.IsBound ? "Could not set " + b.Name + " (no live instance yet? read-only?)" : "Not bound yet");
}
private void Add(Binding b, float d)
{
    float cur;
    // Reads the current float and goes through Set, so + and - share Set's status messages.
    if (b.TryGetFloat(out cur)) Set(b, cur + d); else _status = "Could not read " + (b.IsBound ? b.Name : "value");
}
private void FillMax(Binding cur, Binding max)
{
    float m;
    if (max.TryGetFloat(out m)) Set(cur, m); else _status = "Max value is not bound";
}
}

}
