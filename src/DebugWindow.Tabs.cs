/*
 * Draws the bodies of the Hitboxes, Tools, Unlocks, Trace, Hunt, Discover and Inspector tabs. It
 * also holds the binding and Inspector helpers behind them. Each redraw reads live state for
 * display. Actions that change game state, config entries or result lists are handed to
 * Plugin.Defer as closures, and the text fields and loop variables they need are copied into
 * locals first. Lists that decide how many rows are drawn are rebuilt only during the Layout
 * event. The Inspector works in three steps: LoadType parses a "Type[Name]" spec, RebuildRows
 * turns the members at the current path into Binding rows, and InspectorRow draws and edits each
 * row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ConstanceDebug {

internal partial class DebugWindow
{
    /// <summary>
    /// Text of the last layer/script report; while empty, the report block and its copy button are
    /// hidden.
    /// </summary>
    private string _hitReport = "";
    /// <summary>
    /// _fpsBuf and _unitsBuf are edit buffers that are refilled from the current setting whenever
    /// they are empty.
    /// </summary>
    private string _fpsBuf = "";
    private string _unitsBuf = "";
    private string _unitsDetect = "";
    private string _hzBuf, _enBuf, _grBuf;
    /// <summary>
    /// The word buffers are copied from Hitboxes only once, so typing changes nothing live until
    /// Apply words is pressed.
    /// </summary>
    private bool _hitBufInit;

    private void HitboxTab()
    {
        if (!_hitBufInit)
        {
            _hitBufInit = true;
            _hzBuf = Hitboxes.HazardWords;
            _enBuf = Hitboxes.EnemyWords;
            _grBuf = Hitboxes.GroundWords;
        }

        Hitboxes.Enabled = GUILayout.Toggle(Hitboxes.Enabled, "Show hitboxes   [" + Plugin.HitboxKey.Value + "]   (drawn above everything, also fog and mist)");
        // Five categories: index i is cast to HitCat and used at the same index in Colours,
        // ColourNames, Names and Counts. GUI.color is restored so only this toggle is tinted.
        for (int i = 0; i < 5; i++)
        {
            HitCat c = (HitCat)i;
            Color prev = GUI.color;
            GUI.color = Hitboxes.Colours[i];
            bool on = GUILayout.Toggle(Hitboxes.Shown(c), "   " + Hitboxes.ColourNames[i] + " - " + Hitboxes.Names[i] + "   (" + Hitboxes.Counts[i] + ")");
            GUI.color = prev;
            if (on != Hitboxes.Shown(c)) Hitboxes.SetShown(c, on);
        }
        GUILayout.Label("Colliders found: " + Hitboxes.Total + "   drawn last frame: " + Hitboxes.Drawn + (Hitboxes.LastError != null ? "   problem: " + Hitboxes.LastError : ""));

        bool flip = GUILayout.Toggle(Hitboxes.FlipY, "Mirror vertically   (switch this if the outlines are upside down around the middle of the screen)");
        if (flip != Hitboxes.FlipY) Hitboxes.FlipY = flip;
        GUILayout.BeginHorizontal();
        GUILayout.Label("Line width at 1x " + Hitboxes.Width.ToString("0.0") + " px", GUILayout.Width(130));
        float w = GUILayout.HorizontalSlider(Hitboxes.Width, 1f, 8f);
        // The 0.05 threshold keeps the setter from being called on every redraw for tiny slider
        // differences.
        if (Math.Abs(w - Hitboxes.Width) > 0.05f) Hitboxes.Width = w;
        GUILayout.EndHorizontal();

        GUILayout.Space(6);
        GUILayout.Label("Zoom x" + ZoomView.Factor.ToString("0.00") + "     hold [" + Plugin.ZoomInKey.Value + "] to zoom in, [" + Plugin.ZoomOutKey.Value + "] to zoom out, ["
            + Plugin.ZoomResetKey.Value + "] to reset" + (!ZoomView.Zoomed || ZoomView.Applications != 0 ? "" : "     (not reaching the camera yet)"));
        GUILayout.BeginHorizontal();
        float zm = GUILayout.HorizontalSlider(ZoomView.Factor, 0.2f, 8f);
        // Slider moves go through SetFactor, while the reset button assigns Factor directly.
        if (Math.Abs(zm - ZoomView.Factor) > 0.001f) ZoomView.SetFactor(zm);
        if (GUILayout.Button("Reset zoom", GUILayout.Width(110))) ZoomView.Factor = 1f;
        GUILayout.EndHorizontal();

        GUILayout.Space(6);
        GUILayout.Label("Words that decide the colour. A collider's layer, tag, the names of its object and parents and the names of the game's scripts on them are searched.");
        GUILayout.Label("Order: hazard words, enemy words, anything that is moved by physics (red), ground words, triggers (purple), everything else solid (turquoise).");
        WordRow("Yellow (hazards)", ref _hzBuf);
        WordRow("Red (enemy / player)", ref _enBuf);
        WordRow("Turquoise (ground)", ref _grBuf);
        GUILayout.BeginHorizontal();
        // The delegate reads the buffer fields when it runs, not when the button was clicked.
        if (GUILayout.Button("Apply words", GUILayout.Width(140))) Plugin.Defer(delegate { Hitboxes.HazardWords = _hzBuf; Hitboxes.EnemyWords = _enBuf; Hitboxes.GroundWords = _grBuf; });
        if (GUILayout.Button("Back to defaults", GUILayout.Width(140))) Plugin.Defer(delegate
        {
            _hzBuf = Hitboxes.DefaultHazard;
            _enBuf = Hitboxes.DefaultEnemy;
            _grBuf = Hitboxes.DefaultGround;
            // The defaults go into both the buffers and Hitboxes, so the text fields show what is
            // now applied.
            Hitboxes.HazardWords = _hzBuf; Hitboxes.EnemyWords = _enBuf; Hitboxes.GroundWords = _grBuf;
        });
        // RefreshNow runs before Report so the report describes a fresh scan.
        if (GUILayout.Button("Report layers / scripts", GUILayout.Width(180))) Plugin.Defer(delegate { Hitboxes.RefreshNow(); _hitReport = Hitboxes.Report(); });
        GUILayout.EndHorizontal();
        if (!string.IsNullOrEmpty(_hitReport))
        {
            GUILayout.Label(_hitReport);
            if (GUILayout.Button("Copy this report", GUILayout.Width(150))) GUIUtility.systemCopyBuffer = _hitReport;
        }
    }

    private void WordRow(string label, ref string buffer)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, GUILayout.Width(150));
        buffer = GUILayout.TextField(buffer);
        GUILayout.EndHorizontal();
    }

    private void ToolsTab()
    {
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Quick warp window   [" + Plugin.WarpKey.Value + "]")) Plugin.ToggleWarpWindow();
        GUILayout.EndHorizontal();
        NoclipBox();
        FrameStepBox();
    }

    private void SpecList(ConfigEntry<string> entry, string statusText)
    {
        // A null config value counts as empty. Entries are separated by ';', trimmed, and blanks
        // are skipped.
        string[] specs = (entry.Value ?? "").Split(';');
        foreach (string raw in specs)
        {
            string spec = raw.Trim();
            if (spec.Length == 0) continue;
            GUILayout.BeginHorizontal();
            GUILayout.Label(spec, _clip, GUILayout.Width(620));
            // spec is a fresh variable on each iteration, so each x button removes its own entry.
            if (GUILayout.Button("x", GUILayout.Width(24))) Plugin.Defer(() => Features.Remove(entry, spec));
            GUILayout.EndHorizontal();
        }
        if (!string.IsNullOrEmpty(statusText)) GUILayout.Label("   " + statusText);
    }

    private void NoclipBox()
    {
        GUILayout.BeginVertical("box");
        bool on = GUILayout.Toggle(NoClip.Active, "Noclip   [" + Plugin.NoclipKey.Value + "]");
        if (on != NoClip.Active) NoClip.SetActive(on);
        GUILayout.Label("Status: " + NoClip.Status);
        GUILayout.Label("Move with WASD / arrow keys, Shift = x" + NoClip.FastMultiplier.ToString("0") + " faster (2D). The menu must be closed to move.");
        GUILayout.BeginHorizontal();
        GUILayout.Label("Speed " + NoClip.Speed.ToString("0") + " units/s", GUILayout.Width(150));
        // Rounded to whole units within the slider range of 1 to 40.
        NoClip.Speed = Mathf.Round(GUILayout.HorizontalSlider(NoClip.Speed, 1f, 40f));
        GUILayout.EndHorizontal();

        GUILayout.Label("How the player's physics behaves while noclip is on:");
        // The toolbar index maps to NoclipMode by position, so the label order must match the enum
        // order. SetMode is only called when the index changes.
        int mode = GUILayout.Toolbar((int)NoClip.Mode, new[] { "Plain", "Ignore walls (doors work)", "Physics body off" });
        if (mode != (int)NoClip.Mode) NoClip.SetMode((NoclipMode)mode);
        switch (NoClip.Mode)
        {
            case NoclipMode.Plain:
                GUILayout.Label("Only the position is overridden; the game's collision still runs (it may push you or trigger respawns).");
                break;
            case NoclipMode.IgnoreSolids:
                GUILayout.Label("The player's solid colliders ignore every solid collider in the scene (re-checked every second for new rooms). Triggers such as room transitions still fire. Pairs ignored: " + SolidIgnore.Count + ".");
                break;
            // Covers the third toolbar choice, the physics-body-off mode.
            default:
                GUILayout.Label("The player's physics body is switched off: walls and hazards cannot touch you, but room transitions don't fire. Hold " + Plugin.NoclipTriggerKey.Value + " to switch physics back on while you stand in a transition.");
                break;
        }

        GUILayout.Space(4);
        GUILayout.Label("Methods that are skipped while noclip is on (add the respawn / death method with Blk in Discover > Methods):");
        // The list only appears when the block config has any text.
        if (string.IsNullOrEmpty(Features.BlockMethodsE.Value)) GUILayout.Label("   none"); else SpecList(Features.BlockMethodsE, Patches.BlockStatus);
        GUILayout.Label("If you are respawned while noclipping, scan Methods for 'respawn', 'die', 'death' or 'hazard' and press Blk on the right one. The player is found via the PlayerObject setting, the 'Player' tag or the owner of the bound health value. If you switch noclip off inside a wall, switch it on again and move out first.");
        GUILayout.EndVertical();
    }

    private void FrameStepBox()
    {
        GUILayout.BeginVertical("box");
        bool on = GUILayout.Toggle(FrameStep.Active, "Frame-step mode (freezes the game)   [" + Plugin.FrameStepKey.Value + "]");
        if (on != FrameStep.Active) FrameStep.SetActive(on);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Step 1 frame   [" + Plugin.StepKey.Value + ", hold to repeat]")) FrameStep.RequestStep();
        GUILayout.Label("Frames stepped: " + FrameStep.StepsDone);
        GUILayout.EndHorizontal();
        // Clearing the field makes it show the current Fps again on the next redraw.
        if (string.IsNullOrEmpty(_fpsBuf)) _fpsBuf = FrameStep.Fps.ToString("0", CultureInfo.InvariantCulture);
        GUILayout.BeginHorizontal();
        GUILayout.Label("Frame rate of one step", GUILayout.Width(160));
        _fpsBuf = GUILayout.TextField(_fpsBuf, GUILayout.Width(50));
        if (GUILayout.Button("Apply", GUILayout.Width(60)))
        {
            float f = ParseF(_fpsBuf);
            // Values below 1 are ignored without a message. Timing is only reapplied while
            // frame-step is active.
            if (f >= 1f) { FrameStep.Fps = f; if (FrameStep.Active) FrameStep.ApplyTiming(); _status = "One step = 1/" + f.ToString("0") + " s"; }
        }
        GUILayout.EndHorizontal();
        bool match = GUILayout.Toggle(FrameStep.MatchPhysics, "Match the physics step to this frame rate (one step = exactly one physics update)");
        // As with Fps, the new physics setting is pushed immediately only while frame-step is
        // active.
        if (match != FrameStep.MatchPhysics) { FrameStep.MatchPhysics = match; if (FrameStep.Active) FrameStep.ApplyTiming(); }

        GUILayout.Space(4);
        GUILayout.Label("In-game timer (kept still while frozen, +1 frame per step; also kept in step with the game speed slider):");
        if (Features.Timer.IsBound)
        {
            double raw;
            // The raw value is divided by TimerUnits before formatting. Example: raw 66000 with 60
            // units per second is 1100 s, shown as "18:20.00". If the read fails, only the raw
            // spec and value are shown.
            string text = Features.Timer.TryGetDouble(out raw) ? "   = " + Clock(raw / Features.TimerUnits) + " with " + Features.TimerUnits.ToString("0.###", CultureInfo.InvariantCulture) + " units per second" : "";
            GUILayout.Label("   " + Features.Timer.Spec + " = " + Show(Features.Timer) + text);
            // A binding without a setter cannot be written, so the source search offers a field to
            // write through instead.
            if (!Features.Timer.CanWrite)
            {
                GUILayout.Label("   This value is calculated by the game and has no setter. The button finds the field it is calculated from, and the timer is then set through that field.");
                if (GUILayout.Button("Find what it is calculated from", GUILayout.Width(250))) Plugin.Defer(delegate
                {
                    _srcFor = Features.Timer.Spec;
                    // The results go into _srcFor and _srcHits, which SourceResults below then
                    // lists.
                    _srcHits = SourceFinder.Find(Features.Timer);
                    _status = SourceFinder.Status;
                });
            }
        }
        else GUILayout.Label("   not bound (" + Features.Timer.Error + "). Freeze the game, read the timer on screen, type its value into Hunt > Exact value, press Equals and click Tm on the matching row.");
        // Also drawn on the Inspector tab; it shows nothing until a source search has run.
        SourceResults();
        if (string.IsNullOrEmpty(_unitsBuf)) _unitsBuf = Features.TimerUnits.ToString("0.###", CultureInfo.InvariantCulture);
        GUILayout.BeginHorizontal();
        GUILayout.Label("Timer units per second", GUILayout.Width(160));
        _unitsBuf = GUILayout.TextField(_unitsBuf, GUILayout.Width(80));
        if (GUILayout.Button("Apply", GUILayout.Width(60)))
        {
            float u = ParseF(_unitsBuf);
            // Zero or negative units are rejected because the timer display divides by this value.
            if (u > 0f) { Features.SetTimerUnits(u); _status = "Timer: " + u + " units = 1 second"; }
        }
        GUILayout.Label("(1 = seconds, 1000 = milliseconds, 60 = frames)");
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        GUILayout.Label("Timer on screen", GUILayout.Width(160));
        _unitsDetect = GUILayout.TextField(_unitsDetect, GUILayout.Width(100));
        if (GUILayout.Button("Detect units", GUILayout.Width(110)))
        {
            double raw; double secs; int dec;
            // Needs both the typed time and a readable bound timer. GuessUnits then derives units
            // per second from the raw value and the seconds.
            if (Tracker.TryParseTime(_unitsDetect, out secs, out dec) && Features.Timer.TryGetDouble(out raw))
            {
                double u = Tracker.GuessUnits(raw, secs);
                // _unitsBuf is cleared so the field refills with the new units on the next redraw.
                Plugin.Defer(() => { Features.SetTimerUnits((float)u); _unitsBuf = ""; _status = "Timer units = " + u.ToString("0.###", CultureInfo.InvariantCulture) + " per second (field " + raw + " = " + secs + " s)"; });
            }
            else _status = "Bind the timer first, then type the time as shown, e.g. 18:33.25 (freeze the game first)";
        }
        GUILayout.Label("(freeze the game, type what the timer shows)");
        GUILayout.EndHorizontal();
        FrameStep.TimerOnlyIfMoved = GUILayout.Toggle(FrameStep.TimerOnlyIfMoved, "Only advance the timer when the game moved it itself (keeps loading screens out)");
        if (GUILayout.Button("Re-read the timer now", GUILayout.Width(180))) FrameStep.ResyncTimer();

        GUILayout.Space(4);
        GUILayout.Label("Alternative for timers that run on their own clock: methods that only run on the stepped frame (Frz in Hunt adds the class's Update / LateUpdate, Frz in Discover > Methods adds one method):");
        if (string.IsNullOrEmpty(Features.FreezeMethodsE.Value)) GUILayout.Label("   none"); else SpecList(Features.FreezeMethodsE, Patches.FreezeStatus);
        GUILayout.Label("Each step lets one frame run with a fixed time step, then freezes again. You can click Step with the menu open and watch the game behind it. Keys are read by the game in real frames: a button you press while frozen is handled at once, its effect appears on the next step; a held key is seen on every step. This does not record or replay inputs.");
        GUILayout.EndVertical();
    }

    private void UnlockMany(List<CollectItem> items)
    {
        int ok = 0; string lastErr = null;
        foreach (var it in items)
        {
            string r = Collectables.Collect(it);
            // A result starting with "Collected" counts as success. Only the first failure message
            // is kept, e.g. "Unlocked 8 of 10 (first error)".
            if (r.StartsWith("Collected")) ok++; else if (lastErr == null) lastErr = r;
        }
        _status = "Unlocked " + ok + " of " + items.Count + (lastErr != null ? "  (" + lastErr + ")" : "");
    }

    private void UnlocksTab()
    {
        GUILayout.Label("Skills and inspirations are collectables. Unlock calls the game's own " + Features.CollectMethodE.Value + "(player, item) for the item you pick. Load a save, then press Refresh.");
        // An empty filter field refills from the configured collectable type.
        if (string.IsNullOrEmpty(_ulFilterBuf)) _ulFilterBuf = Features.CollectTypeE.Value;
        GUILayout.BeginHorizontal();
        GUILayout.Label("Type filter", GUILayout.Width(80));
        _ulFilterBuf = GUILayout.TextField(_ulFilterBuf);
        if (GUILayout.Button("Refresh", GUILayout.Width(80)))
        {
            string f = _ulFilterBuf;
            // _ulType goes back to 0 because the refreshed type list may have fewer entries.
            Plugin.Defer(() => { Features.CollectTypeE.Value = f; Collectables.Refresh(); _ulType = 0; _status = Collectables.Status; });
        }
        GUILayout.EndHorizontal();
        GUILayout.Label(Collectables.Status);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Check (no changes)", GUILayout.Width(170))) Plugin.Defer(delegate { Collectables.Diagnose(); });
        GUILayout.Label("finds the inventory and the player the way Unlock would, and shows what it found");
        GUILayout.EndHorizontal();
        if (!string.IsNullOrEmpty(Collectables.CheckText))
        {
            GUILayout.Label(Collectables.CheckText);
            if (GUILayout.Button("Copy this", GUILayout.Width(100))) GUIUtility.systemCopyBuffer = Collectables.CheckText;
        }
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Find registry", GUILayout.Width(120))) Plugin.Defer(delegate { Collectables.FindRegistry(); _status = Collectables.Status; });
        GUILayout.Label("Using: " + Features.CollectMethodE.Value, _clip);
        GUILayout.EndHorizontal();
        // At most 20 registry candidates are listed.
        foreach (RegistryCandidate reg in Collectables.Candidates.Take(20))
        {
            Type regType = reg.Type;
            GUILayout.BeginHorizontal();
            GUILayout.Label(regType.FullName + (reg.HasInventory ? "   [has Inventory]" : "") + (reg.HasCollectables ? "   [has Collectables]" : ""), _clip, GUILayout.Width(560));
            // Clearing the buffer makes the filter field reload the config value on the next
            // redraw.
            if (GUILayout.Button("Use", GUILayout.Width(60))) Plugin.Defer(delegate { Collectables.UseRegistry(regType); _ulFilterBuf = ""; _status = Collectables.Status; });
            GUILayout.EndHorizontal();
        }
        if (Collectables.Items.Count == 0) return;

        // Label 0 is "All types"; label k stands for TypeNames[k - 1], the mapping used for
        // typeFilter below.
        List<string> labels = new List<string> { "All types (" + Collectables.Items.Count + ")" };
        foreach (string n in Collectables.TypeNames) { string tn = n; labels.Add(tn + " (" + Collectables.Items.Count(i => i.TypeName == tn) + ")"); }
        // Keeps the selection valid if the type list shrank since the last redraw.
        if (_ulType >= labels.Count) _ulType = 0;
        _ulType = GUILayout.SelectionGrid(_ulType, labels.ToArray(), 1);

        GUILayout.BeginHorizontal();
        GUILayout.Label("Search", GUILayout.Width(60));
        _ulSearch = GUILayout.TextField(_ulSearch);
        if (GUILayout.Button("Unlock all shown", GUILayout.Width(140)))
        {
            // Copied so a later rebuild of _ulView cannot change what the deferred unlock
            // processes.
            List<CollectItem> shown = _ulView.ToList();
            Plugin.Defer(() => UnlockMany(shown));
        }
        GUILayout.EndHorizontal();
        string typeFilter = (_ulType == 0 ? null : Collectables.TypeNames[_ulType - 1]);
        // Rebuilt only during Layout, so the number of rows stays the same for the other events of
        // that frame, as IMGUI requires.
        if (Event.current.type == EventType.Layout)
        {
            string s = (_ulSearch ?? "").Trim();
            // Matches the search case-insensitively against the name or, when present, Member; at
            // most 300 items are kept.
            _ulView = Collectables.Items
                .Where(i => (typeFilter == null || i.TypeName == typeFilter)
                    && (s.Length == 0 || i.Name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0
                        || (i.Member != null && i.Member.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0)))
                .Take(300)
                .ToList();
        }
        foreach (CollectItem it in _ulView)
        {
            CollectItem item = it;
            GUILayout.BeginHorizontal();
            GUILayout.Label(it.Name + "   [" + Collectables.PathOf(it) + "]" + (typeFilter == null ? "   <" + it.TypeName + ">" : ""), _clip, GUILayout.Width(610));
            if (GUILayout.Button("Unlock", GUILayout.Width(70))) Plugin.Defer(delegate { _status = Collectables.Collect(item); });
            GUILayout.EndHorizontal();
        }
    }

    private void TraceTab()
    {
        GUILayout.Label("Finds the game's room-change method, which the older quick-warp fallback needs to play the screen transition.\n1) Press Start.  2) Close the menu and walk through a door (a normal screen transition).  3) Reopen and press Stop.\nThe methods that ran are listed in call order; the room change is usually one of the first with a room as argument. Rm makes it the room-change method (Blk / Frz add it to the noclip-block / frame-step lists).");
        GUILayout.BeginHorizontal();
        GUILayout.Label("Classes containing", GUILayout.Width(120));
        _trKw = GUILayout.TextField(_trKw);
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Start")) { string kw = _trKw; Plugin.Defer(() => { Trace.Start(kw); _status = Trace.Status; }); }
        if (GUILayout.Button("Stop")) Plugin.Defer(() => { Trace.Stop(); _status = Trace.Status; });
        _trShowNoisy = GUILayout.Toggle(_trShowNoisy, "Also show methods called very often");
        GUILayout.EndHorizontal();
        GUILayout.Label(Trace.Status);
        GUILayout.Label("Room-change method: " + (string.IsNullOrWhiteSpace(Features.RoomMethodE.Value) ? "not set" : Features.RoomMethodE.Value) + "      calls seen: " + Rooms.Calls);
        if (!string.IsNullOrWhiteSpace(Features.RoomMethodE.Value))
        {
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Clear the room-change method", GUILayout.Width(250))) Plugin.Defer(delegate { Features.Assign(Features.RoomMethodE, "", false); _status = "Room-change method cleared"; });
            GUILayout.Label("(not needed when the game's own teleport is used; a wrong one can break the older fallback)");
            GUILayout.EndHorizontal();
        }
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Replay the last call now", GUILayout.Width(200))) Plugin.Defer(delegate { _status = Rooms.Replay(Rooms.LastArgs, Rooms.LastInstance, null); });
        GUILayout.Label("(stand in a room and press it: if the screen transition plays again, Rm is the right method)");
        GUILayout.EndHorizontal();
        // Same Layout-only rebuild as the Unlocks list; only the first 150 entries are drawn.
        if (Event.current.type == EventType.Layout) _trView = Trace.Snapshot(_trShowNoisy);
        int shown = 0;
        foreach (TraceEntry e in _trView)
        {
            if (++shown > 150) break;
            string spec = e.Spec;
            GUILayout.BeginHorizontal();
            GUILayout.Label("t=" + e.First.ToString("0.00", CultureInfo.InvariantCulture) + "s  x" + e.Count + "   " + spec + "(" + e.Args + ")", _clip, GUILayout.Width(450));
            // Rm replaces the single room-change method, while Blk and Frz append to their lists.
            if (Btn("Rm")) Bind(Features.RoomMethodE, spec, false);
            if (Btn("Blk")) Bind(Features.BlockMethodsE, spec, true);
            if (Btn("Frz")) Bind(Features.FreezeMethodsE, spec, true);
            if (Btn("Copy")) { GUIUtility.systemCopyBuffer = spec; _status = "Copied " + spec; }
            GUILayout.EndHorizontal();
        }
    }

    private void Hunt(HuntOp op, float x)
    {
        // An empty, unparseable, zero or negative tolerance falls back to 0.02; Equals 100 then
        // keeps values within 100 ± 0.02.
        float tol = ParseF(_huntTol); if (tol <= 0) tol = 0.02f;
        Plugin.Defer(() => { Tracker.Filter(op, x, tol); _status = Tracker.Cands.Count + " candidate(s) left"; });
    }
    private void HuntTab()
    {
        GUILayout.Label("Finds game values by watching what changes (like Cheat Engine).\nHealth / paint: Snapshot at full health, close the menu, wait, reopen, Unchanged once or twice, get hurt, Decreased. Then bind with HP / Max / Pt / MaxPt.\nIn-game timer: freeze the game (F8), type the timer as shown on screen into 'Timer on screen' and press Time; the matching row gets 'Tm' (units are detected).\nCurrent room: tick the references box, Snapshot, type the room you are in (e.g. A01) into 'Text contains', press Text, walk into another room and search again; then 'Room'.");
        GUILayout.BeginHorizontal();
        GUILayout.Label("Only classes containing", GUILayout.Width(150));
        _huntClass = GUILayout.TextField(_huntClass);
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        _huntNested = GUILayout.Toggle(_huntNested, "Look inside nested objects");
        _huntStatics = GUILayout.Toggle(_huntStatics, "Include static fields");
        GUILayout.EndHorizontal();
        _huntFlags = GUILayout.Toggle(_huntFlags, "Also track true/false flags, lists, enums, text and references (needed for the current room)");
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("1. Snapshot"))
        {
            string cls = _huntClass; bool nest = _huntNested, st = _huntStatics, fl = _huntFlags;
            // Nested search uses depth 2; switching it off uses depth 0.
            Plugin.Defer(() => { Tracker.Snapshot(cls, nest ? 2 : 0, st, fl); _status = Tracker.Info; });
        }
        if (GUILayout.Button("Unchanged")) Hunt(HuntOp.Unchanged, 0);
        if (GUILayout.Button("Changed")) Hunt(HuntOp.Changed, 0);
        if (GUILayout.Button("Decreased")) Hunt(HuntOp.Decreased, 0);
        if (GUILayout.Button("Increased")) Hunt(HuntOp.Increased, 0);
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        GUILayout.Label("Exact value", GUILayout.Width(80));
        _huntValue = GUILayout.TextField(_huntValue, GUILayout.Width(80));
        GUILayout.Label("+/-", GUILayout.Width(24));
        _huntTol = GUILayout.TextField(_huntTol, GUILayout.Width(50));
        if (GUILayout.Button("Equals", GUILayout.Width(70))) Hunt(HuntOp.Value, ParseF(_huntValue));
        // Clearing the candidate list ends the current hunt; a new Snapshot is needed afterwards.
        if (GUILayout.Button("Start over", GUILayout.Width(90))) Plugin.Defer(delegate { Tracker.Cands = new List<Cand>(); Tracker.Info = "Cleared."; _status = "Cleared"; });
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        GUILayout.Label("Text contains", GUILayout.Width(90));
        _huntText = GUILayout.TextField(_huntText);
        if (GUILayout.Button("Text", GUILayout.Width(60)))
        {
            string tx = _huntText;
            Plugin.Defer(() => { Tracker.FilterText(tx); _status = Tracker.Info; });
        }
        GUILayout.Label("Timer on screen", GUILayout.Width(110));
        _huntTime = GUILayout.TextField(_huntTime, GUILayout.Width(90));
        if (GUILayout.Button("Time", GUILayout.Width(60)))
        {
            double secs; int dec;
            // The time is parsed right away, so bad input gets an immediate hint without deferring
            // anything.
            if (Tracker.TryParseTime(_huntTime, out secs, out dec))
                Plugin.Defer(() => { Tracker.FilterTime(secs, dec); _status = Tracker.Info; });
            else _status = "Type the timer as shown, e.g. 12:34.56 or 754.5";
        }
        GUILayout.EndHorizontal();
        GUILayout.Label(Tracker.Info + "   Candidates: " + Tracker.Cands.Count + (Tracker.Cands.Count > 100 ? " (showing the first 100 - keep filtering)" : ""));
        int shown = 0;
        // Only the first 100 candidates get rows; the count label above shows the full total.
        foreach (Cand c in Tracker.Cands)
        {
            if (++shown > 100) break;
            string text;
            // Reference candidates show a description of the current object. Number candidates
            // show the current value and the snapshot start value.
            if (c.Kind == CandKind.Ref)
            {
                object v;
                text = c.Display + " = " + (Tracker.ReadObj(c, out v) ? Cand.Describe(v) : "n/a");
            }
            else
            {
                float v;
                string shownv = Tracker.Read(c, out v) ? c.Format(v) : "n/a";
                text = c.Display + " = " + shownv + "   (start " + c.Format(c.Start) + ")";
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label(text, _clip, GUILayout.Width(300));
            string spec = c.Spec, root = c.RootSpec;
            if (c.Kind == CandKind.Number)
            {
                if (Btn("HP")) Bind(Features.HealthE, spec, false);
                if (Btn("Max")) Bind(Features.MaxHealthE, spec, false);
                if (Btn("Pt")) Bind(Features.PaintE, spec, false);
                if (Btn("MaxPt")) Bind(Features.MaxPaintE, spec, false);
                if (Btn("Tm"))
                {
                    // A TimeScale above 0 also sets the timer units; otherwise the status asks for
                    // a manual check.
                    float units = c.TimeScale;
                    Plugin.Defer(() =>
                    {
                        Features.Assign(Features.TimerE, spec, false);
                        if (units > 0) Features.SetTimerUnits(units);
                        _status = "Timer bound: " + spec + (units > 0 ? "  (" + units.ToString("0.###", CultureInfo.InvariantCulture) + " units per second)" : "  (check the units on the Tools tab)");
                    });
                }
                if (Btn("Frz"))
                {
                    // Frz here adds the whole root class, not a single method.
                    Type rt = c.RootType;
                    Plugin.Defer(() => _status = Features.AddFreezeClasses(new[] { rt }));
                }
            }
            else if (c.Kind == CandKind.Ref)
            {
                if (Btn("Room")) Bind(Features.RoomE, spec, false);
            }
            if (Btn("Inspect"))
            {
                // Tab 6 is the Inspector, loaded with the candidate's root spec.
                Plugin.Defer(() => { _typeName = root; _tab = 6; LoadType(root); });
            }
            if (Btn("Copy")) { GUIUtility.systemCopyBuffer = spec; _status = "Copied " + spec; }
            GUILayout.EndHorizontal();
        }
    }

    private void DiscoverTab()
    {
        GUILayout.Label("Searches the game's own code for names containing any keyword. Buttons bind a result:  HP/Max = health, Pt/MaxPt = paint, Tm = in-game timer, Room = current room, Rm = room-change method, Blk = skip while noclip is on, Frz = only run on stepped frames. Method scans also match the class name. The full result list is also written to BepInEx/LogOutput.log.");
        _kw = GUILayout.TextField(_kw);
        GUILayout.BeginHorizontal();
        // The toolbar index is cast to HitKind, so Fields, Methods and Types must keep the enum
        // order.
        _kind = GUILayout.Toolbar(_kind, new[] { "Fields", "Methods", "Types" });
        if (GUILayout.Button("Scan", GUILayout.Width(80)))
        {
            string kw = _kw; int kind = _kind;
            Plugin.Defer(() =>
            {
                _hits = Discovery.Scan(kw, (HitKind)kind);
                if (_hits.Count == 0)
                {
                    // With no hits, the status names up to six searched assemblies to show where
                    // the scan looked.
                    string[] names = Reflect.GameAssemblyNames.Take(6).ToArray();
                    _status = "0 results. Searched " + Reflect.GameTypes.Count + " types in " + Reflect.GameAssemblyNames.Count + " assemblies (" + string.Join(", ", names) + ")";
                }
                else _status = _hits.Count + " result(s)" + (_hits.Count > 150 ? " (showing 150, narrow the keywords)" : "");
            });
        }
        GUILayout.EndHorizontal();
        int shown = 0;
        foreach (Hit h in _hits)
        {
            if (++shown > 150) break;
            string spec = h.Spec;
            GUILayout.BeginHorizontal();
            GUILayout.Label(h.Spec + "   " + h.Detail, _clip, GUILayout.Width(280));
            // Only actions valid for each result kind get buttons: value bindings for fields,
            // method lists for methods, and Inspect for types.
            switch (h.Kind)
            {
                case HitKind.Field:
                    if (Btn("HP")) Bind(Features.HealthE, spec, false);
                    if (Btn("Max")) Bind(Features.MaxHealthE, spec, false);
                    if (Btn("Pt")) Bind(Features.PaintE, spec, false);
                    if (Btn("MaxPt")) Bind(Features.MaxPaintE, spec, false);
                    if (Btn("Tm")) Bind(Features.TimerE, spec, false);
                    if (Btn("Room")) Bind(Features.RoomE, spec, false);
                    break;
                case HitKind.Method:
                    if (Btn("Rm")) Bind(Features.RoomMethodE, spec, false);
                    if (Btn("Blk")) Bind(Features.BlockMethodsE, spec, true);
                    if (Btn("Frz")) Bind(Features.FreezeMethodsE, spec, true);
                    break;
                case HitKind.Type:
                    if (Btn("Inspect")) Plugin.Defer(() => { _typeName = spec; _tab = 6; LoadType(spec); });
                    break;
            }
            if (Btn("Copy")) { GUIUtility.systemCopyBuffer = spec; _status = "Copied " + spec; }
            GUILayout.EndHorizontal();
        }
    }

    private static bool Btn(string text)
    {
        // Labels longer than four characters get a 56 px button, others 38 px; e.g. "Inspect" is
        // 56 and "HP" is 38.
        return GUILayout.Button(text, GUILayout.Width(text.Length > 4 ? 56 : 38));
    }

    private void Bind(ConfigEntry<string> entry, string spec, bool append, string suffix = "")
    {
        Plugin.Defer(() =>
        {
            // append adds the spec to a list entry instead of replacing it. suffix is appended to
            // the spec as written.
            Features.Assign(entry, spec + suffix, append);
            _status = (append ? "Added " : "Bound ") + entry.Definition.Key + " -> " + spec + suffix;
        });
    }

    private void InspectorTab()
    {
        GUILayout.Label("Live view of one class: shows its fields/properties and lets you edit them. Open a class from Hunt / Discover, or type its name (Type or Type[ObjectName]) here.");
        GUILayout.BeginHorizontal();
        GUILayout.Label("Type", GUILayout.Width(40));
        _typeName = GUILayout.TextField(_typeName);
        if (GUILayout.Button("Load", GUILayout.Width(60))) { string n = _typeName; Plugin.Defer(() => LoadType(n)); }
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        GUILayout.Label("Filter", GUILayout.Width(40));
        _filter = GUILayout.TextField(_filter);
        GUILayout.EndHorizontal();
        // Filtered only during Layout for the same row-count reason, capped at 150 rows.
        if (Event.current.type == EventType.Layout)
        {
            string f = _filter ?? "";
            _view = _rows.Where(r => f.Length == 0 || r.Name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0).Take(150).ToList();
        }
        if (_inspectType != null)
        {
            if (_inspectPath.Count > 0)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Inside: " + _inspectType.Name + "." + string.Join(".", _inspectPath.ToArray()), _clip, GUILayout.Width(480));
                // Both reset the path and rebuild the rows inside the deferred call.
                if (GUILayout.Button("Up", GUILayout.Width(60))) Plugin.Defer(() => { _inspectPath.RemoveAt(_inspectPath.Count - 1); RebuildRows(); });
                if (GUILayout.Button("Root", GUILayout.Width(60))) Plugin.Defer(() => { _inspectPath.Clear(); RebuildRows(); });
                GUILayout.EndHorizontal();
            }
            // Looked up on every redraw, so the label follows whichever instance currently exists.
            object instance = Reflect.Instance(_inspectType, _inspectName);
            GUILayout.Label(instance != null ? "Live instance: " + instance.ToString() : "No live instance found - only static members can be read.");
            // Player-object, instance and freeze options only apply to UnityEngine.Object types.
            if (typeof(UnityEngine.Object).IsAssignableFrom(_inspectType))
            {
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Use as player object", GUILayout.Width(170)))
                {
                    // Stored as "FullName[Name]" when a named object is selected, the same form
                    // LoadType parses.
                    string rs = _inspectType.FullName + (_inspectName != null ? "[" + _inspectName + "]" : "");
                    Plugin.Defer(() => { Features.Assign(Features.PlayerObjectE, rs, false); _status = "Player object = " + rs; });
                }
                if (GUILayout.Button("List instances", GUILayout.Width(130))) Plugin.Defer(RefreshInstances);
                if (GUILayout.Button("Frz class", GUILayout.Width(100)))
                {
                    Type ty = _inspectType;
                    Plugin.Defer(() => _status = Features.AddFreezeClasses(new[] { ty }));
                }
                GUILayout.EndHorizontal();
                foreach (string n in _instanceNames)
                {
                    string nm = n;
                    string tn = _inspectType.FullName;
                    // Loads the chosen object by rebuilding the spec as "FullName[Name]".
                    if (GUILayout.Button("select object: " + nm)) Plugin.Defer(() => { _typeName = tn + "[" + nm + "]"; LoadType(_typeName); });
                }
            }
        }
        SourceResults();
        foreach (Binding b in _view) InspectorRow(b);
    }

    private void SourceResults()
    {
        // An empty _srcFor means no source search has run, so the box is hidden.
        if (_srcFor.Length == 0) return;
        GUILayout.BeginVertical("box");
        GUILayout.Label("Fields that " + _srcFor + " is calculated from:   " + SourceFinder.Status);
        int shown = 0;
        foreach (SourceHit hit in _srcHits)
        {
            if (++shown > 20) break;
            GUILayout.BeginHorizontal();
            // Scale is the factor from the shown field to the searched value, printed with up to
            // five decimals.
            GUILayout.Label(hit.Path + " : " + hit.TypeName + " = " + hit.Current + "    (x " + hit.Scale.ToString("0.#####", CultureInfo.InvariantCulture) + ")", _clip, GUILayout.Width(500));
            // VirtualSpec binds the timer through this field instead of the read-only value.
            if (GUILayout.Button("Use as timer", GUILayout.Width(100))) Plugin.Defer(delegate { Features.Assign(Features.TimerE, hit.VirtualSpec, false); _status = "Timer set through " + hit.Path + " - check the units on the Tools tab"; });
            if (Btn("Copy")) { GUIUtility.systemCopyBuffer = hit.VirtualSpec; _status = "Copied " + hit.VirtualSpec; }
            GUILayout.EndHorizontal();
        }
        GUILayout.EndVertical();
    }

    private static bool IsSimple(Type t)
    {
        // Primitives, enums, string and decimal count as simple values.
        return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);
    }
    private static bool IsEditable(Type t)
    {
        // TimeSpan is editable as text even though IsSimple excludes it.
        return IsSimple(t) || t == typeof(TimeSpan);
    }

    private static string Short(object v)
    {
        string s = Reflect.SafeText(v);
        // Example: a 100-character text becomes its first 70 characters plus "...".
        return s.Length > 70 ? s.Substring(0, 70) + "..." : s;
    }

    private void InspectorRow(Binding b)
    {
        GUILayout.BeginHorizontal();
        Type vt = b.ValueType;
        GUILayout.Label(b.Name + " : " + vt.Name + (b.CanWrite ? "" : "  (read-only)"), _clip, GUILayout.Width(260));
        object value;
        // The checks run in order: a bool gets a toggle, collections show only a count, and null
        // is caught before the editable-text checks.
        if (!b.TryGet(out value))
        {
            GUILayout.Label("n/a");
        }
        else if (value is bool)
        {
            bool was = (bool)value;
            bool now = GUILayout.Toggle(was, was ? "true" : "false");
            if (now != was && b.CanWrite) b.TrySet(now);
        }
        else if (value is System.Collections.ICollection)
        {
            GUILayout.Label("Count = " + ((System.Collections.ICollection)value).Count);
        }
        else if (value == null)
        {
            GUILayout.Label("null");
        }
        else if (IsEditable(vt) && b.CanWrite)
        {
            string spec = b.Spec;
            string text;
            // Shows the unfinished edit from _buf if there is one, otherwise the live value, so
            // typing is not overwritten each redraw.
            if (!_buf.TryGetValue(spec, out text)) text = value.ToString() ?? "";
            string typed = GUILayout.TextField(text, GUILayout.Width(150));
            if (typed != text) _buf[spec] = typed;
            if (GUILayout.Button("Set", GUILayout.Width(40)))
            {
                bool ok = b.TrySet(typed);
                // The buffer is dropped only after a successful write; a failed Set keeps the
                // typed text.
                if (ok) _buf.Remove(spec);
                _status = b.Name + (ok ? " = " + typed : " could not be set");
            }
            float dummy;
            // Tm is offered only for values that Reflect.TryFloat can read as a number.
            if (Reflect.TryFloat(value, out dummy) && Btn("Tm")) Bind(Features.TimerE, spec, false);
        }
        else if (IsEditable(vt))
        {
            GUILayout.Label(Reflect.SafeText(value), _clip, GUILayout.Width(150));
            float d2;
            if (Reflect.TryFloat(value, out d2))
            {
                string spec = b.Spec;
                if (Btn("Tm")) Bind(Features.TimerE, spec, false);
                // Src runs a source search for this read-only number through a new Binding built
                // from its spec.
                if (Btn("Src")) Plugin.Defer(delegate { _srcFor = spec; _srcHits = SourceFinder.Find(new Binding(spec)); _status = SourceFinder.Status; });
            }
        }
        else
        {
            GUILayout.Label(Short(value), _clip, GUILayout.Width(190));
            // Open goes one level deeper by adding this member's name to the path.
            if (GUILayout.Button("Open", GUILayout.Width(55)))
            {
                string nm = b.Name;
                Plugin.Defer(() => { _inspectPath.Add(nm); RebuildRows(); });
            }
        }
        if (GUILayout.Button("Copy", GUILayout.Width(50))) { GUIUtility.systemCopyBuffer = b.Spec; _status = "Copied " + b.Spec; }
        GUILayout.EndHorizontal();
    }

    private void RefreshInstances()
    {
        _instanceNames.Clear();
        // Only UnityEngine.Object types can be listed; other types leave the list empty.
        if (_inspectType == null || !typeof(UnityEngine.Object).IsAssignableFrom(_inspectType)) return;
        UnityEngine.Object[] objs = UnityEngine.Object.FindObjectsByType(_inspectType, FindObjectsSortMode.None);
        HashSet<string> seen = new HashSet<string>();
        foreach (UnityEngine.Object o in objs)
        {
            // Names are de-duplicated and at most 15 are kept, while the status counts every
            // object found.
            if (o == null || !seen.Add(o.name)) continue;
            if (_instanceNames.Count < 15) _instanceNames.Add(o.name);
        }
        _status = objs.Length + " instance(s) of " + _inspectType.Name + (objs.Length > 15 ? " (showing 15 names)" : "");
    }

    private void LoadType(string name)
    {
        _instanceNames.Clear();
        _inspectPath.Clear();
        string nm = null;
        // Example: "Foo[Bar]" gives type "Foo" and object name "Bar".
        int br = name.IndexOf('['), er = name.IndexOf(']');
        // br > 0 requires a type name before '['. Without a closing ']' the whole text is treated
        // as the type name.
        if (br > 0 && er > br) { nm = name.Substring(br + 1, er - br - 1); name = name.Substring(0, br); }
        _inspectName = nm;
        _inspectType = Reflect.FindType(name);
        if (_inspectType == null) { _rows.Clear(); _status = "Type not found: " + name; return; }
        // The root spec keeps the object name so every row spec addresses the same instance.
        _inspectRootSpec = _inspectType.FullName + (nm != null ? "[" + nm + "]" : "");
        RebuildRows();
    }

    // Members of the current level (class plus its mod/game base classes; UnityEngine junk is skipped).
    // If a path step no longer exists (wrong class inside), reset to the root.
    private void RebuildRows()
    {
        // _buf is cleared because its keys are specs from the previous level.
        _rows.Clear();
        _buf.Clear();
        Type level = _inspectType;
        bool bad = false;
        // Walks each path step to its field type, or property type if no field matches; a step
        // matching neither marks the path as bad.
        for (int i = 0; i < _inspectPath.Count; i++)
        {
            FieldInfo f = Reflect.FindField(level, _inspectPath[i]);
            PropertyInfo p = (f == null ? Reflect.FindProperty(level, _inspectPath[i]) : null);
            Type ft = (f != null ? f.FieldType : (p != null ? p.PropertyType : null));
            if (ft == null) { bad = true; break; }
            level = ft;
        }
        if (bad) { _inspectPath.Clear(); level = _inspectType; }
        // Example: root "Foo[Bar]" with path a, b gives row specs like "Foo[Bar].a.b.x".
        string prefix = _inspectRootSpec + (_inspectPath.Count > 0 ? "." + string.Join(".", _inspectPath.ToArray()) : "");
        HashSet<string> seen = new HashSet<string>();
        // Walks up the base types, stopping before object or ValueType.
        for (Type t = level; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
        {
            // A UnityEngine base class ends the walk, but the starting level is always listed even
            // if it is a UnityEngine type.
            if (t != level && (t.Namespace ?? "").StartsWith("UnityEngine")) break;
            FieldInfo[] fs;
            try { fs = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly); }
            catch { continue; }
            foreach (FieldInfo f in fs)
                if (!f.Name.Contains("k__BackingField") && seen.Add(f.Name)) _rows.Add(new Binding(prefix + "." + f.Name));
            PropertyInfo[] ps;
            try { ps = t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly); }
            catch { continue; }
            foreach (PropertyInfo p in ps)
                if (p.GetIndexParameters().Length == 0 && p.GetGetMethod(true) != null && seen.Add(p.Name)) _rows.Add(new Binding(prefix + "." + p.Name));
        }
        _status = _inspectType.Name + (_inspectPath.Count > 0 ? "." + string.Join(".", _inspectPath.ToArray()) : "") + ": " + _rows.Count + " member(s)";
    }
}

}
