/*
 * Entry point: checks for a target executable path, calls
 * WatchdogPaths.EnsureRootDirWithUserWriteAccess, then builds a Windows-service host running
 * WatchdogWorker with that path in WatchdogOptions.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SignageWatchdog;

internal static class Program
{
    public static int Main(string[] args)
    {
        // A first argument that is empty or whitespace counts as missing and returns exit code 1.
        if (args.Length < 1 || string.IsNullOrWhiteSpace(args[0]))
        {
            Console.Error.WriteLine("Usage: SignageWatchdog.exe <path-to-target-exe>");
            return 1;
        }

        var targetExePath = args[0];
        WatchdogPaths.EnsureRootDirWithUserWriteAccess();

        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddWindowsService(options => options.ServiceName = "SignageWatchdog");
        builder.Services.AddSingleton(new WatchdogOptions(targetExePath));
        builder.Services.AddHostedService<WatchdogWorker>();
        // Removing the default providers leaves the file log as the only sink.
        builder.Logging.ClearProviders();
        builder.Logging.AddProvider(new FileLoggerProvider(WatchdogPaths.LogFilePath));

        var host = builder.Build();
        // Blocks until the host shuts down.
        host.Run();
        return 0;
    }
}
