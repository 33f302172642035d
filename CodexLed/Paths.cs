/*
 * Finds where the app reads and writes its files. Root is the nearest folder holding
 * device.local.json. Data is the per-user folder, which lies inside the package's local cache when
 * the process has package identity. Device seeds Data with the shipped device file once, Save and
 * Load store JSON there, and Log appends short error lines.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.ApplicationModel;

namespace CodexLed;

public static class Paths
{
    public static string Root { get; } = FindRoot();
    public static string Data { get; } = FindData();
    public static JsonSerializerOptions Json { get; } = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private static string FindData()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        try
        {
            // Package.Current throws when the process has no package identity, and the catches
            // below then fall back to the plain local app data folder.
            return Path.Combine(local, "Packages", Package.Current.Id.FamilyName, "LocalCache", "Local", "CodexLed");
        }
        catch (InvalidOperationException) { return Path.Combine(local, "CodexLed"); }
        catch (COMException) { return Path.Combine(local, "CodexLed"); }
    }
    public static DeviceConfig Device()
    {
        Directory.CreateDirectory(Data);
        var source = Path.Combine(Root, "device.local.json");
        var copy = Path.Combine(Data, "device.local.json");
        // The copy is made only once, so later edits in Data persist; a missing source file throws
        // here.
        if (!File.Exists(copy)) File.Copy(source, copy);
        return JsonSerializer.Deserialize<DeviceConfig>(File.ReadAllText(copy), Json)!;
    }

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        // Checks the executable folder and up to six parent folders; if none holds the file, the
        // executable folder is used.
        for (var i = 0; i < 7; i++)
        {
            if (File.Exists(Path.Combine(dir, "device.local.json"))) return dir;
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar)) ?? dir;
        }
        return AppContext.BaseDirectory;
    }

    /// <summary>Escritura atómica: evita leer perfiles a medias mientras el panel guarda.</summary>
    public static void Save<T>(string name, T value)
    {
        Directory.CreateDirectory(Data);
        var path = Path.Combine(Data, name);
        // A random temporary name lets concurrent saves of the same file write separately before
        // one rename replaces the target.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
            for (var attempt = 0;; attempt++)
            {
                // Makes up to four attempts, waiting 20, 40 and 60 ms between them; a fourth
                // failure is thrown, and the finally block still removes the temporary file.
                try { File.Move(temp, path, true); break; }
                catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 3)
                { Thread.Sleep(20 * (attempt + 1)); }
            }
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public static T Load<T>(string name, Func<T> fallback)
    {
        // A missing file, corrupt JSON or a literal null all yield the fallback; other exceptions,
        // such as denied access, still propagate.
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(Data, name)), Json) ?? fallback(); }
        catch (IOException) { return fallback(); }
        catch (JsonException) { return fallback(); }
    }

    public static void Log(string context, Exception? error = null)
    {
        try
        {
            Directory.CreateDirectory(Data);
            var path = Path.Combine(Data, "app.log");
            // Above 512,000 bytes the log is renamed to app.log.old, replacing any older copy, so
            // at most two files exist.
            if (File.Exists(path) && new FileInfo(path).Length > 512_000) File.Move(path, path + ".old", true);
            // Only the exception's type name is written, not its message.
            File.AppendAllText(path, $"{DateTimeOffset.Now:O} {context} {error?.GetType().Name}\n");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
