// The hook client run by the Codex stand-in, and the input it refuses.
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace CodexTab.Tests
{
    public class HookClientTests
    {
        /// <summary>
        /// The client runs under mono with CODEX_HOME set to home. Stdin is closed after the input
        /// so the client sees the end of its input. The method waits for the client to exit and
        /// then returns the client-health.json it left under led-events.
        /// </summary>
        static string RunClient(string home, string input, string arguments = "")
        {
            var start = new ProcessStartInfo("mono", "\"" + Stage.HookClient + "\" " + arguments) { UseShellExecute = false, RedirectStandardInput = true };
            start.EnvironmentVariables["CODEX_HOME"] = home;
            using (var process = Process.Start(start)) { process.StandardInput.Write(input); process.StandardInput.Close(); process.WaitForExit(); }
            return File.ReadAllText(Path.Combine(home, "led-events", "client-health.json"));
        }

        [Fact]
        public void CodexHookBecomesARecordOfItsCodexAncestor()
        {
            string home = Stage.TempFolder();
            Stage.Hooks(home);
            int codex;
            using (var session = Stage.RunCodex(home, "prompt compact approval")) { codex = session.Id; session.WaitForExit(); }
            string events = Path.Combine(home, "led-events");
            var files = Directory.GetFiles(events).Select(Path.GetFileName).OrderBy(f => f).ToArray();
            // Each record file name loses its first 37 characters and its 5-character ".json"
            // suffix, which leaves only the event name; client-health.json is left out of this
            // check.
            Assert.Equal(new[] { "PermissionRequest", "SessionStart", "UserPromptSubmit" }, files.Where(f => f != "client-health.json").Select(f => f.Substring(37, f.Length - 42)).OrderBy(f => f));
            var record = Json.Parse(File.ReadAllText(Directory.GetFiles(events, "*-PermissionRequest.json").Single()));
            Assert.Equal(codex, (int)record["ProcessId"]);
            Assert.Equal("shell", Json.String(record, "Tool"));
            Assert.Equal(false, record["Synthetic"]);
            Assert.True(Json.Number(record, "ProcessStart") > 0);
        }

        [Fact]
        public void SyntheticEventsDirAndNewestLaunchWin()
        {
            string home = Stage.TempFolder(), other = Path.Combine(home, "other");
            // The quotes around the folder are escaped because the arguments are placed inside a
            // JSON string in hooks.json.
            Stage.Hooks(home, "--test --events-dir \\\"" + other + "\\\"");
            using (var session = Stage.RunCodex(home, "prompt")) session.WaitForExit();
            string file = Directory.GetFiles(other, "*-UserPromptSubmit.json").Single();
            var record = Json.Parse(File.ReadAllText(file));
            Assert.Equal(true, record["Synthetic"]);
            // Once the events folder is redirected to other, the default led-events folder must
            // not be created at all.
            Assert.False(Directory.Exists(Path.Combine(home, "led-events")));
            // A record stamped after this launch stays.
            string later = File.ReadAllText(file).Replace(Json.String(record, "Stamp"), "2999-01-01T00:00:00.0000000Z");
            File.WriteAllText(file, later);
            // The second launch must leave the file byte for byte as it was, because its stamp is
            // later than this launch.
            using (var session = Stage.RunCodex(home, "prompt")) session.WaitForExit();
            Assert.Equal(later, File.ReadAllText(file));
        }

        [Fact]
        public void HealthSaysWhyInputWasRefused()
        {
            string home = Stage.TempFolder();
            // The session id "../x" is refused at the schema stage, and Detail names both fields.
            // A JSON array gives the Detail "null", and an unknown event name is also refused at
            // the schema stage.
            Assert.Contains("\"Stage\":\"schema\",\"Detail\":\"session_id,hook_event_name\"", RunClient(home, "{\"session_id\":\"../x\",\"hook_event_name\":\"Stop\"}"));
            Assert.Contains("\"Stage\":\"schema\",\"Detail\":\"null\"", RunClient(home, "[1]"));
            Assert.Contains("\"Stage\":\"schema\"", RunClient(home, "{\"session_id\":\"abc\",\"hook_event_name\":\"Notify\"}"));
            // This input is well formed, but the client is started straight from the test, so it
            // gets past the schema check and is refused at the owner stage.
            Assert.Contains("\"Stage\":\"owner\"", RunClient(home, "{\"session_id\":\"abc\",\"hook_event_name\":\"Stop\"}"));
            // Every run rewrites the same health file and writes no event record, so led-events
            // ends up holding a single file.
            Assert.Single(Directory.GetFiles(Path.Combine(home, "led-events")));
        }
    }
}
