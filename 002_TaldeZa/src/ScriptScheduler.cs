/*
 * Runs script timers and cross-thread completions on a virtual clock that moves only when Tick is
 * called with a frame delta. The constructor exposes __setTimer and __clearTimer to the engine. It
 * installs a JavaScript prelude that builds sleep, setTimeout and setInterval on them, then looks
 * up the prelude's fire and clear-context helpers. Each Tick advances the clock, runs queued
 * completions, then fires due timers. Owned work runs with the owner's script key and name set as
 * globals, followed by a microtask drain and a context reset, and timers are cancelled by flag and
 * purged at the end of each Tick.
 */
using System;
using System.Collections.Generic;
using Microsoft.ClearScript;
using Microsoft.ClearScript.V8;

namespace TaldeZa
{
    /// <summary>
    /// Provides setTimeout/setInterval/sleep (and promise completion) to scripts, driven by the
    /// runtime's Tick loop instead of real timers.
    /// </summary>
    public class ScriptScheduler : IDisposable
    {
        /// <summary>
        /// One scheduled callback: NextRun is an absolute time on the scheduler clock, and Interval
        /// is the original delay in seconds, reused as the repeat period.
        /// </summary>
        private sealed class TimerEntry
        {
            public long Id;
            public double NextRun;
            public double Interval;
            public bool Repeating;
            public ScriptObject Callback;
            /// <summary>
            /// Set by clearTimeout, by CancelOwnedBy or after a one-shot fires; flagged entries are
            /// skipped and only removed at the end of Tick, so the timer list is not changed while
            /// it is being iterated.
            /// </summary>
            public bool Cancelled;

            // Script whose context is asserted while the callback runs, so
            // the callback resolves that script's modules instead of
            // whatever context happens to be current at fire time.
            public string OwnerKey;
            /// <summary>
            /// Assigned to globalThis.__currentScript while the callback runs.
            /// </summary>
            public string OwnerName;
        }

        private readonly V8ScriptEngine _engine;
        private readonly ScriptObject _fireTimer;
        private readonly ScriptObject _clearContext;
        private readonly V8Script _drainScript;
        private readonly List<TimerEntry> _timers = new List<TimerEntry>();
        /// <summary>
        /// Virtual time in seconds: the sum of every deltaSeconds passed to Tick, starting at zero,
        /// so real time never advances it.
        /// </summary>
        private double _now;
        /// <summary>
        /// Starts at 1, so returned ids are positive, and ids are never reused within one
        /// scheduler.
        /// </summary>
        private long _nextTimerId = 1;

        // Async APIs run their work on a thread pool thread and post a
        // completion here; the Tick loop runs it on the main thread,
        // asserting the owning script's context so its module scope
        // resolves, and drains microtasks right after.
        private sealed class Completion
        {
            public string OwnerKey;
            public string OwnerName;
            public Action Action;
        }

        /// <summary>
        /// Written by worker threads via Post and swapped out by Tick; every access goes through
        /// _completionsLock.
        /// </summary>
        private readonly List<Completion> _completions = new List<Completion>();
        private readonly object _completionsLock = new object();

        /// <summary>
        /// Creates a scheduler driven by the given engine.
        /// </summary>
        public ScriptScheduler(V8ScriptEngine engine)
        {
            _engine = engine;

            // Order matters: the prelude must execute before the two global lookups below, because
            // those helpers are defined inside it.
            RegisterHostApi();
            InstallPrelude();

            // Cached as ScriptObject handles so Tick can invoke them directly instead of looking
            // up a global for each timer.
            _fireTimer = (ScriptObject)((dynamic)engine.Script).__fireScriptTimer;
            _clearContext = (ScriptObject)((dynamic)engine.Script).__clearScriptContext;

            // Compiled once up front: executed after each owned callback so
            // the microtasks it queued run while its context is asserted.
            _drainScript = engine.Compile("void 0;");
        }

        private void RegisterHostApi()
        {
            // Owner arguments arrive untyped; any non-string value, such as a null key when no
            // script context is current, becomes null, making the timer unowned so it fires
            // without context assertion or drain.
            _engine.AddHostObject("__setTimer",
                new Func<ScriptObject, double, bool, object?, object?, double>(
                    (callback, delay, repeating, ownerKey, ownerName) =>
                        SetTimer(callback, delay, repeating,
                            ownerKey as string, ownerName as string)));
            _engine.AddHostObject("__clearTimer", new Action<double>(id => ClearTimer((long)id)));
        }

