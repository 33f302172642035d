// Paths and child processes that the tests share: the built stand-ins, the app and the hook client.
using System.Diagnostics;
using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CodexLed.Tests;

internal static class Stage
{
    public static string Repo { get; } = Path.GetFullPath(Path.Combine(Folder(), "..", ".."));
    public static string Built(string project, string file) => Path.Combine(Repo, project, "bin", "Debug", "net10.0", file);
    public static string HookClient => Path.Combine(Repo, "CodexTab", "CodexLedHook", "bin", "Debug", "CodexLedHook.exe");
    public static string DeviceFile => Path.Combine(Repo, "CodexLed", "device.local.json");

    public static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "codexled-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static Process Start(string file, string arguments, IDictionary<string, string>? environment = null, string? folder = null)
    {
        var start = new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder ?? Repo };
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;
        return Process.Start(start)!;
    }

    /// <summary>The strip stand-in; its output lines are collected into the returned list.</summary>
    public static (Process Process, List<string> Lines) Strip()
    {
        var strip = Start("dotnet", $"\"{Built("stubs/TuyaStrip", "TuyaStrip.dll")}\" \"{DeviceFile}\"");
        var lines = new List<string>();
        var ready = new ManualResetEventSlim();
        strip.OutputDataReceived += (_, e) => { if (e.Data is null) return; lock (lines) lines.Add(e.Data); ready.Set(); };
        strip.BeginOutputReadLine();
        Assert.True(ready.Wait(20000), "La tira simulada no ha arrancado");
        return (strip, lines);
    }

    public static void Until(Func<bool> condition, string message, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, message);
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// A command to the running app. A client that connects while the control channel is between
    /// two requests sees its connection reset before the command is read, so it is sent again.
    /// </summary>
    public static string Send(string command)
    {
        for (var attempt = 0; ; attempt++)
        {
            try { return NativeControl.Send(command); }
            catch (IOException) when (attempt < 5) { Thread.Sleep(50); }
        }
    }

    /// <summary>The status of the running app, or "" while it does not answer.</summary>
    public static string Status()
    {
        try { return Send("status"); }
        catch (Exception ex) when (ex is TimeoutException or IOException) { return ""; }
    }

    private static string Folder([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;
}
