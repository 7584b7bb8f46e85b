using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace SignageWatchdog;

/// <summary>
/// Re-applies kiosk isolation from inside the already-running system-level service. Called once per worker loop
/// iteration, so it keeps retrying until the interactive user session exists at boot, and re-asserts the
/// settings if something changes them later. Only applies when the kiosk lockdown marker file
/// (<see cref="GetKioskFlagFilePath"/>) is present; otherwise it is a no-op. Two mechanisms are re-asserted:
/// <see cref="ReconcileScancodeMap"/> (HKLM, machine-wide) and <see cref="ReconcileUserLockdown"/>
/// (HKEY_USERS\\{active session's own SID}, per-user).
/// </summary>
internal static class KioskLockdown
{
    private const string ScancodeMapKeyPath = @"SYSTEM\CurrentControlSet\Control\Keyboard Layout";
    private const string ScancodeMapValueName = "Scancode Map";

    // Per-user policy value that forbids the user from locking the workstation. Always written back to 1 if
    // something flips it.
    private const string UserPolicyKeySubPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    private const string DisableLockWorkstationValueName = "DisableLockWorkstation";

    // Scancode Map that maps both Windows keys to nothing.
    private static readonly byte[] ScancodeMapValue =
    [
        0x00, 0x00, 0x00, 0x00, // Header Version
        0x00, 0x00, 0x00, 0x00, // Header Flags
        0x03, 0x00, 0x00, 0x00, // 2 mappings + terminator
        0x00, 0x00, 0x5B, 0xE0, // Left Windows key -> disabled
        0x00, 0x00, 0x5C, 0xE0, // Right Windows key -> disabled
        0x00, 0x00, 0x00, 0x00, // terminator
    ];

    // Logged at most once per "no active console session" stretch rather than once per loop cycle -- a
    // freshly-booted device can sit at the logon screen for a long time, and the log must not fill up with
    // identical lines. Resets once a session is found again, so a later session loss still logs once.
    private static bool _loggedNoActiveSession;

    public static void Reconcile(ILogger logger)
    {
        // The marker file is checked on every call. Removing it stops re-assertion, but nothing
        // here undoes values already written.
        if (!File.Exists(GetKioskFlagFilePath()))
        {
            return;
        }

        ReconcileScancodeMap(logger);
        ReconcileUserLockdown(logger);
    }

    private static string GetKioskFlagFilePath()
    {
        // The path is resolved from the parent of the executable's folder, not the working
        // directory, so it holds under the service host.
        return Path.Combine(AppContext.BaseDirectory, "..", "kiosk", "physicalshorts-disabler.reg");
    }

    private static void ReconcileScancodeMap(ILogger logger)
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(ScancodeMapKeyPath)!;
            object? current = key.GetValue(ScancodeMapValueName);

            // Comparing first means the key is written and logged only when the value differs, not
            // on every poll.
            if (current is byte[] currentBytes && currentBytes.AsSpan().SequenceEqual(ScancodeMapValue))
            {
                return;
            }

            key.SetValue(ScancodeMapValueName, ScancodeMapValue, RegistryValueKind.Binary);
            logger.LogInformation("KioskLockdown: applied Scancode Map keyboard lockdown (takes effect after reboot)");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "KioskLockdown: failed to apply Scancode Map keyboard lockdown");
        }
    }

    private static void ReconcileUserLockdown(ILogger logger)
    {
        // uint.MaxValue means no session is attached to the physical console, for example during a
        // session switch.
        uint sessionId = NativeMethods.WTSGetActiveConsoleSessionId();
        if (sessionId == uint.MaxValue)
        {
            if (!_loggedNoActiveSession)
            {
                logger.LogInformation("KioskLockdown: no active console session yet — will retry applying user lockdown on the next poll");
                _loggedNoActiveSession = true;
            }
            return;
        }

        _loggedNoActiveSession = false;

        // The token is closed in the finally block on every path past this point, including the
        // early returns.
        if (!NativeMethods.WTSQueryUserToken(sessionId, out nint userToken))
        {
            logger.LogWarning("KioskLockdown: WTSQueryUserToken failed for session {SessionId}", sessionId);
            return;
        }

        try
        {
            // The SID selects the user's own hive. HKCU in this process would be the service
            // account's hive, not the console user's.
            using var identity = new WindowsIdentity(userToken);
            string? sid = identity.User?.Value;
            if (string.IsNullOrEmpty(sid))
            {
                logger.LogWarning("KioskLockdown: could not resolve SID for the active console session's user token");
                return;
            }

            using var usersHive = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
            using var key = usersHive.CreateSubKey($@"{sid}\{UserPolicyKeySubPath}");
            if (key is null)
            {
                // HKU\<sid>\ only exists if this user's hive is loaded -- skip, not error; the next poll retries.
                logger.LogWarning("KioskLockdown: could not open/create policy key under HKEY_USERS\\{Sid} — user hive may not be loaded", sid);
                return;
            }

            object? existing = key.GetValue(DisableLockWorkstationValueName);
            // A DWORD is read back as int. A different type or value is overwritten with 1.
            if (existing is int existingValue && existingValue == 1)
            {
                return;
            }

            key.SetValue(DisableLockWorkstationValueName, 1, RegistryValueKind.DWord);
            logger.LogInformation("KioskLockdown: applied workstation-lock lockdown for session {SessionId} (SID {Sid})", sessionId, sid);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "KioskLockdown: failed to apply workstation-lock lockdown");
        }
        finally
        {
            NativeMethods.CloseHandle(userToken);
        }
    }
}
