/*
 * Tests module loading and the delivery of events and actions to all scripts, to a group or to one
 * script. Also tests that a throwing handler does not stop the others, that unload and reload
 * work, and that batched commands wait for a flush.
 */
using Xunit;

public class ModuleTests
{
    [Fact]
    public void LoadFiresCreatedThenInitialized_AndEventsReachTheirGroup()
    {
        using var host = new TestHost();
        host.Load("a", "export function onCreated() { say('a created'); } export function onInitialized() { say('a init'); } export function hello(x) { say('a hello', x); }");
        // a is in the default group "", and b is only in group "g".
        host.Load("b", "export function hello(x) { say('b hello', x); }", group: "g");

        host.TriggerEvent("hello", 1);
        host.TriggerGroupEvent("g", "hello", 2);

        // TriggerEvent reached a but not b, and the group event reached only b.
        Assert.Equal(["a created", "a init", "a hello 1", "b hello 2"], host.Said);
        // An unknown script name gives false rather than an exception.
        Assert.False(host.TriggerScriptEvent("nobody", "hello", 3));
    }

    [Fact]
    public void ActionsPassLeadingArgsBeforeTheJsonElements()
    {
        using var host = new TestHost();
        host.Load("a", "export function act(...args) { say(args.join('|')); }");

        // The leading argument 7 comes before the elements of the JSON array, giving "7|x|2".
        Assert.True(host.TriggerScriptAction("a", "act", "[\"x\", 2]", 7));
        // Malformed JSON passes only the leading arguments, so the handler says just "7".
        host.TriggerScriptAction("a", "act", "[not json", 7);
        // The empty group name addresses the default group that a was loaded into.
        host.TriggerGroupAction("", "act", "[\"y\"]");

        Assert.Equal(["7|x|2", "7", "y"], host.Said);
    }

    [Fact]
    public void ThrowingHandlersNestedTriggersUnloadAndReload()
    {
        using var host = new TestHost();
        host.Load("a", "export function boom() { throw new Error('a broke'); } export function relay() { __scriptTrigger.trigger('b', 'hear', ['from a']); } export function spawn() { load('c', ''); setTimeout(function () { say('timer of', this.name); }, 0); }");
        string b = host.Write("b", "export function onInitialized() { say('b up'); } export function boom() { say('b still runs'); } export function hear(m) { say('b heard', m); }");
        // Reloading a name that is not loaded yet loads it, which fires onInitialized ("b up").
        host.ReloadModule("b", b);

        // a's handler throws, and b's boom still runs.
        host.TriggerEvent("boom");
        // A script can trigger an event on another script, and b hears it at once.
        host.TriggerScriptEvent("a", "relay");
        Assert.True(host.UnloadScript("b"));
        // After the unload, no script hears this event.
        host.TriggerEvent("hear", "nothing");
        host.ReloadModule("b", b);
        // A handler can load another script, and a timer set in the same handler still runs with a
        // as this.
        host.TriggerScriptEvent("a", "spawn");
        host.Tick(0.1);

        Assert.Equal(["b up", "b still runs", "b heard from a", "b up", "timer of a"], host.Said);
    }
}

public class CommandTests
{
    [Fact]
    public void CommandsWaitForTheFlush_AndABadOneDoesNotStopTheBatch()
    {
        using var host = new TestHost();
        var console = new StringWriter();
        var previous = Console.Out;
        // Command failures are written to the console, so it is captured here and restored in
        // finally.
        Console.SetOut(console);
        try
        {
            // Every call here only queues a command: one with an unknown name and one whose
            // handler throws.
            host.Run("say(1); __enqueueCommand('nosuch', []); fail(); say(2);");
            // Nothing has run yet, because commands wait for Flush.
            Assert.Empty(host.Said);
            host.Flush();
        }
        finally
        {
            Console.SetOut(previous);
        }

        // Both says ran even though two commands in the same batch failed; the failures were only
        // logged.
        Assert.Equal(["1", "2"], host.Said);
        Assert.Contains("Unknown batched command 'nosuch'", console.ToString());
        Assert.Contains("Command 'fail' handler failed: refused", console.ToString());
    }
}
