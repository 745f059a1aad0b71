/*
 * Stand-in for the Unity player loop, and the stand-in-only driver StandInPlayer. World keeps
 * every live engine object and sends the behaviours their messages (Awake, Start, FixedUpdate,
 * Update, LateUpdate, OnGUI, OnDestroy), found by reflection - public or not, declared on the
 * class or a base class - and invoked through MethodInfo.Invoke, so patches on them take effect.
 * An exception thrown by a message is printed to standard error and the loop goes on.
 * StandInPlayer.Frame runs one frame: time; queued keys; a finished scene load; Start; fixed
 * steps (FixedUpdate + physics); Update; coroutines; LateUpdate; camera callbacks; the OnGUI
 * passes; removal of destroyed objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>Stand-in only: runs frames and feeds them keys and GUI input, like a user at the game.</summary>
    public static class StandInPlayer
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> WentDown = new HashSet<KeyCode>();
        private static readonly List<KeyValuePair<KeyCode, bool>> KeyQueue = new List<KeyValuePair<KeyCode, bool>>();
        private static readonly List<GuiInput> GuiQueue = new List<GuiInput>();

        /// <summary>The text of the last Repaint pass (design.md "Screen text").</summary>
        public static string ScreenText { get; private set; } = "";

        /// <summary>Whether the last click pass hit a control.</summary>
        public static bool LastClickHit { get { return Gui.ClickHit; } }

        /// <summary>The key goes down at the start of the next frame (GetKey, GetKeyDown, an IMGUI KeyDown event).</summary>
        public static void KeyDown(KeyCode key)
        {
            KeyQueue.Add(new KeyValuePair<KeyCode, bool>(key, true));
        }

        /// <summary>The key comes up at the start of the next frame (and an IMGUI KeyUp event).</summary>
        public static void KeyUp(KeyCode key)
        {
            KeyQueue.Add(new KeyValuePair<KeyCode, bool>(key, false));
        }

        /// <summary>Next frame's OnGUI: a click on the nth control (1 = first) whose text starts with text.</summary>
        public static void Click(string text, int nth = 1)
        {
            GuiQueue.Add(new GuiInput { Type = EventType.MouseDown, Text = text ?? "", Number = nth });
        }

        /// <summary>Next frame's OnGUI: text field #field (from 1, as the screen text numbers them) gets text.</summary>
        public static void Type(int field, string text)
        {
            GuiQueue.Add(new GuiInput { Type = EventType.KeyDown, Key = KeyCode.None, Text = text ?? "", Number = field });
        }

        /// <summary>Next frame's OnGUI: slider #slider is moved to value (clamped to its range).</summary>
        public static void Slide(int slider, float value)
        {
            GuiQueue.Add(new GuiInput { Type = EventType.MouseDrag, Number = slider, Value = value });
        }

        public static void Frame()
        {
            Time.Advance();
            List<GuiInput> keyEvents = ApplyKeys();
            SceneManager.ApplyPendingLoads();
            World.StartPending();
            while (Time.TakeFixedStep())
            {
                Time.InFixedStep = true;
                try
                {
                    World.Broadcast("FixedUpdate");
                    Physics2D.Simulate(Time.fixedDeltaTime);
                }
                finally
                {
                    Time.InFixedStep = false;
                }
            }
            World.Broadcast("Update");
            World.RunCoroutines();
            World.Broadcast("LateUpdate");
            Camera.RenderAll();
            keyEvents.AddRange(GuiQueue);
            GuiQueue.Clear();
            RunGui(keyEvents);
            World.EndOfFrame();
        }

        /// <summary>Applies the queued key changes; gives one IMGUI key event per change, in order.</summary>
        private static List<GuiInput> ApplyKeys()
        {
            WentDown.Clear();
            var events = new List<GuiInput>();
            foreach (var change in KeyQueue)
            {
                if (change.Value ? !Held.Add(change.Key) : !Held.Remove(change.Key)) continue;
                if (change.Value) WentDown.Add(change.Key);
                events.Add(new GuiInput { Type = change.Value ? EventType.KeyDown : EventType.KeyUp, Key = change.Key });
            }
            KeyQueue.Clear();
            return events;
        }

        /// <summary>
        /// One pass per input and a final Repaint, each preceded by a Layout pass as the engine does,
        /// so that what a Layout pass rebuilds already shows in the Repaint after an input.
        /// </summary>
        private static void RunGui(List<GuiInput> inputs)
        {
            List<MonoBehaviour> drawers = World.WithMessage("OnGUI");
            foreach (GuiInput input in inputs)
            {
                GuiPass(drawers, EventType.Layout, null);
                GuiPass(drawers, input.Type, input);
            }
            GuiPass(drawers, EventType.Layout, null);
            ScreenText = GuiPass(drawers, EventType.Repaint, null);
        }

        private static string GuiPass(List<MonoBehaviour> drawers, EventType type, GuiInput input)
        {
            Gui.BeginPass(type, input);
            try
            {
                foreach (MonoBehaviour b in drawers)
                {
                    if (!b.isActiveAndEnabled) continue;
                    GUI.ResetState();
                    World.Send(b, "OnGUI");
                }
            }
            finally
            {
                GUI.ResetState();
            }
            return Gui.EndPass();
        }
    }

    /// <summary>The registry of live objects, the message sender and the coroutine runner.</summary>
    internal static class World
    {
        private static readonly List<Object> Live = new List<Object>();
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> DestroyQueue = new List<Object>();
        private static readonly List<Routine> Routines = new List<Routine>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> Messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        private sealed class Routine
        {
            internal MonoBehaviour Owner;
            internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            internal readonly Coroutine Handle = new Coroutine();
            internal int LastFrame;
        }

        internal static void Register(Object o)
        {
            Live.Add(o);
            if (o is MonoBehaviour b) Behaviours.Add(b);
        }

        /// <summary>A snapshot of the objects not destroyed, in creation order.</summary>
        internal static List<Object> LiveObjects()
        {
            var list = new List<Object>(Live.Count);
            foreach (Object o in Live)
            {
                if (!o.Destroyed) list.Add(o);
            }
            return list;
        }

        /// <summary>Prints an engine error line to standard error.</summary>
        internal static void Report(string message)
        {
            Console.Error.WriteLine(message);
        }

        internal static void Report(Exception e)
        {
            if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            Console.Error.WriteLine(e.GetType().Name + ": " + e.Message + Environment.NewLine + e.StackTrace);
        }

        /// <summary>The parameterless instance method of that name on the type or a base below the engine's own types.</summary>
        private static MethodInfo FindMessage(Type type, string name)
        {
            Dictionary<string, MethodInfo> byName;
            if (!Messages.TryGetValue(type, out byName)) Messages[type] = byName = new Dictionary<string, MethodInfo>();
            MethodInfo found;
            if (byName.TryGetValue(name, out found)) return found;
            const BindingFlags Flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = type; t != null && t.Assembly != typeof(World).Assembly && found == null; t = t.BaseType)
            {
                found = t.GetMethod(name, Flags, null, Type.EmptyTypes, null);
            }
            byName[name] = found;
            return found;
        }

        /// <summary>Invokes the message if the object's class has it; a Start that returns IEnumerator runs as a coroutine.</summary>
        internal static void Send(Object target, string message)
        {
            MethodInfo m = FindMessage(target.GetType(), message);
            if (m == null) return;
            try
            {
                object result = m.Invoke(target, null);
                if (result is IEnumerator routine && target is MonoBehaviour b && message == "Start") b.StartCoroutine(routine);
            }
            catch (Exception e)
            {
                Report(e);
            }
        }

        internal static void Awaken(MonoBehaviour b)
        {
            b.Awoken = true;
            Send(b, "Awake");
        }

        /// <summary>Awake for the never-awoken behaviours of an active hierarchy.</summary>
        internal static void AwakenTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.Components.ToArray())
            {
                if (c is MonoBehaviour b && !b.Awoken && !b.Destroyed) Awaken(b);
            }
            foreach (Transform child in go.transform.Children.ToArray())
            {
                AwakenTree(child.gameObject);
            }
        }

        /// <summary>Behaviours that get messages now: awake, on an active object, enabled, not destroyed.</summary>
        private static List<MonoBehaviour> Running()
        {
            var list = new List<MonoBehaviour>(Behaviours.Count);
            foreach (MonoBehaviour b in Behaviours)
            {
                if (b.Awoken && b.isActiveAndEnabled) list.Add(b);
            }
            return list;
        }

        /// <summary>Start for every running behaviour that has not started yet.</summary>
        internal static void StartPending()
        {
            foreach (MonoBehaviour b in Running())
            {
                if (b.Started || !b.isActiveAndEnabled) continue;
                b.Started = true;
                Send(b, "Start");
            }
        }

        /// <summary>Started behaviours whose class has the message, in creation order.</summary>
        internal static List<MonoBehaviour> WithMessage(string message)
        {
            var list = new List<MonoBehaviour>();
            foreach (MonoBehaviour b in Running())
            {
                if (b.Started && FindMessage(b.GetType(), message) != null) list.Add(b);
            }
            return list;
        }

        /// <summary>Sends the message to each started behaviour that is still running when its turn comes.</summary>
        internal static void Broadcast(string message)
        {
            foreach (MonoBehaviour b in WithMessage(message))
            {
                if (b.isActiveAndEnabled) Send(b, message);
            }
        }

        internal static void QueueDestroy(Object o)
        {
            if (!DestroyQueue.Contains(o)) DestroyQueue.Add(o);
        }

        /// <summary>
        /// Destroys at once: a GameObject with its children and components, a component alone, or
        /// any other object. Behaviours that were awake get OnDestroy.
        /// </summary>
        internal static void DestroyNow(Object o)
        {
            if (o.Destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToArray())
                {
                    DestroyNow(child.gameObject);
                }
                Component[] parts = go.Components.ToArray();
                foreach (Component c in parts)
                {
                    if (c is MonoBehaviour b && b.Awoken && !b.Destroyed) Send(b, "OnDestroy");
                }
                foreach (Component c in parts)
                {
                    c.Destroyed = true;
                }
                Transform parent = go.transform.ParentRaw;
                if (parent != null) parent.Children.Remove(go.transform);
                go.Destroyed = true;
            }
            else if (o is Transform)
            {
                Report("Destroying a Transform is not allowed; destroy its GameObject instead.");
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour b && b.Awoken) Send(b, "OnDestroy");
                c.Destroyed = true;
                if (c.Go != null) c.Go.Detach(c);
            }
            else
            {
                if (o is ScriptableObject) Send(o, "OnDestroy");
                o.Destroyed = true;
            }
        }

        /// <summary>The last step of a frame: queued destructions, then the registry drops what is gone.</summary>
        internal static void EndOfFrame()
        {
            while (DestroyQueue.Count > 0)
            {
                Object o = DestroyQueue[0];
                DestroyQueue.RemoveAt(0);
                DestroyNow(o);
            }
            Live.RemoveAll(o => o.Destroyed);
            Behaviours.RemoveAll(b => b.Destroyed);
        }

        /// <summary>Runs the routine up to its first yield.</summary>
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var r = new Routine { Owner = owner };
            r.Stack.Push(routine);
            Routines.Add(r);
            Resume(r);
            return r.Handle;
        }

        /// <summary>
        /// Moves the routine on to its next yield. A yielded IEnumerator runs nested until it ends;
        /// anything else yielded (null included) waits for the next frame.
        /// </summary>
        private static void Resume(Routine r)
        {
            r.LastFrame = Time.frameCount;
            while (r.Stack.Count > 0)
            {
                IEnumerator top = r.Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Report(e);
                    break;
                }
                if (!more)
                {
                    r.Stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    r.Stack.Push(nested);
                    continue;
                }
                return;
            }
            Finish(r);
        }

        private static void Finish(Routine r)
        {
            r.Handle.Done = true;
            Routines.Remove(r);
        }

        /// <summary>The frame's coroutine step: each routine that yielded in an earlier frame goes on.</summary>
        internal static void RunCoroutines()
        {
            foreach (Routine r in Routines.ToArray())
            {
                if (r.Handle.Done) continue;
                if (Object.IsNull(r.Owner) || !r.Owner.gameObject.activeInHierarchy) Finish(r);
                else if (r.LastFrame < Time.frameCount) Resume(r);
            }
        }

        /// <summary>Deactivation stops the coroutines of the behaviours under the transform.</summary>
        internal static void StopCoroutinesUnder(Transform t)
        {
            foreach (Routine r in Routines.ToArray())
            {
                if (Object.IsNull(r.Owner) || r.Owner.transform.IsChildOf(t)) Finish(r);
            }
        }
    }
}
