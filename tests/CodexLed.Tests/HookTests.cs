// The live-owner rule of HookLedger and the watcher that reads the hook client's records.
using System.Diagnostics;

namespace CodexLed.Tests;

public class HookTests
{
    /// <summary>
    /// The owner start in .NET ticks (UTC), on the same scale as the hook records' ProcessStart.
    /// </summary>
    private static long Start(Process process) => process.StartTime.ToUniversalTime().Ticks;

    [Fact]
    public void LiveOwnerRuleInAcceptAndMerge()
    {
        var self = Process.GetCurrentProcess();
        var now = DateTimeOffset.UtcNow;
        var ledger = new HookLedger();
        // The hook client's start may differ from .NET's by up to a second.
        Assert.False(ledger.Accept(new LifecycleEvent { SessionId = "a", Event = "Stop", Stamp = now, ProcessId = self.Id, ProcessStart = Start(self) + 2 * TimeSpan.TicksPerSecond }, now, true));
        Assert.True(ledger.Accept(new LifecycleEvent { SessionId = "a", Event = "Stop", Stamp = now, ProcessId = self.Id, ProcessStart = Start(self) + TimeSpan.TicksPerSecond / 2 }, now, true));
        Assert.True(ledger.Covers("a"));
        // sleep 2 gives an owner that exits by itself about two seconds later.
        using var owner = Process.Start("sleep", "2");
        var ownerStart = Start(owner);
        Assert.True(ledger.Accept(new LifecycleEvent { SessionId = "b", Event = "Interrupt", Stamp = now, ProcessId = owner.Id, ProcessStart = ownerStart }, now, true));
        // With an empty snapshot, the ledger alone supplies the sessions: Stop shows as done and
        // Interrupt as interrupted, ordered by id a, b.
        Assert.Equal(["done", "interrupted"], ledger.Merge(new MonitorSnapshot(), true).sessions.OrderBy(s => s.id).Select(s => s.state));
        owner.WaitForExit();
        // Once b's owner has exited, merging with true drops b, while merging with false keeps
        // both sessions.
        Assert.Equal("a", ledger.Merge(new MonitorSnapshot(), true).sessions.Single().id);
        Assert.Equal(2, ledger.Merge(new MonitorSnapshot(), false).sessions.Count);
        Assert.False(ledger.Covers("b"));
        // The owner id of an exited process, paired with another process's start, is refused.
        Assert.False(ledger.Accept(new LifecycleEvent { SessionId = "c", Event = "Stop", Stamp = now, ProcessId = owner.Id, ProcessStart = Start(self) }, now, true));
        // Codex exits right after its SessionEnd hook: a held session's end needs no live owner and
        // takes the session out of a snapshot that still lists it; one never held stays refused.
        Assert.True(ledger.Accept(new LifecycleEvent { SessionId = "b", Event = "SessionEnd", Stamp = now.AddSeconds(1), ProcessId = owner.Id, ProcessStart = ownerStart }, now, true));
        // The held session b is removed even though the snapshot still lists it as attention.
        Assert.Equal(["a"], ledger.Merge(new MonitorSnapshot { sessions = [new SessionInfo { id = "b", state = "attention", state_at = now.ToString("O") }] }, true).sessions.Select(s => s.id));
        Assert.False(ledger.Accept(new LifecycleEvent { SessionId = "d", Event = "SessionEnd", Stamp = now, ProcessId = owner.Id, ProcessStart = ownerStart }, now, true));
    }

    [Fact]
    public void MergeLeavesTheSnapshotAsItWas()
    {
        var now = DateTimeOffset.UtcNow;
        var ledger = new HookLedger();
        // With false, an event carrying no process id or start is accepted.
        ledger.Accept(new LifecycleEvent { SessionId = "a", Event = "UserPromptSubmit", TurnId = "t2", Stamp = now }, now, false);
        var snapshot = new MonitorSnapshot { sessions = [new SessionInfo { id = "a", state = "done", turn_id = "t1", state_at = now.AddSeconds(-1).ToString("O") }] };
        // The ledger's event is newer than the snapshot's state_at, so its turn t2 and the working
        // state win.
        var merged = ledger.Merge(snapshot, false).sessions.Single();
        Assert.Equal(("working", "t2"), (merged.state, merged.turn_id));
        // Merge works on a copy: the snapshot passed in keeps done and t1.
        Assert.Equal(("done", "t1"), (snapshot.sessions[0].state, snapshot.sessions[0].turn_id));
    }

    [Fact]
    public void WatcherHandsOnEachNewOrRewrittenRecordOnce()
    {
        var codex = Stage.TempFolder();
        var events = Directory.CreateDirectory(Path.Combine(codex, "led-events")).FullName;
        // A record in the hook client's own format, already there at start.
        const string record = "{\"SessionId\":\"s-1\",\"Event\":\"PermissionRequest\",\"Cwd\":\"/tmp/app\",\"TurnId\":\"turn-1\",\"Tool\":\"shell\",\"Stamp\":\"2026-12-15T21:01:49.7100000Z\",\"ProcessId\":6326,\"ProcessStart\":639329653090600000,\"Synthetic\":false}";
        File.WriteAllText(Path.Combine(events, "s-1-PermissionRequest.json"), record);
        File.WriteAllText(Path.Combine(events, "client-health.json"), "{\"Stage\":\"started\",\"Detail\":\"\",\"At\":\"2026-12-15T21:01:49Z\"}");
        // A health file and a truncated record sit beside the complete record, and only the
        // complete one may be handed on.
        File.WriteAllText(Path.Combine(events, "s-1-Stop.json"), "{\"SessionId\":\"s-1\",\"Ev");
        var received = new List<LifecycleEvent>();
        // The watcher is built after CODEX_HOME points to the temp folder, whose led-events holds
        // the records.
        Environment.SetEnvironmentVariable("CODEX_HOME", codex);
        using (var watcher = new LifecycleHookWatcher(value => { lock (received) received.Add(value); }))
        {
            Stage.Until(() => { lock (received) return received.Count == 1; }, "Sin registro");
            var first = received[0];
            Assert.Equal(("s-1", "PermissionRequest", "turn-1", "shell", 6326, 639329653090600000L, false),
                (first.SessionId, first.Event, first.TurnId, first.Tool, first.ProcessId, first.ProcessStart, first.Synthetic));
            // The stamp's fraction .7100000 arrives as 710 milliseconds.
            Assert.Equal(new DateTimeOffset(2026, 12, 15, 21, 1, 49, 710, TimeSpan.Zero), first.Stamp);
            Thread.Sleep(300);
            // Rewriting the truncated file with a complete record must yield it as a new event.
            File.WriteAllText(Path.Combine(events, "s-1-Stop.json"), record.Replace("PermissionRequest", "Stop"));
            Stage.Until(() => { lock (received) return received.Count == 2; }, "Sin el registro completado");
            Thread.Sleep(300);
            // After a further pause there must still be exactly two events, in order, so no record
            // is handed on twice.
            lock (received) Assert.Equal(["PermissionRequest", "Stop"], received.Select(r => r.Event));
        }
        Environment.SetEnvironmentVariable("CODEX_HOME", null);
    }
}
