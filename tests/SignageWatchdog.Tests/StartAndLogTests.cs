/*
 * Covers Program.Main's exit code for a missing target path and FileLoggerProvider's 100-line cap.
 */
using Microsoft.Extensions.Logging;

namespace SignageWatchdog.Tests;

public class StartAndLogTests
{
    [Theory]
    [InlineData]
    [InlineData(" ")]
    public void Main_WithoutTargetPath_PrintsUsageAndReturns1(params string[] args)
    {
        // Both an empty argument list and a whitespace-only argument must give exit code 1.
        Assert.Equal(1, Program.Main(args));
    }

    [Fact]
    public void Log_KeepsTheLast100Lines_AcrossProviders()
    {
        // The GUID folder does not exist yet, so the provider is also expected to create it.
        var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}", "watchdog.log");

        var logger = new FileLoggerProvider(path).CreateLogger("Test");
        for (var i = 0; i < 150; i++) logger.LogInformation("line {N}.", i);

        var lines = File.ReadAllLines(path);
        Assert.Equal(100, lines.Length);
        Assert.EndsWith("Test: line 50.", lines[0]);
        Assert.EndsWith("Test: line 149.", lines[^1]);

        new FileLoggerProvider(path).CreateLogger("Test").LogInformation("line {N}.", 150);

        lines = File.ReadAllLines(path);
        Assert.Equal(100, lines.Length);
        Assert.EndsWith("Test: line 51.", lines[0]);
        Assert.EndsWith("Test: line 150.", lines[^1]);
    }
}
