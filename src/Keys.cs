/*
 * Answers whether a key is held and whether it was pressed this frame, trying three readers in
 * order. The first is the legacy Input class, the second is the new input system's
 * Keyboard.current, and the last is key events captured from IMGUI. The first two resolve their
 * members by reflection on first use and cache them. Any lookup failure or exception sets a
 * failure flag that is never cleared, after which that reader always returns false. The IMGUI sets
 * are read only once both flags are set, so OnGUIEvent must keep getting events for that fallback
 * to work.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ConstanceDebug
{
    /// <summary>
    /// Hotkey input that works whichever input API the running Unity provides.
    ///
    /// The legacy UnityEngine.Input class is resolved through reflection, and Keyboard.current
    /// from the new input system is read as well; if neither can be used, key events captured
    /// from IMGUI are the fallback.
    /// </summary>
    internal static class Keys
    {
        /// <summary>
        /// Cached methods for GetKey and GetKeyDown; they are null until the first call.
        /// </summary>
        private static MethodInfo _getKey, _getKeyDown;
        private static bool _legacyFailed;

        private static PropertyInfo _kbCurrent, _pressedProp, _isPressedProp;
        /// <summary>
        /// _inputSystemInit makes the Keyboard type lookup run at most once. _inputSystemFailed,
        /// like _legacyFailed, is never reset once set.
        /// </summary>
        private static bool _inputSystemInit, _inputSystemFailed;
        /// <summary>
        /// Caches the property for each KeyCode, including null for keys with no matching property,
        /// so the name lookup does not repeat every frame.
        /// </summary>
        private static readonly Dictionary<UnityEngine.KeyCode, PropertyInfo> KeyProps =
            new Dictionary<UnityEngine.KeyCode, PropertyInfo>();

        /// <summary>
        /// Captures key events for the pure-IMGUI path. Must be called from an OnGUI handler,
        /// where Event.current is valid. True only for the KeyDown of a key not already held.
        /// </summary>
        public static bool OnGUIEvent(UnityEngine.Event e)
        {
            if (e.keyCode == UnityEngine.KeyCode.None)
                return false;
            if (e.type == UnityEngine.EventType.KeyDown)
            {
                // HashSet.Add returns false for a key already held, so repeated KeyDown events
                // from key-repeat do not queue another press.
                if (GuiHeld.Add(e.keyCode))
                {
                    GuiPressed.Add(e.keyCode);
                    return true;
                }
            }
            else if (e.type == UnityEngine.EventType.KeyUp)
            {
                GuiHeld.Remove(e.keyCode);
            }
            return false;
        }

        /// <summary>
        /// GuiHeld tracks keys currently down; GuiPressed queues presses that Down has not yet
        /// consumed.
        /// </summary>
        private static readonly HashSet<UnityEngine.KeyCode> GuiHeld = new HashSet<UnityEngine.KeyCode>();
        private static readonly HashSet<UnityEngine.KeyCode> GuiPressed = new HashSet<UnityEngine.KeyCode>();

        /// <summary>The captured GUI events are used only once both the legacy and the
        /// new-system readers have failed.</summary>
        private static bool UseGui
        {
            get { return _legacyFailed && _inputSystemFailed; }
        }

        /// <summary>True exactly once per press, on whichever API the running Unity provides.</summary>
        public static bool Down(UnityEngine.KeyCode k)
        {
            if (Legacy(k, true) || InputSystem(k, true))
                return true;
            // Remove consumes the queued press, so a second Down for the same key returns false
            // until the key is released and pressed again.
            return UseGui && GuiPressed.Remove(k);
        }

        public static bool Held(UnityEngine.KeyCode k)
        {
            if (Legacy(k, false) || InputSystem(k, false))
                return true;
            return UseGui && GuiHeld.Contains(k);
        }

        private static bool Legacy(UnityEngine.KeyCode k, bool down)
        {
            if (_legacyFailed)
                return false;
            try
            {
                if (_getKey == null)
                {
                    // The module-qualified name is tried first, then the single UnityEngine
                    // assembly.
                    Type legacy = Type.GetType("UnityEngine.Input, UnityEngine.InputLegacyModule")
                        ?? Type.GetType("UnityEngine.Input, UnityEngine");
                    if (legacy == null) { _legacyFailed = true; return false; }
                    _getKey = legacy.GetMethod("GetKey", new Type[] { typeof(UnityEngine.KeyCode) });
                    _getKeyDown = legacy.GetMethod("GetKeyDown", new Type[] { typeof(UnityEngine.KeyCode) });
                    if (_getKey == null || _getKeyDown == null) { _legacyFailed = true; return false; }
                }
                // The legacy Input class throws when the project reads input only through the new
                // system. The catch turns that into a permanent switch to the other readers.
                return (bool)(down ? _getKeyDown : _getKey).Invoke(null, new object[] { k });
            }
            catch { _legacyFailed = true; return false; }
        }

        /// <summary>KeyCode -> Key member name, e.g. LeftShift->leftShiftKey, Alpha2->digit2Key,
        /// LeftControl->leftCtrlKey, Keypad2->numpad2Key.</summary>
        internal static string PropName(UnityEngine.KeyCode k)
        {
            // Example: KeyCode.Alpha2 gives "Alpha2", so Substring(5) yields "2" and the name
            // "digit2Key"; KeyCode.LeftArrow gives "leftArrowKey".
            string n = k.ToString();
            if (n.StartsWith("Alpha")) return "digit" + n.Substring(5) + "Key";
            if (n.StartsWith("Keypad")) return "numpad" + n.Substring(6) + "Key";
            if (n.EndsWith("Control")) n = n.Replace("Control", "Ctrl");
            if (k == UnityEngine.KeyCode.Return) return "enterKey";
            // These KeyCode names differ from the Keyboard property by more than the first letter.
            if (k == UnityEngine.KeyCode.BackQuote) return "backquoteKey";
            if (k == UnityEngine.KeyCode.Numlock) return "numLockKey";
            if (k == UnityEngine.KeyCode.Print) return "printScreenKey";
            if (k == UnityEngine.KeyCode.Menu) return "contextMenuKey";
            return char.ToLowerInvariant(n[0]) + n.Substring(1) + "Key";
        }

        private static bool InputSystem(UnityEngine.KeyCode k, bool down)
        {
            if (_inputSystemFailed)
                return false;
            try
            {
                if (!_inputSystemInit)
                {
                    _inputSystemInit = true;
                    Type kb = Type.GetType("UnityEngine.InputSystem.Keyboard, Unity.InputSystem");
                    if (kb != null)
                        _kbCurrent = kb.GetProperty("current", BindingFlags.Static | BindingFlags.Public);
                    // A missing package or property marks this reader failed for good. A null
                    // Keyboard.current below only returns false for this one call.
                    if (_kbCurrent == null) { _inputSystemFailed = true; return false; }
                }
                object current = _kbCurrent.GetValue(null, null);
                if (current == null)
                    return false;
                PropertyInfo keyProp;
                if (!KeyProps.TryGetValue(k, out keyProp))
                {
                    string name = PropName(k);
                    // Looked up on the runtime type of the current keyboard; a key with no
                    // matching property is cached as null and then always reads false.
                    keyProp = name == null ? null : current.GetType().GetProperty(name);
                    KeyProps[k] = keyProp;
                }
                if (keyProp == null)
                    return false;
                object keyControl = keyProp.GetValue(current, null);
                if (keyControl == null)
                    return false;
                // Both properties are taken from the first key control's runtime type and reused
                // for every key after that.
                if (_pressedProp == null)
                {
                    _pressedProp = keyControl.GetType().GetProperty("wasPressedThisFrame");
                    _isPressedProp = keyControl.GetType().GetProperty("isPressed");
                }
                PropertyInfo p = down ? _pressedProp : _isPressedProp;
                return p != null && (bool)p.GetValue(keyControl, null);
            }
            catch { _inputSystemFailed = true; return false; }
        }
    }
}
