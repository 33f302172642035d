/*
 * Starts the LED app: loads settings.json and the device file, starts Engine and serves the
 * one-line control channel (NativeControl). A launch while another instance runs hands its command
 * line to that instance, prints the reply and ends. Ctrl+C, SIGTERM or "quit" end the app through
 * Engine.DisposeAsync, which paints the strip off once more.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace CodexLed;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Only a lone --checks argument takes this path; it runs the native checks and prints
        // native-checks.json from the data folder instead of sending anything to an instance.
        if (args is ["--checks"])
        {
            NativeChecks.Run();
            Console.WriteLine(File.ReadAllText(Path.Combine(Paths.Data, "native-checks.json")));
            return 0;
        }
        // Every launch first tries the control channel: a bare launch asks a running instance for
        // "status", and one with arguments sends them, joined by spaces, as a single command line
        // whose reply is printed.
        var command = string.Join(' ', args);
        try
        {
            Console.WriteLine(NativeControl.Send(command.Length > 0 ? command : "status"));
            return 0;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            // When no instance answers, a launch that carried a command fails with exit code 1,
            // while a bare launch falls through and becomes the running instance.
            if (command.Length > 0) { Console.Error.WriteLine("CodexLed no está en marcha"); return 1; }
        }
        var preferences = Paths.Load("settings.json", () => new Preferences());
        preferences.Validate();
        var windows = new WindowsNotifications();
        var engine = new Engine(preferences, Paths.Device(), windows);
        // TrySetResult makes a second quit or signal harmless, and RunContinuationsAsynchronously
        // keeps the rest of Main off the thread of whichever handler completes the task.
        var stop = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        engine.Start();
        // Setting context.Cancel keeps the runtime from ending the process on SIGINT or SIGTERM,
        // so control reaches DisposeAsync; the channel and both handlers are disposed before the
        // engine is.
        using (new NativeControl(line => Execute(engine, windows, line, () => stop.TrySetResult())))
        using (PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stop.TrySetResult(); }))
        using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.TrySetResult(); }))
        {
            Console.WriteLine($"CodexLed en marcha · datos en {Paths.Data}");
            await stop.Task;
        }
        await engine.DisposeAsync();
        Console.WriteLine("CodexLed detenido");
        return 0;
    }

    /// <summary>Runs one control command and returns its one-line reply.</summary>
    internal static string Execute(Engine engine, WindowsNotifications windows, string line, Action quit)
    {
        var space = line.IndexOf(' ');
        // The command name is everything before the first space and the trimmed rest follows, so
        // "dismiss  abc " gives name "dismiss", rest "abc" and words ["abc"].
        var (name, rest) = space < 0 ? (line, "") : (line[..space], line[(space + 1)..].Trim());
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (name)
            {
                case "status": return JsonSerializer.Serialize(engine.Snapshot());
                // With no argument it returns settings.json as stored on disk, or new defaults
                // when it is absent, rather than asking the engine.
                case "settings" when rest.Length == 0: return JsonSerializer.Serialize(Paths.Load("settings.json", () => new Preferences()));
                case "settings":
                    // A body of "null" deserializes to null and becomes an ArgumentException,
                    // which the catch below turns into the reply.
                    engine.Settings(JsonSerializer.Deserialize<Preferences>(rest, Paths.Json) ?? throw new ArgumentException("Ajustes vacíos"));
                    return "Ajustes guardados";
                // A wrong word count fails the when guard, leaves the switch and gets the
                // unknown-command reply.
                case "dismiss" when words.Length == 1: engine.Dismiss(words[0]); return "Hecho";
                case "dismiss-notice" when words.Length == 1: engine.DismissNotice(words[0]); return "Hecho";
                case "test-notice" when rest.Length > 0: engine.TestNotice(rest); return "Hecho";
                case "preview":
                    // The effect may hold spaces ("Escena nativa"); the colour is the word with '#'.
                    var colour = Array.FindIndex(words, w => w.StartsWith('#'));
                    // Index -1 (no colour) or 0 (no effect name) is refused. "preview Escena
                    // nativa #FF0000 12 2.5" gives effect "Escena nativa" and then 12 and 2.5, and
                    // the last two default to 8 and 5.
                    if (colour < 1) break;
                    // Its result is unused; any ArgumentException or FormatException it raises
                    // becomes the reply before the engine is called.
                    Pixel.FromHex(words[colour]);
                    engine.Preview(string.Join(' ', words[..colour]), words[colour],
                        words.Length > colour + 1 ? int.Parse(words[colour + 1]) : 8,
                        words.Length > colour + 2 ? double.Parse(words[colour + 2], System.Globalization.CultureInfo.InvariantCulture) : 5);
                    return "Hecho";
                case "preview-split" when words.Length == 1: engine.PreviewWorkingSplit(int.Parse(words[0])); return "Hecho";
                case "clear-previews": engine.ClearPreviews(); return "Hecho";
                case "test-hooks": engine.TestHooks(); return "Prueba solo hooks durante cinco minutos";
                case "restore-monitor": engine.RestoreMonitor(); return "Hecho";
                case "notifications-access": windows.RequestAccess().GetAwaiter().GetResult(); return windows.Status;
                case "quit": quit(); return "Cerrando CodexLed";
            }
        }
        catch (Exception ex) when (ex is ArgumentException or JsonException or FormatException) { return ex.Message; }
        // Reached by an unknown name, a failed when guard or the break in preview.
        return "Comando desconocido: " + line;
    }
}
