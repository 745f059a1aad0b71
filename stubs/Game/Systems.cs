/*
 * Part of the stand-in game (Assembly-CSharp, namespace Constance). Holds the systems that live
 * for the whole run: the room manager, the speedrun timer, the HUD line, the scene registry with
 * its inventory and collectables, and the collectable ScriptableObjects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Constance
{
    public class CConRoomManager : MonoBehaviour
    {
        public static CConRoomManager Instance;
        public CConRoom currentRoom;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>Loads the room's scene "Prod_" + id; the new room makes itself current.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeRoom(string roomId)
        {
            SceneManager.LoadSceneAsync("Prod_" + roomId);
        }
    }

    public class CConSpeedrunTimer : MonoBehaviour
    {
        private double elapsedSeconds;

        public TimeSpan Elapsed
        {
            get { return TimeSpan.FromTicks((long)Math.Round(elapsedSeconds * TimeSpan.TicksPerSecond)); }
        }

        private void Update()
        {
            if (Time.timeScale > 0f) elapsedSeconds += Time.unscaledDeltaTime;
        }
    }

    public class CConHud : MonoBehaviour
    {
        private void OnGUI()
        {
            CConSceneRegistry registry = CConSceneRegistry.Instance;
            if (registry == null) return;
            CConPlayer player = registry.Get<CConPlayer>();
            CConSpeedrunTimer timer = registry.Get<CConSpeedrunTimer>();
            if (player == null || timer == null) return;
            TimeSpan t = timer.Elapsed;
            CConRoom room = CConRoomManager.Instance != null ? CConRoomManager.Instance.currentRoom : null;
            CultureInfo inv = CultureInfo.InvariantCulture;
            string line = "HP " + player.health.ToString(inv) + "/" + player.maxHealth.ToString(inv)
                + "   Paint " + player.paint.ToString(inv) + "/" + player.maxPaint.ToString(inv)
                + "   Time " + string.Format(inv, "{0}:{1:00}.{2:00}", (int)t.TotalMinutes, t.Seconds, t.Milliseconds / 10)
                + "   Room " + (room != null ? room.name : "-")
                + "   Unlocked " + (registry.Inventory != null ? registry.Inventory.collected.Count : 0);
            GUI.Label(new Rect(10f, 10f, 900f, 24f), line);
        }
    }

    /// <summary>Holds the inventory, the collectables and the boot objects; Get finds one by type.</summary>
    public class CConSceneRegistry : MonoBehaviour
    {
        public static CConSceneRegistry Instance;
        public CConInventory Inventory;
        public CConCollectables Collectables;
        private readonly List<object> _objects = new List<object>();

        private void Awake()
        {
            Instance = this;
        }

        internal void Hold(object o)
        {
            if (o != null && !_objects.Contains(o)) _objects.Add(o);
        }

        public T Get<T>()
        {
            foreach (object o in _objects)
            {
                if (o is UnityEngine.Object uo && uo == null) continue;
                if (o is T found) return found;
            }
            return default(T);
        }
    }

    [Serializable]
    public class CConInventory
    {
        /// <summary>Each collected item once, in the order collected.</summary>
        public List<SConCollectable> collected = new List<SConCollectable>();

        /// <summary>Records the item once. The stand-in shows no pop-up, so notify changes nothing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Collect(CConPlayer player, SConCollectable item, bool notify = true)
        {
            if (item == null || collected.Contains(item)) return;
            collected.Add(item);
        }
    }

    /// <summary>The game's collectables, each under its own name.</summary>
    [Serializable]
    public class CConCollectables
    {
        public SConCollectable_Skill SkillPogo = Make<SConCollectable_Skill>("Skill_Pogo");
        public SConCollectable_Skill SkillDash = Make<SConCollectable_Skill>("Skill_Dash");
        public SConCollectable_InspirationDrawing DrawingLighthouse = Make<SConCollectable_InspirationDrawing>("Inspiration_Lighthouse");
        public SConCollectable_InspirationDrawing DrawingGarden = Make<SConCollectable_InspirationDrawing>("Inspiration_Garden");

        private static T Make<T>(string name) where T : SConCollectable
        {
            T item = ScriptableObject.CreateInstance<T>();
            item.name = name;
            return item;
        }
    }

    public abstract class SConCollectable : ScriptableObject
    {
    }

    public class SConCollectable_Skill : SConCollectable
    {
    }

    public class SConCollectable_InspirationDrawing : SConCollectable
    {
    }
}
