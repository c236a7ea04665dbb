// Hosts one script: loads it, delivers an event with arguments, then ticks the host's clock for a
// few simulated seconds so its timers and sleeps run.
string scripts = Path.Combine(AppContext.BaseDirectory, "scripts");
using var host = new ExampleHost(Path.Combine(scripts, "classes"));

Console.WriteLine("Loading the door script");
host.Load("door", Path.Combine(scripts, "door.mjs"));

Console.WriteLine("Event playertouchsme(\"Kim\", 3)");
host.TriggerEvent("playertouchsme", "Kim", 3);

for (int tick = 1; tick <= 6; tick++)
{
    Console.WriteLine($"Tick to {tick * 0.5:0.0} s");
    host.Tick(0.5);
}
Console.WriteLine($"door has joined {host.JoinedClassesJson("door")}");
