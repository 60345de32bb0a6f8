/* Stand-in for the host's CCM SDK (CCMSDK.dll), built with gcc as a Linux shared object so that
 * LaunchUtils runs where the host cannot be had. It is not the real SDK: it keeps a table of
 * sessions and applications made from ICA contents, and raises the SDK's events on its own thread
 * after the call that caused them has returned. Structs and event numbers follow the managed
 * declarations in src/Lanrora/LaunchUtils/CCM (CCMApi.cs, CCMICASession.cs, CCMICAApplication.cs).
 * Beyond the library's own imports it exports what the Receiver shim stand-in calls (the launch,
 * the all-session calls, session attributes) and CCMRaiseSessionStateEvent, with which a caller
 * plays the host telling of a session state such as BeginSessionReconnect. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <strings.h>
#include <unistd.h>
#include "utf.h"

#define NOT_FOUND 1168
#define INVALID_PARAMETER 87

/* CCMSessionStateEventID */
enum { EV_CONNECTING = 12, EV_LOGON = 17, EV_CREATED = 24, EV_TERMINATED = 25, EV_CONNECTED = 27, EV_FINAL_TERMINATE = 29 };
/* CCMApplicationEventID */
enum { APP_LAUNCH = 0, APP_TERMINATE = 1 };
/* CCMCLEventError and CCMCLClientError */
enum { CL_LAUNCH_FAILED = 0, CL_MISSING_PARAMETER = 1, CL_VSR_ALLOW = 2, CL_TELEMETRY_SUCCEEDED = 9, CL_TELEMETRY_FAILED = 10 };
enum { NO_LEASEFILE_PRESENT = 3000, PARAMETER_MISSING = 3010 };
/* CCMClientAADSSOEventID */
enum { AAD_READY_FOR_SSON_INFO = 2 };

typedef struct { int32_t SessionID, ConnectionID; char16_t *FriendlyName, *ServerName, *NonSeamlessAppTitle; int32_t HRes; } CCMICASession;
typedef struct { int32_t ApplicationID, SessionID; char16_t *FriendlyName, *Title, *ClassName; } CCMICAApplication;
typedef struct { char16_t *Name, *Value; } NameValuePair;

typedef void (*SessionCallback)(void *, int, int);
typedef void (*ApplicationCallback)(void *, int, int, int);
typedef void (*ConnectionCallback)(void *, int, int);
typedef void (*SharingCallback)(void *, const char *, int, int, int);
typedef void (*LeaseCallback)(void *, int, int, const char *, const char *, int, int, int);
typedef void (*AzureADCallback)(void *, int, int, int, int, const char *);

#define ATTRIBUTES 4
static const char *attribute_names[ATTRIBUTES] = { "DeviceId", "TransactionId", "AccessToken", "Nonce" };

typedef struct session {
    int id;
    char *title, *server, *program, *sharing_key, *user, *domain, *reconnect_error;
    char16_t *attributes[ATTRIBUTES];
    struct session *next;
} session;
typedef struct application { int id, session; char *title, *program; struct application *next; } application;
typedef struct lease { int64_t id; int session; struct lease *next; } lease;

enum { K_SESSION, K_APPLICATION, K_SHARING, K_LEASE, K_AZUREAD };
typedef struct event { int kind, a, b, c, d, e; char *s1, *s2; struct event *next; } event;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t wake = PTHREAD_COND_INITIALIZER;
static int worker_started;
static event *queue_head, *queue_tail;
static session *sessions;
static application *applications;
static lease *leases;
static int next_session = 1, next_application = 1;
static int64_t next_lease = 1;
static void *enumerated_sessions, *enumerated_applications;
static char16_t **attribute_name_array, **attribute_value_array;

static struct {
    SessionCallback session; ApplicationCallback application; ConnectionCallback connection;
    SharingCallback sharing; LeaseCallback lease; AzureADCallback azuread;
} callbacks;

static char *copy_text(const char *s) { return s ? strdup(s) : NULL; }

/* Called with lock held; the worker delivers it once the caller lets go of the lock. */
static void raise_event(int kind, int a, int b, int c, int d, int e, const char *s1, const char *s2)
{
    event *ev = calloc(1, sizeof *ev);
    ev->kind = kind; ev->a = a; ev->b = b; ev->c = c; ev->d = d; ev->e = e;
    ev->s1 = copy_text(s1); ev->s2 = copy_text(s2);
    if (queue_tail) queue_tail->next = ev; else queue_head = ev;
    queue_tail = ev;
    pthread_cond_signal(&wake);
}

