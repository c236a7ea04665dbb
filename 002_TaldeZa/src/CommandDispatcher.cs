using Microsoft.ClearScript;
using Microsoft.ClearScript.V8;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using static System.Console;

namespace TaldeZa
{
    /// <summary>
    /// Batches script -> host calls. Instead of crossing the V8/host boundary once per
    /// command, every command invocation appends a serialized entry to a JS-side queue.
    /// <see cref="Flush"/> pulls the whole queue back in a single boundary crossing and
    /// dispatches each entry in order.
    /// </summary>
    public sealed class CommandDispatcher : System.IDisposable
    {
        /// <summary>
        /// The engine is borrowed from the caller; Dispose frees only the two compiled scripts,
        /// never the engine.
        /// </summary>
        private readonly V8ScriptEngine _engine;
        private readonly V8Script _drainScript;
        private readonly V8Script _flushScript;
        /// <summary>
        /// One handler per name; registering the same name again replaces the earlier handler.
        /// </summary>
        private readonly Dictionary<string, System.Action<JsonElement[]>> _handlers = new();

        // Prevents re-entrancy: a command that triggers a host call that itself synchronously
        // ends up running script code must not start a nested flush.
        private bool _flushing;

        public CommandDispatcher(V8ScriptEngine engine)
        {
            _engine = engine;

            // Pre-compiled wrappers -- avoids re-parsing the same source string on every flush tick.
            InstallPrelude();
            // A no-op script; executing it makes the engine run any pending microtasks before the
            // queue is read.
            _drainScript = engine.Compile("void 0;");
            _flushScript = engine.Compile("globalThis.__flushCommands()");
        }

        /// <summary>
        /// The JS side of the queue. Having one named function keeps the prelude cheap and means
        /// the dispatcher can read the queue back with a single call.
        /// </summary>
        private void InstallPrelude()
        {
            // Must run before any Register call, since every generated command function calls
            // __enqueueCommand.
            _engine.Execute(@"
                (function () {
                    const queue = [];
                    const flushHooks = [];

                    globalThis.__enqueueCommand = function (name, args) {
                        queue.push('[' + JSON.stringify(name) + ',' + JSON.stringify(args) + ']');
                    };

                    // Lets host-API preludes contribute coalesced commands
                    // right before a batch is pulled (e.g. the client's player
                    // proxy folds any number of property writes into one
                    // command per flush). Hooks run at the start of every
                    // flush, so their commands land at the end of that batch.
                    globalThis.__registerFlushHook = function (hook) {
                        flushHooks.push(hook);
                    };

                    globalThis.__flushCommands = function () {
                        for (const hook of flushHooks) hook();
                        if (queue.length === 0) return '[]';
                        const json = '[' + queue.join(',') + ']';
                        queue.length = 0;
                        return json;
                    };
                })();
            ");
        }

        /// <summary>
        /// Registers a named command that script code can call. Calls made before the matching
        /// <see cref="Flush"/> run are queued rather than executed.
        /// </summary>
        public void Register(string name, System.Action<JsonElement[]> handler)
        {
            _handlers[name] = handler;
            // Serializing the name gives a quoted, escaped JS string literal, so a name with
            // quotes or backslashes cannot break the generated source.
            var quotedName = JsonSerializer.Serialize(name);
            _engine.Execute($"globalThis[{quotedName}] = function (...args) {{ __enqueueCommand({quotedName}, args); }};");
        }

        /// <summary>
        /// Drains every command queued since the last flush and runs its handler. Safe to call every
        /// tick -- does nothing when the queue is empty.
        /// </summary>
        public void Flush()
        {
            // A nested call returns at once; commands queued meanwhile stay in the JS queue for
            // the next flush.
            if (_flushing)
            {
                return;
            }

            _flushing = true;
            try
            {
                // V8ScriptEngine.Execute/Evaluate only return once the engine has drained its
                // internal microtask queue, so by the time __flushCommands is evaluated here every
                // command that was queued -- even through an async script continuation -- is already
                // in the queue.
                _engine.Execute(_drainScript);
                // Flush hooks run inside this call, so a hook's commands always join this batch
                // rather than the next one.
                var serialized = (string)_engine.Evaluate(_flushScript);
                // The JS side returns exactly "[]" when empty, and any non-empty batch is at least
                // "[[...]]", so length two or less means nothing to do.
                if (serialized.Length <= 2) // "[]" -- nothing queued
                {
                    return;
                }

                // Each entry is a two-element array [name, argsArray], built by __enqueueCommand.
                using var commands = JsonDocument.Parse(serialized);

                foreach (var entry in commands.RootElement.EnumerateArray())
                {
                    string name = null;
                    try
                    {
                        // Kept outside the handler lookup so the catch below can still name the
                        // command when its arguments fail to parse.
                        name = entry[0].GetString();
                        // The JsonElements are only valid while the document is alive; a handler
                        // that keeps them past its call must clone them first.
                        var args = entry[1].EnumerateArray().ToArray();

                        if (name != null && _handlers.TryGetValue(name, out var handler))
                        {
                            handler(args);
                        }
                        else
                            WriteLine($"Unknown batched command '{name}'");
                    }
                    catch (System.Exception ex)
                    {
                        // One bad command must never take the whole batch (and the host tick) down with it.
                        WriteLine($"Command '{name ?? "?"}' handler failed: {ex.Message}");
                    }
                }
            }
            finally
            {
                // Reset in finally so a thrown parse or engine error cannot leave every later
                // flush skipped.
                _flushing = false;
            }
        }

        public void Dispose()
        {
            _drainScript.Dispose();
            _flushScript.Dispose();
        }
    }
}
