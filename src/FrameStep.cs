/*
 * Freezes gameplay and releases it one frame at a time, and keeps the game's bound timer
 * consistent while frozen or sped up. Plugin.Update calls PollStepKey and then Tick, which grants
 * a queued step by setting timeScale to 1. Plugin.LateUpdate calls FrameStep.LateTick, which
 * closes the step on the following frame and moves the timer, and then SpeedTimer.LateTick. The
 * two classes share the timer through Features.Timer: ResyncTimer clears SpeedTimer's baseline,
 * and SpeedTimer stands aside whenever FrameStep.Active is set. SetActive must save the engine's
 * timing values before ApplyTiming overwrites them.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ConstanceDebug
{
    // Frame-step / freeze mode.
    //
    // While active, Time.timeScale is 0, so FixedUpdate() - the physics loop - does not run at all. Each
    // requested step lets one frame through at timeScale 1. Time.captureFramerate is set to the configured
    // Fps, and fixedDeltaTime matches it when MatchPhysics is on.
    internal static class FrameStep
    {
        public static bool Active;
        /// <summary>
        /// Counts completed steps since the mode was last switched on. LateTick increments it when
        /// a step frame ends.
        /// </summary>
        public static int StepsDone;

        // If TimerOnlyIfMoved is true, a step only advances the timer when the game's own clock moved
        // since the last value written to it.
        public static bool TimerOnlyIfMoved;

        public static void Toggle() { SetActive(!Active); }

        /// <summary>
        /// A call that repeats the current state returns at once. The saved values are therefore
        /// captured only on a real off-to-on change and are never overwritten while frozen.
        /// </summary>
        public static void SetActive(bool on)
        {
            if (on == Active) return;
            if (on)
            {
                // A timeScale of 0 is saved as 1, so leaving frame-step mode after entering it
                // from a paused game resumes at normal speed instead of staying frozen.
                _savedScale = Time.timeScale > 0 ? Time.timeScale : 1f;
                _savedFixed = Time.fixedDeltaTime;
                _savedCapture = Time.captureFramerate;
                // Clearing these drops any step left over from an earlier session, so the first
                // frame in the mode stays frozen.
                _pending = false; _running = false;
                StepsDone = 0;
                // Takes the timer's current value as the held value before freezing, so the timer
                // stops where it was.
                ResyncTimer();
                ApplyTiming();
                Time.timeScale = 0f;
            }
            else
            {
                Time.captureFramerate = _savedCapture;
                Time.fixedDeltaTime = _savedFixed;
                Time.timeScale = _savedScale;
            }
            Active = on;
            Plugin.Log.LogInfo("Frame-step mode " + (on ? "on" : "off"));
        }

        public static void ApplyTiming()
        {
            // Fps is clamped to 1..1000 and rounded. For example, 59.6 gives 60, so
            // captureFramerate becomes 60 and, with MatchPhysics, fixedDeltaTime becomes 1/60 ≈
            // 0.0167. An Fps of 0 or below gives 1.
            int fps = Mathf.RoundToInt(Mathf.Clamp(Fps, 1f, 1000f));
            Time.captureFramerate = fps;
            // With MatchPhysics off, the fixedDeltaTime saved on entry is used, so this must run
            // after SetActive stores _savedFixed.
            Time.fixedDeltaTime = MatchPhysics ? 1f / fps : _savedFixed;
        }

        // True only on the single update() that belongs to a step - the gate uses this to let exactly one
        // frame through while frozen.
        public static bool IsSteppedFrame { get { return _running && Time.frameCount > _runFrame; } }

        /// <summary>
        /// Only one step can be queued. Requests made while a step is pending or running are
        /// dropped, and requests outside frame-step mode are ignored.
        /// </summary>
        public static void RequestStep() { if (Active && !_pending && !_running) _pending = true; }

        // The step hotkey: one step per physical press, or a slow repeat while held.
        public static void PollStepKey(KeyCode key)
        {
            // Clearing the hold start outside the mode stops a key held across the toggle from
            // starting auto-repeat.
            if (!Active) { _heldSince = -1f; return; }
            float t = Time.unscaledTime;
            // A fresh press steps immediately and starts the hold clock. A held key repeats only
            // after 0.4 s of real time, and then at most once per 1/Fps seconds, e.g. every 0.5 s
            // at Fps 2. Unscaled time is used because scaled time stands still at timeScale 0.
            if (Keys.Down(key))          { RequestStep(); _heldSince = t; _lastRepeat = t; }
            else if (Keys.Held(key) && _heldSince >= 0f && t - _heldSince > 0.4f
                     && t - _lastRepeat >= 1f / Mathf.Max(1f, Fps)) { RequestStep(); _lastRepeat = t; }
            else if (!Keys.Held(key)) _heldSince = -1f;
        }

        public static void Tick()
        {
            // Returns while a step is running, so the timeScale of 1 set for it survives until
            // LateTick closes the step.
            if (!Active || _running) return;
            Time.timeScale = 0f;          // belt-and-braces: anything that changes it cannot stick
            // The step runs on the next frame. The request is taken at frame N, but IsSteppedFrame
            // and LateTick both need frameCount above N. So frame N+1 runs at timeScale 1, and its
            // LateTick sets timeScale back to 0.
            if (_pending) { _pending = false; _running = true; _runFrame = Time.frameCount; Time.timeScale = 1f; }
        }

        // Runs just after that one update() (LateUpdate belongs to the same frame) - hand back before FixedUpdate.
        public static void LateTick()
        {
            if (!Active) return;
            // Frame N's own LateTick falls through to HoldTimer, as every frozen frame does. Only
            // frame N+1's LateTick counts the step and advances the timer.
            if (_running && Time.frameCount > _runFrame) { _running = false; Time.timeScale = 0f; StepsDone++; AdvanceTimer(); }
            else HoldTimer();
        }

        // The game's timer would stop in frame-step mode. Hold it at the expected value between steps and
        // count it forward by one fixed step per step.

        // Called when frame-step mode turns on, and whenever the expected value is lost or can't be read.
        public static void ResyncTimer()
        {
            // Dropping SpeedTimer's baseline makes it re-read the timer after frame-step mode
            // ends, instead of comparing against a value from before the freeze.
            SpeedTimer.Resync();
            // If the timer is unbound or unreadable, _timerHave stays false, and HoldTimer retries
            // the resync on each later frozen frame.
            if (Features.Timer.IsBound && Features.Timer.TryGetDouble(out double t)) { _timerExpected = t; _timerHave = true; }
            else _timerHave = false;
        }

        private static void HoldTimer()
        {
            if (!Features.Timer.IsBound || !Features.Timer.CanWrite) return;
            // Without a held value it tries to read one instead of writing. Otherwise it writes
            // the held value back on every frozen frame, undoing any change the game made.
            if (!_timerHave) ResyncTimer();
            else Features.Timer.TrySet(_timerExpected);
        }

        private static void AdvanceTimer()
        {
            if (!Features.Timer.IsBound || !Features.Timer.CanWrite) return;
            // A missing held value or a failed read only resyncs, so that step does not move the
            // timer.
            if (!_timerHave || !Features.Timer.TryGetDouble(out double cur)) { ResyncTimer(); return; }
            double unit = Features.TimerUnits;
            // If the clock really did go backwards (new save / new game), follow it rather than write over it.
            if (cur < _timerExpected - unit * 0.5) { _timerExpected = cur; return; }
            // With TimerOnlyIfMoved, only advance when the game's clock moved on its own.
            if (TimerOnlyIfMoved && Math.Abs(cur - _timerExpected) <= 1e-9) return;
            // Each step adds one frame's worth at the configured rate. With TimerUnits 1 and Fps
            // 60, the expected value goes from 10.0 to about 10.0167, and 60 steps add 1. The rate
            // is clamped and rounded as in ApplyTiming, so it matches the frame actually stepped.
            _timerExpected += unit / Mathf.RoundToInt(Mathf.Clamp(Fps, 1f, 1000f));
            Features.Timer.TrySet(_timerExpected);
        }

        /// <summary>
        /// Sets captureFramerate, the key-repeat interval, the timer increment per step and, with
        /// MatchPhysics, fixedDeltaTime. The engine values are only written by ApplyTiming, so a
        /// later change reaches them only if ApplyTiming runs again.
        /// </summary>
        public static float Fps = 60f;
        public static bool MatchPhysics = true;

        private static float _savedScale = 1f, _savedFixed = 0.02f;
        private static bool _pending, _running;
        private static int _runFrame, _savedCapture;
        private static float _heldSince = -1f, _lastRepeat;
        private static double _timerExpected;
        private static bool _timerHave;
    }

    // While the game speed is off x1, keeps the bound timer in step with that speed. Each frame votes
    // whether the timer's increment matched deltaTime (it already follows the speed) or unscaledDeltaTime
    // (a real-time clock); the votes decay, so a mid-run change doesn't leave a stale lock. If the real-time
    // vote wins, this frame's increment is multiplied by Time.timeScale.
    internal static class SpeedTimer
    {
        /// <summary>
        /// Readable reason for the current state, rewritten on every LateTick.
        /// </summary>
        public static string Status = "inactive (game speed is x1)";
        private static bool _active;
        private static bool _have;
        private static double _expected;
        /// <summary>
        /// Decaying tallies of frames whose timer increment looked scaled or real-time.
        /// </summary>
        private static double _votesScaled, _votesReal;

        /// <summary>
        /// Forces the next active LateTick to take a fresh baseline and skip correcting that frame.
        /// </summary>
        public static void Resync() { _have = false; _active = false; }

        public static void LateTick()
        {
            // Speeds within 0.001 of 1 count as normal speed.
            bool speedActive = Math.Abs(Features.GameSpeed - 1f) > 0.001f;
            if (FrameStep.Active || !Features.TimerFollowsSpeed || !speedActive)
            {
                _active = false;
                Status = FrameStep.Active ? "inactive (frame-step mode has the timer)"
                       : !Features.TimerFollowsSpeed ? "switched off"
                       : "inactive (game speed is x1)";
                return;
            }

            if (!Features.Timer.IsBound)    { _active = false; Status = "no timer bound yet (Hunt: Time search + Tm)"; return; }
            if (!Features.Timer.CanWrite)   { _active = false; Status = "the bound timer is read-only"; return; }
            // A failed read also drops the baseline, so tracking restarts from the next readable
            // value.
            if (!Features.Timer.TryGetDouble(out double cur)) { _active = false; _have = false; Status = "timer not readable (not in a level?)"; return; }

            if (!_active || !_have)
            {
                // The first active frame only records the baseline and clears the votes.
                // Correction starts on the next frame.
                _active = true; _have = true; _expected = cur; _votesScaled = _votesReal = 0;
                Status = "following the game speed";
                return;
            }

            double unit = Features.TimerUnits;
            double diff = cur - _expected;
            // a reset (new save / new game): restart the bookkeeping quietly
            if (diff < -unit * 0.5)       { _expected = cur; return; }
            // A zero change, or a negative one smaller than half a unit, means the timer did not
            // run forward this frame, so nothing is written.
            if (diff <= 0)                return;

            // how much did this frame actually add? closer to an Update-based count (the timer sped up on its own) or to a real-time one (add the shortfall)?
            double scaled = Time.deltaTime, real = Time.unscaledDeltaTime;
            // Frames with near-zero deltas, such as at timeScale 0, cast no vote.
            if (scaled > 1e-6 && real > 1e-6)
            {
                // Decaying both tallies by 0.98 per frame halves a vote's weight after about 34
                // frames. By then, 20 old real-time votes count about 10, while 34 new scaled
                // votes count about 25.
                _votesScaled *= 0.98; _votesReal *= 0.98;
                // Example: at x2 with unscaledDeltaTime 0.016, deltaTime 0.032 and TimerUnits 1, a
                // growth of 0.016 is closer to the real-time figure, so it counts as a real-time
                // vote.
                if (Math.Abs(diff - scaled * unit) < Math.Abs(diff - real * unit)) _votesScaled += 1; else _votesReal += 1;
            }
            // When the tallies are equal, the real-time branch is chosen.
            bool already = _votesScaled > _votesReal;
            double mult = already ? 1.0 : Time.timeScale;
            Status = already ? "the game's timer already follows the game speed"
                              : "correcting a real-time timer (x" + mult.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ")";
            // Continuing the example, mult is timeScale 2, so the expected value grows by 0.032
            // and is written. When the scaled vote leads, mult is 1, the expected value equals
            // cur, and nothing is written.
            _expected += diff * mult;
            if (Math.Abs(_expected - cur) > 1e-9) Features.Timer.TrySet(_expected);
        }
    }
}