static void *deliver_events(void *unused)
{
    (void)unused;
    for (;;) {
        pthread_mutex_lock(&lock);
        while (!queue_head) pthread_cond_wait(&wake, &lock);
        event *ev = queue_head;
        queue_head = ev->next;
        if (!queue_head) queue_tail = NULL;
        typeof(callbacks) cb = callbacks;
        pthread_mutex_unlock(&lock);
        switch (ev->kind) {
        case K_SESSION: if (cb.session) cb.session(NULL, ev->a, ev->b); break;
        case K_APPLICATION: if (cb.application) cb.application(NULL, ev->a, ev->b, ev->c); break;
        case K_SHARING: if (cb.sharing) cb.sharing(NULL, ev->s1, ev->a, ev->b, ev->c); break;
        case K_LEASE: if (cb.lease) cb.lease(NULL, ev->a, ev->b, ev->s1, ev->s2, ev->c, ev->d, ev->e); break;
        case K_AZUREAD:
            /* A host asks for sign-on details only once the logon has begun. */
            usleep(300 * 1000);
            if (cb.azuread) cb.azuread(NULL, ev->a, ev->b, ev->c, ev->d, ev->s1);
            break;
        }
        free(ev->s1); free(ev->s2); free(ev);
    }
    return NULL;
}

/* The value of a "key=" line of ICA contents, malloc'd, or NULL. */
static char *ica_value(const char *ica, const char *key)
{
    size_t n = strlen(key);
    for (const char *line = ica; line && *line; line = strchr(line, '\n'), line = line ? line + 1 : NULL) {
        if (strncmp(line, key, n) == 0 && line[n] == '=') {
            const char *value = line + n + 1;
            return strndup(value, strcspn(value, "\r\n"));
        }
    }
    return NULL;
}

static session *find_session(int id)
{
    session *s = sessions;
    while (s && s->id != id) s = s->next;
    return s;
}

static session *new_session(char *title, char *server, char *program)
{
    session *s = calloc(1, sizeof *s);
    s->id = next_session++;
    s->title = title; s->server = server; s->program = program;
    s->next = sessions;
    sessions = s;
    raise_event(K_SESSION, s->id, EV_CREATED, 0, 0, 0, NULL, NULL);
    raise_event(K_SESSION, s->id, EV_CONNECTING, 0, 0, 0, NULL, NULL);
    raise_event(K_SESSION, s->id, EV_CONNECTED, 0, 0, 0, NULL, NULL);
    raise_event(K_SESSION, s->id, EV_LOGON, 0, 0, 0, NULL, NULL);
    return s;
}

static void new_application(session *s, const char *title, const char *program)
{
    application *a = calloc(1, sizeof *a);
    a->id = next_application++;
    a->session = s->id;
    a->title = copy_text(title); a->program = copy_text(program);
    a->next = applications;
    applications = a;
    raise_event(K_APPLICATION, s->id, a->id, APP_LAUNCH, 0, 0, NULL, NULL);
}

static void free_application(application *a)
{
    free(a->title); free(a->program); free(a);
}

/* Takes the session and its applications out of the table and tells of its end. */
static void end_session(session *s, int logoff)
{
    for (session **p = &sessions; *p; p = &(*p)->next)
        if (*p == s) { *p = s->next; break; }
    for (application **p = &applications; *p;) {
        application *a = *p;
        if (a->session == s->id) { *p = a->next; free_application(a); }
        else p = &a->next;
    }
    raise_event(K_SESSION, s->id, EV_TERMINATED, 0, 0, 0, NULL, NULL);
    if (logoff) raise_event(K_SESSION, s->id, EV_FINAL_TERMINATE, 0, 0, 0, NULL, NULL);
    free(s->title); free(s->server); free(s->program); free(s->sharing_key);
    free(s->user); free(s->domain); free(s->reconnect_error);
    for (int i = 0; i < ATTRIBUTES; i++) free(s->attributes[i]);
    free(s);
}

static int end_sessions(const char *user, const char *domain, int logoff)
{
    pthread_mutex_lock(&lock);
    for (session *s = sessions, *next; s; s = next) {
        next = s->next;
        if (user && (!s->user || strcasecmp(s->user, user) != 0)) continue;
        if (user && domain && *domain && (!s->domain || strcasecmp(s->domain, domain) != 0)) continue;
        end_session(s, logoff);
    }
    pthread_mutex_unlock(&lock);
    return 0;
}

