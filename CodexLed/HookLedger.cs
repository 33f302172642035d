/*
 * Keeps the newest lifecycle hook state of each Codex session. Accept admits one record written by
 * the hook client after checking its id, event, stamp and owner process; Merge lays the admitted
 * states over a monitor snapshot, so a hook shows on the strip before the monitor's next poll.
 * Codex exits right after its SessionEnd hook returns, so the end of a session the ledger holds
 * needs no live owner, and an ended session stays out of the merge whatever its owner's state.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace CodexLed;

/// <summary>One record of the hook client: led-events/&lt;session&gt;-&lt;event&gt;.json.</summary>
public sealed class LifecycleEvent
{
    public string SessionId { get; set; } = "";
    public string Event { get; set; } = "";
    public string Cwd { get; set; } = "";
    public string TurnId { get; set; } = "";
    public string Tool { get; set; } = "";
    public DateTimeOffset Stamp { get; set; }
    public int ProcessId { get; set; }
    /// <summary>UTC ticks of the owning Codex process's creation.</summary>
    public long ProcessStart { get; set; }
    public bool Synthetic { get; set; }
}

public sealed class HookLedger
{
    private static readonly Regex Id = new("^[a-zA-Z0-9_-]{1,100}$");
    private static readonly string[] Events = ["SessionStart", "UserPromptSubmit", "PermissionRequest", "PreToolUse", "PostToolUse", "Stop", "Interrupt", "SessionEnd"];
    private readonly Dictionary<string, LifecycleEvent> states = new();
    private DateTimeOffset fresh = DateTimeOffset.MinValue;
    public long Received { get; private set; }
    public long SyntheticReceived { get; private set; }
    public string LastEvent { get; private set; } = "";
    public DateTimeOffset LastRealAt { get; private set; } = DateTimeOffset.MinValue;

    public bool Accept(LifecycleEvent value, DateTimeOffset now, bool requireLiveOwner)
    {
        if (!Id.IsMatch(value.SessionId) || !Events.Contains(value.Event)) return false;
        if (value.Synthetic) { SyntheticReceived++; return false; }
        if (value.Stamp < fresh) return false;
        if (states.TryGetValue(value.SessionId, out var held) &&
            (value.Stamp < held.Stamp || value.Stamp == held.Stamp && value.Event == held.Event)) return false;
        if (requireLiveOwner && !(value.Event == "SessionEnd" && states.ContainsKey(value.SessionId)) && !OwnerAlive(value)) return false;
        states[value.SessionId] = value;
        Received++; LastEvent = value.Event; LastRealAt = value.Stamp;
        return true;
    }

    /// <summary>Forgets every hook session and refuses events stamped before stamp.</summary>
    public void StartFresh(DateTimeOffset stamp) { states.Clear(); fresh = stamp; }

    public bool Covers(string id) => states.TryGetValue(id, out var value) && value.Event != "SessionEnd" && OwnerAlive(value);

    public MonitorSnapshot Merge(MonitorSnapshot snapshot, bool requireLiveOwner)
    {
        var live = states.Values.Where(h => !requireLiveOwner || h.Event == "SessionEnd" || OwnerAlive(h)).ToDictionary(h => h.SessionId);
        var result = new MonitorSnapshot { unsupported = snapshot.unsupported, at = snapshot.at, status = snapshot.status };
        foreach (var session in snapshot.sessions)
        {
            var copy = Copy(session);
            if (live.Remove(session.id, out var hook) &&
                hook.Stamp >= (DateTimeOffset.TryParse(session.state_at, out var at) ? at : DateTimeOffset.MinValue))
            {
                if (hook.Event == "SessionEnd") continue;
                Apply(hook, copy);
            }
            result.sessions.Add(copy);
        }
        // A session known only from hooks shows while its hook is newer than the snapshot.
        foreach (var hook in live.Values.Where(h => h.Event != "SessionEnd" && h.Stamp > snapshot.at))
        {
            var session = new SessionInfo { id = hook.SessionId, project = Path.GetFileName(hook.Cwd.TrimEnd('\\', '/')), source = "hook" };
            Apply(hook, session);
            result.sessions.Add(session);
        }
        return result;
    }

    private static void Apply(LifecycleEvent hook, SessionInfo session)
    {
        session.state = hook.Event switch
        {
            "SessionStart" => "idle",
            "UserPromptSubmit" or "PreToolUse" or "PostToolUse" => "working",
            "PermissionRequest" => "attention",
            "Stop" => "done",
            "Interrupt" => "interrupted",
            _ => session.state
        };
        session.state_at = hook.Stamp.ToString("O");
        if (hook.Event == "UserPromptSubmit" || session.started_at.Length == 0) session.started_at = hook.Stamp.ToString("O");
        if (hook.TurnId.Length > 0) session.turn_id = hook.TurnId;
    }

    private static SessionInfo Copy(SessionInfo s) => new()
    {
        id = s.id, project = s.project, state = s.state, state_at = s.state_at, started_at = s.started_at,
        activity = s.activity, turn_id = s.turn_id, source = s.source, Order = s.Order, Seen = s.Seen,
        Segments = s.Segments, EffectiveState = s.EffectiveState
    };

    /// <summary>
    /// The owner is the running process with that id that started at ProcessStart. The hook client
    /// and .NET may read the start a little apart off Windows, so they are compared within a second.
    /// </summary>
    public static bool OwnerAlive(LifecycleEvent value)
    {
        if (value.ProcessId <= 0) return false;
        try
        {
            using var process = Process.GetProcessById(value.ProcessId);
            return !process.HasExited && Math.Abs(process.StartTime.ToUniversalTime().Ticks - value.ProcessStart) <= TimeSpan.TicksPerSecond;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { return false; }
    }
}
