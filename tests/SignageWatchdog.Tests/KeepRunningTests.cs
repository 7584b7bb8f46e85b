/*
 * Checks that WatchdogWorker restarts the player after it exits, using a Unix shell script as the
 * player. The script appends a line to a file and exits at once, so each line counts one launch.
 */
using Microsoft.Extensions.Logging.Abstractions;

namespace SignageWatchdog.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, so they cannot clash over the shared root
/// folder and environment.
/// </summary>
[Collection("Root folder and stand-ins")]
public class KeepRunningTests
{
    [Fact]
    public async Task Worker_LaunchesThePlayer_AndAgainAfterItExits()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var player = Path.Combine(dir, "fakeplayer");
        var starts = Path.Combine(dir, "starts");
        // The script exits immediately, so a later poll finds no "fakeplayer" process and launches
        // it again.
        File.WriteAllText(player, $"#!/bin/sh\necho started >> '{starts}'\n");
        File.SetUnixFileMode(player, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var worker = new WatchdogWorker(new WatchdogOptions(player), NullLogger<WatchdogWorker>.Instance);
        await worker.StartAsync(CancellationToken.None);
        try
        {
            // Two launches take about one 5-second poll, well within this deadline.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (StartCount(starts) < 2 && DateTime.UtcNow < deadline) await Task.Delay(200);
            Assert.Equal(2, StartCount(starts));
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
        }
    }

    private static int StartCount(string path) => File.Exists(path) ? File.ReadAllLines(path).Length : 0;
}