int CCMInitialize(const char *connectionName)
{
    (void)connectionName;
    pthread_mutex_lock(&lock);
    if (!worker_started) {
        pthread_t thread;
        pthread_create(&thread, NULL, deliver_events, NULL);
        pthread_detach(thread);
        worker_started = 1;
    }
    pthread_mutex_unlock(&lock);
    return 0;
}

int CCMUninitialize(void)
{
    pthread_mutex_lock(&lock);
    memset(&callbacks, 0, sizeof callbacks);
    pthread_mutex_unlock(&lock);
    return 0;
}

#define SUBSCRIBE(name, field, type) \
    int name(type callback, void *context) \
    { (void)context; pthread_mutex_lock(&lock); callbacks.field = callback; pthread_mutex_unlock(&lock); return 0; }
SUBSCRIBE(CCMSubscribeSessionStateEvents, session, SessionCallback)
SUBSCRIBE(CCMSubscribeApplicationEvents, application, ApplicationCallback)
SUBSCRIBE(CCMSubscribeConnectionEvents, connection, ConnectionCallback)
SUBSCRIBE(CCMSubscribeSessionSharingEvents, sharing, SharingCallback)
SUBSCRIBE(CCMSubscribeConnectionLeaseEvents, lease, LeaseCallback)
SUBSCRIBE(CCMSubscribeAzureADSSOnEvents, azuread, AzureADCallback)

/* The launch the shim stand-in makes: a session for the ICA contents, or the running session whose
 * SessionsharingKey they name. */
int CCMLaunchICA(const char *ica, const char *transactionId, int *sessionId)
{
    char *address = ica_value(ica, "Address");
    if (!address) return INVALID_PARAMETER;
    char *title = ica_value(ica, "Title"), *program = ica_value(ica, "InitialProgram");
    char *key = ica_value(ica, "SessionsharingKey"), *logon = ica_value(ica, "SSOnLogonType");
    pthread_mutex_lock(&lock);
    session *s = sessions;
    while (key && s && !(s->sharing_key && strcmp(s->sharing_key, key) == 0)) s = s->next;
    if (key && s) {
        raise_event(K_SHARING, s->id, s->id, 0, 0, 0, transactionId, NULL);
        new_application(s, title, program);
        free(address); free(key);
    } else {
        s = new_session(copy_text(title), address, copy_text(program));
        s->sharing_key = key;
        s->user = ica_value(ica, "Username");
        s->domain = ica_value(ica, "Domain");
        new_application(s, title, program);
        if (logon && strcmp(logon, "AzureAD") == 0) {
            char *device = ica_value(ica, "AzureDeviceId");
            raise_event(K_AZUREAD, 0, s->id, AAD_READY_FOR_SSON_INFO, 0, 0, device ? device : "", NULL);
            free(device);
        }
    }
    *sessionId = s->id;
    pthread_mutex_unlock(&lock);
    free(title); free(program); free(logon);
    return 0;
}

int CCMEnumerateSessions(uint64_t *count, CCMICASession **out)
{
    pthread_mutex_lock(&lock);
    if (enumerated_sessions) {
        CCMICASession *old = enumerated_sessions;
        for (int i = 0; old[i].SessionID; i++) { free(old[i].FriendlyName); free(old[i].ServerName); free(old[i].NonSeamlessAppTitle); }
        free(old);
    }
    uint64_t n = 0;
    for (session *s = sessions; s; s = s->next) n++;
    CCMICASession *list = calloc(n + 1, sizeof *list);
    n = 0;
    for (session *s = sessions; s; s = s->next, n++) {
        list[n].SessionID = s->id;
        list[n].ConnectionID = s->id;
        list[n].FriendlyName = u16dup(s->title);
        list[n].ServerName = u16dup(s->server);
        list[n].NonSeamlessAppTitle = u16dup(s->program);
    }
    enumerated_sessions = list;
    *count = n;
    *out = list;
    pthread_mutex_unlock(&lock);
    return 0;
}

static void fill_application(CCMICAApplication *out, const application *a)
{
    out->ApplicationID = a->id;
    out->SessionID = a->session;
    out->FriendlyName = u16dup(a->title);
    out->Title = u16dup(a->program ? a->program : a->title);
    out->ClassName = NULL;
}

static void free_application_strings(CCMICAApplication *a)
{
    free(a->FriendlyName); free(a->Title); free(a->ClassName);
}

