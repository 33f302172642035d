// The real program, started as users start it, with the strip, Codex and hook client stand-ins.
using System.Text.Json;

namespace CodexLed.Tests;

public class AppTests
{
    [Fact]
    public void HookedSessionReachesTheStripAndQuitPaintsItOff()
    {
        var root = Stage.TempFolder();
        var data = Path.Combine(root, "data");
        var codex = Path.Combine(root, "codex");
        Directory.CreateDirectory(Path.Combine(data, "CodexLed"));
        Directory.CreateDirectory(codex);
        File.WriteAllText(Path.Combine(data, "CodexLed", "settings.json"), "{\"Powered\":true}");
        // One command hook runs the hook client under mono with a 10-second timeout. The same
        // entry is registered for SessionStart, UserPromptSubmit and PermissionRequest.
        var hook = new { hooks = new[] { new { type = "command", command = $"mono \"{Stage.HookClient}\"", timeout = 10 } } };
        File.WriteAllText(Path.Combine(codex, "hooks.json"), JsonSerializer.Serialize(new { hooks = new Dictionary<string, object>
            { ["SessionStart"] = new[] { hook }, ["UserPromptSubmit"] = new[] { hook }, ["PermissionRequest"] = new[] { hook } } }));
        var environment = new Dictionary<string, string> { ["XDG_DATA_HOME"] = data, ["CODEX_HOME"] = codex };
        var (strip, lines) = Stage.Strip();
        using var app = Stage.Start("dotnet", $"\"{Stage.Built("CodexLed", "CodexLed.dll")}\"", environment);
        try
        {
            // Stage.Status gives "" while the app does not answer, so this keeps polling for up to
            // 20 seconds until the app reports a connection.
            Stage.Until(() => Stage.Status().Contains("\"connected\""), "La app no responde");
            using var session = Stage.Start(Stage.Built("stubs/Codex", "codex"), "prompt approval wait 8", environment, root);
            // The attention colour (#FFCE00 at 35 %) blinks on the segments of the only session.
            Stage.Until(() => Stage.Status().Contains("\"state\":\"attention\""), "El hook no ha llegado");
            // The lock is needed because the strip's output handler adds lines on another thread.
            // Two adjacent "#5C4900" tokens mean at least two neighbouring segments were painted
            // that colour.
            Stage.Until(() => { lock (lines) return lines.Any(l => l.Contains("#5C4900 #5C4900")); }, "La tira no muestra atención");
            Assert.True(File.Exists(Path.Combine(data, "CodexLed", "status.json")));
            // Quit must be acknowledged over the control channel and must end the process within
            // 15 seconds.
            Assert.Equal("Cerrando CodexLed", Stage.Send("quit"));
            Assert.True(app.WaitForExit(15000));
            // Only the strip's last power= line counts. Its 20 segments must all be "#000000", so
            // the app painted the strip off on its way out, and this is given 5 seconds.
            Stage.Until(() => { lock (lines) return lines.Last(l => l.StartsWith("power=")).EndsWith(string.Join(' ', Enumerable.Repeat("#000000", 20))); }, "La tira no queda apagada", 5);
        }
        finally
        {
            // Kill(true) takes the whole process tree. The strip is always killed because it would
            // otherwise keep listening after the test.
            if (!app.HasExited) app.Kill(true);
            strip.Kill(true);
        }
    }

    [Fact]
    public void CommandsRefuseWhatTheyCannotRun()
    {
        var windows = new WindowsNotifications();
        // Runs commands in-process through Program.Execute against an Engine with default
        // preferences and device config, with no strip or control channel. The callback only sets
        // a flag, so the test can see whether quit was requested.
        var engine = new Engine(new Preferences(), new DeviceConfig(), windows);
        var quit = false;
        string Run(string line) => Program.Execute(engine, windows, line, () => quit = true);
        Assert.Equal("Comando desconocido: paint", Run("paint"));
        Assert.Equal("Color no válido: usa #RRGGBB", Run("settings {\"Profiles\":[{\"Name\":\"A\",\"AmbientColor\":\"rojo\"}]}"));
        Assert.Equal("Posición de avisos no válida", Run("settings {\"NotificationPosition\":\"Arriba\"}"));
        // The reply is expected to begin like .NET's default ArgumentOutOfRangeException message,
        // unlike the Spanish replies of the other refusals.
        Assert.StartsWith("Specified argument", Run("preview-split 4"));
        Assert.Equal("Color no válido: usa #RRGGBB", Run("preview Fijo #12"));
        // A preview with no colour is answered as an unknown command, while a malformed colour
        // (#12) gets the colour message.
        Assert.Equal("Comando desconocido: preview Fijo", Run("preview Fijo"));
        // None of the refused commands may trigger the quit callback; only quit itself does.
        Assert.False(quit);
        Assert.Equal("Cerrando CodexLed", Run("quit"));
        Assert.True(quit);
    }
}