        private void InstallPrelude()
        {
            // sleep takes seconds, while setTimeout and setInterval take milliseconds and divide
            // by 1000, and a missing ms becomes 0, so setTimeout(f) is due on the next Tick. The
            // owner key is captured at registration, so the callback later fires in the scheduling
            // script's context.
            _engine.Execute(@"
                globalThis.sleep = function (seconds) {
                    return new Promise(resolve => __setTimer(resolve, seconds, false,
                        globalThis.__currentScriptKey, globalThis.__currentScript));
                };

                // Callbacks fire with `this` bound to the owning script's self
                // object (the one handlers get), so scripts can pass exported
                // handlers that keep state on `this` straight to setTimeout /
                // setInterval. Looked up at fire time, not registration —
                // module top-level code runs before the self is registered.
                globalThis.setTimeout = function (callback, ms, ...args) {
                    const key = globalThis.__currentScriptKey;
                    return __setTimer(() => callback.apply(__scriptSelves.get(key), args),
                        (ms || 0) / 1000, false, key, globalThis.__currentScript);
                };

                globalThis.setInterval = function (callback, ms, ...args) {
                    const key = globalThis.__currentScriptKey;
                    return __setTimer(() => callback.apply(__scriptSelves.get(key), args),
                        (ms || 0) / 1000, true, key, globalThis.__currentScript);
                };

                globalThis.clearTimeout = function (id) { __clearTimer(id); };
                globalThis.clearInterval = function (id) { __clearTimer(id); };

                // Fires an owned timer's callback with the owner's script
                // context asserted. Deliberately no restore: Tick drains the
                // microtask queue right after this returns, so continuations
                // the callback resumed still see the context, then calls
                // __clearScriptContext.
                globalThis.__fireScriptTimer = function (callback, key, name) {
                    globalThis.__currentScriptKey = key;
                    globalThis.__currentScript = name;
                    callback();
                };

                globalThis.__clearScriptContext = function () {
                    globalThis.__currentScriptKey = null;
                    globalThis.__currentScript = null;
                };
            ");
        }

        private long SetTimer(ScriptObject callback, double delaySeconds, bool repeating, string? ownerKey, string? ownerName)
        {
            // NextRun is measured from _now as of the last Tick, not from real elapsed time; the
            // delay is not clamped, so a negative one is already due next Tick.
            var id = _nextTimerId++;
            _timers.Add(new TimerEntry
            {
                Id = id,
                NextRun = _now + delaySeconds,
                Interval = delaySeconds,
                Repeating = repeating,
                Callback = callback,
                OwnerKey = ownerKey,
                OwnerName = ownerName
            });
            return id;
        }

        private void ClearTimer(long id)
        {
            // Linear search in which an unknown or already removed id is ignored; only the flag is
            // set, and the entry is removed at the end of the next Tick.
            foreach (var timer in _timers)
            {
                if (timer.Id == id)
                {
                    timer.Cancelled = true;
                    return;
                }
            }
        }

        /// <summary>Cancels all timers owned by a script when it is unregistered.</summary>
        public void CancelOwnedBy(string ownerKey)
        {
            // If this is called from a callback during Tick, that owner's remaining due timers are
            // skipped, because Tick rechecks Cancelled before each one.
            foreach (var timer in _timers)
            {
                if (timer.OwnerKey == ownerKey)
                {
                    timer.Cancelled = true;
                }
            }

            lock (_completionsLock)
            {
                // Drops queued completions so a worker's result for an unregistered script does
                // not run; completions posted after this call are still queued.
                _completions.RemoveAll(c => c.OwnerKey == ownerKey);
            }
        }

        /// <summary>Queues a completion to run on the main thread (from async API worker threads).</summary>
        public void Post(string? ownerKey, string? ownerName, Action action)
        {
            lock (_completionsLock)
            {
                _completions.Add(new Completion { OwnerKey = ownerKey, OwnerName = ownerName, Action = action });
            }
        }

        private bool RunCompletions()
        {
            List<Completion>? batch = null;
            lock (_completionsLock)
            {
                if (_completions.Count > 0)
                {
                    // Copying and clearing under the lock, then running outside it, lets actions
                    // and workers call Post meanwhile without deadlock; anything posted during the
                    // batch waits for the next Tick.
                    batch = new List<Completion>(_completions);
                    _completions.Clear();
                }
            }
            if (batch == null) return false;

            foreach (var completion in batch)
            {
                try
                {
                    // Owned completions are treated like owned timers: context globals are set,
                    // the action runs, microtasks drain, and the context is cleared in finally
                    // even if the action throws.
                    if (completion.OwnerKey != null)
                    {
                        try
                        {
                            ((dynamic)_engine.Script).__currentScriptKey = completion.OwnerKey;
                            ((dynamic)_engine.Script).__currentScript = completion.OwnerName;
                            completion.Action();
                            _engine.Execute(_drainScript);
                        }
                        finally
                        {
                            _clearContext.InvokeAsFunction();
                        }
                    }
                    else
                    {
                        // Unowned completions run without setting context or draining microtasks
                        // here.
                        completion.Action();
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged and swallowed so one failing completion does not stop
                    // the rest of the batch.
                    Console.WriteLine($"Script '{completion.OwnerKey ?? "?"}' async completion failed: {ex.Message}");
                }
            }
            return true;
        }

        /// <summary>
        /// Advances timers and runs promise continuations; ScriptHost.Tick calls this. Returns
        /// true if anything ran (callbacks may resume suspended scripts).
        /// </summary>
        public bool Tick(double deltaSeconds)
        {
            // The clock advances before anything runs. A timer registered at 1.0 with delay 0.5,
            // under ticks of 0.2, sees the clock move to 1.2, 1.4 and 1.6 and fires on the third
            // Tick.
            _now += deltaSeconds;

            // Completions run before timers within the same Tick.
            var hadCompletions = RunCompletions();

            // Due timers are snapshotted first, so timers created by callbacks in this pass do not
            // fire until a later Tick, even when they are already due.
            var due = new List<TimerEntry>();
            foreach (var timer in _timers)
            {
                if (!timer.Cancelled && timer.NextRun <= _now)
                {
                    due.Add(timer);
                }
            }

            foreach (var timer in due)
            {
                // Rechecked because an earlier callback in this pass may have cleared this timer.
                if (timer.Cancelled) continue;
                try
                {
                    if (timer.OwnerKey != null)
                    {
                        // Fire through the script's own `this` and assert its
                        // context for the duration of the callback (and the
                        // microtask drain right after, which runs continuations
                        // the callback resumes). See the timer prelude.
                        try
                        {
                            _fireTimer.InvokeAsFunction(timer.Callback, timer.OwnerKey, timer.OwnerName);
                            _engine.Execute(_drainScript);
                        }
                        finally
                        {
                            _clearContext.InvokeAsFunction();
                        }
                    }
                    else
                    {
                        // Unowned timers are called directly, with no context assertion or
                        // microtask drain.
                        timer.Callback.InvokeAsFunction();
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed, and a repeating timer is still rescheduled
                    // after a failing callback.
                    Console.WriteLine($"Script '{timer.OwnerKey ?? "?"}' timer callback failed: {ex.Message}");
                }

                if (timer.Repeating && !timer.Cancelled)
                {
                    // Advances from the scheduled time, not from _now, so after a long frame the
                    // timer fires once per Tick until it catches up. With Interval 0.5 and NextRun
                    // 1.0, a Tick to 2.2 fires it and sets NextRun to 1.5, so it is due again next
                    // Tick; a zero interval steps by the frame delta instead.
                    timer.NextRun += timer.Interval > 0 ? timer.Interval : deltaSeconds;
                }
                else
                {
                    // One-shot timers, and repeating ones cleared from inside their own callback,
                    // end up flagged and are removed below.
                    timer.Cancelled = true;
                }
            }

            _timers.RemoveAll(t => t.Cancelled);
            // True when any timer fired or any completion was queued at the start of this Tick.
            return due.Count > 0 || hadCompletions;
        }

        public void Dispose()
        {
            // Only the compiled drain script is released; the engine was passed in and is left as
            // it is.
            _drainScript.Dispose();
        }
    }
}
