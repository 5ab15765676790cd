/* Stand-in for the Windows Wintrust.dll under Mono (mapped by a dllmap in SOLROTIA.Engine.dll.config).
 * WinVerifyTrust with WINTRUST_ACTION_GENERIC_VERIFY_V2 on a file (WTD_CHOICE_FILE) has the file's
 * Authenticode signature and certificate chain checked by `osslsigncode verify` (Debian package
 * osslsigncode) against this machine's CA certificates. Only a verified signature returns 0; a file
 * that cannot be checked (no osslsigncode, no path, other actions) is refused, never passed. */
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <fcntl.h>
#include <unistd.h>

#define TRUST_E_PROVIDER_UNKNOWN    0x800B0001u
#define TRUST_E_ACTION_UNKNOWN      0x800B0002u
#define TRUST_E_SUBJECT_FORM_UNKNOWN 0x800B0003u
#define TRUST_E_SUBJECT_NOT_TRUSTED 0x800B0004u
#define TRUST_E_NOSIGNATURE         0x800B0100u

extern char **environ;

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
static const GUID generic_verify_v2 = { 0x00AAC56B, 0xCD44, 0x11d0, { 0x8C, 0xC2, 0x00, 0xC0, 0x4F, 0xC2, 0x95, 0xEE } };

typedef struct { uint32_t cbStruct; const void *pcwszFilePath; void *hFile; GUID *pgKnownSubject; } WINTRUST_FILE_INFO;
typedef struct {
    uint32_t cbStruct; void *pPolicyCallbackData; void *pSIPClientData; uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks; uint32_t dwUnionChoice; WINTRUST_FILE_INFO *pFile; uint32_t dwStateAction;
    void *hWVTStateData; void *pwszURLReference; uint32_t dwProvFlags; uint32_t dwUIContext;
} WINTRUST_DATA;

/* The path comes as UTF-16 (LPWSTR) or, from Mono's LPTStr marshalling, as UTF-8. */
static char *path_to_utf8(const void *p)
{
    const uint8_t *b = p;
    if (b[0] == 0 || b[1] != 0)
        return strdup((const char *)p);
    const uint16_t *w = p;
    size_t n = 0;
    while (w[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = 0xC0 | (c >> 6); *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | (c >> 12); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | (c >> 18); *o++ = 0x80 | ((c >> 12) & 0x3F); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

uint32_t WinVerifyTrust(void *hwnd, GUID *action, WINTRUST_DATA *data)
{
    (void)hwnd;
    if (action == NULL || memcmp(action, &generic_verify_v2, sizeof(GUID)) != 0)
        return TRUST_E_ACTION_UNKNOWN;
    if (data == NULL || data->dwUnionChoice != 1 || data->pFile == NULL || data->pFile->pcwszFilePath == NULL)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;

    char *path = path_to_utf8(data->pFile->pcwszFilePath);
    if (access(path, R_OK) != 0) { free(path); return TRUST_E_NOSIGNATURE; }

    posix_spawn_file_actions_t fa;
    posix_spawn_file_actions_init(&fa);
    posix_spawn_file_actions_addopen(&fa, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_addopen(&fa, 2, "/dev/null", O_WRONLY, 0);
    char *argv[] = { "osslsigncode", "verify", "-in", path, NULL };
    pid_t pid;
    int status = 0;
    int rc = posix_spawnp(&pid, "osslsigncode", &fa, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&fa);
    free(path);
    if (rc != 0)
        return TRUST_E_PROVIDER_UNKNOWN;
    if (waitpid(pid, &status, 0) != pid)
        return TRUST_E_PROVIDER_UNKNOWN;
    return (WIFEXITED(status) && WEXITSTATUS(status) == 0) ? 0 : TRUST_E_SUBJECT_NOT_TRUSTED;
}
