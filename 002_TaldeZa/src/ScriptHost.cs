using Microsoft.ClearScript;
using Microsoft.ClearScript.JavaScript;
using Microsoft.ClearScript.V8;
using System.Text.Json;

namespace TaldeZa;

/// <summary>
/// The shared engine half of a host: a ClearScript V8 engine, the script
/// registry, and the no-op-if-unchanged event-listener binding. Host-neutral
/// — no logging or networking policy. gserver's <c>ScriptingEngine</c>
/// extends this (trigger/state/event bridges, service lookup); the git
/// scripting client drives it directly.
/// </summary>
public abstract class ScriptHost : IDisposable
{
    // available to subclass engine setup (gserver binds "runtime")
    protected readonly V8ScriptEngine Engine;
    protected readonly CommandDispatcher Dispatcher;
    private readonly ScriptScheduler _scheduler;

    protected ScriptScheduler Scheduler => _scheduler;

    private readonly Dictionary<string, Script> _scripts = new();

    /// <summary>
    /// Joins in flight — the recursion guard. Joining a class runs its body
    /// synchronously; a class that joins itself (directly, or through a
    /// helper module it imports) would re-enter join and recurse until the
    /// engine's stack limit faults the process.
    /// </summary>
    private readonly HashSet<(string ScriptKey, string ClassName)> _joining = new();

    protected ScriptHost()
    {
        Engine = new V8ScriptEngine();
        // V8 handles module imports natively (relative and absolute specifiers
        // both resolve via V8ModuleRecord.Specifier). No extra resolver needed.
        Dispatcher = new CommandDispatcher(Engine);
        _scheduler = new ScriptScheduler(Engine);
        Engine.Execute(
            @"
                globalThis.__currentScript = null;
                globalThis.__currentScriptKey = null;
                globalThis.__scriptSelves = new Map();
                // Registration key -> the script's own module namespace, so
                // this.<ownExport>() resolves inside a script (see
                // __resolveSelfFn). Set by LoadModule only — class invokers
                // share the joiner's key and must not overwrite it.
                globalThis.__scriptMods = new Map();
                globalThis.__registerScriptModule = function (key, mod) { __scriptMods.set(key, mod); };
                globalThis.__unregisterScriptSelf = function (key) {
                    __scriptSelves.delete(key);
                    __scriptMods.delete(key);
                    __joinedClassMods.delete(key);
                };
                globalThis.__getScriptSelf = function (key) { return __scriptSelves.get(key); };
                // Self of the script whose handler/timer/module load is on
                // the stack. bundle.mjs rewrites `this` in top-level script
                // functions to fall back to this, so a bare helper() call
                // from a handler still sees the script as `this`.
                globalThis.__currentScriptSelf = function () {
                    return __scriptSelves.get(globalThis.__currentScriptKey);
                };

                // Joined class modules per script key, in join order — the
                // runtime half of this.<classFn>() / this.<ownFn>(): property
                // gets on a script's self fall through to joined class exports
                // and then to the script's own exports, so helpers are directly
                // callable with `this` = the script (JS method-call semantics
                // bind the receiver) — no fn.call(this, ...) needed.
                globalThis.__joinedClassMods = new Map();
                globalThis.__bindJoinedModule = function (key, cls, mod) {
                    let arr = __joinedClassMods.get(key);
                    if (!arr) { arr = []; __joinedClassMods.set(key, arr); }
                    const i = arr.findIndex(e => e.cls === cls);
                    if (i >= 0) arr[i] = { cls, mod }; else arr.push({ cls, mod });
                };
                globalThis.__unbindJoinedModule = function (key, cls) {
                    const arr = __joinedClassMods.get(key);
                    if (!arr) return;
                    const i = arr.findIndex(e => e.cls === cls);
                    if (i >= 0) arr.splice(i, 1);
                    if (!arr.length) __joinedClassMods.delete(key);
                };
                globalThis.__resolveSelfFn = function (key, prop) {
                    if (typeof prop !== 'string') return undefined;
                    const arr = __joinedClassMods.get(key);
                    // Later joins win, then the script's own export — GS2's
                    // last-definition-wins for direct calls (a joined class is
                    // appended after the script's own body; event dispatch
                    // still fires all of them).
                    if (arr) {
                        for (let i = arr.length - 1; i >= 0; i--) {
                            const fn = arr[i].mod[prop];
                            if (typeof fn === 'function') return fn;
                        }
                    }
                    const own = __scriptMods.get(key)?.[prop];
                    return typeof own === 'function' ? own : undefined;
                };
                globalThis.__makeDefaultSelf = function (name, key) {
                    const base = {
                        name,
                        join(className) { return __classApi.joinClass(key, String(className)); },
                        leave(className) { return __classApi.leaveClass(key, String(className)); },
                        get joinedclasses() { return JSON.parse(__classApi.joinedClasses(key)); }
                    };
                    // Proxy so joined class exports and the script's own
                    // exports are callable on `this`; own properties
                    // (including state the script assigns) always win.
                    return new Proxy(base, {
                        get(target, prop, receiver) {
                            if (prop in target) return Reflect.get(target, prop, receiver);
                            return __resolveSelfFn(key, prop);
                        }
                    });
                };
                globalThis.__makeScriptInvoker = function (mod, name, key, customSelf) {
                    const self = customSelf ?? __makeDefaultSelf(name, key);
                    __scriptSelves.set(key, self);
                    return function (fnName, ...args) {
                        const fn = mod[fnName];
                        if (typeof fn !== 'function')
                            return;
                        const prevName = globalThis.__currentScript;
                        const prevKey = globalThis.__currentScriptKey;
                        globalThis.__currentScript = name;
                        globalThis.__currentScriptKey = key;
                        try { return fn.apply(self, args); }
                        finally {
                            globalThis.__currentScript = prevName;
                            globalThis.__currentScriptKey = prevKey;
                        }
                    };
                };
            "
        );

        Engine.AddHostObject("__classApi", new ClassApiBridge(this));
        Engine.AddHostObject("__scriptTrigger", new ScriptTriggerBridge(this));
    }

