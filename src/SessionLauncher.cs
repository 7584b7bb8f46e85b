using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;

namespace SignageWatchdog;

/// <summary>
/// Launches a process into the current interactive user session using the active console user's own token
/// from inside a SYSTEM-account process -- the standard Win32 recipe for running a user-facing program from a
/// Windows service (Session 0 can never itself display UI). Enables SE_INCREASE_QUOTA_NAME,
/// SE_ASSIGN_PRIMARY_TOKEN_NAME and SE_TCB_NAME on the service's own token for this.
/// </summary>
internal static class SessionLauncher
{
    /// <summary>
    /// A privilege can only be enabled if the token already holds it. Each failure is just logged,
    /// and a later launch failure reports its own Win32 error.
    /// </summary>
    public static void EnableRequiredPrivileges(ILogger logger)
    {
        EnablePrivilege("SeIncreaseQuotaPrivilege", logger);
        EnablePrivilege("SeAssignPrimaryTokenPrivilege", logger);
        EnablePrivilege("SeTcbPrivilege", logger);
    }

    /// <summary>
    /// Attempts to launch <paramref name="exePath"/> into the active console session as the console user.
    /// Returns false (without throwing) when no launch is currently possible (nobody logged in yet) -- the
    /// caller just tries again on its next poll.
    /// </summary>
    public static bool TryLaunchInActiveSession(string exePath, ILogger logger, out string? error)
    {
        error = null;

        uint sessionId = NativeMethods.WTSGetActiveConsoleSessionId();
        if (sessionId == uint.MaxValue)
        {
            error = "no active console session (logon screen or session switch in progress)";
            return false;
        }

        if (!NativeMethods.WTSQueryUserToken(sessionId, out nint userToken))
        {
            error = $"WTSQueryUserToken failed (Win32 error {Marshal.GetLastWin32Error()})";
            return false;
        }

        nint dupToken = IntPtr.Zero;
        nint envBlock = IntPtr.Zero;
        NativeMethods.PROCESS_INFORMATION procInfo = default;

        try
        {
            uint dupAccess = NativeMethods.TOKEN_ALL_ACCESS | NativeMethods.TOKEN_ADJUST_DEFAULT | NativeMethods.TOKEN_ADJUST_SESSIONID | NativeMethods.TOKEN_DUPLICATE | NativeMethods.TOKEN_QUERY | NativeMethods.TOKEN_ASSIGN_PRIMARY;
            // CreateProcessAsUser needs a primary token. This duplicate is what the child runs
            // under, and it is closed in finally.
            if (!NativeMethods.DuplicateTokenEx(userToken, dupAccess, IntPtr.Zero, NativeMethods.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, NativeMethods.TOKEN_TYPE.TokenPrimary, out dupToken))
            {
                error = $"DuplicateTokenEx failed (Win32 error {Marshal.GetLastWin32Error()})";
                return false;
            }

            // Passing false builds the block from the user's profile alone, so the service's own
            // environment variables do not leak into the child.
            if (!NativeMethods.CreateEnvironmentBlock(out envBlock, dupToken, false))
            {
                error = $"CreateEnvironmentBlock failed (Win32 error {Marshal.GetLastWin32Error()})";
                return false;
            }

            var startupInfo = new NativeMethods.STARTUPINFO
            {
                cb = Marshal.SizeOf<NativeMethods.STARTUPINFO>(),
                // Required -- without targeting the interactive desktop explicitly, this process would be
                // created on a hidden desktop the console user can't actually see or interact with.
                lpDesktop = @"winsta0\default",
            };

            // Quoting keeps a path with spaces parsed as a single program name. A mutable buffer
            // is used because CreateProcessW may write into the command line.
            var commandLine = new StringBuilder($"\"{exePath}\"");
            // If exePath has no directory part, the child starts in the system directory rather
            // than the service's working directory.
            string workingDirectory = Path.GetDirectoryName(exePath) is { Length: > 0 } dir ? dir : Environment.SystemDirectory;

            // CREATE_UNICODE_ENVIRONMENT must match the Unicode block from CreateEnvironmentBlock,
            // or the call rejects or misreads it.
            bool created = NativeMethods.CreateProcessAsUser(
                dupToken,
                null,
                commandLine,
                IntPtr.Zero,
                IntPtr.Zero,
                false,
                NativeMethods.CREATE_UNICODE_ENVIRONMENT | NativeMethods.CREATE_NEW_CONSOLE,
                envBlock,
                workingDirectory,
                ref startupInfo,
                out procInfo);

            if (!created)
            {
                error = $"CreateProcessAsUser failed (Win32 error {Marshal.GetLastWin32Error()})";
                return false;
            }

            logger.LogInformation("Launched {ExePath} into session {SessionId} as PID {Pid}", exePath, sessionId, procInfo.dwProcessId);
            return true;
        }
        finally
        {
            // The handles are released right after launch. The child keeps running, and this code
            // does not track it through them.
            if (procInfo.hProcess != IntPtr.Zero) NativeMethods.CloseHandle(procInfo.hProcess);
            if (procInfo.hThread != IntPtr.Zero) NativeMethods.CloseHandle(procInfo.hThread);
            if (envBlock != IntPtr.Zero) NativeMethods.DestroyEnvironmentBlock(envBlock);
            if (dupToken != IntPtr.Zero) NativeMethods.CloseHandle(dupToken);
            // The user token is released on every path, including each early failure return above.
            NativeMethods.CloseHandle(userToken);
        }
    }

    private static void EnablePrivilege(string privilegeName, ILogger logger)
    {
        if (!NativeMethods.OpenProcessToken(Process.GetCurrentProcess().Handle, NativeMethods.TOKEN_ADJUST_PRIVILEGES | NativeMethods.TOKEN_QUERY, out nint ownToken))
        {
            logger.LogWarning("OpenProcessToken failed while enabling {Privilege} (Win32 error {Error})", privilegeName, Marshal.GetLastWin32Error());
            return;
        }

        try
        {
            if (!NativeMethods.LookupPrivilegeValue(null, privilegeName, out NativeMethods.LUID luid))
            {
                logger.LogWarning("LookupPrivilegeValue failed for {Privilege} (Win32 error {Error})", privilegeName, Marshal.GetLastWin32Error());
                return;
            }

            var tp = new NativeMethods.TOKEN_PRIVILEGES
            {
                PrivilegeCount = 1,
                Privileges = new NativeMethods.LUID_AND_ATTRIBUTES { Luid = luid, Attributes = NativeMethods.SE_PRIVILEGE_ENABLED },
            };

            if (!NativeMethods.AdjustTokenPrivileges(ownToken, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero))
            {
                logger.LogWarning("AdjustTokenPrivileges failed for {Privilege} (Win32 error {Error})", privilegeName, Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            NativeMethods.CloseHandle(ownToken);
        }
    }
}
