/*
 * Tests class joining through TestHost. A script joins a class module by name and gains the
 * module's exports as methods on this. The class's onCreated runs with the joiner as this. Further
 * cases cover leaving a class, rebinding a class to a new module for all of its joiners, and joins
 * that are refused, deferred or recursive.
 */
using Xunit;

public class ClassTests
{
    /// <summary>
    /// Both functions use this.name, so the output shows which joining script the class code ran
    /// for.
    /// </summary>
    const string Greeter = "export function onCreated() { say('greeter for', this.name); } export function helper() { return 'helped ' + this.name; }";

    [Fact]
    public void JoinResolvesThroughTheHost_AndLeaveRemovesTheClass()
    {
        using var host = new TestHost();
        host.Write("greeter", Greeter);
        host.Load("a", "export function onInitialized() { say(this.join('greeter')); setTimeout(function () { say('timer of', this.name); }, 0); say(this.helper()); say(JSON.stringify(this.joinedclasses)); }");
        host.Tick(0.1);

        // The class's onCreated speaks before join returns True, and helper runs with a as this.
        // The timer fires last because it waits for Tick.
        Assert.Equal(["greeter for a", "True", "helped a", "[\"greeter\"]", "timer of a"], host.Said);
        Assert.Equal(["greeter"], host.JoinedClassesOf("a"));
        Assert.Equal("[\"greeter\"]", host.JoinedClassesJson("a"));
        Assert.True(host.LeaveClass("a", "greeter"));
        Assert.Empty(host.JoinedClassesOf("a"));
        // Leaving a class that is no longer joined returns false.
        Assert.False(host.LeaveClass("a", "greeter"));
    }

    [Fact]
    public void RebindSwapsTheModuleForEveryJoiner()
    {
        using var host = new TestHost();
        host.Write("greeter", Greeter);
        const string joiner = "export function onInitialized() { this.join('greeter'); } export function ask() { say(this.helper()); }";
        host.Load("a", joiner);
        host.Load("b", joiner);
        // The module comes from the greeter2 file but is imported under the class name greeter.
        var updated = host.Import("greeter", host.Write("greeter2", "export function onCreated() { say('v2 for', this.name); } export function helper() { return 'v2 helped ' + this.name; }"));
        host.Said.Clear();

        // Returns the keys of the rebound joiners and runs the new module's onCreated for each of
        // them, which is why "v2 for" appears before the asks.
        Assert.Equal(["a", "b"], host.RebindJoinedClass("greeter", "v2", updated));
        host.TriggerEvent("ask");

        Assert.Equal(["v2 for a", "v2 for b", "v2 helped a", "v2 helped b"], host.Said);
    }

    [Fact]
    public void BadMissingDeferredAndRecursiveJoins()
    {
        using var host = new TestHost();
        host.Write("loop", "export function onCreated() { say('inner join', this.join('loop')); }");
        host.Load("a", "");

        // A name containing a space is refused. "ghost" has no file, so resolution gives NotFound.
        Assert.False(host.JoinClass("a", "bad name"));
        Assert.False(host.JoinClass("a", "ghost"));
        // "later" is deferred by TestHost: the join returns true, but the class is not yet listed.
        Assert.True(host.JoinClass("a", "later"));
        Assert.Empty(host.JoinedClassesOf("a"));
        Assert.True(host.JoinClass("a", "loop"));

        // Inside its own onCreated, loop joining itself again returns false, so the recursion
        // stops after one level.
        Assert.Equal(["inner join False"], host.Said);
        Assert.Equal(["loop"], host.JoinedClassesOf("a"));
    }
}
