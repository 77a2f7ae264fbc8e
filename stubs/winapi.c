/*
 * Stand-in, on Linux, for the Windows system libraries advapi32.dll, kernel32.dll and ntdll.dll.
 * It is not Windows: it holds only the functions that the project imports, written from their
 * callers in src/RCAgent/WinAPI, and does their work with Linux calls so that the project's own
 * P/Invoke code runs unchanged. stubs.targets builds it as libadvapi32.dll.so, libkernel32.dll.so
 * and libntdll.dll.so, the names .NET looks for on Linux.
 *
 * Handles are file descriptors: a process handle is a pidfd, a pipe end is the pipe's descriptor.
 * Linux has no session tokens: CreateProcessAsUser refuses a null token, as Windows does, and runs
 * any other token's command as the current user. A failure sets errno to the Win32 error code,
 * which .NET returns from Marshal.GetLastWin32Error() for imports with SetLastError = true.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <signal.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/pidfd.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

#ifndef P_PIDFD
#define P_PIDFD 3
#endif

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_PARAMETER 87
#define STARTF_USESTDHANDLES 0x00000100
#define HANDLE_FLAG_INHERIT 0x00000001
#define WAIT_OBJECT_0 0x00000000
#define WAIT_TIMEOUT 0x00000102
#define WAIT_FAILED 0xFFFFFFFF
#define STATUS_INVALID_HANDLE 0xC0000008
#define CURRENT_PROCESS ((intptr_t)-1)

typedef struct {
    int32_t nLength;
    void *lpSecurityDescriptor;
    int32_t bInheritHandle;
} SECURITY_ATTRIBUTES;

typedef struct {
    int32_t cb;
    char *lpReserved, *lpDesktop, *lpTitle;
    int32_t dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
    int16_t wShowWindow, cbReserved2;
    void *lpReserved2;
    intptr_t hStdInput, hStdOutput, hStdError;
} STARTUPINFO;

typedef struct {
    intptr_t hProcess, hThread;
    int32_t dwProcessId, dwThreadId;
} PROCESS_INFORMATION;

typedef struct {
    intptr_t Reserved1, PebBaseAddress, Reserved2_0, Reserved2_1, UniqueProcessId, InheritedFromUniqueProcessId;
} PROCESS_BASIC_INFORMATION;

static int fail(int win32Error)
{
    errno = win32Error;
    return 0;
}

/* Splits a command line as Windows does in the plain cases: spaces and tabs separate, double quotes group. */
static char **split_command_line(const char *commandLine)
{
    size_t length = strlen(commandLine);
    char **argv = calloc(length / 2 + 2, sizeof(char *));
    char *text = malloc(length + 1), *out = text;
    int argc = 0, quoted = 0, inArg = 0;
    for (const char *c = commandLine; *c; c++) {
        if (*c == '"') {
            quoted = !quoted;
            if (!inArg)
                argv[argc++] = out, inArg = 1;
        } else if ((*c == ' ' || *c == '\t') && !quoted) {
            if (inArg)
                *out++ = '\0', inArg = 0;
        } else {
            if (!inArg)
                argv[argc++] = out, inArg = 1;
            *out++ = *c;
        }
    }
    *out = '\0';
    if (argc == 0)
        free(text);
    return argv;
}

/* lpApplicationName, the attributes, lpEnvironment and lpCurrentDirectory are null in every caller and not used. */
int CreateProcessAsUser(intptr_t hToken, const char *lpApplicationName, const char *lpCommandLine,
                        void *lpProcessAttributes, void *lpThreadAttributes, int32_t bInheritHandles,
                        uint32_t dwCreationFlags, void *lpEnvironment, const char *lpCurrentDirectory,
                        STARTUPINFO *lpStartupInfo, PROCESS_INFORMATION *lpProcessInformation)
{
    memset(lpProcessInformation, 0, sizeof *lpProcessInformation);
    if (hToken == 0)
        return fail(ERROR_INVALID_HANDLE);
    if (lpCommandLine == NULL)
        return fail(ERROR_INVALID_PARAMETER);
    char **argv = split_command_line(lpCommandLine);
    if (argv[0] == NULL) {
        free(argv);
        return fail(ERROR_INVALID_PARAMETER);
    }

    posix_spawn_file_actions_t actions;
    posix_spawn_file_actions_init(&actions);
    if (lpStartupInfo->dwFlags & STARTF_USESTDHANDLES) {
        intptr_t handles[] = { lpStartupInfo->hStdInput, lpStartupInfo->hStdOutput, lpStartupInfo->hStdError };
        for (int fd = 0; fd < 3; fd++) {
            if (handles[fd] == 0)
                posix_spawn_file_actions_addopen(&actions, fd, "/dev/null", fd == 0 ? O_RDONLY : O_WRONLY, 0);
            else
                posix_spawn_file_actions_adddup2(&actions, (int)handles[fd], fd);
        }
    }
    if (!bInheritHandles)
        posix_spawn_file_actions_addclosefrom_np(&actions, 3);

    pid_t pid;
    extern char **environ;
    int error = posix_spawnp(&pid, argv[0], &actions, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&actions);
    free(argv[0]);
    free(argv);
    if (error != 0)
        return fail(error == ENOENT ? ERROR_FILE_NOT_FOUND : error == EACCES ? ERROR_ACCESS_DENIED : ERROR_GEN_FAILURE);

    int pidfd = pidfd_open(pid, 0);
    if (pidfd < 0)
        return fail(ERROR_GEN_FAILURE);
    /* Linux has no separate handle for the main thread, whose id is the process id: hThread stays null. */
    lpProcessInformation->hProcess = pidfd;
    lpProcessInformation->dwProcessId = pid;
    lpProcessInformation->dwThreadId = pid;
    return 1;
}

