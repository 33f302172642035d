/*
 * Watches the folder where the hook client (CodexLedHook.exe) writes one record per session and
 * event, led-events under the Codex folder, and hands every new or rewritten record to the
 * callback once, records already there at start included. A half-written or malformed file is
 * skipped and read again when it changes.
 */
using System.IO;
using System.Text.Json;

namespace CodexLed;

public sealed class LifecycleHookWatcher : IDisposable
{
    private readonly CancellationTokenSource cancel = new();
    private readonly Action<LifecycleEvent> callback;
    /// <summary>Path to the write time and length of the record last handed on.</summary>
    private readonly Dictionary<string, (DateTime Written, long Length)> seen = new();
    private readonly string folder;

    public LifecycleHookWatcher(Action<LifecycleEvent> callback)
    {
        this.callback = callback;
        var home = Environment.GetEnvironmentVariable("CODEX_HOME");
        if (string.IsNullOrWhiteSpace(home)) home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
        folder = Path.Combine(home, "led-events");
        _ = Task.Run(Watch);
    }

    private async Task Watch()
    {
        while (!cancel.IsCancellationRequested)
        {
            try { Scan(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Paths.Log("Hook watcher", ex); }
            try { await Task.Delay(100, cancel.Token); } catch (OperationCanceledException) { return; }
        }
    }

    private void Scan()
    {
        if (!Directory.Exists(folder)) return;
        foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
        {
            if (Path.GetFileName(file) == "client-health.json") continue;
            var info = new FileInfo(file);
            var stamp = (info.LastWriteTimeUtc, info.Length);
            if (seen.TryGetValue(file, out var known) && known == stamp) continue;
            LifecycleEvent? value;
            try { value = JsonSerializer.Deserialize<LifecycleEvent>(File.ReadAllText(file), Paths.Json); }
            catch (Exception ex) when (ex is JsonException or IOException) { continue; }
            if (value is null) continue;
            seen[file] = stamp;
            callback(value);
        }
    }

    public void Dispose() => cancel.Cancel();
}
