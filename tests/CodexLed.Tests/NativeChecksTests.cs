// The app's own self-check, run unchanged.
using System.Text.Json;

namespace CodexLed.Tests;

public class NativeChecksTests
{
    [Fact]
    public void SelfCheckPasses()
    {
        // NativeChecks.Run writes its outcome to native-checks.json under Paths.Data, and the test
        // needs its passed field to be true.
        NativeChecks.Run();
        using var result = JsonDocument.Parse(File.ReadAllText(Path.Combine(Paths.Data, "native-checks.json")));
        Assert.True(result.RootElement.GetProperty("passed").GetBoolean());
    }
}
