// The rollout rules, CodexMonitor.Poll over a Codex stand-in, the history database and the
// helper's line format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace CodexTab.Tests
{
    public class MonitorTests
    {
        /// <summary>
        /// This builds one rollout JSONL record; second is written as two digits inside a fixed
        /// minute, so each step gets its own timestamp.
        /// </summary>
        static string Line(string type, string payload, int second) { return "{\"timestamp\":\"2026-12-15T10:00:" + second.ToString("00") + "Z\",\"type\":\"" + type + "\",\"payload\":" + payload + "}"; }

        [Fact]
        public void RolloutRulesFollowTheTurn()
        {
            var reader = new RolloutReader("");
            // The project is the last folder of cwd, even with a trailing slash, and the source
            // "cli" is shown as "Codex CLI".
            reader.Feed(Line("session_meta", "{\"id\":\"s\",\"cwd\":\"/work/app/\",\"source\":\"cli\"}", 0));
            Assert.Equal(("app", "Codex CLI"), (reader.Value.Project, reader.Value.Origin));
            // Each pair is a line and the state expected after it. An output for another call_id
            // keeps Attention, and only the output for call "q" goes back to Working. Compacted
            // resumes Working from Attention but keeps Error, token_count keeps Done, and
            // turn_aborted gives Idle.
            var steps = new[] {
                Tuple.Create(Line("event_msg", "{\"type\":\"task_started\",\"turn_id\":\"t1\"}", 1), SessionState.Working),
                Tuple.Create(Line("response_item", "{\"type\":\"function_call\",\"name\":\"tools.request_user_input\",\"call_id\":\"q\"}", 2), SessionState.Attention),
                Tuple.Create(Line("response_item", "{\"type\":\"function_call_output\",\"call_id\":\"other\"}", 3), SessionState.Attention),
                Tuple.Create(Line("response_item", "{\"type\":\"function_call_output\",\"call_id\":\"q\"}", 4), SessionState.Working),
                Tuple.Create(Line("event_msg", "{\"type\":\"exec_approval_request\"}", 5), SessionState.Attention),
                Tuple.Create(Line("compacted", "{}", 6), SessionState.Working),
                Tuple.Create(Line("event_msg", "{\"type\":\"task_complete\",\"status\":\"failed\"}", 7), SessionState.Error),
                Tuple.Create(Line("compacted", "{}", 8), SessionState.Error),
                Tuple.Create(Line("event_msg", "{\"type\":\"task_complete\"}", 9), SessionState.Done),
                Tuple.Create(Line("event_msg", "{\"type\":\"token_count\"}", 10), SessionState.Done),
                Tuple.Create(Line("event_msg", "{\"type\":\"turn_aborted\"}", 11), SessionState.Idle) };
            foreach (var step in steps) { reader.Feed(step.Item1); Assert.Equal(step.Item2, reader.Value.State); }
            // TurnId stays "t1" from task_started, and LastEvent is the timestamp of the last line
            // fed, second 11.
            Assert.Equal(("t1", new DateTime(2026, 12, 15, 10, 0, 11, DateTimeKind.Utc)), (reader.Value.TurnId, reader.Value.LastEvent));
            // "nope" counts as a malformed line. An event_msg with no payload does not add to the
            // count and does not change the state.
            reader.Feed("nope");
            reader.Feed("{\"type\":\"event_msg\"}");
            Assert.Equal((1, SessionState.Idle), (reader.MalformedLines, reader.Value.State));
        }

        [Fact]
        public void ReaderTakesSplitRecordsOnceAndRestartsOnRewrite()
        {
            string path = Path.Combine(Stage.TempFolder(), "rollout.jsonl");
            var reader = new RolloutReader(path);
            string start = Line("event_msg", "{\"type\":\"task_started\",\"turn_id\":\"t1\"}", 1);
            // The file holds one complete line followed by the first 20 characters of the same
            // line with no newline. Only the complete line may be applied.
            File.WriteAllText(path, start + "\n" + start.Substring(0, 20));
            reader.Poll();
            Assert.Equal(SessionState.Working, reader.Value.State);
            // After the rewrite, the earlier fragment must not be counted as malformed, and the
            // new task_complete line must give Done.
            File.WriteAllText(path, start + "\n" + Line("event_msg", "{\"type\":\"task_complete\"}", 2) + "\n");
            reader.Poll();
            Assert.Equal((SessionState.Done, 0), (reader.Value.State, reader.MalformedLines));
            // The file is now shorter than what was already read. The reader must start again from
            // the top, so the state falls back to Working.
            File.WriteAllText(path, start + "\n");
            reader.Poll();
            Assert.Equal(SessionState.Working, reader.Value.State);
        }

        [Fact]
        public void PollFollowsALockHeldByCodex()
        {
            string home = Stage.TempFolder();
            // A home that does not exist gives the status for a missing Codex folder.
            using (var monitor = new CodexMonitor(Path.Combine(home, "missing"), ""))
                Assert.Equal("No se encuentra la carpeta de Codex", monitor.Poll(false).Status);
            // An empty home with no led-events folder gives the status asking for the events
            // integration.
            using (var monitor = new CodexMonitor(home, Path.Combine(home, "led-events")))
                Assert.Equal("Esta versión de Codex necesita la integración de eventos", monitor.Poll(false).Status);
            using (var codex = Stage.RunCodex(home, "prompt approval wait 3"))
            {
                // The rollout is indexed when the monitor starts (and by its periodic rescan).
                while (!Directory.Exists(Path.Combine(home, "sessions")) || Directory.GetFiles(Path.Combine(home, "sessions"), "*.jsonl", SearchOption.AllDirectories).Length == 0) Thread.Sleep(50);
                // The monitor starts only after the rollout file exists, so it indexes that file
                // when it starts.
                using (var monitor = new CodexMonitor(home, Path.Combine(home, "led-events")))
                {
                    MonitorSnapshot snapshot = null;
                    // The test polls up to 40 times, 100 ms apart, which is about 4 seconds, until
                    // one session reaches Attention.
                    for (int i = 0; i < 40 && (snapshot == null || snapshot.Sessions.Length == 0 || snapshot.Sessions[0].State != SessionState.Attention); i++) { Thread.Sleep(100); snapshot = monitor.Poll(false); }
                    var session = snapshot.Sessions.Single();
                    Assert.Equal((Path.GetFileName(home), SessionState.Attention, "Esperando tu aprobación", "Conectado · lectura local"), (session.Project, session.State, session.Activity, snapshot.Status));
                    Assert.Equal(new[] { codex.Id }, session.Owners);
                    codex.WaitForExit();
                    Assert.Equal("Sin sesiones abiertas", monitor.Poll(false).Status);
                }
            }
        }

        [Fact]
        public void LiveHookRecordMakesItsSessionLive()
        {
            string home = Stage.TempFolder(), events = Path.Combine(home, "led-events");
            Directory.CreateDirectory(events);
            // Both records point at the test process itself, so that a live process exists. The s2
            // record's start time is one less than the real start time, so it does not match, and
            // only s1 is listed, in Attention with project "app" from its cwd.
            int self = (int)Native.GetCurrentProcessId();
            File.WriteAllText(Path.Combine(events, "s1-PermissionRequest.json"), Json.Serialize(new { SessionId = "s1", Event = "PermissionRequest", Cwd = "/work/app", TurnId = "t", Stamp = DateTime.UtcNow.ToString("O"), ProcessId = self, ProcessStart = Native.ProcessStart(self) }));
            File.WriteAllText(Path.Combine(events, "s2-Stop.json"), Json.Serialize(new { SessionId = "s2", Event = "Stop", Stamp = DateTime.UtcNow.ToString("O"), ProcessId = self, ProcessStart = Native.ProcessStart(self) - 1 }));
            using (var monitor = new CodexMonitor(home, events))
            {
                var session = monitor.Poll(false).Sessions.Single();
                Assert.Equal(("s1", "app", SessionState.Attention), (session.Id, session.Project, session.State));
            }
        }

        /// <summary>
        /// The history database is built through the system sqlite3 library, called directly.
        /// </summary>
        [DllImport("libsqlite3.so.0")] static extern int sqlite3_open(string path, out IntPtr db);
        [DllImport("libsqlite3.so.0")] static extern int sqlite3_exec(IntPtr db, string sql, IntPtr callback, IntPtr argument, IntPtr error);
        [DllImport("libsqlite3.so.0")] static extern int sqlite3_close(IntPtr db);

        /// <summary>
        /// History writes two turns for thread "s": t0, completed from 100 to 200, and t1, with the
        /// given status and error literal from 1000 to 2000. It then applies the database to a
        /// session whose TurnId is turn.
        /// </summary>
        static Session History(string status, string error, string turn = "")
        {
            string home = Stage.TempFolder();
            IntPtr db;
            Assert.Equal(0, sqlite3_open(Path.Combine(home, "thread_history_1.sqlite"), out db));
            Assert.Equal(0, sqlite3_exec(db, "CREATE TABLE thread_turns(thread_id TEXT, turn_id TEXT, status TEXT, started_at INTEGER, completed_at INTEGER, error_json TEXT, rollout_ordinal INTEGER);"
                + "INSERT INTO thread_turns VALUES('s','t0','completed',100,200,NULL,1),('s','t1','" + status + "',1000,2000," + error + ",2);", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
            sqlite3_close(db);
            var session = new Session { Id = "s", TurnId = turn };
            HistoryStore.Apply(home, session);
            return session;
        }

        [Fact]
        public void HistoryOverlaysTheLatestTurn()
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var done = History("completed", "NULL");
            // With an empty TurnId, the latest turn t1 is used, and its times come from Unix
            // seconds: StartedAt is epoch plus 1000 and StateAt is epoch plus 2000.
            Assert.Equal((SessionState.Done, "t1", epoch.AddSeconds(1000), epoch.AddSeconds(2000)), (done.State, done.TurnId, done.StartedAt, done.StateAt));
            // An error_json makes a turn Error even when its status is completed, and "failed"
            // gives Error even with the text 'null'. A session that is already at t0 gets Unknown.
            Assert.Equal(SessionState.Error, History("completed", "'{\"message\":\"x\"}'").State);
            Assert.Equal(SessionState.Error, History("failed", "'null'").State);
            Assert.Equal(SessionState.Working, History("inProgress", "NULL").State);
            Assert.Equal(SessionState.Idle, History("interrupted", "NULL").State);
            Assert.Equal(SessionState.Unknown, History("completed", "NULL", "t0").State);
        }

        [Fact]
        public void HelperWritesOneSnapshotLine()
        {
            var at = new DateTime(2026, 12, 15, 10, 0, 0, DateTimeKind.Utc);
            var line = LedMonitorHelper.Line(new MonitorSnapshot { At = at, Status = "Conectado · lectura local", UnsupportedFiles = 1, Sessions = new[] { new Session { Id = "s", Project = "app", State = SessionState.Attention, StateAt = at, TurnId = "t", Activity = "Esperando tu aprobación" } } });
            // The line must contain no newline, so each snapshot takes exactly one line.
            Assert.DoesNotContain("\n", line);
            var parsed = Json.Parse(line);
            Assert.Equal((1L, "2026-12-15T10:00:00.0000000Z", "Conectado · lectura local"), (Json.Number(parsed, "unsupported"), Json.String(parsed, "at"), Json.String(parsed, "status")));
            var session = (Dictionary<string, object>)((object[])parsed["sessions"])[0];
            // A StartedAt that was never set is written as "", and each session is written with
            // source "monitor".
            Assert.Equal(new[] { "s", "app", "attention", "2026-12-15T10:00:00.0000000Z", "", "Esperando tu aprobación", "t", "monitor" },
                new[] { "id", "project", "state", "state_at", "started_at", "activity", "turn_id", "source" }.Select(k => Json.String(session, k)));
        }
    }
}