int CCMEnumerateApplications(uint64_t *count, CCMICAApplication **out)
{
    pthread_mutex_lock(&lock);
    if (enumerated_applications) {
        CCMICAApplication *old = enumerated_applications;
        for (int i = 0; old[i].ApplicationID; i++) free_application_strings(&old[i]);
        free(old);
    }
    uint64_t n = 0;
    for (application *a = applications; a; a = a->next) n++;
    CCMICAApplication *list = calloc(n + 1, sizeof *list);
    n = 0;
    for (application *a = applications; a; a = a->next) fill_application(&list[n++], a);
    enumerated_applications = list;
    *count = n;
    *out = list;
    pthread_mutex_unlock(&lock);
    return 0;
}

int CCMGetApplicationInfo(int applicationId, CCMICAApplication **out)
{
    pthread_mutex_lock(&lock);
    application *a = applications;
    while (a && a->id != applicationId) a = a->next;
    if (a) {
        *out = calloc(1, sizeof **out);
        fill_application(*out, a);
    }
    pthread_mutex_unlock(&lock);
    return a ? 0 : NOT_FOUND;
}

void CCMFreeICAApplication(int count, CCMICAApplication *applicationInfo)
{
    for (int i = 0; applicationInfo && i < count; i++) free_application_strings(&applicationInfo[i]);
    free(applicationInfo);
}

static int end_one_session(int64_t sessionId, int logoff)
{
    pthread_mutex_lock(&lock);
    session *s = find_session((int)sessionId);
    if (s) end_session(s, logoff);
    pthread_mutex_unlock(&lock);
    return s ? 0 : NOT_FOUND;
}

int CCMDisconnectSession(int64_t sessionId) { return end_one_session(sessionId, 0); }
int CCMLogoffSession(int64_t sessionId) { return end_one_session(sessionId, 1); }

int CCMTerminateApplication(int64_t applicationId)
{
    pthread_mutex_lock(&lock);
    application **p = &applications;
    while (*p && (*p)->id != applicationId) p = &(*p)->next;
    application *a = *p;
    if (a) {
        *p = a->next;
        raise_event(K_APPLICATION, a->session, a->id, APP_TERMINATE, 0, 0, NULL, NULL);
        free_application(a);
    }
    pthread_mutex_unlock(&lock);
    return a ? 0 : NOT_FOUND;
}

int CCMInSessionReconnectNotifyError(int sessionId, const char *info)
{
    pthread_mutex_lock(&lock);
    session *s = find_session(sessionId);
    if (s) {
        free(s->reconnect_error);
        s->reconnect_error = copy_text(info);
        fprintf(stderr, "CCMSDK stand-in: reconnect of session %d failed: %s\n", sessionId, info);
    }
    pthread_mutex_unlock(&lock);
    return s ? 0 : NOT_FOUND;
}

/* A lease launch: the pairs name the resource (CL_RESOURCEKEY), the folder holding its lease file
 * <resource>.lease (CL_CLSYNCFOLDER), the correlation id (CL_CORRELATIONID) and the launch
 * progress box (CL_LAUNCHBOXID); CL_TELEMETRY_LAUNCH asks only whether a launch could be made. */
int CCMLaunchApplicationViaConnectionLeaseW(int count, const NameValuePair *pairs, int64_t *leaseSession)
{
    char *resource = NULL, *folder = NULL, *correlation = NULL;
    int box = 0, telemetry = 0;
    for (int i = 0; i < count; i++) {
        char *name = u8dup(pairs[i].Name), *value = u8dup(pairs[i].Value);
        if (!strcmp(name, "CL_RESOURCEKEY")) { free(resource); resource = value; value = NULL; }
        else if (!strcmp(name, "CL_CLSYNCFOLDER")) { free(folder); folder = value; value = NULL; }
        else if (!strcmp(name, "CL_CORRELATIONID")) { free(correlation); correlation = value; value = NULL; }
        else if (!strcmp(name, "CL_LAUNCHBOXID")) box = atoi(value);
        else if (!strcmp(name, "CL_TELEMETRY_LAUNCH")) telemetry = 1;
        free(name); free(value);
    }
    int leased = 0;
    if (resource && folder) {
        char path[4096];
        snprintf(path, sizeof path, "%s/%s.lease", folder, resource);
        leased = access(path, R_OK) == 0;
    }
    pthread_mutex_lock(&lock);
    lease *l = calloc(1, sizeof *l);
    l->id = next_lease++;
    l->next = leases;
    leases = l;
    *leaseSession = l->id;
    int id = (int)l->id;
    if (!resource || !folder || !correlation)
        raise_event(K_LEASE, id, 0, box, PARAMETER_MISSING, CL_MISSING_PARAMETER, resource, correlation);
    else if (telemetry)
        raise_event(K_LEASE, id, 0, box, leased ? 0 : NO_LEASEFILE_PRESENT, leased ? CL_TELEMETRY_SUCCEEDED : CL_TELEMETRY_FAILED, resource, correlation);
    else if (!leased)
        raise_event(K_LEASE, id, 0, box, NO_LEASEFILE_PRESENT, CL_LAUNCH_FAILED, resource, correlation);
    else {
        session *s = new_session(copy_text(resource), copy_text("lease"), NULL);
        new_application(s, resource, NULL);
        l->session = s->id;
        raise_event(K_LEASE, id, s->id, box, 0, CL_VSR_ALLOW, resource, correlation);
    }
    pthread_mutex_unlock(&lock);
    free(resource); free(folder); free(correlation);
    return 0;
}

