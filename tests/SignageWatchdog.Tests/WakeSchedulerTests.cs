using Microsoft.Extensions.Logging.Abstractions;

namespace SignageWatchdog.Tests;

/// <summary>
/// WakeScheduler against the schtasks stand-in: each test gets its own task folder ($SCHTASKS_DIR) holding a
/// stale task with the prefix and a task without it, and writes wake-schedule.json into the root folder.
/// </summary>
[Collection("Root folder and stand-ins")]
public class WakeSchedulerTests : IDisposable
{
    private readonly string _tasksDir = Directory.CreateTempSubdirectory().FullName;

    public WakeSchedulerTests()
    {
        // The variable is process-wide; the collection keeps other tests from changing it mid-run.
        Environment.SetEnvironmentVariable("SCHTASKS_DIR", _tasksDir);
        File.WriteAllText(Path.Combine(_tasksDir, "Wake-Stale"), "stale");
        File.WriteAllText(Path.Combine(_tasksDir, "OtherTask"), "other");
        // The schedule file is written into the root folder, which must exist first.
        WatchdogPaths.EnsureRootDirWithUserWriteAccess();
    }

    public void Dispose()
    {
        File.Delete(WatchdogPaths.WakeScheduleFilePath);
        Directory.Delete(_tasksDir, true);
    }

    [Fact]
    public void Reconcile_RegistersTheScheduledTasks_AndRemovesStalePrefixedOnes()
    {
        File.WriteAllText(WatchdogPaths.WakeScheduleFilePath,
            """{ "taskNamePrefix": "Wake-", "tasks": [ { "name": "Morning", "time": "7:05" }, { "name": "Evening", "time": "18:30" } ] }""");

        WakeScheduler.Reconcile(NullLogger.Instance);

        // Wake-Stale is gone because it has the prefix but is not in the schedule; OtherTask stays
        // because it lacks the prefix.
        Assert.Equal(["OtherTask", "Wake-Evening", "Wake-Morning"], TaskNames());
        Assert.Equal("other", File.ReadAllText(Path.Combine(_tasksDir, "OtherTask")));
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        // Hours are padded to two digits, so "7:05" is stored as 07:05.
        foreach (var (name, time) in new[] { ("Wake-Morning", "07:05"), ("Wake-Evening", "18:30") })
        {
            var xml = File.ReadAllText(Path.Combine(_tasksDir, name));
            // The start boundary uses today's local date with seconds fixed at :00.
            Assert.Contains($"<StartBoundary>{today}T{time}:00</StartBoundary>", xml);
            Assert.Contains("<WakeToRun>true</WakeToRun>", xml);
        }
    }

    [Fact]
    public void Reconcile_ReCreatesATaskWhoseTimeChanged_AndLeavesTheOthers()
    {
        File.WriteAllText(WatchdogPaths.WakeScheduleFilePath,
            """{ "taskNamePrefix": "Wake-", "tasks": [ { "name": "Morning", "time": "07:05" }, { "name": "Evening", "time": "18:30" } ] }""");
        WakeScheduler.Reconcile(NullLogger.Instance);
        var evening = Path.Combine(_tasksDir, "Wake-Evening");
        // Setting the write time to the epoch marks the file, so any rewrite by the second
        // Reconcile would show as a changed timestamp.
        File.SetLastWriteTimeUtc(evening, DateTime.UnixEpoch);

        File.WriteAllText(WatchdogPaths.WakeScheduleFilePath,
            """{ "taskNamePrefix": "Wake-", "tasks": [ { "name": "Morning", "time": "8:15" }, { "name": "Evening", "time": "18:30" } ] }""");
        WakeScheduler.Reconcile(NullLogger.Instance);

        // The changed time "8:15" becomes 08:15 in the rebuilt task.
        Assert.Contains("T08:15:00</StartBoundary>", File.ReadAllText(Path.Combine(_tasksDir, "Wake-Morning")));
        // Evening's time did not change, so its file must still carry the epoch timestamp.
        Assert.Equal(DateTime.UnixEpoch, File.GetLastWriteTimeUtc(evening));
    }

    [Theory]
    [InlineData("""{ "taskNamePrefix": "", "tasks": [ { "name": "Morning", "time": "07:00" } ] }""")]
    [InlineData("not json")]
    public void Reconcile_LeavesEveryTaskAlone_WhenTheScheduleIsUnusable(string schedule)
    {
        File.WriteAllText(WatchdogPaths.WakeScheduleFilePath, schedule);

        WakeScheduler.Reconcile(NullLogger.Instance);

        // Both tasks that existed before the call must remain, Wake-Stale included.
        Assert.Equal(["OtherTask", "Wake-Stale"], TaskNames());
    }

    /// <summary>
    /// Ordinal ordering gives a fixed order whatever the file system returns; the ! drops the
    /// nullable warning from GetFileName.
    /// </summary>
    private string[] TaskNames() => Directory.GetFiles(_tasksDir).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray()!;
}
