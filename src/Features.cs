/*
 * Holds the settings entries that name the game members for health, paint, timer, room, noclip,
 * freezing, warping and collecting, together with the Binding objects built from them and the
 * runtime cheat flags. Init binds every entry once and migrates older settings, and it must run
 * first, because _cfg and the entries stay null until then. Rebuild turns the current text values
 * into fresh Bindings and hands the method lists to Patches, and every editing path (Assign,
 * Remove, AddFreezeClasses, Reload) ends in it. Tick runs each frame and uses the Bindings to
 * raise health and paint to their maximum while locked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace ConstanceDebug
{
    /// <summary>Bindings and cheats of the Constance Debug Menu.</summary>
    internal static class Features
    {
        /// <summary>
        /// Set once by Init and used afterwards for every Save and Reload.
        /// </summary>
        private static ConfigFile _cfg;

        public static ConfigEntry<string> HealthE, MaxHealthE, PaintE, MaxPaintE,
            PlayerObjectE, BlockMethodsE, FreezeMethodsE, TimerE, RoomE, RoomMethodE, AfterTeleportE,
            ExtraRoomsE, CollectMethodE, CollectablesE, CollectTypeE, LevelNameTemplateE;
        public static ConfigEntry<bool> SnapCameraE;
        public static ConfigEntry<int> ReapplyFramesE;
        public static ConfigEntry<float> TimerUnitsE;

        /// <summary>
        /// Rebuild replaces these objects instead of changing them, so code that kept an earlier
        /// Binding reference still holds the old one.
        /// </summary>
        public static Binding Health = new Binding("");
        public static Binding MaxHealth = new Binding("");
        public static Binding Paint = new Binding("");
        public static Binding MaxPaint = new Binding("");
        public static Binding Timer = new Binding("");
        public static Binding Room = new Binding("");
        /// <summary>
        /// Mirrors TimerUnitsE after the lower clamp, so readers never see zero or a negative
        /// value.
        /// </summary>
        public static float TimerUnits = 1f;

        /// <summary>
        /// These defaults are used both as the Bind defaults and by the version migration in Init.
        /// </summary>
        private const string DefaultCollectMethod = "Constance.CConSceneRegistry.Inventory.Collect";
        private const string DefaultCollectables = "Constance.CConSceneRegistry.Collectables";
        public static float GameSpeed = 1f;
        public static bool TimerFollowsSpeed = true;
        /// <summary>
        /// All false by default; Tick reads the two lock flags on every call.
        /// </summary>
        public static bool LockHealth, LockPaint, PauseWhileOpen;

        public static void Init(ConfigFile cfg)
        {
            _cfg = cfg;
            HealthE = cfg.Bind("Bindings", "Health", "",
                "Current health, as Type.Member (e.g. SomeClass.currentHealth)");
            MaxHealthE = cfg.Bind("Bindings", "MaxHealth", "", "Maximum health, as Type.Member");
            PaintE = cfg.Bind("Bindings", "Paint", "", "Current paint, as Type.Member");
            MaxPaintE = cfg.Bind("Bindings", "MaxPaint", "", "Maximum paint, as Type.Member");
            PlayerObjectE = cfg.Bind("Bindings", "PlayerObject", "",
                "Player object for noclip: Type or Type[ObjectName]. Empty = auto-detect " +
                "(tag 'Player', then the owner of the health value)");
            TimerE = cfg.Bind("Bindings", "Timer", "",
                "The in-game timer value, as Type.Member. Frame-step mode holds it still and " +
                "advances it by one frame per step");
            // For example, with 1000 units a timer value of 1500 stands for 1.5 seconds.
            TimerUnitsE = cfg.Bind("Bindings", "TimerUnitsPerSecond", 1f,
                "Units of the timer field per second: 1 = seconds, 1000 = milliseconds, 60 = frames");
            BlockMethodsE = cfg.Bind("Bindings", "NoclipBlockMethods", "",
                "Semicolon-separated Type.Method entries that are skipped while noclip is on " +
                "(e.g. the respawn routine)");
            FreezeMethodsE = cfg.Bind("Bindings", "FreezeMethods", "",
                "Semicolon-separated Type.Method entries that only run on the stepped frame in frame-step mode (e.g. a real-time timer's Update)");
            RoomE = cfg.Bind("Bindings", "CurrentRoom", "",
                "Member that holds the room the player is in (text or scene object), as " +
                "Type.Member. Used to learn warp points");
            RoomMethodE = cfg.Bind("Bindings", "RoomChangeMethod", "",
                "The game's method that switches rooms (screen transition), as Type.Method. " +
                "Its last call is replayed after warping (older fallback)");
            AfterTeleportE = cfg.Bind("Bindings", "AfterTeleportActions", "",
                "Semicolon-separated Type.Method(args) calls run after warping (e.g. a camera snap)");
            SnapCameraE = cfg.Bind("Bindings", "SnapCameraAfterTeleport", true,
                "Move the main camera onto the player after warping");
            ExtraRoomsE = cfg.Bind("Bindings", "ExtraRooms", "",
                "Semicolon-separated room IDs that are not on the built-in map list, e.g. V29;C92");
            LevelNameTemplateE = cfg.Bind("Bindings", "LevelNameTemplate", "",
                "How the game names a level, with {id} for the room id, e.g. Prod_{id}. Empty = " +
                "worked out from the loaded scenes");
            CollectMethodE = cfg.Bind("Bindings", "CollectMethod", DefaultCollectMethod,
                "The game's collect call: <path to the inventory>.<method>(player, item)");
            CollectablesE = cfg.Bind("Bindings", "CollectablesPath", DefaultCollectables,
                "Where the named collectables live (only used to show their " +
                "SceneRegistry.Collectables.xyz names)");
            CollectTypeE = cfg.Bind("Bindings", "CollectableTypeFilter", "SConCollectable_",
                "Unlocks tab: ScriptableObjects whose type name contains this text are listed " +
                "(SConCollectable_ = all, SConCollectable_InspirationDrawing = inspirations)");
            // A file without this key reads 0, and any value below 2 overwrites CollectMethod and
            // CollectablesPath with the current defaults, even when the user changed them. The
            // file is then saved at version 2, so this runs only once.
            var ver = cfg.Bind("General", "ConfigVersion", 0,
                "Internal: used to update settings of older versions");
            if (ver.Value < 2)
            {
                CollectMethodE.Value = DefaultCollectMethod;
                CollectablesE.Value = DefaultCollectables;
                ver.Value = 2;
                cfg.Save();
            }

            ReapplyFramesE = cfg.Bind("Bindings", "ReapplyPositionFrames", 45,
                "After a load / warp the player's position is re-applied for this many frames, " +
                "in case the room transition moves the player");
        }

        public static void Reload()
        {
            // The config is re-read and Rebuild runs inside Plugin.Defer, not before Reload
            // returns.
            Plugin.Defer(() =>
            {
                _cfg.Reload();
                Rebuild();
            });
        }

        public static void Rebuild()
        {
            // Every Binding and TimerUnits is replaced before PlayerLocator, Patches and FrameStep
            // are called, so any of them that reads these fields sees the new values.
            Health = new Binding(HealthE.Value);
            MaxHealth = new Binding(MaxHealthE.Value);
            Paint = new Binding(PaintE.Value);
            Timer = new Binding(TimerE.Value);
            Room = new Binding(RoomE.Value);
            // The same lower clamp as SetTimerUnits; for example, 0 becomes 1e-6.
            TimerUnits = Math.Max(1e-6f, TimerUnitsE.Value);
            MaxPaint = new Binding(MaxPaintE.Value);
            PlayerLocator.Reset();
            Patches.Apply(BlockMethodsE.Value, FreezeMethodsE.Value, RoomMethodE.Value);
            FrameStep.ResyncTimer();
        }

        /// <summary>Assigns a value found by Discover to a field and saves. When append is
        /// false the field is replaced; otherwise the value is added.</summary>
        public static void Assign(ConfigEntry<string> entry, string spec, bool append)
        {
            // In append mode "A;B" plus spec C gives "A;B;C", while an empty entry gets just the
            // spec. Duplicates are not filtered here.
            entry.Value = append && !string.IsNullOrEmpty(entry.Value)
                ? entry.Value + ";" + spec : spec;
            _cfg.Save();
            Rebuild();
        }

        public static void Remove(ConfigEntry<string> entry, string spec)
        {
            // Trims each entry, drops empty ones and every exact, case-sensitive match of spec.
            // For example, removing A from "A; B;;A" leaves "B".
            var keep = entry.Value.Split(';').Select(x => x.Trim())
                .Where(x => x.Length > 0 && x != spec).ToArray();
            entry.Value = string.Join(";", keep);
            _cfg.Save();
            Rebuild();
        }

        /// <summary>Adds Update (and LateUpdate, when it has one) that each given class
        /// declares itself to the freeze list. Returns what it added.</summary>
        public static string AddFreezeClasses(IEnumerable<Type> types)
        {
            // The HashSet prevents duplicates, and the list keeps the existing order with new
            // specs appended at the end.
            var list = (FreezeMethodsE.Value ?? "").Split(';').Select(x => x.Trim())
                .Where(x => x.Length > 0).ToList();
            var set = new HashSet<string>(list);
            int added = 0, skipped = 0;
            foreach (var t in types.Distinct())
            {
                bool any = false;
                foreach (var name in new[] { "Update", "LateUpdate" })
                {
                    // Only a method declared on t itself counts, so an Update that t inherits from
                    // a base class is not added under t's name.
                    bool own = Reflect.FindMethods(t, name)
                        .Any(m => m.DeclaringType == t);
                    if (!own) continue;          // nothing of its own to gate
                    any = true;
                    string spec = t.FullName + "." + name;
                    // set.Add returns false for a spec that is already on the list, so re-adding a
                    // class neither duplicates it nor raises the count.
                    if (set.Add(spec)) { list.Add(spec); added++; }
                }
                if (!any) skipped++;
            }
            // Saves and rebuilds only when something new was added, so a call that adds nothing
            // leaves the file and the patches untouched.
            if (added > 0) { FreezeMethodsE.Value = string.Join(";", list.ToArray()); _cfg.Save(); Rebuild(); }
            // For example: "Freeze list: added 2 method(s); 1 class(es) have no Update/LateUpdate
            // of their own …".
            return "Freeze list: added " + added + " method(s)" +
                   (skipped > 0 ? "; " + skipped + " class(es) have no Update/LateUpdate of " +
                       "their own (use Discover > Methods and Frz)" : "");
        }

        /// <summary>
        /// Unlike Assign, this does not call Rebuild; only TimerUnits is refreshed, from the
        /// clamped stored value.
        /// </summary>
        public static void SetTimerUnits(float v)
        {
            TimerUnitsE.Value = Math.Max(1e-6f, v);
            _cfg.Save();
            TimerUnits = TimerUnitsE.Value;
        }

        /// <summary>Keeps the lock fields at their maximum, called every frame.</summary>
        public static void Tick()
        {
            // The two locks work independently, and each needs both its current and maximum
            // bindings to read as numbers.
            if (LockHealth) KeepAtMax(Health, MaxHealth);
            if (LockPaint) KeepAtMax(Paint, MaxPaint);
        }

        /// <summary>
        /// Only raises the value: with c = 3 and m = 5 it writes 5, while c = 7 with m = 5 is left
        /// alone. If either read fails, nothing is written.
        /// </summary>
        private static void KeepAtMax(Binding cur, Binding max)
        {
            float c, m;
            if (cur.TryGetFloat(out c) && max.TryGetFloat(out m) && c < m) cur.TrySet(m);
        }
    }
}
