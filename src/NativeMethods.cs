/*
 * Declares, for P/Invoke, the Win32 calls used to launch a process as the logged-on console user.
 * The path runs from finding the active console session, to taking its user token and duplicating
 * it, to building that user's environment block and starting the process with CreateProcessAsUser.
 * The privilege calls let the service enable privileges on its own token first. Every struct's
 * field order and width must match the native layout, because the marshaller copies the fields in
 * declaration order.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SignageWatchdog;

/// <summary>
/// The Win32 session, token and process calls that <see cref="SessionLauncher"/> and <see cref="KioskLockdown"/>
/// make, with their constants and structs (values as in the Windows SDK headers).
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Access-right bits for OpenProcessToken and DuplicateTokenEx; they are combined with | into
    /// one access mask.
    /// </summary>
    public const uint TOKEN_ASSIGN_PRIMARY = 0x0001;
    public const uint TOKEN_DUPLICATE = 0x0002;
    public const uint TOKEN_QUERY = 0x0008;
    public const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
    public const uint TOKEN_ADJUST_DEFAULT = 0x0080;
    public const uint TOKEN_ADJUST_SESSIONID = 0x0100;
    public const uint TOKEN_ALL_ACCESS = 0x000F01FF;

    /// <summary>
    /// Creation flags for CreateProcessAsUser; CREATE_UNICODE_ENVIRONMENT must be set whenever
    /// lpEnvironment is a block from CreateEnvironmentBlock, because that block is Unicode.
    /// </summary>
    public const uint CREATE_NEW_CONSOLE = 0x00000010;
    public const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;

    /// <summary>
    /// Goes into LUID_AND_ATTRIBUTES.Attributes to switch a privilege on in AdjustTokenPrivileges.
    /// </summary>
    public const uint SE_PRIVILEGE_ENABLED = 0x00000002;

    /// <summary>
    /// Marshalled as its integer value starting at 0, so the members must keep this order.
    /// </summary>
    public enum SECURITY_IMPERSONATION_LEVEL
    {
        SecurityAnonymous,
        SecurityIdentification,
        SecurityImpersonation,
        SecurityDelegation,
    }

    /// <summary>
    /// Numbering starts at 1 to match the native enum; CreateProcessAsUser needs a TokenPrimary
    /// token, which DuplicateTokenEx produces.
    /// </summary>
    public enum TOKEN_TYPE
    {
        TokenPrimary = 1,
        TokenImpersonation,
    }

    /// <summary>
    /// cb must be set to the struct's marshalled size before the call; CharSet.Unicode marshals the
    /// string fields as wide-string pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public uint dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public ushort wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    /// <summary>
    /// hProcess and hThread are open handles that CreateProcessAsUser returns, and the caller must
    /// release them with CloseHandle.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_INFORMATION
    {
        public nint hProcess;
        public nint hThread;
        public uint dwProcessId;
        public uint dwThreadId;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LUID_AND_ATTRIBUTES
    {
        public LUID Luid;
        public uint Attributes;
    }

    // One privilege at a time -- the header's variable-length array, as SessionLauncher fills it.
    [StructLayout(LayoutKind.Sequential)]
    public struct TOKEN_PRIVILEGES
    {
        /// <summary>
        /// With the single Privileges field, PrivilegeCount must be 1.
        /// </summary>
        public uint PrivilegeCount;
        public LUID_AND_ATTRIBUTES Privileges;
    }

    [DllImport("kernel32.dll")]
    public static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("kernel32.dll")]
    public static extern bool CloseHandle(nint hObject);

    /// <summary>
    /// The token handle returned belongs to the caller and must be closed.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSQueryUserToken(uint sessionId, out nint phToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool DuplicateTokenEx(nint hExistingToken, uint dwDesiredAccess, nint lpTokenAttributes, SECURITY_IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE tokenType, out nint phNewToken);

    /// <summary>
    /// lpCommandLine is a StringBuilder because CreateProcessW may write into the command-line
    /// buffer, which a managed string must not allow.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CreateProcessAsUser(nint hToken, string? lpApplicationName, StringBuilder lpCommandLine, nint lpProcessAttributes, nint lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, nint lpEnvironment, string? lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle);

    [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValueW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool LookupPrivilegeValue(string? lpSystemName, string lpName, out LUID lpLuid);

    /// <summary>
    /// A true result can still mean some privileges were not assigned; SetLastError lets
    /// Marshal.GetLastWin32Error reveal that.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool AdjustTokenPrivileges(nint tokenHandle, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState, uint bufferLength, nint previousState, nint returnLength);

    /// <summary>
    /// The block returned must be freed with DestroyEnvironmentBlock.
    /// </summary>
    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool CreateEnvironmentBlock(out nint lpEnvironment, nint hToken, bool bInherit);

    [DllImport("userenv.dll")]
    public static extern bool DestroyEnvironmentBlock(nint lpEnvironment);
}
