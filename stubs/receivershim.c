/* Stand-in for the host's Receiver shim (ReceiverShim.dll), built with gcc as a Linux shared
 * object so that LaunchUtils runs where the host cannot be had. It is not the real shim: it loads
 * the CCM SDK from the path it is given (the SDK stand-in, stubs/ccmsdk.c, so both share one
 * session table), reads the ICA file or contents it is handed and launches them through the SDK,
 * and passes the session calls on to it. With lease fallback on, a launch whose ICA cannot be read
 * goes through the connection lease launch of the name-value pairs instead. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include "utf.h"

#define FILE_NOT_FOUND 2
#define INVALID_DATA 13
#define MOD_NOT_FOUND 126

typedef struct { char16_t *Name, *Value; } NameValuePair;
typedef struct {
    char16_t *ccmSDKDllPath, *icaContents, *icaOriginalContents, *cmdLine, *url, *trustedLauncherName, *transactionId;
} ICALaunchExParams;

static void *sdk;

/* Loads the SDK named by path; the last one loaded serves the calls that name none. */
static void *load_sdk(const char16_t *path)
{
    char *name = u8dup(path);
    void *handle = name ? dlopen(name, RTLD_NOW) : NULL;
    if (!handle) fprintf(stderr, "ReceiverShim stand-in: cannot load the CCM SDK %s: %s\n", name ? name : "(none)", dlerror());
    free(name);
    if (handle) sdk = handle;
    return handle;
}

#define SDK_CALL(handle, type, name) ((type)dlsym(handle, name))

static char *read_ica_file(const char16_t *quotedPath)
{
    char *path = u8dup(quotedPath);
    if (!path) return NULL;
    size_t n = strlen(path);
    if (n >= 2 && path[0] == '"' && path[n - 1] == '"') { memmove(path, path + 1, n - 2); path[n - 2] = 0; }
    FILE *file = fopen(path, "rb");
    free(path);
    if (!file) return NULL;
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    rewind(file);
    char *text = malloc(size + 1);
    text[fread(text, 1, size, file)] = 0;
    fclose(file);
    return text;
}

static int launch(void *handle, char *ica, const char16_t *transactionId, int *sessionId,
                  NameValuePair *clParams, int clParamCount, int leaseFallback)
{
    if (!ica || !*ica) {
        int unreadable = ica ? INVALID_DATA : FILE_NOT_FOUND;
        free(ica);
        if (!leaseFallback || clParamCount <= 0) return unreadable;
        int64_t leaseSession = 0;
        int result = SDK_CALL(handle, int (*)(int, NameValuePair *, int64_t *), "CCMLaunchApplicationViaConnectionLeaseW")(clParamCount, clParams, &leaseSession);
        *sessionId = (int)leaseSession;
        return result;
    }
    char *transaction = u8dup(transactionId);
    int result = SDK_CALL(handle, int (*)(const char *, const char *, int *), "CCMLaunchICA")(ica, transaction, sessionId);
    free(transaction);
    free(ica);
    return result;
}

int CCMICALaunch(const char16_t *cmSdkDllPath, const char16_t *icaFilePath, const char16_t *cmdLine, const char16_t *url,
                 const char16_t *trustedLauncherName, const char16_t *icaContents, const char16_t *transactionId,
                 int *sessionId, NameValuePair *clParams, int clParamCount, int leaseFallback)
{
    (void)cmdLine; (void)url; (void)trustedLauncherName; (void)icaContents;
    void *handle = load_sdk(cmSdkDllPath);
    if (!handle) return MOD_NOT_FOUND;
    return launch(handle, read_ica_file(icaFilePath), transactionId, sessionId, clParams, clParamCount, leaseFallback);
}

int CCMICALaunchEx(ICALaunchExParams *params, int *sessionId, NameValuePair *clParams, int clParamCount, int leaseFallback)
{
    void *handle = load_sdk(params->ccmSDKDllPath);
    if (!handle) return MOD_NOT_FOUND;
    return launch(handle, params->icaContents ? u8dup(params->icaContents) : NULL, params->transactionId, sessionId, clParams, clParamCount, leaseFallback);
}

int CCMExit(void)
{
    return sdk ? SDK_CALL(sdk, int (*)(void), "CCMExit")() : MOD_NOT_FOUND;
}

static int all_sessions_call(const char16_t *cmSdkDllPath, const char *name)
{
    void *handle = load_sdk(cmSdkDllPath);
    return handle ? SDK_CALL(handle, int (*)(void), name)() : MOD_NOT_FOUND;
}

int CCMDisconnectAllSessions(const char16_t *cmSdkDllPath) { return all_sessions_call(cmSdkDllPath, "CCMDisconnectAllSessions"); }
int CCMLogoffAllSessions(const char16_t *cmSdkDllPath) { return all_sessions_call(cmSdkDllPath, "CCMLogoffAllSessions"); }

int CCMDisconnectUserSessions(const char16_t *cmSdkDllPath, const char16_t *username, const char16_t *domain)
{
    void *handle = load_sdk(cmSdkDllPath);
    if (!handle) return MOD_NOT_FOUND;
    char *user = u8dup(username), *userDomain = u8dup(domain);
    int result = SDK_CALL(handle, int (*)(const char *, const char *), "CCMDisconnectUserSessions")(user, userDomain);
    free(user); free(userDomain);
    return result;
}

unsigned int CCMGetNumberOfActiveSessions(const char16_t *cmSdkDllPath)
{
    void *handle = load_sdk(cmSdkDllPath);
    return handle ? SDK_CALL(handle, unsigned int (*)(void), "CCMGetNumberOfActiveSessions")() : 0;
}

int CCMSetSessionAttributes(const char16_t *cmSdkDllPath, int sessionId, const char16_t *deviceId,
                            const char16_t *transactionId, const char16_t *accessToken, const char16_t *aadNonce)
{
    void *handle = load_sdk(cmSdkDllPath);
    if (!handle) return MOD_NOT_FOUND;
    return SDK_CALL(handle, int (*)(int, const char16_t *, const char16_t *, const char16_t *, const char16_t *), "CCMSetSessionAttributes")(
        sessionId, deviceId, transactionId, accessToken, aadNonce);
}

int CCMGetSessionAttributes(const char16_t *cmSdkDllPath, int sessionId, int *count, char16_t ***names, char16_t ***values)
{
    *count = 0;
    *names = *values = NULL;
    void *handle = load_sdk(cmSdkDllPath);
    if (!handle) return MOD_NOT_FOUND;
    return SDK_CALL(handle, int (*)(int, int *, char16_t ***, char16_t ***), "CCMGetSessionAttributes")(sessionId, count, names, values);
}
