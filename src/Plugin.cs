/*
 * Hosts the debug menu as a BepInEx plugin and drives every feature from Unity's frame callbacks.
 * Awake binds the hotkeys, initialises the feature classes and queues Features.Rebuild for the
 * first Update. Update runs queued work and detects the menu key. It then decides Time.timeScale
 * in order: menu pause, then game speed, then FrameStep.Tick, which has the last word. LateUpdate
 * runs the end-of-frame ticks and OnGUI draws. Menu pause, game speed and frame-step all write
 * timeScale, and _prevScale and _speedApplied record what each must restore.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace ConstanceDebug
{
    [BepInPlugin(PluginGuid, "Constance Debug Menu", "0.1.1")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "community.constance.debugmenu";

        internal static ManualLogSource Log;
        internal static ConfigEntry<KeyCode> ToggleKey;
        internal static ConfigEntry<float> UIScale;
        internal static ConfigEntry<KeyCode> NoclipKey;
        internal static ConfigEntry<KeyCode> FrameStepKey, StepKey, NoclipTriggerKey;
        internal static ConfigEntry<KeyCode> WarpKey;       // opens / closes the quick-warp window
        internal static ConfigEntry<KeyCode> HitboxKey;     // shows / hides the colour-coded hitboxes
        internal static ConfigEntry<KeyCode> ZoomInKey, ZoomOutKey, ZoomResetKey;  // camera zoom (hold in/out, press to reset)
        /// <summary>
        /// True while either the main menu or the warp window is open. Only RefreshOpen changes it.
        /// </summary>
        internal static bool MenuOpen;
        internal static bool WarpWindowOpen;
        internal static Plugin Self;

        /// <summary>
        /// Visibility of the main menu window alone, as opposed to MenuOpen.
        /// </summary>
        private bool _open;
        /// <summary>
        /// True when timeScale was already 0 as a window opened, so closing the window leaves the
        /// game paused.
        /// </summary>
        private bool _wasPaused;
        private bool _prevVisible;
        private bool _guiLogged;
        private bool _speedApplied;      // gameplay sped, so it must put timeScale back to 1 when speed returns to x1
        private CursorLockMode _prevLock;
        private DebugWindow _window;
        private WarpWindow _warpWindow;

        // Open / close the separate quick-warp popup (bound to the Warp key).
        internal static void ToggleWarpWindow() { WarpWindowOpen = !WarpWindowOpen; }

        // Work queued to run at the start of the next Update().
        private static readonly Queue<Action> Deferred = new Queue<Action>();
        internal static void Defer(Action a) { Deferred.Enqueue(a); }

        private void Awake()
        {
            Log = Logger;
            Self = this;
            // Hides the plugin's object from the hierarchy and keeps it out of saved scenes.
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            ToggleKey = Config.Bind("General", "ToggleKey", KeyCode.F6, "Key that shows / hides the debug menu.");
            UIScale = Config.Bind("General", "UIScale", 1.0f, "Scale factor of the menu (try 1.5 on high-res screens).");
            NoclipKey = Config.Bind("Hotkeys", "NoclipKey", KeyCode.F7, "Toggles noclip.");
            FrameStepKey = Config.Bind("Hotkeys", "FrameStepKey", KeyCode.F8, "Toggles frame-step mode (freezes the game).");
            StepKey = Config.Bind("Hotkeys", "StepKey", KeyCode.F9, "Advances one frame in frame-step mode (hold to repeat).");
            NoclipTriggerKey = Config.Bind("Hotkeys", "NoclipTriggerKey", KeyCode.LeftControl, "Noclip mode 'physics body off': hold this key to switch physics back on so room transitions fire.");
            WarpKey = Config.Bind("Hotkeys", "WarpKey", KeyCode.F3, "Opens / closes the quick-warp window.");
            HitboxKey = Config.Bind("Hotkeys", "HitboxKey", KeyCode.F10, "Shows / hides the colour-coded hitboxes.");
            ZoomInKey    = Config.Bind("Hotkeys", "ZoomInKey",    KeyCode.J, "Zooms the game camera in (hold).");
            ZoomOutKey   = Config.Bind("Hotkeys", "ZoomOutKey",   KeyCode.K, "Zooms the game camera out (hold).");
            ZoomResetKey = Config.Bind("Hotkeys", "ZoomResetKey", KeyCode.L, "Resets the zoom.");

            Features.Init(Config);
            Warps.Load();
            Hitboxes.Init(Config);
            ZoomView.Hook();

            _window = new DebugWindow();
            _warpWindow = new WarpWindow();
            // Apply patches from the first Update(), not inside Awake.
            Defer(Features.Rebuild);
            Log.LogInfo("Constance Debug Menu loaded. Press " + ToggleKey.Value + " in game.");
        }

        /// <summary>
        /// The deferred queue is drained until empty, so work queued by a deferred action also runs
        /// this frame. Each failure is logged and the remaining actions still run. The menu-key
        /// check uses ||, so the Input System is polled only when the legacy check reports no
        /// press.
        /// </summary>
        private void Update()
        {
            // Finish anything that was queued since the last frame.
            while (Deferred.Count > 0) { try { Deferred.Dequeue()(); } catch (Exception e) { Log.LogError(e); } }

            // Detect the toggle key ourselves, with both the legacy input module and the Input System.
            if (PollLegacy() || PollInputSystem()) ToggleMenu("Update");
            // Runs every frame, so it picks up WarpWindowOpen changes made by the warp hotkey or
            // by the warp window itself.
            RefreshOpen();

            GameTeleport.Tick();
            Features.Tick();

            if (MenuOpen) { Cursor.visible = true; Cursor.lockState = CursorLockMode.None; }

            // ---- pause control -------------------------------------------------
            bool busy = GameTeleport.Busy;
            // While a teleport is in progress in frame-step mode, keep requesting steps so it can finish.
            if (busy && FrameStep.Active) FrameStep.RequestStep();
            // Frame-step mode owns timeScale while active, so the menu pause stands aside.
            bool shouldFreeze = MenuOpen && Features.PauseWhileOpen && !FrameStep.Active;
            if (shouldFreeze)
            {
                // While a teleport is in progress keep the game running; otherwise park the frame.
                if (busy)
                {
                    // Resumes at the speed saved when the menu opened, or at 1 if none was saved,
                    // so a teleport can finish while the menu is open.
                    if (Time.timeScale <= 0f) Time.timeScale = _prevScale > 0 ? _prevScale : 1f;
                }
                else Time.timeScale = 0f;
            }
            // Otherwise drive gameplay speed through Time.timeScale while the speed is off x1. Frame-step mode
            // wins over this, and the speed being at x1 again hands timeScale back to anything else.
            if (!FrameStep.Active && !(shouldFreeze && !busy) && Time.timeScale > 0f)
            {
                // Example: GameSpeed 0.5 sets timeScale to 0.5 every frame. The timeScale > 0
                // check above leaves a game paused by anything else untouched.
                if (Math.Abs(Features.GameSpeed - 1f) > 0.001f)
                {
                    Time.timeScale = Features.GameSpeed;
                    // Remembers that timeScale now belongs to the speed setting, so the branch
                    // below can hand it back.
                    _speedApplied = true;
                }
                else if (_speedApplied)
                {
                    // Put it back to normal, but only if this menu actually changed it - something else
                    // (pause, level load, another mod) may manage timeScale and must not be handed 1 behind
                    // its back.
                    Time.timeScale = 1f;
                    _speedApplied = false;
                }
            }

            // ---- hotkeys -------------------------------------------------------
            if (Keys.Down(NoclipKey.Value)) NoClip.Toggle();
            // FrameStep.Toggle writes timeScale directly, after the pause and speed code has
            // already run this frame.
            if (Keys.Down(FrameStepKey.Value)) FrameStep.Toggle();
            if (Keys.Down(WarpKey.Value)) ToggleWarpWindow();
            if (Keys.Down(HitboxKey.Value)) Hitboxes.Toggle();
            Hitboxes.Tick();
            ZoomView.Tick();
            // Polled before Tick, so a step pressed this frame is granted in the same Update.
            FrameStep.PollStepKey(StepKey.Value);
            // Runs last in Update, so its timeScale of 0, or 1 for a step, overrides the pause and
            // speed code above.
            FrameStep.Tick();
        }

        // Body position/physics changes happen in Update/FixedUpdate, so end-of-frame reads are safe here.
        private void LateUpdate()
        {
            // FrameStep.LateTick runs before SpeedTimer.LateTick, so a frame-step resync is
            // already done when SpeedTimer checks FrameStep.Active.
            Rooms.LateTick();
            NoClip.LateTick();
            FrameStep.LateTick();
            SpeedTimer.LateTick();
        }

        private void OnGUI()
        {
            // Logged once, on the first OnGUI call.
            if (!_guiLogged) { _guiLogged = true; Log.LogInfo("OnGUI is running (IMGUI works in this game)."); }

            // Track modifier keys from events, and catch the toggle key here as a bonus if it arrives.
            Event e = Event.current;
            // Every IMGUI event passes through here, and OnGUI can run several times per frame.
            bool fresh = Keys.OnGUIEvent(e);

            if (e.type == EventType.KeyDown && e.keyCode == ToggleKey.Value)
            {
                // A KeyDown repeated while the key is held is not a new press.
                if (fresh) ToggleMenu("OnGUI");
                // Marks the event as used, so other IMGUI code does not react to the same key.
                e.Use();
            }

            // Hitboxes are drawn whether or not a window is open.
            Hitboxes.Draw();

            if (_open)     _window.Draw();
            if (WarpWindowOpen) _warpWindow.Draw();
        }

        /// <summary>
        /// Both windows are closed before RefreshOpen, so it restores the cursor and, if the menu
        /// paused the game, the saved timeScale.
        /// </summary>
        private void OnDestroy() { _open = false; WarpWindowOpen = false; Hitboxes.Shutdown(); ZoomView.Unhook(); RefreshOpen(); }

        // ---------------- visibility & pause ----------------

        private int _lastToggleFrame = -1;
        private void ToggleMenu(string source)
        {
            // Guard against the same key press being seen from more than one place (Update + OnGUI).
            if (Time.frameCount == _lastToggleFrame) return;
            // Example: a press caught by Update on frame 500 and again by OnGUI on frame 500
            // toggles the menu only once.
            _lastToggleFrame = Time.frameCount;
            SetOpen(!_open);
            Log.LogInfo("Menu " + (_open ? "opened" : "closed") + " (key detected via " + source + ")");
        }

        private void SetOpen(bool open) { _open = open; RefreshOpen(); }

        /// <summary>
        /// Last non-zero timeScale seen when a window opened or a pause began. RefreshOpen,
        /// OnPauseToggled and the teleport resume in Update all share it.
        /// </summary>
        private static float _prevScale = 1f;

        // Recompute the "any menu open" state whenever either window changes, and freeze/resume the
        // game ONCE - the menu and the warp window share this, so closing one won't unpause under the other.
        private void RefreshOpen()
        {
            bool open = _open || WarpWindowOpen;
            // Nothing happens while the combined state is unchanged, so switching from one window
            // to the other neither saves nor restores anything.
            if (open == MenuOpen) return;
            if (open)
            {
                _wasPaused = Time.timeScale == 0f;
                // A paused game's scale is not saved, which keeps the last running speed in
                // _prevScale.
                if (!_wasPaused) _prevScale = Time.timeScale;
                _prevVisible = Cursor.visible;
                _prevLock = Cursor.lockState;
            }
            else
            {
                // Example: at speed 1, opening saves 1, Update holds timeScale at 0 while open,
                // and closing writes 1 back. If the game was already paused on opening, or
                // frame-step mode is active, timeScale is left alone.
                if (Features.PauseWhileOpen && !_wasPaused && !FrameStep.Active) Time.timeScale = _prevScale;
                Cursor.visible = _prevVisible;
                Cursor.lockState = _prevLock;
            }
            MenuOpen = open;
        }

        /// <summary>
        /// Pausing saves the current non-zero scale. Resuming falls back to 1 when none was saved.
        /// </summary>
        internal static void OnPauseToggled(bool on)
        {
            if (on)
            {
                if (Time.timeScale > 0) _prevScale = Time.timeScale;
                Time.timeScale = 0f;
            }
            else Time.timeScale = _prevScale > 0 ? _prevScale : 1f;
        }

        // ---------------- input ----------------

        private static MethodInfo _legacyGetKeyDown;
        /// <summary>
        /// Set after any failed lookup or call, which disables legacy polling for the rest of the
        /// session.
        /// </summary>
        private static bool _legacyFailed;

        private static bool PollLegacy()
        {
            if (_legacyFailed) return false;
            try
            {
                if (_legacyGetKeyDown == null)
                {
                    // Input.GetKeyDown lives in the legacy input module; look it up lazily so we degrade gracefully.
                    Type t = Type.GetType("UnityEngine.Input, UnityEngine.InputLegacyModule")
                          ?? Type.GetType("UnityEngine.Input, UnityEngine");
                    // The MethodInfo is cached after the first successful lookup.
                    if (t != null) _legacyGetKeyDown = t.GetMethod("GetKeyDown", new Type[] { typeof(KeyCode) });
                    if (_legacyGetKeyDown == null) { _legacyFailed = true; return false; }
                }
                // ToggleKey is read on every call, so a changed binding applies to legacy polling
                // at once.
                return (bool)_legacyGetKeyDown.Invoke(null, new object[] { ToggleKey.Value });
            }
            catch { _legacyFailed = true; return false; }
        }

        private static PropertyInfo _kbCurrent, _kbKeyProp, _pressedProp;
        private static bool _inputSystemFailed;

        private static bool PollInputSystem()
        {
            if (_inputSystemFailed) return false;
            try
            {
                if (_kbCurrent == null)
                {
                    Type kbType = Type.GetType("UnityEngine.InputSystem.Keyboard, Unity.InputSystem");
                    if (kbType == null) { _inputSystemFailed = true; return false; }
                    _kbCurrent = kbType.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
                    // The property name is built once, at first lookup, and cached, so a binding
                    // changed later is not followed here. A key name with no matching Keyboard
                    // property disables Input System polling.
                    string prop = Keys.PropName(ToggleKey.Value);   // F10 -> f10Key
                    _kbKeyProp = kbType.GetProperty(prop);
                    if (_kbCurrent == null || _kbKeyProp == null) { _inputSystemFailed = true; return false; }
                }
                object kb = _kbCurrent.GetValue(null, null);
                // With no current keyboard this returns false without disabling anything, so
                // polling resumes once a keyboard appears.
                if (kb == null) return false;
                object key = _kbKeyProp.GetValue(kb, null);
                if (key == null) return false;
                // wasPressedThisFrame is looked up on the first key object and reused after that.
                if (_pressedProp == null) _pressedProp = key.GetType().GetProperty("wasPressedThisFrame");
                return _pressedProp != null && (bool)_pressedProp.GetValue(key, null);
            }
            catch { _inputSystemFailed = true; return false; }
        }
    }
}
