using System.Security.Cryptography;
using Microsoft.ClearScript;
using Microsoft.ClearScript.V8;
using TaldeZa;

/// <summary>
/// What a caller of the library does: loads modules from files, gives scripts a "print" command,
/// and finds class modules by name in the classes folder.
/// </summary>
sealed class ExampleHost : ScriptHost
{
    private readonly string _classFolder;

    // V8 interprets scripts rather than compiling them to machine code, which qemu-user would
    // have to translate again.
    static ExampleHost() => V8Settings.GlobalFlags |= V8GlobalFlags.DisableJITCompilation;

    public ExampleHost(string classFolder)
    {
        _classFolder = classFolder;
        Engine.DocumentSettings.AccessFlags = DocumentAccessFlags.EnableFileLoading;
        Dispatcher.Register("print", args => Console.WriteLine("  script: " + string.Join(" ", args.Select(a => a.ToString()))));
    }

    public Script Load(string name, string path) => LoadModule(name, path, created: true);

    protected override ClassResolution ResolveClassModule(string className, string joinerKey, out string? hashHex, out object? module)
    {
        hashHex = null;
        module = null;
        string path = Path.Combine(_classFolder, className + ".mjs");
        if (!File.Exists(path))
            return ClassResolution.NotFound;
        hashHex = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
        module = ImportClassModule(className, path);
        return ClassResolution.Loaded;
    }
}
