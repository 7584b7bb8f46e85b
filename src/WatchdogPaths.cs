using System.Security.AccessControl;
using System.Security.Principal;

namespace SignageWatchdog;

/// <summary>
/// The watchdog's root folder (ProgramData\SignageWatchdog on Windows) and the files it holds: the rolling log
/// and the wake-schedule file that the signage player writes and <see cref="WakeScheduler"/> reads.
/// </summary>
internal static class WatchdogPaths
{
    public static readonly string RootDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SignageWatchdog");

    public static string LogFilePath => Path.Combine(RootDir, "watchdog.log");

    public static string WakeScheduleFilePath => Path.Combine(RootDir, "wake-schedule.json");

    /// <summary>
    /// Creates the root folder and, on Windows, grants BUILTIN\Users Modify on it (inherited by files and
    /// subfolders) -- the service runs as SYSTEM, but the signage player, running as the console user, must be
    /// able to write wake-schedule.json into it.
    /// </summary>
    public static void EnsureRootDirWithUserWriteAccess()
    {
        var dir = Directory.CreateDirectory(RootDir);
        if (!OperatingSystem.IsWindows()) return;

        var security = dir.GetAccessControl();
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            FileSystemRights.Modify,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow));
        dir.SetAccessControl(security);
    }
}
