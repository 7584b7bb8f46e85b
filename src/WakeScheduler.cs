using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace SignageWatchdog;

/// <summary>
/// Reconciles OS-level wake-from-sleep tasks (one <c>schtasks /create /xml</c> task per configured wake
/// window) against the wake-schedule file (<see cref="WakeScheduleFile"/>). Only tasks whose name starts
/// with <see cref="WakeScheduleFile.TaskNamePrefix"/> are ever touched -- every other task on the device is
/// left alone.
/// </summary>
internal static class WakeScheduler
{
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(15);

    // The well-known SID of the SYSTEM account, under which the wake tasks run.
    private const string SystemSid = "S-1-5-18";

    public static void Reconcile(ILogger logger)
    {
        var desired = ReadDesiredState(logger);
        if (desired is null)
        {
            return;
        }

        var prefix = desired.TaskNamePrefix;
        if (string.IsNullOrWhiteSpace(prefix))
        {
            logger.LogWarning("WakeScheduler: wake-schedule.json has an empty taskNamePrefix — skipping reconciliation to avoid touching unscoped tasks");
            return;
        }

        var desiredTaskNames = desired.Tasks
            .Select(t => prefix + t.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var existingTaskNames = ListExistingTaskNames(prefix, logger);

        // Remove stale ones first so a same-name re-create below never briefly sees a duplicate.
        foreach (var existingName in existingTaskNames)
        {
            if (!desiredTaskNames.Contains(existingName))
            {
                RemoveTask(existingName, logger);
            }
        }

        var existingSet = new HashSet<string>(existingTaskNames, StringComparer.OrdinalIgnoreCase);
        foreach (var task in desired.Tasks)
        {
            var fullTaskName = prefix + task.Name;
            if (!existingSet.Contains(fullTaskName) || !WakesAt(fullTaskName, task.Time, logger))
            {
                CreateTask(fullTaskName, task.Time, logger);
            }
        }
    }

    private static WakeScheduleFile? ReadDesiredState(ILogger logger)
    {
        var path = WatchdogPaths.WakeScheduleFilePath;
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<WakeScheduleFile>(json);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "WakeScheduler: failed to read/parse {Path} — leaving existing wake tasks untouched this cycle", path);
            return null;
        }
    }

    private static List<string> ListExistingTaskNames(string prefix, ILogger logger)
    {
        var names = new List<string>();

        // List all tasks as CSV without headers, take the first field of each line, strip the surrounding
        // quotes and the leading "\", then prefix-filter client-side.
        var (exitCode, stdout, _) = RunCommand("schtasks", ["/query", "/fo", "CSV", "/nh"], logger);
        if (exitCode != 0)
        {
            return names;
        }

        foreach (var line in stdout.Split('\n'))
        {
            var trimmed = line.Trim().Trim('"');
            if (trimmed.Length == 0) continue;

            var firstField = trimmed.Split("\",\"", StringSplitOptions.None)[0].TrimStart('\\');
            if (firstField.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                names.Add(firstField);
            }
        }

        return names;
    }

    /// <summary>
    /// Whether the registered task already wakes at <paramref name="time"/> ("HH:mm", read as
    /// <see cref="BuildTaskXml"/> reads it) -- a task whose time changed is re-created, and <c>/create ... /f</c>
    /// replaces it.
    /// </summary>
    private static bool WakesAt(string taskName, string time, ILogger logger)
    {
        var (exitCode, stdout, _) = RunCommand("schtasks", ["/query", "/tn", taskName, "/xml"], logger);
        var registered = Regex.Match(stdout, @"<StartBoundary>[^<]*T(\d\d:\d\d)").Groups[1].Value;
        var parts = time.Split(':');
        return exitCode == 0 && parts.Length > 1
            && int.TryParse(parts[0], CultureInfo.InvariantCulture, out var hour)
            && int.TryParse(parts[1], CultureInfo.InvariantCulture, out var minute)
            && registered == $"{hour:00}:{minute:00}";
    }

    private static void RemoveTask(string taskName, ILogger logger)
    {
        var (exitCode, _, stderr) = RunCommand("schtasks", ["/delete", "/tn", taskName, "/f"], logger);
        if (exitCode == 0)
        {
            logger.LogInformation("WakeScheduler: removed stale wake task {TaskName}", taskName);
        }
        else
        {
            logger.LogWarning("WakeScheduler: failed to remove wake task {TaskName}: {Stderr}", taskName, stderr);
        }
    }

    private static void CreateTask(string taskName, string time, ILogger logger)
    {
        // A scratch file in the temp directory -- `/create /xml <path>` consumes it immediately, so it is
        // deleted right after regardless of the outcome.
        var xmlPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.xml");
        try
        {
            File.WriteAllText(xmlPath, BuildTaskXml(time), System.Text.Encoding.Unicode);
            var (exitCode, _, stderr) = RunCommand("schtasks", ["/create", "/tn", taskName, "/xml", xmlPath, "/f"], logger);
            if (exitCode == 0)
            {
                logger.LogInformation("WakeScheduler: registered wake task {TaskName} for {Time}", taskName, time);
            }
            else
            {
                logger.LogError("WakeScheduler: failed to register wake task {TaskName} — wake will NOT fire for this window: {Stderr}", taskName, stderr);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "WakeScheduler: failed to write/register task XML for {TaskName} — wake will NOT fire for this window", taskName);
        }
        finally
        {
            try { File.Delete(xmlPath); } catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Builds the task definition: a daily calendar trigger starting today at <paramref name="time"/> (local
    /// time, "HH:mm"), <c>WakeToRun</c> true, and a command that exits immediately -- the XML format requires
    /// an <c>&lt;Exec&gt;</c> block even though the task's real work is the wake event itself. The short
    /// ExecutionTimeLimit keeps the task from lingering.
    /// </summary>
    private static string BuildTaskXml(string time)
    {
        var parts = time.Split(':');
        var schedHour = int.Parse(parts[0], CultureInfo.InvariantCulture).ToString("00", CultureInfo.InvariantCulture);
        var schedMinute = int.Parse(parts[1], CultureInfo.InvariantCulture).ToString("00", CultureInfo.InvariantCulture);

        var startBoundary = $"{DateTime.Now:yyyy-MM-dd}T{schedHour}:{schedMinute}:00";

        return
$@"<?xml version=""1.0"" encoding=""UTF-16""?>
<Task version=""1.2"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <RegistrationInfo>
    <Description>Wakes this device for the signage player's profile-driven sleep schedule. Managed by this device's background watchdog service — do not edit manually, it is recreated/removed whenever the profile's sleep windows change.</Description>
  </RegistrationInfo>
  <Triggers>
    <CalendarTrigger>
      <StartBoundary>{startBoundary}</StartBoundary>
      <Enabled>true</Enabled>
      <ScheduleByDay>
        <DaysInterval>1</DaysInterval>
      </ScheduleByDay>
    </CalendarTrigger>
  </Triggers>
  <Principals>
    <Principal id=""Author"">
      <UserId>{SystemSid}</UserId>
      <RunLevel>HighestAvailable</RunLevel>
    </Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <AllowHardTerminate>true</AllowHardTerminate>
    <StartWhenAvailable>true</StartWhenAvailable>
    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>
    <WakeToRun>true</WakeToRun>
    <ExecutionTimeLimit>PT1M</ExecutionTimeLimit>
  </Settings>
  <Actions Context=""Author"">
    <Exec>
      <Command>cmd.exe</Command>
      <Arguments>/c exit 0</Arguments>
    </Exec>
  </Actions>
</Task>";
    }

    private static (int ExitCode, string Stdout, string Stderr) RunCommand(string fileName, IReadOnlyList<string> arguments, ILogger logger)
    {
        var commandText = string.Join(" ", arguments);
        try
        {
            using var process = new Process();
            var startInfo = new ProcessStartInfo
            {
                FileName = fileName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }
            process.StartInfo = startInfo;
            process.Start();

            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit((int)CommandTimeout.TotalMilliseconds))
            {
                process.Kill();
                logger.LogWarning("WakeScheduler: {FileName} {Arguments} timed out", fileName, commandText);
                return (-1, stdoutTask.IsCompletedSuccessfully ? stdoutTask.Result : string.Empty, "timed out");
            }

            return (process.ExitCode, stdoutTask.GetAwaiter().GetResult(), stderrTask.GetAwaiter().GetResult());
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "WakeScheduler: failed to run {FileName} {Arguments}", fileName, commandText);
            return (-1, string.Empty, ex.Message);
        }
    }
}
