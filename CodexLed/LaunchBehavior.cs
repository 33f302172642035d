/*
 * Decides whether a launch shows the window: --show always does, --background never does, and a
 * start with Windows (packaged, or portable with --windows-startup) follows the tray choice.
 */
namespace CodexLed;

public static class LaunchBehavior
{
    public static bool ShowWindow(string[] args, bool packagedStartup, bool startInTray)
    {
        if (args.Contains("--show")) return true;
        if (args.Contains("--background")) return false;
        return !(packagedStartup || args.Contains("--windows-startup")) || !startInTray;
    }
}
