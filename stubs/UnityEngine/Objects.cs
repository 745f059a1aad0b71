/*
 * Stand-in for the Unity engine's object model: Object (identity, name, the "destroyed counts as
 * null" comparison, Destroy, DontDestroyOnLoad, the object searches), GameObject (components,
 * tag, layer, active state, scene), Component, Behaviour, MonoBehaviour (coroutines),
 * ScriptableObject and Resources. Every live object sits in the registry of Player.cs, which also
 * sends the Awake/Start/Update... messages; this file keeps the objects and their relations.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }

    public class Object
    {
        private static int _lastId;
        private string _name = "";

        /// <summary>Set when the object is gone; the C# object and its fields stay readable.</summary>
        internal bool Destroyed;
        internal readonly int Id;

        public Object()
        {
            Id = ++_lastId;
            World.Register(this);
        }

        /// <summary>A component's name is its GameObject's name.</summary>
        public string name
        {
            get
            {
                Component c = this as Component;
                return c != null && !ReferenceEquals(c.Go, null) ? c.Go.name : _name;
            }
            set
            {
                Component c = this as Component;
                if (c != null && !ReferenceEquals(c.Go, null)) c.Go.name = value;
                else _name = value ?? "";
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return Id;
        }

        internal static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.Destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (o == null && other != null) return false;
            return this == o;
        }

        public override int GetHashCode()
        {
            return Id;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        /// <summary>The object goes at the end of the frame (a GameObject with its children and components).</summary>
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj)) World.QueueDestroy(obj);
        }

        /// <summary>
        /// The root GameObject (or the one holding the component) moves to the "DontDestroyOnLoad"
        /// scene, which no single scene load unloads. Objects that are not roots stay where they are,
        /// with a warning, as the engine does.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target is Component c ? c.gameObject : null);
            if (IsNull(go)) return;
            if (!IsNull(go.transform.parent))
            {
                World.Report("DontDestroyOnLoad: " + go.name + " has a parent, so it stays in its scene (only whole hierarchies are kept).");
                return;
            }
            go.MoveToScene(SceneManager.DontDestroyScene);
        }

        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
        {
            return FindObjectsByType(type, FindObjectsInactive.Exclude, sortMode);
        }

        /// <summary>
        /// Live components (on active GameObjects unless inactive ones are included), GameObjects and
        /// ScriptableObjects of the type; objects flagged DontSave are left out, as the engine does.
        /// The order is creation order, which is also instance-id order.
        /// </summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
        {
            bool inactive = findObjectsInactive == FindObjectsInactive.Include;
            var found = new List<Object>();
            foreach (Object o in World.LiveObjects())
            {
                if (!type.IsInstanceOfType(o) || (o.hideFlags & HideFlags.DontSave) == HideFlags.DontSave) continue;
                Component c = o as Component;
                GameObject go = c != null ? c.Go : o as GameObject;
                if (go != null ? (inactive || go.activeInHierarchy) : o is ScriptableObject) found.Add(o);
            }
            return found.ToArray();
        }

        public static Object FindFirstObjectByType(Type type)
        {
            Object[] all = FindObjectsByType(type, FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
            return all.Length > 0 ? all[0] : null;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal SceneData Scene;
        private bool _activeSelf = true;
        private readonly Transform _transform;

        public GameObject(string name)
        {
            this.name = name;
            Scene = SceneManager.SceneForNewObjects;
            _transform = new Transform();
            Attach(_transform);
        }

        public Transform transform { get { return _transform; } }

        public string tag { get; set; } = "Untagged";

        public int layer { get; set; }

        public Scene scene { get { return new Scene(Scene); } }

        public bool activeSelf { get { return _activeSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                if (!_activeSelf) return false;
                Transform p = _transform.ParentRaw;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        /// <summary>
        /// Activating wakes (Awake) the behaviours of the hierarchy that were never awake;
        /// deactivating stops their coroutines.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            if (value) World.AwakenTree(this);
            else World.StopCoroutinesUnder(_transform);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>Makes the component; its Awake runs here when the GameObject is active.</summary>
        public Component AddComponent(Type componentType)
        {
            if (Destroyed) throw new InvalidOperationException("The GameObject " + name + " has been destroyed.");
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract || componentType == typeof(Transform))
                throw new ArgumentException("AddComponent: " + componentType.FullName + " cannot be added.");
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            MonoBehaviour b = c as MonoBehaviour;
            if (b != null && activeInHierarchy) World.Awaken(b);
            return c;
        }

        private void Attach(Component c)
        {
            c.Go = this;
            Components.Add(c);
        }

        internal void Detach(Component c)
        {
            Components.Remove(c);
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in Components)
            {
                if (!c.Destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in Components)
            {
                if (!c.Destroyed && c is T t) list.Add(t);
            }
            return list.ToArray();
        }

        /// <summary>Components of the type on this object and its children, depth first (inactive ones skipped unless included).</summary>
        internal void Collect(Type type, List<Component> into, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in Components)
            {
                if (!c.Destroyed && type.IsInstanceOfType(c)) into.Add(c);
            }
            foreach (Transform child in _transform.Children.ToArray())
            {
                child.gameObject.Collect(type, into, includeInactive);
            }
        }

        internal T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<Component>();
            Collect(typeof(T), list, includeInactive);
            var result = new T[list.Count];
            for (int i = 0; i < result.Length; i++) result[i] = (T)(object)list[i];
            return result;
        }

        /// <summary>The first active GameObject with the tag, or null.</summary>
        public static GameObject FindWithTag(string tag)
        {
            foreach (Object o in World.LiveObjects())
            {
                GameObject go = o as GameObject;
                if (go != null && go.tag == tag && go.activeInHierarchy) return go;
            }
            return null;
        }

        /// <summary>Moves the hierarchy under this object into the scene.</summary>
        internal void MoveToScene(SceneData scene)
        {
            Scene = scene;
            foreach (Transform child in _transform.Children)
            {
                child.gameObject.MoveToScene(scene);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject Go;

        public GameObject gameObject { get { return Go; } }
        public Transform transform { get { return Go != null ? Go.transform : null; } }

        public string tag
        {
            get { return Go.tag; }
            set { Go.tag = value; }
        }

        public T GetComponent<T>()
        {
            return Go.GetComponent<T>();
        }

        public Component GetComponent(Type type)
        {
            return Go.GetComponent(type);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return Go.GetComponentsInChildren<T>(false);
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            Go.Collect(type, list, includeInactive);
            return list.ToArray();
        }

        /// <summary>The first on this object or an active child, depth first.</summary>
        public Component GetComponentInChildren(Type type)
        {
            Component[] all = GetComponentsInChildren(type);
            return all.Length > 0 ? all[0] : null;
        }

        /// <summary>The first on this object or, going up, on an active parent.</summary>
        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.ParentRaw)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                Component c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>Enabled and on an active GameObject: the behaviour gets its messages.</summary>
        internal bool isActiveAndEnabled
        {
            get { return enabled && !Destroyed && Go != null && Go.activeInHierarchy; }
        }
    }

    public sealed class Coroutine
    {
        internal Coroutine()
        {
        }

        internal bool Done;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken;
        internal bool Started;

        /// <summary>
        /// Runs the routine at once up to its first yield; the rest goes on in the coroutine step of
        /// later frames (see Player.cs). Returns null, with an error line, on an inactive object.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (Go == null || !Go.activeInHierarchy)
            {
                World.Report("StartCoroutine: the game object '" + name + "' is inactive, so the coroutine does not start.");
                return null;
            }
            return World.StartCoroutine(this, routine);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        /// <summary>Makes the instance and sends it Awake; an abstract or non-ScriptableObject type gives null.</summary>
        public static ScriptableObject CreateInstance(Type type)
        {
            if (!typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                World.Report("Instance of " + type.FullName + " couldn't be created.");
                return null;
            }
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            World.Send(so, "Awake");
            return so;
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: inactive and hidden ones, ScriptableObjects, materials...</summary>
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var found = new List<Object>();
            foreach (Object o in World.LiveObjects())
            {
                if (type.IsInstanceOfType(o)) found.Add(o);
            }
            return found.ToArray();
        }
    }
}
