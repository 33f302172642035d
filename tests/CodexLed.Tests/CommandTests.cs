// The control commands of one running app, each watched on the strip stand-in and in status.
using System.Diagnostics;
using System.Text.Json;

namespace CodexLed.Tests;

public sealed class RunningApp : IDisposable
{
    public string Codex { get; } = Stage.TempFolder();
    public string Centre { get; }
    public List<string> Lines { get; }
    private readonly Process strip, app;

    public RunningApp()
    {
        var data = Path.Combine(Codex, "data");
        Directory.CreateDirectory(Path.Combine(data, "CodexLed"));
        File.WriteAllText(Path.Combine(data, "CodexLed", "settings.json"), "{\"Powered\":true}");
        Centre = Path.Combine(Codex, "centre.json");
        // The notification stub grants access only while this file exists. Writing "[]" before the
        // app starts means access is allowed but no toasts are listed yet.
        File.WriteAllText(Centre, "[]");
        (strip, Lines) = Stage.Strip();
        app = Stage.Start("dotnet", $"\"{Stage.Built("CodexLed", "CodexLed.dll")}\"",
            new Dictionary<string, string> { ["XDG_DATA_HOME"] = data, ["CODEX_HOME"] = Codex, ["CODEXLED_NOTIFICATIONS"] = Centre });
        // This waits for "connected":true, not just any answer, so the tests start with the strip
        // already reached.
        Stage.Until(() => Stage.Status().Contains("\"connected\":true"), "La app no responde");
    }

    /// <summary>
    /// An unanswered query becomes "{}", so parsing never fails here. A missing property then fails
    /// at GetProperty instead.
    /// </summary>
    public JsonElement Status() => JsonDocument.Parse(Stage.Status() is { Length: > 0 } text ? text : "{}").RootElement;
    public string Send(string command) => Stage.Send(command);
    /// <summary>Waits until the strip's last paint shows the given 20 segments.</summary>
    public void Shows(Func<string[], bool> segments, string message) =>
        Stage.Until(() => { lock (Lines) return Lines.LastOrDefault(l => l.StartsWith("power=")) is { } line && segments(line.Split(' ')[2..]); }, message);

    public void Dispose()
    {
        // Quit can time out or fail with an IO error if the app is already gone. Either is
        // ignored, and the kill below ends whatever is still running.
        try { Send("quit"); app.WaitForExit(10000); } catch (Exception ex) when (ex is TimeoutException or IOException) { }
        if (!app.HasExited) app.Kill(true);
        strip.Kill(true);
    }
}

/// <summary>
/// The tests share one running app and run in no fixed order. Each therefore sends a complete
/// settings document rather than relying on what an earlier test left.
/// </summary>
public class CommandTests(RunningApp app) : IClassFixture<RunningApp>
{
    /// <summary>
    /// With hue 0 and saturation 1000, the strip's Rgb gives red = round(value/1000·255). So 0x5C
    /// (92) means the app sent #FF0000 with a value of about 360 of 1000.
    /// </summary>
    private const string Red = "#5C0000";
    /// <summary>
    /// Builds a powered-on setup with one profile, "Trabajo". The extra text is spliced inside that
    /// profile object, so it must start with a comma.
    /// </summary>
    private static string Settings(string extra = "") => "settings {\"Powered\":true,\"Profiles\":[{\"Name\":\"Trabajo\"" + extra + "}]}";

    [Fact]
    public void AmbientPaintsPixelsOrTheNativeScene()
    {
        Assert.Equal("Ajustes guardados", app.Send(Settings(",\"CodexEnabled\":false,\"AmbientColor\":\"#FF0000\"")));
        // Fixed ambient red must reach all 20 segments. Shows reads only the strip's last power=
        // line, taking its fields from the third on as the segments.
        app.Shows(s => s.All(c => c == Red), "Ambiente fijo");
        app.Send(Settings(",\"CodexEnabled\":false,\"AmbientColor\":\"#FF0000\",\"AmbientEffect\":\"Gradiente\""));
        // A gradient from red spreads over the strip, so more than 10 of the 20 segments must
        // differ.
        app.Shows(s => s.Distinct().Count() > 10, "Gradiente");
        app.Send(Settings(",\"CodexEnabled\":false,\"AmbientEffect\":\"Escena nativa\""));
        // The strip prints "scene=" instead of segments only while DP 21 is "scene", so this
        // checks the very last output line.
        Stage.Until(() => { lock (app.Lines) return app.Lines[^1].Contains("mode=scene scene="); }, "Escena nativa");
        // A bare "settings" returns the current settings, which must name the chosen effect.
        Assert.Contains("\"Escena nativa\"", app.Send("settings"));
    }

    [Fact]
    public void PreviewsShowAndClear()
    {
        app.Send(Settings());
        Assert.Equal("Hecho", app.Send("preview Fijo #FF0000 30"));
        // The preview colour arrives just as the ambient one does, so it matches the same strip
        // value.
        app.Shows(s => s.All(c => c == Red), "Vista previa");
        Assert.True(app.Status().GetProperty("preview").GetBoolean());
        app.Send("preview-split 2");
        // Splitting between two chats gives the first ten segments one colour and the last ten
        // another.
        app.Shows(s => s[0] != s[19] && s[..10].Distinct().Count() == 1 && s[10..].Distinct().Count() == 1, "Reparto de dos chats");
        app.Send("clear-previews");
        Stage.Until(() => !app.Status().GetProperty("preview").GetBoolean(), "Vista previa sin borrar");
    }

