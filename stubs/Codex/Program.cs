/*
 * Codex stand-in: the host that writes a session's files and runs its lifecycle hooks, as the
 * CodexTab code reads them. Its process is named codex. It plays one session under CODEX_HOME:
 * sessions/YYYY/MM/DD/rollout-<time>-<id>.jsonl, the lock thread-writer-locks/<id>.lock held open
 * while the session lives, and for each lifecycle event the commands that CODEX_HOME/hooks.json
 * names, run through /bin/sh with the event's JSON on stdin.
 * Steps, from the command line or else one per line on stdin: prompt, tool, approval, question,
 * done, fail, interrupt, compact, wait <seconds>, end.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

// Plays the session in order: a session_meta record and a startup SessionStart hook, then each
// step, which appends rollout lines and may run hooks. The question and fail steps run no hook,
// and running out of steps exits without the SessionEnd hook, which only the end step sends.
var home = Environment.GetEnvironmentVariable("CODEX_HOME");
if (string.IsNullOrWhiteSpace(home)) home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
var id = Guid.NewGuid().ToString();
var started = DateTime.UtcNow;
var folder = Path.Combine(home, "sessions", started.ToString("yyyy"), started.ToString("MM"), started.ToString("dd"));
Directory.CreateDirectory(folder);
Directory.CreateDirectory(Path.Combine(home, "thread-writer-locks"));
var rollout = Path.Combine(folder, $"rollout-{started:yyyy-MM-ddTHH-mm-ss}-{id}.jsonl");
var cwd = Environment.CurrentDirectory;
var turn = 0;
var call = 0;
using var writerLock = new FileStream(Path.Combine(home, "thread-writer-locks", id + ".lock"), FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
Console.WriteLine($"codex: sesión {id} en {home}");

void Record(string type, object payload) => File.AppendAllText(rollout, JsonSerializer.Serialize(new
{ timestamp = DateTime.UtcNow.ToString("O"), type, payload }) + "\n");

void Hook(string name, string tool = "", string source = "")
{
    var file = Path.Combine(home, "hooks.json");
    if (!File.Exists(file)) return;
    var body = JsonSerializer.Serialize(new { session_id = id, hook_event_name = name, cwd, turn_id = "turn-" + turn, tool_name = tool, source });
    foreach (var group in JsonNode.Parse(File.ReadAllText(file))?["hooks"]?[name]?.AsArray() ?? [])
    foreach (var hook in group?["hooks"]?.AsArray() ?? [])
    {
        var command = hook?["command"]?.GetValue<string>();
        if (command is null) continue;
        using var process = Process.Start(new ProcessStartInfo("/bin/sh", ["-c", command]) { RedirectStandardInput = true })!;
        process.StandardInput.Write(body);
        process.StandardInput.Close();
        if (!process.WaitForExit(TimeSpan.FromSeconds(hook?["timeout"]?.GetValue<int>() ?? 10))) process.Kill(true);
    }
}

Record("session_meta", new { id, cwd, source = "cli" });
Hook("SessionStart", source: "startup");
var steps = args.Length > 0 ? args.ToList() : [];
if (args.Length == 0) for (string? line; (line = Console.ReadLine()) != null;) steps.AddRange(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
for (var i = 0; i < steps.Count; i++)
{
    Console.WriteLine("codex: " + steps[i]);
    switch (steps[i])
    {
        case "prompt":
            turn++;
            Record("event_msg", new { type = "task_started", turn_id = "turn-" + turn });
            Record("event_msg", new { type = "user_message", message = "Hola", turn_id = "turn-" + turn });
            Hook("UserPromptSubmit"); break;
        case "tool":
            Hook("PreToolUse", "shell");
            Record("response_item", new { type = "function_call", name = "shell", call_id = "call-" + ++call, arguments = "{}" });
            Record("response_item", new { type = "function_call_output", call_id = "call-" + call, output = "ok" });
            Hook("PostToolUse", "shell"); break;
        case "approval":
            Record("event_msg", new { type = "exec_approval_request", call_id = "call-" + ++call });
            Hook("PermissionRequest", "shell"); break;
        case "question":
            Record("response_item", new { type = "function_call", name = "request_user_input", call_id = "call-" + ++call, arguments = "{}" }); break;
        case "done":
            Record("event_msg", new { type = "task_complete", turn_id = "turn-" + turn });
            Hook("Stop"); break;
        case "fail":
            Record("event_msg", new { type = "task_complete", turn_id = "turn-" + turn, status = "failed" }); break;
        case "interrupt":
            Record("event_msg", new { type = "turn_aborted", turn_id = "turn-" + turn });
            Hook("Interrupt"); break;
        case "compact":
            Record("compacted", new { message = "" });
            Hook("SessionStart", source: "compact"); break;
        case "wait" when i + 1 < steps.Count:
            Thread.Sleep(TimeSpan.FromSeconds(double.Parse(steps[++i], System.Globalization.CultureInfo.InvariantCulture))); break;
        case "end":
            Hook("SessionEnd");
            return;
        default:
            Console.Error.WriteLine("codex: paso desconocido " + steps[i]); break;
    }
}