int CCMTerminateConnectionLeaseSession(int64_t leaseSession)
{
    pthread_mutex_lock(&lock);
    lease **p = &leases;
    while (*p && (*p)->id != leaseSession) p = &(*p)->next;
    lease *l = *p;
    if (l) {
        *p = l->next;
        session *s = find_session(l->session);
        if (s) end_session(s, 1);
        free(l);
    }
    pthread_mutex_unlock(&lock);
    return l ? 0 : NOT_FOUND;
}

int CCMDisconnectAllSessions(void) { return end_sessions(NULL, NULL, 0); }
int CCMDisconnectUserSessions(const char *user, const char *domain) { return end_sessions(user ? user : "", domain, 0); }
int CCMLogoffAllSessions(void) { return end_sessions(NULL, NULL, 1); }
/* The host ends every session when it exits. */
int CCMExit(void) { return end_sessions(NULL, NULL, 1); }

unsigned int CCMGetNumberOfActiveSessions(void)
{
    unsigned int n = 0;
    pthread_mutex_lock(&lock);
    for (session *s = sessions; s; s = s->next) n++;
    pthread_mutex_unlock(&lock);
    return n;
}

int CCMSetSessionAttributes(int sessionId, const char16_t *deviceId, const char16_t *transactionId, const char16_t *accessToken, const char16_t *nonce)
{
    const char16_t *values[ATTRIBUTES] = { deviceId, transactionId, accessToken, nonce };
    pthread_mutex_lock(&lock);
    session *s = find_session(sessionId);
    for (int i = 0; s && i < ATTRIBUTES; i++) {
        free(s->attributes[i]);
        s->attributes[i] = u16copy(values[i]);
    }
    pthread_mutex_unlock(&lock);
    return s ? 0 : NOT_FOUND;
}

/* The arrays stay the stand-in's until the next call. */
int CCMGetSessionAttributes(int sessionId, int *count, char16_t ***names, char16_t ***values)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; attribute_name_array && i < ATTRIBUTES; i++) { free(attribute_name_array[i]); free(attribute_value_array[i]); }
    free(attribute_name_array); free(attribute_value_array);
    attribute_name_array = attribute_value_array = NULL;
    *count = 0;
    *names = *values = NULL;
    session *s = find_session(sessionId);
    if (s) {
        attribute_name_array = calloc(ATTRIBUTES, sizeof(char16_t *));
        attribute_value_array = calloc(ATTRIBUTES, sizeof(char16_t *));
        for (int i = 0; i < ATTRIBUTES; i++) {
            attribute_name_array[i] = u16dup(attribute_names[i]);
            attribute_value_array[i] = u16copy(s->attributes[i]);
        }
        *count = ATTRIBUTES;
        *names = attribute_name_array;
        *values = attribute_value_array;
    }
    pthread_mutex_unlock(&lock);
    return s ? 0 : NOT_FOUND;
}

/* Plays the host telling of a state of a running session, such as BeginSessionReconnect (30)
 * when the network drops. */
int CCMRaiseSessionStateEvent(int sessionId, int eventId)
{
    pthread_mutex_lock(&lock);
    session *s = find_session(sessionId);
    if (s) raise_event(K_SESSION, sessionId, eventId, 0, 0, 0, NULL, NULL);
    pthread_mutex_unlock(&lock);
    return s ? 0 : NOT_FOUND;
}
