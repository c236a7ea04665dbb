using System.Security.Cryptography;
using Microsoft.ClearScript;
using Microsoft.ClearScript.V8;
using TaldeZa;

/// <summary>
/// Plays the library's caller: loads modules from a folder of its own, registers the "say" and
/// "fail" commands, lets a script load another with load(name, code), and resolves classes from
/// the same folder ("later" always defers).
/// </summary>
sealed class TestHost : ScriptHost
{
    public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    public readonly List<string> Said = [];

    // Every engine of this process interprets scripts rather than compiling them to machine code,
    // which qemu-user would have to translate again.
    static TestHost() => V8Settings.GlobalFlags |= V8GlobalFlags.DisableJITCompilation;

    public TestHost()
    {
        Engine.DocumentSettings.AccessFlags = DocumentAccessFlags.EnableFileLoading;
        Dispatcher.Register("say", args => Said.Add(string.Join(" ", args.Select(a => a.ToString()))));
        Dispatcher.Register("fail", _ => throw new InvalidOperationException("refused"));
        Engine.AddHostObject("load", new Action<string, string>((name, code) => Load(name, code)));
    }

    public string Write(string name, string code)
    {
        string path = Path.Combine(Folder, name + ".mjs");
        File.WriteAllText(path, code);
        return path;
    }

    public Script Load(string name, string code, string group = "") =>
        LoadModule(name, Write(name, code), group: group, created: true);

    public void Run(string code) => Engine.Execute(code);

    public void Flush() => Dispatcher.Flush();

    public ScriptScheduler Clock => Scheduler;

    public object Import(string className, string path) => ImportClassModule(className, path)!;

    protected override ClassResolution ResolveClassModule(string className, string joinerKey, out string? hashHex, out object? module)
    {
        hashHex = null;
        module = null;
        if (className == "later")
            return ClassResolution.Deferred;
        string path = Path.Combine(Folder, className + ".mjs");
        if (!File.Exists(path))
            return ClassResolution.NotFound;
        hashHex = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
        module = ImportClassModule(className, path);
        return ClassResolution.Loaded;
    }
}
