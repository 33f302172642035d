// The hook configuration and the tab preferences.
using System.IO;
using System.Linq;
using Xunit;

namespace CodexTab.Tests
{
    public class TabTests
    {
        [Fact]
        public void TemplateRunsTheHookForEveryEvent()
        {
            string file = Path.Combine(Stage.TempFolder(), "hooks.json");
            // The file is filled with "old" first, so the template must overwrite an existing
            // file.
            File.WriteAllText(file, "old");
            HookBridge.WriteTemplate("/opt/tab/CodexTab.exe", "/data/tab", file);
            var hooks = Json.Object(Json.Parse(File.ReadAllText(file)), "hooks");
            // The hooks object must list these eight events in exactly this order.
            Assert.Equal(new[] { "SessionStart", "UserPromptSubmit", "PermissionRequest", "PreToolUse", "PostToolUse", "Stop", "Interrupt", "SessionEnd" }, hooks.Keys);
            foreach (object[] groups in hooks.Values)
            {
                // Each event holds one group with one hook. The command quotes both the executable
                // path and the data folder, and the timeout is 3.
                var hook = (System.Collections.Generic.Dictionary<string, object>)((object[])((System.Collections.Generic.Dictionary<string, object>)groups.Single())["hooks"]).Single();
                Assert.Equal(("command", "\"/opt/tab/CodexTab.exe\" --hook --data-dir \"/data/tab\"", 3L), (Json.String(hook, "type"), Json.String(hook, "command"), Json.Number(hook, "timeout")));
            }
        }

        [Fact]
        public void PreferencesSaveLoadAndReview()
        {
            string file = Path.Combine(Stage.TempFolder(), "tab", "preferences.json");
            new Preferences { Edge = "left", Position = 0.7 }.Save(file);
            var session = new Session { Id = "s", TurnId = "t", StateAt = new System.DateTime(2026, 1, 1) };
            // The second save replaces the first. Its Position was never set, so the loaded value
            // is 0.4 and not 0.7.
            var saved = new Preferences { Edge = "top" };
            saved.Review(session);
            saved.Save(file);
            var loaded = Preferences.Load(file);
            Assert.Equal(("top", 0.4), (loaded.Edge, loaded.Position));
            Assert.True(loaded.IsReviewed(session));
            // Moving StateAt on by a single tick makes the session count as unreviewed again.
            session.StateAt = session.StateAt.AddTicks(1);
            Assert.False(loaded.IsReviewed(session));
            // After a save, no .tmp file must be left next to preferences.json.
            Assert.False(File.Exists(file + ".tmp"));
            // An unknown edge falls back to "right", a Position of 1.7 is clamped to 1.0, and a
            // null Reviewed loads as an empty collection.
            File.WriteAllText(file, "{\"Edge\":\"middle\",\"Position\":1.7,\"Reviewed\":null}");
            loaded = Preferences.Load(file);
            Assert.Equal(("right", 1.0, 0), (loaded.Edge, loaded.Position, loaded.Reviewed.Count));
            // A file that does not parse loads as the defaults.
            File.WriteAllText(file, "{");
            Assert.Equal("right", Preferences.Load(file).Edge);
        }
    }
}
