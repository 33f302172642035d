/*
 * Runs two background tasks that drive a 20-pixel LED strip. One runs a helper process that
 * reports chat-session snapshots. The other drains a command queue, polls desktop notifications,
 * composes a frame and paints it. Public methods never change state directly: they enqueue
 * closures, and the worker runs each one under the shared lock before composing. Hook events and
 * monitor snapshots both feed a session store through the same queue. A generation counter
 * together with the hooks-only flag lets stale snapshots be dropped whenever the mode switches.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace CodexLed;

public sealed class Engine : IAsyncDisposable
{
    private readonly TuyaLan lan;
    /// <summary>
    /// In hooks-only mode every read and update goes to a separate store, so the saved monitor-fed
    /// sessions are left untouched during the test.
    /// </summary>
    private SessionStore CurrentSessions => hooksOnly ? hookSessions : sessions;
    private readonly SessionStore sessions;
    private readonly WindowsNotifications windows;
    /// <summary>
    /// Each action enqueued here runs on the worker task inside the gate lock. Fields written only
    /// by these actions need no further locking.
    /// </summary>
    private readonly ConcurrentQueue<Action> commands = new();
    private readonly CancellationTokenSource cancel = new();
    private readonly NoticeQueue notices = new();
    private readonly HookLedger hooks = new();
    private LifecycleHookWatcher? hookWatcher;
    /// <summary>
    /// Guards the state that Snapshot reads from other threads. Loop calls Snapshot while already
    /// holding it, which works because C# monitors are reentrant.
    /// </summary>
    private readonly object gate = new();
    private readonly PaintCache paint = new();
    private readonly MinimumActivity activity = new();
    private MonitorSnapshot fallback = new();
    private readonly SessionStore hookSessions = new();
    private bool slowMonitor, hooksVerified;
    /// <summary>
    /// Volatile because MonitorLoop reads it on its own task without taking the gate.
    /// </summary>
    private volatile bool hooksOnly;
    /// <summary>
    /// Incremented on every switch into or out of hooks-only mode. MonitorLoop tags each process
    /// and snapshot with the value it read, and discards them if it no longer matches.
    /// </summary>
    private int monitorGeneration;
    private DateTimeOffset hookTestUntil = DateTimeOffset.MinValue;
    private long testStartCount;
    /// <summary>
    /// Filled by Compose for sessions drawn as solid working. After painting, Loop checks which of
    /// these colours the strip actually confirmed.
    /// </summary>
    private readonly List<(string Id, string Key, int[] Slots, Pixel Color)> minimumFrames = [];
    private readonly Dictionary<string, ActivityFrame> activityFrames = new();
    private Preferences preferences;
    private Pixel[] display = Enumerable.Repeat(Pixel.Black, 20).ToArray();
    private List<SessionInfo> layout = [];
    private List<NoticeSource> sources = [];
    private Task? worker, monitorTask;
    private Process? monitor;
    private DateTimeOffset monitorSeen = DateTimeOffset.MinValue;
    private string monitorStatus = "Iniciando", error = "";
    private bool presentingCodex;
    private int reconnects;
    /// <summary>
    /// An empty signature forces the next native-scene pass to resend the scene, so every command
    /// that changes the look clears it.
    /// </summary>
    private string nativeSignature = "", previewEffect = "", previewColor = "#2385FF";
    private double previewPeriod = 5;
    private int previewChatCount = 2;
    private DateTimeOffset previewUntil = DateTimeOffset.MinValue;
    private DateTimeOffset retryAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Notification ids already turned into notices, so each id is added at most once. Removing an
    /// id lets a later poll add it again.
    /// </summary>
    private readonly HashSet<uint> observed = [];
    private DateTimeOffset lastPaint = DateTimeOffset.MinValue;
    private string storageError = "";

    public Engine(Preferences preferences, DeviceConfig config, WindowsNotifications windows)
    {
        this.preferences = preferences;
        this.windows = windows;
        lan = new TuyaLan(config);
        sessions = Paths.Load("sessions.json", () => new SessionStore());
    }

    /// <summary>
    /// Builds an anonymous status object under the lock for callers and for status.json. fallbackMs
    /// is 0 in hooks-only mode, 10000 when the monitor runs slow and 400 otherwise. waitingNotices
    /// is the notice count above capacity, so 5 notices with capacity 3 gives 2. hidden counts
    /// stored sessions that got no segments.
    /// </summary>
    public object Snapshot()
    {
        lock (gate)
        {
            return new
            {
                connected = lan.Connected,
                error,
                monitor = monitorStatus,
                notificationStatus = windows.Status,
                confirmations = lan.Confirmations,
                lastMs = lan.LastMilliseconds,
                heartbeats = lan.Heartbeats,
                lastPaint,
                reconnects,
                storageError,
                hooks = new { received = hooks.Received, synthetic = hooks.SyntheticReceived,
                    last = hooks.LastEvent, at = hooks.LastRealAt, verifiedThisRun = hooksVerified,
                    fallbackMs = hooksOnly ? 0 : slowMonitor ? 10_000 : 400,
                    test = new { active = hooksOnly, until = hookTestUntil, received = hooks.Received - testStartCount } },
                sessions = layout.Select(s => new { s.id, s.project, state = s.EffectiveState, s.Segments, source = s.source }).ToArray(),
                notices = notices.Items.Select(n => new { n.App, n.AppId, count = n.Ids.Count, n.Simulated, n.Order, color = n.Rule.Color }).ToArray(),
                apps = sources.Select(s => new { s.App, s.AppId }).Distinct().ToArray(),
                pixels = display.Select(p => p.Hex()).ToArray(), powered = preferences.Powered, paused = preferences.Paused,
                profile = preferences.ActiveProfile, preview = DateTimeOffset.UtcNow < previewUntil,
                hidden = CurrentSessions.Entries.Count - layout.Count, web = preferences.WebEnabled,
                waitingNotices = Math.Max(0, notices.Items.Count - NotificationLayout.Capacity(preferences, 20)),
                notificationLayout = new { position = preferences.NotificationPosition, blockSize = preferences.BlockSize, reserve = preferences.NotificationReserve,
                    capacity = NotificationLayout.Capacity(preferences, 20) }
            };
        }
    }

    /// <summary>
    /// Validates and deep-copies the settings through a JSON round trip, so later changes to the
    /// caller's object have no effect. The file is saved on the calling thread before the worker
    /// applies the copy.
    /// </summary>
    public void Settings(Preferences next)
    {
        next.Validate();
        var clone = JsonSerializer.Deserialize<Preferences>(JsonSerializer.Serialize(next), Paths.Json)!;
        commands.Enqueue(() =>
        {
            // A source that no earlier rule matched but the new rules do is forgotten, so the next
            // poll turns its existing notification into a notice.
            foreach (var source in sources)
                if (!preferences.Apps.Any(r => MatchesRule(r, source)) && clone.Apps.Any(r => MatchesRule(r, source)))
                    observed.Remove(source.Id);
            // Turning notifications back on forgets every id, so all notifications still on screen
            // are offered again.
            if (!preferences.NotificationsEnabled && clone.NotificationsEnabled)
                observed.Clear();
            preferences = clone; notices.Reconfigure(clone.Apps, clone.NotificationsEnabled);
            nativeSignature = "";
        });
        Paths.Save("settings.json", clone);
    }

    /// <summary>
    /// Acts on the store on display: the hooks-only store during the test, so the saved
    /// monitor-fed sessions are left untouched.
    /// </summary>
    public void Dismiss(string id) => commands.Enqueue(() => CurrentSessions.Dismiss(id));
    public void DismissNotice(string app) => commands.Enqueue(() => notices.Dismiss(app));
    public void Preview(string effect, string color, int seconds = 8, double period = 5) =>
        commands.Enqueue(() => { previewEffect = effect; previewColor = color; previewPeriod = period; previewUntil = DateTimeOffset.UtcNow.AddSeconds(seconds); nativeSignature = ""; });
    /// <summary>
    /// Uses the first rule whose name matches, even a disabled one, and falls back to a default
    /// colour. A random positive id keeps each test notice distinct.
    /// </summary>
    public void TestNotice(string app) => commands.Enqueue(() =>
    {
        var rule = preferences.Apps.FirstOrDefault(r => r.App.Equals(app, StringComparison.OrdinalIgnoreCase)) ??
            new AppRule { App = app, Color = "#31ABFF" };
        notices.Add("test:" + app, app, (uint)Random.Shared.Next(1, int.MaxValue), rule, DateTimeOffset.UtcNow, simulated: true);
    });
    public void ClearPreviews() => commands.Enqueue(() => { previewUntil = DateTimeOffset.MinValue; nativeSignature = ""; });

    public void PreviewWorkingSplit(int count)
    {
        // Checked on the caller's thread so the exception reaches the caller instead of the
        // worker.
        if (count is < 2 or > 3) throw new ArgumentOutOfRangeException(nameof(count));
        commands.Enqueue(() =>
        {
            previewChatCount = count; previewEffect = "Reparto de chats";
            previewUntil = DateTimeOffset.UtcNow.AddSeconds(8); nativeSignature = "";
        });
    }

    /// <summary>
    /// Starts a five-minute hooks-only test. The generation bump drops snapshots already queued.
    /// The received-count baseline lets status show only events from this test. Killing the monitor
    /// ends its read loop, after which MonitorLoop idles.
    /// </summary>
    public void TestHooks() => commands.Enqueue(() =>
    {
        var stamp = DateTimeOffset.UtcNow;
        hooksOnly = true;
        Interlocked.Increment(ref monitorGeneration);
        hookTestUntil = stamp.AddMinutes(5);
        testStartCount = hooks.Received;
        hooks.StartFresh(stamp);
        hooksVerified = false;
        hookSessions.Entries.Clear();
        hookSessions.Excluded.Clear();
        previewUntil = DateTimeOffset.MinValue;
        monitorStatus = "Prueba solo hooks: sin estados confirmados";
        error = ""; nativeSignature = ""; paint.Invalidate();
        try { if (monitor is { HasExited: false }) monitor.Kill(); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        { Paths.Log("Pause fallback", ex); }
    });
    public void RestoreMonitor() => commands.Enqueue(RestoreMonitorCore);
    /// <summary>
    /// Leaves hooks-only mode and lets MonitorLoop start a new process. Resetting monitorSeen makes
    /// Loop report that it is waiting until the first fresh snapshot arrives. Called both as a
    /// queued command and directly from Loop when the test time runs out.
    /// </summary>
    private void RestoreMonitorCore()
    {
        if (!hooksOnly) return;
        hooksOnly = false;
        Interlocked.Increment(ref monitorGeneration);
        hookTestUntil = DateTimeOffset.MinValue;
        monitorSeen = DateTimeOffset.MinValue;
        monitorStatus = "Reanudando monitor local";
        nativeSignature = ""; paint.Invalidate();
    }

    public void Start()
    {
        // Hook events are applied on the worker like any other command. An accepted event only
        // marks hooks as verified if it is less than 60 seconds old. In hooks-only mode it is
        // merged with an empty snapshot, so monitor data cannot leak into the test.
        hookWatcher = new LifecycleHookWatcher(value => commands.Enqueue(() =>
        {
            if (hooks.Accept(value, DateTimeOffset.UtcNow, true))
            {
                if (DateTimeOffset.UtcNow - value.Stamp < TimeSpan.FromSeconds(60)) hooksVerified = true;
                CurrentSessions.Update(hooks.Merge(hooksOnly ? new() : fallback, true), DateTimeOffset.UtcNow);
                // An ended session leaves at once, not 1.5 s after its last snapshot: in slow mode no
                // further snapshot may come for 10 seconds.
                if (value.Event == "SessionEnd") { CurrentSessions.Entries.RemoveAll(e => e.id == value.SessionId); CurrentSessions.Excluded.Remove(value.SessionId); }
                if (hooksOnly) monitorStatus = "Prueba solo hooks: " + (hooks.Received - testStartCount) + " eventos reales";
                UpdateMonitorRate();
            }
        }));
        monitorTask = Task.Run(MonitorLoop);
        worker = Task.Run(Loop);
    }

    /// <summary>
    /// Switches the monitor to a 10-second interval only when hooks are verified and cover every
    /// working or attention session it reports. The new interval goes to the process's stdin only
    /// when the mode actually changes.
    /// </summary>
    private void UpdateMonitorRate()
    {
        if (hooksOnly) return;
        var functional = hooksVerified && fallback.sessions.Where(s => s.state is "working" or "attention").All(s => hooks.Covers(s.id));
        if (functional == slowMonitor) return;
        slowMonitor = functional;
        try { if (monitor is { HasExited: false }) monitor.StandardInput.WriteLine(slowMonitor ? "10000" : "400"); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException) { Paths.Log("Monitor interval", ex); }
    }

    /// <summary>
    /// Keeps one helper process alive outside hooks-only mode. Each process is restarted 2 seconds
    /// after it exits or fails. Every line it writes is one JSON snapshot, and each snapshot
    /// becomes a queued command.
    /// </summary>
    private async Task MonitorLoop()
    {
        while (!cancel.IsCancellationRequested)
        {
            if (hooksOnly)
            {
                try { await Task.Delay(200, cancel.Token); } catch (OperationCanceledException) { break; }
                continue;
            }
            // Captured before the process starts. If the mode changes during startup, the check
            // below kills the new process and loops again.
            int generation = Volatile.Read(ref monitorGeneration);
            try
            {
                // Looks beside the executable first, then under the data root.
                string script = Path.Combine(AppContext.BaseDirectory, "components", "CodexLedMonitor.exe");
                if (!File.Exists(script)) script = Path.Combine(Paths.Root, "bin", "CodexLedMonitor.exe");
                monitor = Process.Start(new ProcessStartInfo(script, "--controlled")
                { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false, CreateNoWindow = true })
                    ?? throw new IOException("Monitor no iniciado");
                if (hooksOnly || generation != Volatile.Read(ref monitorGeneration))
                {
                    monitor.Kill();
                    continue;
                }
                monitor.StandardInput.AutoFlush = true;
                // Each new process starts at the current rate, because UpdateMonitorRate writes
                // only on changes.
                monitor.StandardInput.WriteLine(slowMonitor ? "10000" : "400");
                while (!cancel.IsCancellationRequested)
                {
                    var line = await monitor.StandardOutput.ReadLineAsync(cancel.Token);
                    if (line is null) break;
                    // A leading byte-order mark is stripped so the first line deserializes.
                    var snap = JsonSerializer.Deserialize<MonitorSnapshot>(line.TrimStart('\uFEFF'), Paths.Json);
                    if (snap is not null) commands.Enqueue(() =>
                    {
                        if (hooksOnly || generation != Volatile.Read(ref monitorGeneration)) return;
                        // A snapshot with unsupported entries does not replace the fallback. The
                        // last good fallback is still merged and marks the monitor as seen.
                        if (snap.unsupported == 0) fallback = snap;
                        sessions.Update(hooks.Merge(fallback, true), DateTimeOffset.UtcNow); monitorSeen = DateTimeOffset.UtcNow;
                        UpdateMonitorRate();
                        monitorStatus = hooks.Received > 0 ? (slowMonitor ? "Hooks + respaldo cada10s" : "Hooks + respaldo local rápido") : snap.status;
                    });
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { if (!hooksOnly) Paths.Log("Monitor", ex); }
            finally { if (monitor is { HasExited: false }) monitor.Kill(); monitor?.Dispose(); monitor = null; }
            if (!hooksOnly)
            {
                try { await Task.Delay(2000, cancel.Token); } catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Cosine pulse between 0.06 and 1.0. With period 5: seconds 0 gives 0.06, seconds 1.25 gives
    /// 0.06 + 0.94 × 0.5 = 0.53, and seconds 2.5 gives 1.0.
    /// </summary>
    public static double Phase(double seconds, double period) => .06 + .94 * (1 - Math.Cos(2 * Math.PI * (seconds % period) / period)) / 2;

    /// <summary>
    /// Builds the 20-pixel frame and refreshes the layout even while the strip is off, so status
    /// stays current.
    /// </summary>
    private Pixel[] Compose(DateTimeOffset now)
    {
        var profile = preferences.Current;
        bool quiet = preferences.QuietNow(DateTime.Now);
        // Quiet hours cap brightness. A profile at 80 with quiet brightness 30 gives 0.3.
        double brightness = Math.Min(profile.Brightness, quiet ? preferences.QuietBrightness : 100) / 100.0;
        var output = Enumerable.Repeat(Pixel.Black, 20).ToArray();
        if (hooksOnly) hookSessions.Update(hooks.Merge(new(), true), now);
        minimumFrames.Clear(); activityFrames.Clear();
        bool previewing = now < previewUntil;
        bool codex = preferences.Powered && !preferences.Paused && profile.CodexEnabled && !previewing && brightness > 0;
        // Activity timing restarts each time session display begins, so old timers do not carry
        // over from ambient or preview mode.
        if (codex && !presentingCodex) activity.Reset(CurrentSessions.Entries);
        presentingCodex = codex;
        if (codex) activity.Prune(CurrentSessions.Entries);
        layout = CurrentSessions.Layout(profile, now, NotificationLayout.ChatSegments(preferences, 20), codex
            ? session => { var frame = activity.Resolve(session, now, profile.DoneSeconds); activityFrames[session.id] = frame; return frame.State; }
            : null);
        double seconds = now.ToUnixTimeMilliseconds() / 1000.0;
        if (!preferences.Powered) return output;
        // Previews win. Otherwise the ambient effect is shown when sessions are disabled, except
        // during the hooks test.
        if (previewing || (!profile.CodexEnabled && !hooksOnly))
        {
            string mode = previewing ? previewEffect : profile.AmbientEffect;
            string baseColor = previewing ? previewColor : profile.AmbientColor;
            if (mode == "Reparto de chats") output = SessionColors.WorkingPreview(profile, previewChatCount, brightness);
            else if (mode == "Gradiente")
                for (int i = 0; i < output.Length; i++)
                    output[i] = new Pixel((int)((Pixel.FromHex(baseColor).Hue + i * 180.0 / 20) % 360), 1000, (int)(brightness * 1000));
            else
            {
                var frame = SessionColors.Effect(new EffectRule { Color = baseColor, Effect = mode, PeriodSeconds = previewing ? previewPeriod : profile.AmbientPeriod }, seconds, brightness);
                Array.Fill(output, frame);
            }
        }
        else
        {
            // Each working session gets its running index among working sessions, so ForState can
            // tell them apart.
            int working = layout.Count(s => s.EffectiveState == "working"), workingIndex = 0;
            foreach (var session in layout)
            {
                var frame = activityFrames.TryGetValue(session.id, out var cached)
                    ? cached : new ActivityFrame(session.EffectiveState, false);
                session.EffectiveState = frame.State;
                var color = SessionColors.ForState(profile, session.EffectiveState, workingIndex, working, seconds, brightness,
                    frame.SolidWorking);
                if (session.EffectiveState == "working") workingIndex++;
                // Segment numbers are 1-based.
                foreach (int s in session.Segments) output[s - 1] = color;
                if (frame.SolidWorking) minimumFrames.Add((session.id, session.TurnKey, session.Segments, color));
            }
        }
        if (!quiet && now >= preferences.MutedUntil)
        {
            // Copies the frame before notices are drawn over it, so attention and error segments
            // can be put back when protection is on.
            var sessionPixels = (Pixel[])output.Clone();
            notices.Overlay(output, preferences, now);
            if (preferences.ProtectAttention && profile.CodexEnabled && !previewing)
                foreach (int s in layout.Where(x => x.EffectiveState is "attention" or "error").SelectMany(x => x.Segments))
                    output[s - 1] = sessionPixels[s - 1];
        }
        return output;
    }

    /// <summary>
    /// Each pass drains commands, checks for the end of the hooks test, polls notifications at most
    /// once a second, composes and saves, then sends either a native scene or the changed pixel
    /// batches. Any failure drops the connection and waits 3 seconds before the next retry.
    /// </summary>
    private async Task Loop()
    {
        var lastNotices = DateTimeOffset.MinValue;
        var lastSave = DateTimeOffset.MinValue;
        var lastAlive = DateTimeOffset.UtcNow;
        while (!cancel.IsCancellationRequested)
        {
            try
            {
                while (commands.TryDequeue(out var command)) lock (gate) command();
                var now = DateTimeOffset.UtcNow;
                lock (gate) if (hooksOnly && now >= hookTestUntil) RestoreMonitorCore();
                if (preferences.NotificationsEnabled && (now - lastNotices).TotalSeconds > 1)
                {
                    // The notification read is awaited outside the lock, so Snapshot callers are
                    // not blocked.
                    var current = await windows.Read();
                    lastNotices = now;
                    lock (gate)
                    {
                        sources = current;
                        if (windows.Allowed)
                        {
                            // Processed oldest first, so notices queue in arrival order. The
                            // intersect below forgets ids that have disappeared.
                            foreach (var source in current.OrderBy(n => n.Created))
                            {
                                var rule = preferences.Apps.FirstOrDefault(r => r.Enabled &&
                                    (source.App.Equals(r.App, StringComparison.OrdinalIgnoreCase) ||
                                     source.AppId.Equals(r.App, StringComparison.OrdinalIgnoreCase)));
                                if (rule is not null && observed.Add(source.Id))
                                    notices.Add(source.AppId, source.App, source.Id, rule, now);
                            }
                            notices.Sync(current.Select(n => n.Id).ToHashSet(), now);
                            observed.IntersectWith(current.Select(n => n.Id));
                        }
                    }
                }
                Pixel[] desired;
                lock (gate)
                {
                    // Without notification access, notices are synced against their own ids, so
                    // none expire just because no source list is available.
                    notices.Sync(windows.Allowed
                        ? sources.Select(n => n.Id).ToHashSet()
                        : notices.Items.SelectMany(n => n.Ids).ToHashSet(), now);
                    desired = Compose(now);
                    display = desired;
                    // The partition key lists each session with its segments, for example
                    // "a:1,2;b:3".
                    paint.Partition(string.Join(";", layout.Select(s => s.id + ":" + string.Join(',', s.Segments))));
                    if ((now - lastSave).TotalSeconds > 2)
                    {
                        lastSave = now;
                        try
                        {
                            Paths.Save("sessions.json", sessions); Paths.Save("status.json", Snapshot()); storageError = "";
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        { storageError = "No se pudo guardar el diagnóstico; se reintentará"; Paths.Log("Storage", ex); }
                    }
                }
                // While paused the frame is still composed for status but never sent.
                if (preferences.Paused) { await Task.Delay(150, cancel.Token); continue; }
                // Sending waits for monitor data: 5 seconds without a snapshot in fast mode, 35 in
                // slow mode.
                if (!hooksOnly && preferences.Current.CodexEnabled && (now - monitorSeen).TotalSeconds > (slowMonitor ? 35 : 5))
                { error = "Esperando datos del monitor de Codex"; await Task.Delay(300, cancel.Token); continue; }
                if (now < retryAt) { await Task.Delay(200, cancel.Token); continue; }
                // A native scene is used only when the active effect is "Escena nativa" and no
                // notice overlay would be visible. Otherwise the composed pixels are painted.
                if (!hooksOnly && ((now < previewUntil ? previewEffect : !preferences.Current.CodexEnabled ? preferences.Current.AmbientEffect : "") == "Escena nativa")
                    && !(notices.Items.Count > 0 && !preferences.QuietNow(DateTime.Now) && now >= preferences.MutedUntil) && preferences.Powered)
                {
                    var profile = preferences.Current;
                    int hue = Pixel.FromHex(now < previewUntil ? previewColor : profile.AmbientColor).Hue;
                    int bright = Math.Min(profile.Brightness, preferences.QuietNow(DateTime.Now) ? preferences.QuietBrightness : 100);
                    // The scene is resent only when mode, hue, brightness or speed changes.
                    string signature = $"{profile.NativeMode}:{hue}:{bright}:{profile.NativeSpeed}";
                    if (signature != nativeSignature)
                    {
                        await lan.Scene(profile.NativeMode, hue, bright, profile.NativeSpeed, cancel.Token);
                        nativeSignature = signature; paint.Invalidate(); lastPaint = DateTimeOffset.UtcNow;
                    }
                }
                else
                {
                    nativeSignature = "";
                    foreach (var batch in paint.Plan(desired, now))
                    {
                        var color = batch.Color;
                        // A batch that covers all 20 slots is sent with null slots.
                        await lan.Paint(color.Hue, color.Value, batch.Slots.Length == 20 ? null : batch.Slots, cancel.Token,
                            color.Saturation);
                        paint.Confirm(batch);
                        lastPaint = DateTimeOffset.UtcNow;
                    }
                    // A solid-working colour counts as shown only once some slot both still wants
                    // it and is confirmed painted with it.
                    foreach (var frame in minimumFrames)
                        if (frame.Color.Value > 0 && frame.Slots.Any(slot => desired[slot - 1] == frame.Color && paint.IsConfirmed(slot, frame.Color)))
                            activity.ConfirmBlue(frame.Id, frame.Key, DateTimeOffset.UtcNow);
                }
                // After more than 10 seconds without painting, a keep-alive is sent at most every
                // 10 seconds.
                if ((DateTimeOffset.UtcNow - lastPaint).TotalSeconds > 10 && (now - lastAlive).TotalSeconds > 10)
                { await lan.KeepAlive(cancel.Token); lastAlive = DateTimeOffset.UtcNow; }
                error = "";
                await Task.Delay(100, cancel.Token);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                error = ex is OperationCanceledException ? "La tira no ha confirmado a tiempo; reintentando" : ex.Message;
                // Disposing the connection forces a reconnect. Invalidating the cache and
                // signature makes the next pass repaint everything, and retryAt holds off painting
                // for 3 seconds.
                Paths.Log("Engine " + lan.LastFailure, ex); lan.Dispose(); reconnects++; nativeSignature = ""; paint.Invalidate(); retryAt = DateTimeOffset.UtcNow.AddSeconds(3);
                try { await Task.Delay(500, cancel.Token); } catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Cancels first and kills the monitor so its pending read ends. Then it awaits both tasks
    /// before sending one last all-off paint, with its own 4-second timeout because the shared
    /// token is already cancelled.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        hookWatcher?.Dispose();
        cancel.Cancel();
        if (monitor is { HasExited: false }) monitor.Kill();
        if (worker is not null) await worker;
        if (monitorTask is not null) await monitorTask;
        try { using var timeout = new CancellationTokenSource(4000); await lan.Paint(0, 0, null, timeout.Token); }
        catch (Exception ex) { Paths.Log("Final off", ex); }
        lan.Dispose();
        cancel.Dispose();
    }

    /// <summary>
    /// A rule matches when it is enabled and its name equals either the notification's app name or
    /// its app id, ignoring case.
    /// </summary>
    internal static bool MatchesRule(AppRule r, NoticeSource n) => r.Enabled &&
        (n.App.Equals(r.App, StringComparison.OrdinalIgnoreCase) || n.AppId.Equals(r.App, StringComparison.OrdinalIgnoreCase));
}