    public bool TriggerScriptNested(string key, string eventName, object argsArray)
    {
        if (!_scripts.TryGetValue(key, out Script? script))
            return false;

        object?[] args = Array.Empty<object>();
        if (argsArray is IJavaScriptObject { Kind: JavaScriptObjectKind.Array } so)
        {
            // A JS array arrives as a ScriptObject and is copied element by element into a host
            // array, so the handler receives separate arguments; any other value, null included,
            // leaves args empty.
            int length = Convert.ToInt32(so.GetProperty("length"));
            args = new object?[length];
            for (int i = 0; i < length; i++)
                args[i] = so.GetProperty(i);
        }

        try
        {
            // Unlike TriggerScriptEvent there is no Flush here: this runs nested inside another
            // script's handler, and the outer delivery flushes once when it finishes.
            script.TryInvoke(eventName, args);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Script '{key}' failed handling {eventName}: {ex.Message}");
            // False covers both an unknown key and a throwing handler, so the calling script can
            // tell the event was not handled.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Advances timer schedules by <paramref name="deltaSeconds"/>, invoking any
    /// due TIMER callbacks and the timer's registered hook(s) — the timestamp-queue
    /// heartbeat the host pumps each server tick. A no-op while nothing is
    /// scheduled; the scheduler is per-engine so no dirtiness guard is needed.
    ///
    /// Command responses flush once after the tick, after every due callback
    /// and hook has finished.
    /// </summary>
    public void Tick(double deltaSeconds)
    {
        // Flushes only when the scheduler reports work done, so an idle tick sends nothing.
        if (_scheduler.Tick(deltaSeconds))
            Dispatcher.Flush();
    }

    public void TriggerEvent(string eventName, params object[] args) =>
        TriggerGroupEvent("", eventName, args);

    /// <summary>
    /// Delivers <paramref name="eventName"/> to every group-matched script — the
    /// whole server with group "". A throwing script is logged and skipped,
    /// never killing the server tick.
    /// </summary>
    public void TriggerGroupEvent(string group, string eventName, params object[] args)
    {
        try
        {
            // Snapshot first: a handler may Load/Unload scripts, and forEach
            // over a Map being mutated mid-iteration has implementation-defined
            // behaviour — a not-yet-invoked script could be skipped or fired
            // twice. The _scripts.ContainsKey guard drops scripts unloaded
            // earlier in this same delivery.
            foreach (var (name, script) in _scripts.ToArray())
                if (script.Group == group && _scripts.ContainsKey(name))
                    try
                    {
                        script.TryInvoke(eventName, args);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Script '{name}' failed handling {eventName}: {ex.Message}");
                    }
        }
        finally
        {
            // One flush per delivery, after every matching script has run, and also when a handler
            // throws past the per-script catch.
            Dispatcher.Flush();
        }
    }

    public bool TriggerScriptEvent(string scriptName, string eventName, params object[] args)
    {
        if (!_scripts.TryGetValue(scriptName, out Script? script))
            return false;

        try
        {
            script.TryInvoke(eventName, args);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Script '{scriptName}' failed handling {eventName}: {ex.Message}");
        }
        finally
        {
            // Flushed even on failure, so commands a handler queued before throwing are still
            // sent.
            Dispatcher.Flush();
        }

        return true;
    }

    /// <summary>
    /// Imports a script module, registers it under <paramref name="scriptName"/>,
    /// optionally fires <c>onCreated</c>, and (unless <paramref name="initialize"/>
    /// is false) fires <c>onInitialized</c>. The script's self is named
    /// <paramref name="selfName"/> (defaults to the script name).
    /// V8 freezes the module namespace, so re-loading the same
    /// <paramref name="specifier"/> across test runs would throw
    /// TypeError: Cannot redefine property; instead we let the V8Script die
    /// at the end of each run and V8's GC frees the frozen namespace.
    /// </summary>
    protected Script LoadModule(string scriptName, string specifier, string? selfName = null, string group = "", ScriptObject? self = null, bool created = false, bool initialize = true)
    {
        // A handler may load a script: its own context comes back once the load returns.
        object? prevName = Engine.Script.__currentScript, prevKey = Engine.Script.__currentScriptKey;
        try
        {
            // Set before the import because module top-level code runs during Execute and must be
            // attributed to this script; the finally block restores the caller's context even if
            // the import throws.
            Engine.Script.__currentScript = selfName ?? scriptName;
            Engine.Script.__currentScriptKey = scriptName;

            // The loader document is named per script, and the specifier is JSON-serialized so
            // quotes or backslashes in it form a valid JS string literal rather than breaking the
            // import statement.
            Engine.Execute(new DocumentInfo($"__loader_{scriptName}") { Category = ModuleCategory.Standard },
                $"import * as mod from {JsonSerializer.Serialize(specifier)}; globalThis.__loaded = mod;");
            object module = Engine.Script.__loaded;
            // Registered before the invoker is built so that this.<ownExport>() resolves through
            // __resolveSelfFn as soon as any handler runs.
            Engine.Script.__registerScriptModule(scriptName, module);
            ScriptObject invoker = Engine.Script.__makeScriptInvoker(module, selfName ?? scriptName, scriptName, self);
            var script = new Script(scriptName, specifier, module, invoker, group, selfName);
            // Indexer assignment replaces an existing entry of the same name instead of throwing;
            // ReloadModule relies on UnloadScript having already cleared the old one.
            _scripts[scriptName] = script;
            // onCreated fires before onInitialized, both after the script is
            // registered.
            if (created)
                script.TryInvoke("onCreated");
            if (initialize)
                script.TryInvoke("onInitialized");

            return script;
        }
        finally
        {
            // Once loading returns, __currentScript reports the caller's
            // script again (nothing outside a handler), so a synchronously-
            // started TIMER from onCreated doesn't back-link to this script.
            Engine.Script.__currentScript = prevName;
            Engine.Script.__currentScriptKey = prevKey;
            // Flushed in finally so commands queued by the module body or by
            // onCreated/onInitialized go out even when loading throws.
            Dispatcher.Flush();
        }
    }

    /// <summary>
    /// A name usable as a class's registry key and a filename. GS2 had the
    /// same restriction: class names came off disk at boot (anything else
    /// was skipped) and RegisterScriptClass rejected "../x" outright, so a
    /// class body cannot request another via this.join or script:join.
    /// </summary>
    public static bool IsValidClassName(string name) =>
        !string.IsNullOrEmpty(name)
        && name.Length <= 64
        && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-');

    /// <summary>
    /// Finds a class module by name for a joining script. The base host
    /// knows no classes and always reports <see cref="ClassResolution.NotFound"/>.
    /// </summary>
    protected virtual ClassResolution ResolveClassModule(
        string className, string joinerKey,
        out string? hashHex, out object? module)
    {
        hashHex = null;
        module = null;
        return ClassResolution.NotFound;
    }

    /// <summary>
    /// Fires after a class membership changes (a fresh join, or a
    /// successful leave). gserver overrides this to persist the scripts
    /// folder's class lists. The base keeps join/leave in memory only.
    /// </summary>
    protected virtual void OnClassMembershipChanged(string scriptKey, string className, bool joined)
    {
    }

    /// <summary>
    /// Scope wrapped around a class's onCreated by every path (fresh join
    /// and rebind). Entered/exited strictly around the onCreated
    /// invocation — the join's other commands never see it.
    /// </summary>
    protected virtual IDisposable? BeginClassCreatedScope(string joinerKey) => null;

    /// <summary>
    /// Joins <paramref name="className"/> to the script registered under
    /// <paramref name="scriptKey"/> and fires the class's onCreated.
    /// </summary>
    public bool JoinClass(string scriptKey, string className)
    {
        if (!IsValidClassName(className))
        {
            Console.WriteLine($"Script '{scriptKey}': invalid class name '{className}'.");
            return false;
        }

        if (!_scripts.TryGetValue(scriptKey, out Script? self))
        {
            Console.WriteLine($"join('{className}'): no script registered under '{scriptKey}'.");
            return false;
        }

        (string, string) join = (scriptKey, className);
        // The guard is per (script, class) pair, so two different scripts may join the same class
        // at once, and one script may join several classes in a nested chain; only re-entering the
        // same pair is refused.
        if (!_joining.Add(join))
        {
            Console.WriteLine($"Script '{scriptKey}': ignoring recursive join('{className}').");
            return false;
        }

        try
        {
            var resolution = ResolveClassModule(className, scriptKey, out string? hashHex, out object? module);
            // Deferred counts as success without binding or firing onCreated; whoever deferred is
            // expected to complete the join later, for example through RebindJoinedClass.
            if (resolution == ClassResolution.Deferred)
                return true;
            if (resolution == ClassResolution.NotFound)
            {
                Console.WriteLine($"Script '{scriptKey}': class '{className}' not found.");
                return false;
            }
            // Read before binding, because BindClass makes HasJoined true and the
            // membership-changed hook must fire only for a fresh join.
            bool wasJoined = self.HasJoined(className);
            // Rebind only on a fresh join or when the class content hash
            // changed; a repeat join of the same content keeps its binding.
            if (!wasJoined || self.JoinedHash(className) != hashHex)
            {
                // Fresh invoker pair per join/reload: the joiner's self (for
                // message context) with the class module behind it. Rebinding
                // installs them live — a reloaded class serves the next event
                // at once.
                ScriptObject invoker = BuildClassInvoker(self, scriptKey, module!);
                self.BindClass(className, hashHex!, module!, invoker);
                Engine.Script.__bindJoinedModule(scriptKey, className, module!);
            }
            // onCreated fires on every successful join, repeats of unchanged content included, so
            // a class body must tolerate running onCreated more than once for the same script.
            FireClassCreated(self, scriptKey, className);
            if (!wasJoined)
                OnClassMembershipChanged(scriptKey, className, true);
            return true;
        }
        finally
        {
            // Removed in finally so that a throwing resolve or bind does not leave the pair marked
            // as in flight, which would refuse every later join of it.
            _joining.Remove(join);
            Dispatcher.Flush();
        }
    }

    /// <summary>True if <paramref name="scriptKey"/> is still registered.</summary>
    protected bool IsScriptLoaded(string scriptKey) => _scripts.ContainsKey(scriptKey);

    /// <summary>The class list of a loaded script; empty for unknown keys.</summary>
    public IReadOnlyList<string> JoinedClassesOf(string scriptKey) =>
        _scripts.TryGetValue(scriptKey, out Script? script)
            ? script.JoinedClassNames
            : Array.Empty<string>();

    /// <summary>True if any loaded script has joined <paramref name="className"/>.</summary>
    protected bool AnyScriptJoined(string className) =>
        _scripts.Values.Any(s => s.HasJoined(className));

    public bool LeaveClass(string scriptKey, string className)
    {
        if (!_scripts.TryGetValue(scriptKey, out Script? self))
            return false;

        // A class the script never joined returns false without touching the JS map or firing the
        // membership hook.
        if (!self.UnbindClass(className))
            return false;
        // Unbound on the JS side as well, so this.<fn>() stops resolving to the departed class's
        // exports.
        Engine.Script.__unbindJoinedModule(scriptKey, className);
        OnClassMembershipChanged(scriptKey, className, false);
        Dispatcher.Flush();
        return true;
    }

    /// <summary>The class list of a loaded script as a JSON array; "[]" for unknown keys.</summary>
    public string JoinedClassesJson(string scriptKey) =>
        _scripts.TryGetValue(scriptKey, out Script? script)
            ? JsonSerializer.Serialize(script.JoinedClassNames)
            : "[]";

    /// <summary>
    /// Enumerates the scripts whose class lists contain
    /// <paramref name="className"/>, binds the fresh <c>module</c> exports as
    /// their class invokers, and fires <c>onCreated</c> on each. Returns the
    /// keys of the scripts that were rebound.
    /// </summary>
    public List<string> RebindJoinedClass(string className, string hashHex, object module)
    {
        var updated = new List<string>();
        // Snapshot so an onCreated that loads or unloads scripts cannot invalidate the
        // enumeration.
        foreach (var (key, script) in _scripts.ToArray())
            if (script.HasJoined(className))
            {
                // Same swap as JoinClass's bind: a joiner whose CLASS module
                // itself changed must route per-event handlers through the
                // freshly imported instance too, not its stale one.
                ScriptObject invoker = BuildClassInvoker(script, key, module);
                script.BindClass(className, hashHex, module, invoker);
                // The joined-module map tracks CURRENT instances: a
                // this.<fn>() from the script's own handlers resolves
                // through it and must serve the swapped helpers.
                Engine.Script.__bindJoinedModule(key, className, module);
                FireClassCreated(script, key, className);
                updated.Add(key);
            }
        // A single flush covers every rebound script's onCreated output.
        Dispatcher.Flush();
        return updated;
    }

    /// <summary>
    /// Imports a class module and returns its raw ES-module namespace (read
    /// via globalThis.__loadedClass) — no self or invoker attached. The
    /// caller holds it as the class module's name→fn table.
    /// </summary>
    protected object? ImportClassModule(string className, string specifier)
    {
        // A join from a handler imports here: the handler's context comes back afterwards.
        object? prevName = Engine.Script.__currentScript, prevKey = Engine.Script.__currentScriptKey;
        try
        {
            // Class body code attributes its commands to the CLASS name.
            Engine.Script.__currentScript = className;
            // The class key is this module's lifetime owner.
            Engine.Script.__currentScriptKey = $"class:{className}";
            // Unlike script loaders, the document is named by specifier, so importing the same
            // class specifier twice reuses one document name.
            Engine.Execute(new DocumentInfo($"__classloader_{specifier}") { Category = ModuleCategory.Standard },
                $"import * as mod from {JsonSerializer.Serialize(specifier)}; globalThis.__loadedClass = mod;");
            return Engine.Script.__loadedClass;
        }
        finally
        {
            Engine.Script.__currentScript = prevName;
            Engine.Script.__currentScriptKey = prevKey;
            Dispatcher.Flush();
        }
    }

    /// <summary>
    /// The joiner's self with the class module behind it, so per-event class
    /// handlers get the joining script as their `this` rather than a
    /// module-local one. The self was registered at LoadModule. It resolves
    /// `this.<fn>()` from the joined class exports first and then the
    /// script's own exports (__makeDefaultSelf Proxy, __resolveSelfFn), so
    /// helpers are directly `this.helper()`-callable.
    /// </summary>
    private ScriptObject BuildClassInvoker(Script script, string scriptKey, object module)
    {
        // The self was stored by LoadModule's invoker, so the class invoker shares that object and
        // any state the script has put on `this`.
        object self = Engine.Script.__getScriptSelf(scriptKey);
        // Passing the existing self makes __makeScriptInvoker store the same object again under
        // this key rather than creating a new one.
        return (ScriptObject)Engine.Script.__makeScriptInvoker(module, script.SelfName, scriptKey, self);
    }

    /// <summary>
    /// Fires the class's onCreated for the joining script inside
    /// <see cref="BeginClassCreatedScope"/>; a throwing onCreated is logged
    /// and swallowed.
    /// </summary>
    private void FireClassCreated(Script script, string scriptKey, string className)
    {
        // The scope is disposed even when onCreated throws, since the using statement encloses the
        // try.
        using var scope = BeginClassCreatedScope(scriptKey);
        try
        {
            script.TryInvokeClass(className, "onCreated");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Class '{className}' onCreated failed for '{scriptKey}': {ex.Message}");
        }
    }

    /// <summary>
    /// Like <see cref="TriggerScriptEvent"/>, with the wire string parsed as a
    /// JSON array whose elements become separate handler args, after
    /// <paramref name="leadingArgs"/>.
    /// </summary>
    public bool TriggerScriptAction(string scriptName, string eventName, string argsJson, params object[] leadingArgs)
    {
        if (!_scripts.TryGetValue(scriptName, out Script? script))
            return false;

        try
        {
            // Leading GS2 CallBack_Int/Float/String args travel as ordinary
            // function params on the same channel — in order, before the
            // params array.
            object?[] javaScriptArgs = leadingArgs;
            // On malformed JSON the handler still runs, with only the leading args.
            if (ParseJsonArgsArray(argsJson) is ScriptObject elements)
            {
                int length = Convert.ToInt32(elements.GetProperty("length"));
                // Example: two leading args and a JSON array of three give five handler args; the
                // leading ones come first.
                javaScriptArgs = new object?[leadingArgs.Length + length];
                leadingArgs.CopyTo(javaScriptArgs, 0);
                for (int i = 0; i < length; i++)
                    javaScriptArgs[leadingArgs.Length + i] = elements.GetProperty(i);
            }
            else
                Console.WriteLine($"Script '{scriptName}': ignoring malformed {eventName} params.");

            script.TryInvoke(eventName, javaScriptArgs);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Script '{scriptName}' failed handling {eventName}: {ex.Message}");
        }
        finally
        {
            Dispatcher.Flush();
        }

        return true;
    }

    /// <summary>
    /// Like <see cref="TriggerGroupEvent"/> for an action message: delivers
    /// to every script whose <see cref="Script.Group"/> is
    /// <paramref name="group"/>. The wire string is parsed as a JSON array;
    /// each element becomes a separate handler arg, string type preserved.
    /// </summary>
    public void TriggerGroupAction(string group, string eventName, string argsJson)
    {
        object?[] javaScriptArgs;
        ScriptObject? elements = ParseJsonArgsArray(argsJson);
        if (elements is not null)
        {
            int length = Convert.ToInt32(elements.GetProperty("length"));
            javaScriptArgs = new object?[length];
            for (int i = 0; i < length; i++)
                javaScriptArgs[i] = elements.GetProperty(i);
        }
        else
        {
            Console.WriteLine($"Ignoring malformed {eventName} params for group '{group}'.");
            // Malformed params still deliver the event to the group, with no args.
            javaScriptArgs = Array.Empty<object>();
        }

        TriggerGroupEvent(group, eventName, javaScriptArgs);
    }

    /// <summary>
    /// JSON.parse of <paramref name="json"/> inside the engine; null on
    /// failure or a non-array root. The engine stays neutral about WHAT the
    /// array carries.
    /// </summary>
    private ScriptObject? ParseJsonArgsArray(string json)
    {
        // The JSON travels through a global instead of being spliced into source, so its content
        // can never run as code.
        Engine.Script.__actionArgsJson = json;
        try
        {
            return Engine.Evaluate(
                @"
                    (() => {
                        try {
                            const v = JSON.parse(globalThis.__actionArgsJson);
                            return Array.isArray(v) ? v : null;
                        } catch {
                            return null;
                        }
                    })()") as ScriptObject;
        }
        finally
        {
            // Cleared in finally so the last payload is not left reachable from scripts.
            Engine.Script.__actionArgsJson = null;
        }
    }

    /// <summary>
    /// Removes a loaded script and drops its references so its namespace
    /// can be garbage-collected. Mirrors GS2's
    /// CScriptSystem::sgi().RemoveScript(name).
    /// Returns false if no script was loaded under that name.
    /// </summary>
    public virtual bool UnloadScript(string scriptName)
    {
        // The script's TIMERs are cancelled first, so no alarm fires into a
        // removed script.
        _scheduler.CancelOwnedBy(scriptName);
        // Garbage-handled scripts die here (nothing persists), so their
        // self maps are dereferenced to let GC reclaim them.
        Engine.Script.__unregisterScriptSelf(scriptName);
        // The JS-side maps are cleared before this, so a false return still leaves them cleaned.
        return _scripts.Remove(scriptName);
    }

    public Script ReloadModule(string scriptName, string specifier, string? selfName = null, string group = "", ScriptObject? self = null, bool created = false, bool initialize = true)
    {
        // UnloadScript drops our Script reference; LoadModule re-imports
        // under the same specifier with a fresh namespace.
        UnloadScript(scriptName);
        return LoadModule(scriptName, specifier, selfName, group, self, created, initialize);
    }

    public virtual void Dispose()
    {
        // The engine is disposed last, since the dispatcher and scheduler were built on it and may
        // touch it while shutting down.
        Dispatcher.Dispose();
        _scheduler.Dispose();
        Engine?.Dispose();
    }

    /// <summary>Exposed to scripts as <c>__scriptTrigger</c>.</summary>
    public sealed class ScriptTriggerBridge
    {
        private readonly ScriptHost _host;

        internal ScriptTriggerBridge(ScriptHost host) => _host = host;

        [ScriptMember("has")]
        public bool Has(string key) => _host._scripts.ContainsKey(key);

        [ScriptMember("trigger")]
        public bool Trigger(string key, string eventName, object argsArray) =>
            _host.TriggerScriptNested(key, eventName, argsArray);
    }

    /// <summary>Exposed to scripts as <c>__classApi</c>.</summary>
    public sealed class ClassApiBridge
    {
        private readonly ScriptHost _host;

        internal ClassApiBridge(ScriptHost host) => _host = host;

        [ScriptMember("joinClass")]
        public bool JoinClass(string key, string className) => _host.JoinClass(key, className);

        [ScriptMember("leaveClass")]
        public bool LeaveClass(string key, string className) => _host.LeaveClass(key, className);

        [ScriptMember("joinedClasses")]
        public string JoinedClasses(string key) => _host.JoinedClassesJson(key);
    }
}
