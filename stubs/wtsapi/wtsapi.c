/*
 * A stand-in for the Windows session API (wtsapi32.dll, kernel32.dll, advapi32.dll) that
 * LanleTix/DranonoIntSvcs/src/ProcessAsUser.cs imports, with just the functions it imports. Built with gcc
 * into libwtsapi.so; the exes' .config files map the DLL names to it (Mono dllmap).
 * It reports this machine's one session (the Unix session of the calling process) as the active
 * console session, and no user token for it: a Linux session has no Windows token, so
 * WTSQueryUserToken fails and the callers take their own no-token branches.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

typedef int BOOL;

typedef struct
{
    uint32_t SessionId;
    char *pWinStationName;
    int State; /* WTSActive = 0 */
} WTS_SESSION_INFO;

static char console_name[] = "Console";

uint32_t WTSGetActiveConsoleSessionId(void)
{
    return (uint32_t)getsid(0);
}

BOOL WTSEnumerateSessions(void *server, uint32_t reserved, uint32_t version, WTS_SESSION_INFO **sessions, uint32_t *count)
{
    WTS_SESSION_INFO *info = malloc(sizeof(WTS_SESSION_INFO));
    if (info == NULL)
    {
        errno = ENOMEM;
        return 0;
    }
    info->SessionId = WTSGetActiveConsoleSessionId();
    info->pWinStationName = console_name;
    info->State = 0;
    *sessions = info;
    *count = 1;
    return 1;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

BOOL WTSQueryUserToken(uint32_t session_id, void **token)
{
    *token = NULL;
    errno = ENOENT; /* no token: ERROR_NO_TOKEN on Windows */
    return 0;
}

/* This stand-in hands out no token or other handle, so any handle given back is not one of its own. */
BOOL CloseHandle(void *handle)
{
    errno = EBADF;
    return 0;
}

BOOL CreateProcessAsUser(void *token, const uint16_t *application, uint16_t *command_line, void *process_attributes,
    void *thread_attributes, BOOL inherit_handles, uint32_t creation_flags, void *environment,
    const uint16_t *current_directory, void *startup_info, void *process_information)
{
    errno = EBADF;
    return 0;
}
