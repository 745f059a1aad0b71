/*
 * Stand-in for the Unity engine's scene management: Scene, SceneManager, AsyncOperation and
 * Application.CanStreamedLevelBeLoaded. There are no scene files: a scene is a name whose build
 * code was registered with SceneManager.Register (stand-in only). Loading a scene (single mode,
 * the only one) destroys the objects of the scenes loaded before, except those moved to the
 * "DontDestroyOnLoad" scene, makes a new scene the active one and runs the build code; every
 * GameObject made while no load runs belongs to the active scene. An asynchronous load is
 * applied at the start of the next frame.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    /// <summary>One loaded (or formerly loaded) scene; each load makes a new one.</summary>
    internal sealed class SceneData
    {
        internal SceneData(string name)
        {
            Name = name;
            Loaded = true;
        }

        internal readonly string Name;
        internal bool Loaded;
    }

    public struct Scene
    {
        private readonly SceneData _data;

        internal Scene(SceneData data)
        {
            _data = data;
        }

        public string name { get { return _data != null ? _data.Name : null; } }
        public bool isLoaded { get { return _data != null && _data.Loaded; } }
    }

    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>();
        private static readonly List<SceneData> Loaded = new List<SceneData> { new SceneData("") };
        private static readonly List<KeyValuePair<string, AsyncOperation>> Pending = new List<KeyValuePair<string, AsyncOperation>>();
        private static SceneData _active = Loaded[0];
        private static SceneData _dontDestroy;

        /// <summary>The scene of objects given to Object.DontDestroyOnLoad (not counted in sceneCount).</summary>
        internal static SceneData DontDestroyScene
        {
            get { return _dontDestroy ?? (_dontDestroy = new SceneData("DontDestroyOnLoad")); }
        }

        /// <summary>A new GameObject belongs to the active scene (the one being built while a load runs).</summary>
        internal static SceneData SceneForNewObjects { get { return _active; } }

        /// <summary>Stand-in only: the code that builds the scene of that name when it is loaded.</summary>
        public static void Register(string name, Action build)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            Builders[name] = build ?? throw new ArgumentNullException(nameof(build));
        }

        internal static bool IsRegistered(string name)
        {
            return name != null && Builders.ContainsKey(name);
        }

        public static int sceneCount { get { return Loaded.Count; } }

        public static Scene GetActiveScene()
        {
            return new Scene(_active);
        }

        public static Scene GetSceneAt(int index)
        {
            if (index < 0 || index >= Loaded.Count) throw new ArgumentException("Invalid scene index " + index);
            return new Scene(Loaded[index]);
        }

        /// <summary>Loads at once; an unregistered name only prints an error, as the engine does.</summary>
        public static void LoadScene(string sceneName)
        {
            Action build;
            if (!IsRegistered(sceneName))
            {
                World.Report("Scene '" + sceneName + "' couldn't be loaded: no scene of that name is registered.");
                return;
            }
            build = Builders[sceneName];
            var old = new HashSet<SceneData>(Loaded);
            foreach (Object o in World.LiveObjects())
            {
                GameObject go = o as GameObject;
                if (go != null && go.transform.ParentRaw == null && old.Contains(go.Scene)) World.DestroyNow(go);
            }
            foreach (SceneData s in old) s.Loaded = false;
            Loaded.Clear();
            _active = new SceneData(sceneName);
            Loaded.Add(_active);
            try
            {
                build();
            }
            catch (Exception e)
            {
                World.Report(e);
            }
        }

        /// <summary>The load happens at the start of the next frame; null for an unregistered name.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            if (!IsRegistered(sceneName))
            {
                World.Report("Scene '" + sceneName + "' couldn't be loaded: no scene of that name is registered.");
                return null;
            }
            var op = new AsyncOperation();
            Pending.Add(new KeyValuePair<string, AsyncOperation>(sceneName, op));
            return op;
        }

        /// <summary>Called by the player loop: applies the loads asked for before this frame, in order.</summary>
        internal static void ApplyPendingLoads()
        {
            var due = Pending.ToArray();
            Pending.Clear();
            foreach (var load in due)
            {
                LoadScene(load.Key);
                load.Value.Finish();
            }
        }
    }
}

namespace UnityEngine
{
    /// <summary>A scene load running in the background; done when the next frame applied it.</summary>
    public class AsyncOperation
    {
        internal AsyncOperation()
        {
        }

        public bool isDone { get; private set; }

        internal void Finish()
        {
            isDone = true;
        }
    }

    public static class Application
    {
        /// <summary>True for the names registered with SceneManager.Register.</summary>
        public static bool CanStreamedLevelBeLoaded(string levelName)
        {
            return SceneManagement.SceneManager.IsRegistered(levelName);
        }
    }
}
