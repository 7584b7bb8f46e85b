using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SignageWatchdog;

/// <summary>
/// The service's loop: every <see cref="PollInterval"/> it re-applies the kiosk lockdown, brings the wake tasks in
/// line with the wake-schedule file, and launches the signage player into the console user's session when no
/// process of that name is running.
/// </summary>
internal sealed class WatchdogWorker(WatchdogOptions options, ILogger<WatchdogWorker> logger) : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        SessionLauncher.EnableRequiredPrivileges(logger);
        var processName = Path.GetFileNameWithoutExtension(options.TargetExePath);

        // The last launch failure, logged once per stretch of the same error -- a device can sit at the logon
        // screen for a long time, and the log keeps only 100 lines.
        string? lastError = null;

        while (!stoppingToken.IsCancellationRequested)
        {
            KioskLockdown.Reconcile(logger);
            WakeScheduler.Reconcile(logger);

            if (Process.GetProcessesByName(processName).Length == 0)
            {
                if (SessionLauncher.TryLaunchInActiveSession(options.TargetExePath, logger, out var error))
                {
                    lastError = null;
                }
                else if (error != lastError)
                {
                    logger.LogWarning("WatchdogWorker: could not launch {ExePath}: {Error}", options.TargetExePath, error);
                    lastError = error;
                }
            }

            await Task.Delay(PollInterval, stoppingToken);
        }
    }
}
