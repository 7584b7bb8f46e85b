/* Stand-in for Windows' session and token API on Linux -- not Windows. It exports only the kernel32, wtsapi32,
 * advapi32 and userenv functions that SignageWatchdog's NativeMethods declares: there is one console session
 * (1; none while WTS_NO_ACTIVE_SESSION is set), tokens and environment blocks are dummies, and
 * CreateProcessAsUserW really starts the program its command line names. stubs/run builds it. */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/wait.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;
typedef uint16_t WCHAR;

typedef struct { HANDLE hProcess, hThread; DWORD dwProcessId, dwThreadId; } PROCESS_INFORMATION;

extern char **environ;
static char dummy; /* what every dummy handle points at */

DWORD WTSGetActiveConsoleSessionId(void) { return getenv("WTS_NO_ACTIVE_SESSION") ? 0xFFFFFFFFu : 1; }

BOOL WTSQueryUserToken(DWORD session, HANDLE *token) { *token = &dummy; return 1; }

BOOL DuplicateTokenEx(HANDLE token, DWORD access, void *attributes, int level, int type, HANDLE *newToken)
{
    *newToken = &dummy;
    return 1;
}

BOOL OpenProcessToken(HANDLE process, DWORD access, HANDLE *token) { *token = &dummy; return 1; }

BOOL LookupPrivilegeValueW(const WCHAR *system, const WCHAR *name, uint64_t *luid) { *luid = 0; return 1; }

BOOL AdjustTokenPrivileges(HANDLE token, BOOL disableAll, void *newState, DWORD length, void *previous, DWORD *returned)
{
    return 1;
}

BOOL CloseHandle(HANDLE handle) { return 1; }

BOOL CreateEnvironmentBlock(void **environment, HANDLE token, BOOL inherit)
{
    *environment = malloc(1);
    return *environment != NULL;
}

BOOL DestroyEnvironmentBlock(void *environment) { free(environment); return 1; }

/* UTF-16 to a new UTF-8 string. */
static char *utf8(const WCHAR *s, size_t n)
{
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s[n]) n++; return n; }

/* Waits for a started child, so that a player that has exited is not left as a zombie. */
static void *reap(void *pid)
{
    waitpid((pid_t)(intptr_t)pid, NULL, 0);
    return NULL;
}

BOOL CreateProcessAsUserW(HANDLE token, const WCHAR *application, WCHAR *commandLine, void *processAttributes,
                          void *threadAttributes, BOOL inheritHandles, DWORD flags, void *environment,
                          const WCHAR *currentDirectory, void *startupInfo, PROCESS_INFORMATION *info)
{
    /* The program is the command line's first word: up to the closing quote, or else up to the first space. */
    const WCHAR *start = commandLine, *end;
    WCHAR stop = ' ';
    if (*start == '"') { start++; stop = '"'; }
    for (end = start; *end && *end != stop; end++) {}

    char *path = utf8(start, end - start), *argv[] = { path, NULL };
    posix_spawn_file_actions_t actions;
    posix_spawn_file_actions_init(&actions);
    if (currentDirectory) {
        char *dir = utf8(currentDirectory, wlen(currentDirectory));
        posix_spawn_file_actions_addchdir_np(&actions, dir);
        free(dir);
    }
    pid_t pid;
    int rc = posix_spawn(&pid, path, &actions, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&actions);
    free(path);
    if (rc != 0) { errno = rc; return 0; }

    pthread_t waiter;
    pthread_create(&waiter, NULL, reap, (void *)(intptr_t)pid);
    pthread_detach(waiter);
    *info = (PROCESS_INFORMATION){ NULL, NULL, (DWORD)pid, 0 };
    return 1;
}