int CreatePipe(intptr_t *hReadPipe, intptr_t *hWritePipe, SECURITY_ATTRIBUTES *lpPipeAttributes, uint32_t nSize)
{
    int fds[2];
    int inherit = lpPipeAttributes != NULL && lpPipeAttributes->bInheritHandle;
    if (pipe2(fds, inherit ? 0 : O_CLOEXEC) != 0)
        return fail(ERROR_GEN_FAILURE);
    *hReadPipe = fds[0];
    *hWritePipe = fds[1];
    return 1;
}

int SetHandleInformation(intptr_t hObject, uint32_t dwMask, uint32_t dwFlags)
{
    int flags = fcntl((int)hObject, F_GETFD);
    if (hObject == 0 || flags < 0)
        return fail(ERROR_INVALID_HANDLE);
    if (dwMask & HANDLE_FLAG_INHERIT)
        flags = (dwFlags & HANDLE_FLAG_INHERIT) ? flags & ~FD_CLOEXEC : flags | FD_CLOEXEC;
    fcntl((int)hObject, F_SETFD, flags);
    return 1;
}

/* A pidfd becomes readable when its process ends; INFINITE (0xFFFFFFFF) waits without a limit. */
uint32_t WaitForSingleObject(intptr_t hHandle, uint32_t dwMilliseconds)
{
    struct timespec now, deadline;
    clock_gettime(CLOCK_MONOTONIC, &deadline);
    deadline.tv_sec += dwMilliseconds / 1000;
    deadline.tv_nsec += (dwMilliseconds % 1000) * 1000000L;
    for (;;) {
        int timeout = (int)dwMilliseconds;
        if (dwMilliseconds != 0xFFFFFFFF) {
            clock_gettime(CLOCK_MONOTONIC, &now);
            long long left = (deadline.tv_sec - now.tv_sec) * 1000LL + (deadline.tv_nsec - now.tv_nsec) / 1000000L;
            timeout = left > 0 ? (int)left : 0;
        }
        struct pollfd target = { .fd = (int)hHandle, .events = POLLIN };
        int ready = poll(&target, 1, timeout);
        if (ready > 0 && !(target.revents & POLLNVAL))
            return WAIT_OBJECT_0;
        if (ready == 0)
            return WAIT_TIMEOUT;
        if (ready > 0 || errno != EINTR) {
            errno = ERROR_INVALID_HANDLE;
            return WAIT_FAILED;
        }
    }
}

/* Linux sets the exit code itself (killed by SIGKILL): uExitCode is not used. */
int TerminateProcess(intptr_t hProcess, uint32_t uExitCode)
{
    if (pidfd_send_signal((int)hProcess, SIGKILL, NULL, 0) != 0)
        return fail(errno == ESRCH ? ERROR_ACCESS_DENIED : ERROR_INVALID_HANDLE);
    return 1;
}

int CloseHandle(intptr_t hObject)
{
    if (hObject == 0)
        return fail(ERROR_INVALID_HANDLE);
    /* A process that has ended is reaped with its handle; for any other handle this fails and does nothing. */
    siginfo_t info;
    waitid(P_PIDFD, (id_t)hObject, &info, WEXITED | WNOHANG);
    if (close((int)hObject) != 0)
        return fail(ERROR_INVALID_HANDLE);
    return 1;
}

/* Reads the number after `key` in a /proc file, or -1. */
static long read_proc_number(const char *path, const char *key)
{
    FILE *file = fopen(path, "r");
    if (file == NULL)
        return -1;
    char line[256];
    long value = -1;
    size_t keyLength = strlen(key);
    while (fgets(line, sizeof line, file) != NULL)
        if (strncmp(line, key, keyLength) == 0) {
            value = strtol(line + keyLength, NULL, 10);
            break;
        }
    fclose(file);
    return value;
}

/* Class 0, ProcessBasicInformation, the only class that callers ask for: the process's id and its parent's, for a pidfd or the current-process pseudo-handle. */
uint32_t NtQueryInformationProcess(intptr_t processHandle, int32_t processInformationClass,
                                   PROCESS_BASIC_INFORMATION *processInformation, int32_t processInformationLength,
                                   int32_t *returnLength)
{
    char path[64];
    long pid = getpid();
    if (processHandle != CURRENT_PROCESS) {
        snprintf(path, sizeof path, "/proc/self/fdinfo/%ld", (long)processHandle);
        pid = processHandle >= 0 ? read_proc_number(path, "Pid:") : -1;
    }
    snprintf(path, sizeof path, "/proc/%ld/status", pid);
    long parentPid = pid > 0 ? read_proc_number(path, "PPid:") : -1;
    if (parentPid < 0)
        return STATUS_INVALID_HANDLE;
    memset(processInformation, 0, sizeof *processInformation);
    processInformation->UniqueProcessId = pid;
    processInformation->InheritedFromUniqueProcessId = parentPid;
    if (returnLength != NULL)
        *returnLength = sizeof *processInformation;
    return 0;
}
