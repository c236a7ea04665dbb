/*
 * Tests timers, sleeps and posted callbacks, which run only when the host clock is ticked. Tick
 * takes seconds, while setTimeout and setInterval take milliseconds.
 */
using Xunit;

public class TimerTests
{
    [Fact]
    public void TimeoutsAndIntervalsRunOnTheTickClock()
    {
        using var host = new TestHost();
        host.Load("a", """
            export function onInitialized() {
                this.n = 0;
                setTimeout(function () { say('timeout for', this.name); }, 500);
                const id = setInterval(() => { if (++this.n === 3) clearInterval(id); say('tick', this.n); }, 100);
            }
            """);

        // After 0.4 s the 100 ms interval has fired three times and cleared itself. The 500 ms
        // timeout has not fired yet.
        for (int i = 0; i < 4; i++) host.Tick(0.1);
        Assert.Equal(["tick 1", "tick 2", "tick 3"], host.Said);
        for (int i = 0; i < 4; i++) host.Tick(0.1);

        Assert.Equal(["tick 1", "tick 2", "tick 3", "timeout for a"], host.Said);
    }

    [Fact]
    public void SleepPostedCompletionsAndUnloadCancelling()
    {
        using var host = new TestHost();
        host.Load("a", "export async function wait() { say('before'); await sleep(1); say('after'); }");
        host.Load("b", "export function onInitialized() { setTimeout(() => say('late'), 100); }");

        host.TriggerScriptEvent("a", "wait");
        // Unloading b cancels its pending 100 ms timeout, so "late" never appears.
        host.UnloadScript("b");
        host.Tick(0.5);
        host.Clock.Post("a", "a", () => host.Run("say('posted')"));
        // The posted callback waits for the next Tick.
        Assert.Equal(["before"], host.Said);
        host.Tick(0.5);

        // The posted callback runs before sleep(1) resumes at 1.0 s. Since 0.5 s was not enough,
        // sleep counts in seconds.
        Assert.Equal(["before", "posted", "after"], host.Said);
    }
}
