// Paths of the built stand-ins and hook client, and a Codex stand-in run for the tests.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace CodexTab.Tests
{
    static class Stage
    {
        public static readonly string Repo = Path.GetFullPath(Path.Combine(Folder(), "..", ".."));
        public static string Codex => Path.Combine(Repo, "stubs", "Codex", "bin", "Debug", "net10.0", "codex");
        public static string HookClient => Path.Combine(Repo, "CodexTab", "CodexLedHook", "bin", "Debug", "CodexLedHook.exe");

        public static string TempFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "codextab-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Runs the Codex stand-in in home with the given steps; hook commands come from hooks.json.</summary>
        public static Process RunCodex(string home, string steps)
        {
            var start = new ProcessStartInfo(Codex, steps) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = home };
            start.EnvironmentVariables["CODEX_HOME"] = home;
            return Process.Start(start);
        }

        /// <summary>A hooks.json that runs the hook client with the given arguments for every event.</summary>
        public static void Hooks(string home, string arguments = "")
        {
            HookBridge.WriteTemplate("mono", "", Path.Combine(home, "hooks.json"));
            File.WriteAllText(Path.Combine(home, "hooks.json"), File.ReadAllText(Path.Combine(home, "hooks.json"))
                .Replace("\\\"mono\\\" --hook --data-dir \\\"\\\"", "mono \\\"" + HookClient + "\\\" " + arguments));
        }

        static string Folder([CallerFilePath] string path = "") { return Path.GetDirectoryName(path); }
    }
}
