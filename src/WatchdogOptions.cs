namespace SignageWatchdog;

/// <summary>
/// The watchdog's one setting: the signage player executable it keeps running, given as its one argument.
/// </summary>
internal sealed record WatchdogOptions(string TargetExePath);