    [Fact]
    public void NoticesFollowTheNotificationCentre()
    {
        // The reply depends on the stub returning Allowed because the Centre file exists.
        Assert.Equal("Acceso concedido por Windows", app.Send("notifications-access"));
        app.Send("settings {\"Powered\":true,\"NotificationsEnabled\":true,\"Profiles\":[{\"Name\":\"Trabajo\",\"CodexEnabled\":false,\"AmbientColor\":\"#0000FF\"}],\"Apps\":[{\"App\":\"WhatsApp\",\"Color\":\"#FF0000\",\"Arrival\":\"Fijo\"}]}");
        // The stub rereads this file on every query, so rewriting it adds or removes toasts. Only
        // WhatsApp has an app rule, and its notice must take segment 19, the last one, and not
        // segment 18.
        File.WriteAllText(app.Centre, "[{\"Id\":7,\"AppUserModelId\":\"WhatsApp.Desktop\",\"DisplayName\":\"WhatsApp\",\"CreationTime\":\"2026-12-15T10:00:00Z\"},{\"Id\":8,\"AppUserModelId\":\"Mail\",\"DisplayName\":\"Correo\",\"CreationTime\":\"2026-12-15T10:00:00Z\"}]");
        app.Shows(s => s[19] == Red && s[18] != Red, "Aviso de WhatsApp");
        File.WriteAllText(app.Centre, "[]");
        // Emptying the file to "[]" keeps access allowed but lists no toasts, so the notice must
        // go.
        app.Shows(s => s[19] != Red, "Aviso retirado");
        app.Send("test-notice Telegram");
        Stage.Until(() => app.Status().GetProperty("notices").GetArrayLength() == 1, "Aviso de prueba");
        // The test notice is dismissed by the id "test:" plus the app name.
        app.Send("dismiss-notice test:Telegram");
        Stage.Until(() => app.Status().GetProperty("notices").GetArrayLength() == 0, "Aviso de prueba sin retirar");
    }

    /// <summary>
    /// A process start as the hook client stores it here: boot time plus the start ticks, so the
    /// monitor helper too takes the record as live.
    /// </summary>
    private static long Start(int pid)
    {
        // btime in /proc/stat is the boot time in Unix seconds.
        var boot = long.Parse(File.ReadLines("/proc/stat").First(l => l.StartsWith("btime ")).Split(' ')[1]);
        // Splitting at the last ')' skips the command name, which may contain spaces. The
        // remainder starts with a space, so index 20 is field 22 of the stat line, the start time
        // in clock ticks since boot.
        var ticks = long.Parse(File.ReadAllText($"/proc/{pid}/stat").Split(')')[^1].Split(' ')[20]);
        // This assumes 100 ticks per second. For example, 12345 ticks gives 123.45 s after boot,
        // added to the epoch and boot time as .NET ticks.
        return DateTime.UnixEpoch.Ticks + boot * TimeSpan.TicksPerSecond + ticks * TimeSpan.TicksPerSecond / 100;
    }

    [Fact]
    public void HookSessionsDismissAndHooksOnlyTest()
    {
        app.Send(Settings());
        var self = Process.GetCurrentProcess();
        var events = Directory.CreateDirectory(Path.Combine(app.Codex, "led-events")).FullName;
        // The record is written as the hook client would write it. It names this test process as
        // owner with its own start, so the owner is alive and the start matches.
        File.WriteAllText(Path.Combine(events, "chat-1-UserPromptSubmit.json"), JsonSerializer.Serialize(new { SessionId = "chat-1", Event = "UserPromptSubmit", Cwd = "/work/app", TurnId = "t1",
            Stamp = DateTimeOffset.UtcNow.ToString("O"), ProcessId = self.Id, ProcessStart = Start(self.Id), Synthetic = false }));
        Stage.Until(() => app.Status().GetProperty("sessions").EnumerateArray().Any(s => s.GetProperty("id").GetString() == "chat-1"), "Sesión del hook");
        app.Send("dismiss chat-1");
        // Dismissing hides the session: it leaves the sessions list and the hidden count becomes
        // 1.
        Stage.Until(() => app.Status().GetProperty("sessions").GetArrayLength() == 0 && app.Status().GetProperty("hidden").GetInt32() == 1, "Sesión sin ocultar");
        Assert.Equal("Prueba solo hooks durante cinco minutos", app.Send("test-hooks"));
        Stage.Until(() => app.Status().GetProperty("hooks").GetProperty("test").GetProperty("active").GetBoolean(), "Prueba de hooks");
        // While the hook-only test runs, the earlier session stays out of the list.
        Assert.Equal(0, app.Status().GetProperty("sessions").GetArrayLength());
        app.Send("restore-monitor");
        Stage.Until(() => !app.Status().GetProperty("hooks").GetProperty("test").GetProperty("active").GetBoolean(), "Monitor sin restaurar");
    }
}
