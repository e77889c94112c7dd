/* STAND-IN for the Windows WLAN service (wlanapi.dll), its Wi-Fi adapters and the university's
   RADIUS server. Built as libwlanapi.so, which Mono loads for DllImport("wlanapi.dll"), it exports
   the functions that WlanClient imports. It reads the folder that WLANAPI_STUB names at each call:
     interfaces  a GUID and a description a line: the Wi-Fi adapters
     visible     an SSID a line: the networks in range
     accounts    a username, a space and a password a line: what the RADIUS stand-in
                 accepts; without this file a connect gets no answer at all
   Profiles and their EAP user data are kept per adapter for the life of the process. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef void (*CALLBACK)(void *data, void *context);
typedef struct { DWORD length; uint8_t ssid[32]; } SSID;
typedef struct { GUID guid; WCHAR description[256]; int32_t state; } INTERFACE_INFO;
typedef struct { DWORD count, index; INTERFACE_INFO items[]; } INTERFACE_LIST;
typedef struct {
    WCHAR profile[256]; SSID ssid; int32_t bss_type; DWORD bssids; int32_t connectable; DWORD not_connectable_reason;
    DWORD phy_count; int32_t phy[8]; int32_t more_phy; DWORD quality; int32_t security; int32_t auth, cipher; DWORD flags, reserved;
} NETWORK;
typedef struct { DWORD count, index; NETWORK items[]; } NETWORK_LIST;
typedef struct { int32_t mode; const WCHAR *profile; void *ssid, *bssids; int32_t bss_type; DWORD flags; } CONNECT_PARAMS;
typedef struct { DWORD source, code; GUID guid; DWORD size; void *data; } NOTIFICATION;
typedef struct { int32_t mode; WCHAR profile[256]; SSID ssid; int32_t bss_type; int32_t security; DWORD reason, flags; WCHAR xml[1]; } CONNECTION_DATA;
typedef struct { int32_t status; DWORD reason, error; } ONEX_RESULT;

enum { ERROR_INVALID_HANDLE = 6, ERROR_ALREADY_EXISTS = 183, ERROR_SERVICE_NOT_ACTIVE = 1062, ERROR_NOT_FOUND = 1168, ERROR_BAD_PROFILE = 1206 };
enum { SOURCE_ONEX = 0x4, SOURCE_ACM = 0x8 };
enum { ACM_SCAN_COMPLETE = 7, ACM_CONNECTION_COMPLETE = 10, ACM_CONNECTION_ATTEMPT_FAIL = 11, ONEX_RESULT_UPDATE = 1 };
enum { STATE_CONNECTED = 1, STATE_DISCONNECTED = 4, ONEX_AUTH_SUCCESS = 3, ONEX_AUTH_FAILURE = 4 };
enum { REASON_NOT_VISIBLE = 0x28002, REASON_EAP_FAILURE_RECEIVED = 0x50005 };

#define MAX_LINES 32
#define MAX_PROFILES 64
#define MAX_CLIENTS 16

struct profile { int used; GUID guid; char name[256]; char *xml, *eap; };
struct client { int open; DWORD sources; CALLBACK callback; void *context; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct profile profiles[MAX_PROFILES];
static struct client clients[MAX_CLIENTS];
static GUID connected[MAX_LINES];
static int connected_count;

/* ---------------------------------------------------------------- files and text */

/* Reads the lines of one file of the WLANAPI_STUB folder; -1 when the file is missing. */
static int read_lines(const char *name, char lines[MAX_LINES][512])
{
    char path[1024];
    const char *dir = getenv("WLANAPI_STUB");
    snprintf(path, sizeof path, "%s/%s", dir ? dir : ".", name);
    FILE *f = fopen(path, "r");
    if (!f) return -1;
    int n = 0;
    while (n < MAX_LINES && fgets(lines[n], 512, f)) {
        lines[n][strcspn(lines[n], "\r\n")] = 0;
        if (lines[n][0]) n++;
    }
    fclose(f);
    return n;
}

/* UTF-16 (the Basic Multilingual Plane) to a new UTF-8 string. */
static char *utf8(const WCHAR *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return s;
}

/* UTF-8 to UTF-16 (the Basic Multilingual Plane), at most max - 1 characters. */
static void utf16(WCHAR *w, const char *s, int max)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p && n < max - 1) {
        uint32_t c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p++; }
        w[n++] = c;
    }
    w[n] = 0;
}

/* The text of the first <tag> after 'after' (or from the start), with XML's five entities undone. */
static int element(const char *xml, const char *after, const char *tag, char *out, size_t size)
{
    char open[64], close[64];
    snprintf(open, sizeof open, "<%s>", tag);
    snprintf(close, sizeof close, "</%s>", tag);
    const char *a = after ? strstr(xml, after) : xml;
    const char *b = a ? strstr(a, open) : NULL;
    const char *e = b ? strstr(b, close) : NULL;
    if (!e) return 0;
    static const char *entities[][2] = { {"&lt;", "<"}, {"&gt;", ">"}, {"&quot;", "\""}, {"&apos;", "'"}, {"&amp;", "&"} };
    size_t n = 0;
    for (const char *p = b + strlen(open); p < e && n + 1 < size; ) {
        size_t k = 0;
        while (k < 5 && strncmp(p, entities[k][0], strlen(entities[k][0]))) k++;
        if (k < 5) { out[n++] = entities[k][1][0]; p += strlen(entities[k][0]); }
        else out[n++] = *p++;
    }
    out[n] = 0;
    return 1;
}

static struct profile *find_profile(const GUID *guid, const char *name)
{
    for (int i = 0; i < MAX_PROFILES; i++)
        if (profiles[i].used && !memcmp(&profiles[i].guid, guid, sizeof(GUID)) && !strcmp(profiles[i].name, name)) return &profiles[i];
    return NULL;
}

static int is_visible(const char *ssid)
{
    char lines[MAX_LINES][512];
    int n = read_lines("visible", lines);
    for (int i = 0; i < n; i++) if (!strcmp(lines[i], ssid)) return 1;
    return 0;
}

/* Hands a notification to every open client that registered for its source. */
static void notify(const GUID *guid, DWORD source, DWORD code, void *data, DWORD size)
{
    NOTIFICATION n = { source, code, *guid, size, data };
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_CLIENTS; i++)
        if (clients[i].open && clients[i].callback && (clients[i].sources & source))
            clients[i].callback(&n, clients[i].context);
    pthread_mutex_unlock(&lock);
}

static struct client *client_of(void *handle)
{
    intptr_t i = (intptr_t)handle - 1;
    return i >= 0 && i < MAX_CLIENTS && clients[i].open ? &clients[i] : NULL;
}

/* ---------------------------------------------------------------- the service's threads */

struct job { GUID guid; char profile[256]; };

static void *scan_thread(void *arg)
{
    struct job *job = arg;
    usleep(200 * 1000);
    notify(&job->guid, SOURCE_ACM, ACM_SCAN_COMPLETE, NULL, 0);
    free(job);
    return NULL;
}

/* Associates and lets the RADIUS stand-in check the credentials saved on the profile. */
static void *connect_thread(void *arg)
{
    struct job *job = arg;
    char accounts[MAX_LINES][512], ssid[33] = "", user[256] = "", pass[256] = "";
    usleep(300 * 1000);
    int account_count = read_lines("accounts", accounts);
    pthread_mutex_lock(&lock);
    struct profile *p = find_profile(&job->guid, job->profile);
    int has_profile = p != NULL;
    if (p && p->eap) {
        element(p->eap, NULL, "Username", user, sizeof user);
        element(p->eap, NULL, "Password", pass, sizeof pass);
    }
    if (p) element(p->xml, "<SSID>", "name", ssid, sizeof ssid);
    pthread_mutex_unlock(&lock);
    if (account_count < 0 || !has_profile) { free(job); return NULL; }

    CONNECTION_DATA data;
    memset(&data, 0, sizeof data);
    utf16(data.profile, job->profile, 256);
    data.ssid.length = strlen(ssid);
    memcpy(data.ssid.ssid, ssid, data.ssid.length);
    data.bss_type = 1;
    data.security = 1;
    if (!is_visible(ssid)) {
        data.reason = REASON_NOT_VISIBLE;
        notify(&job->guid, SOURCE_ACM, ACM_CONNECTION_ATTEMPT_FAIL, &data, sizeof data);
        free(job);
        return NULL;
    }
    int accepted = 0;
    for (int i = 0; i < account_count && user[0]; i++) {
        char *space = strchr(accounts[i], ' ');
        if (space && (size_t)(space - accounts[i]) == strlen(user) && !strncmp(accounts[i], user, strlen(user)) && !strcmp(space + 1, pass))
            accepted = 1;
    }
    ONEX_RESULT onex = { accepted ? ONEX_AUTH_SUCCESS : ONEX_AUTH_FAILURE, accepted ? 0 : REASON_EAP_FAILURE_RECEIVED, 0 };
    notify(&job->guid, SOURCE_ONEX, ONEX_RESULT_UPDATE, &onex, sizeof onex);
    if (accepted) {
        pthread_mutex_lock(&lock);
        if (connected_count < MAX_LINES) connected[connected_count++] = job->guid;
        pthread_mutex_unlock(&lock);
    }
    data.reason = onex.reason;
    notify(&job->guid, SOURCE_ACM, ACM_CONNECTION_COMPLETE, &data, sizeof data);
    free(job);
    return NULL;
}

static void start(void *(*fn)(void *), const GUID *guid, const char *profile)
{
    struct job *job = calloc(1, sizeof *job);
    pthread_t t;
    job->guid = *guid;
    if (profile) snprintf(job->profile, sizeof job->profile, "%s", profile);
    pthread_create(&t, NULL, fn, job);
    pthread_detach(t);
}

/* ---------------------------------------------------------------- exported functions */

DWORD WlanOpenHandle(DWORD version, void *reserved, DWORD *negotiated, void **handle)
{
    const char *dir = getenv("WLANAPI_STUB");
    *handle = NULL;
    if (!dir || access(dir, R_OK) != 0) return ERROR_SERVICE_NOT_ACTIVE;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_CLIENTS; i++)
        if (!clients[i].open) {
            memset(&clients[i], 0, sizeof clients[i]);
            clients[i].open = 1;
            *handle = (void *)(intptr_t)(i + 1);
            break;
        }
    pthread_mutex_unlock(&lock);
    *negotiated = 2;
    return *handle ? 0 : ERROR_SERVICE_NOT_ACTIVE;
}

DWORD WlanCloseHandle(void *handle, void *reserved)
{
    pthread_mutex_lock(&lock);
    struct client *c = client_of(handle);
    if (c) c->open = 0;
    pthread_mutex_unlock(&lock);
    return c ? 0 : ERROR_INVALID_HANDLE;
}

DWORD WlanRegisterNotification(void *handle, DWORD sources, int ignore_duplicate, CALLBACK callback, void *context, void *reserved, DWORD *previous)
{
    pthread_mutex_lock(&lock);
    struct client *c = client_of(handle);
    if (c) {
        if (previous) *previous = c->sources;
        c->sources = sources;
        c->callback = callback;
        c->context = context;
    }
    pthread_mutex_unlock(&lock);
    return c ? 0 : ERROR_INVALID_HANDLE;
}

void WlanFreeMemory(void *memory)
{
    free(memory);
}

DWORD WlanEnumInterfaces(void *handle, void *reserved, INTERFACE_LIST **list)
{
    char lines[MAX_LINES][512];
    int n = read_lines("interfaces", lines);
    if (n < 0) n = 0;
    INTERFACE_LIST *l = calloc(1, sizeof *l + n * sizeof(INTERFACE_INFO));
    for (int i = 0; i < n; i++) {
        GUID *g = &l->items[l->count].guid;
        uint8_t *d = g->d4;
        int used = 0;
        if (sscanf(lines[i], "%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx %n", &g->d1, &g->d2, &g->d3,
                   &d[0], &d[1], &d[2], &d[3], &d[4], &d[5], &d[6], &d[7], &used) < 11) continue;
        utf16(l->items[l->count].description, lines[i] + used, 256);
        l->items[l->count].state = STATE_DISCONNECTED;
        pthread_mutex_lock(&lock);
        for (int k = 0; k < connected_count; k++)
            if (!memcmp(&connected[k], g, sizeof(GUID))) l->items[l->count].state = STATE_CONNECTED;
        pthread_mutex_unlock(&lock);
        l->count++;
    }
    *list = l;
    return 0;
}

DWORD WlanSetProfile(void *handle, const GUID *guid, DWORD flags, const WCHAR *xml, const WCHAR *security, int overwrite, void *reserved, DWORD *reason)
{
    char name[256];
    char *text = utf8(xml);
    *reason = 0;
    if (!element(text, NULL, "name", name, sizeof name)) { free(text); return ERROR_BAD_PROFILE; }
    pthread_mutex_lock(&lock);
    struct profile *p = find_profile(guid, name);
    DWORD rc = 0;
    if (p && !overwrite) rc = ERROR_ALREADY_EXISTS;
    for (int i = 0; !p && i < MAX_PROFILES; i++)
        if (!profiles[i].used) p = &profiles[i];
    if (!p) rc = ERROR_NOT_FOUND;
    if (rc == 0) {
        free(p->xml);
        free(p->eap);
        p->used = 1;
        p->guid = *guid;
        strcpy(p->name, name);
        p->xml = text;
        p->eap = NULL;
    }
    else free(text);
    pthread_mutex_unlock(&lock);
    return rc;
}

DWORD WlanDeleteProfile(void *handle, const GUID *guid, const WCHAR *name, void *reserved)
{
    char *n = utf8(name);
    pthread_mutex_lock(&lock);
    struct profile *p = find_profile(guid, n);
    if (p) p->used = 0;
    pthread_mutex_unlock(&lock);
    free(n);
    return p ? 0 : ERROR_NOT_FOUND;
}

DWORD WlanSetProfileEapXmlUserData(void *handle, const GUID *guid, const WCHAR *name, DWORD flags, const WCHAR *eap, void *reserved)
{
    char *n = utf8(name);
    pthread_mutex_lock(&lock);
    struct profile *p = find_profile(guid, n);
    if (p) {
        free(p->eap);
        p->eap = utf8(eap);
    }
    pthread_mutex_unlock(&lock);
    free(n);
    return p ? 0 : ERROR_NOT_FOUND;
}

DWORD WlanScan(void *handle, const GUID *guid, const void *ssid, const void *ie, void *reserved)
{
    if (!client_of(handle)) return ERROR_INVALID_HANDLE;
    start(scan_thread, guid, NULL);
    return 0;
}

DWORD WlanGetAvailableNetworkList(void *handle, const GUID *guid, DWORD flags, void *reserved, NETWORK_LIST **list)
{
    char lines[MAX_LINES][512];
    int n = read_lines("visible", lines);
    if (n < 0) n = 0;
    NETWORK_LIST *l = calloc(1, sizeof *l + n * sizeof(NETWORK));
    for (int i = 0; i < n; i++) {
        NETWORK *w = &l->items[l->count++];
        w->ssid.length = strlen(lines[i]) < 32 ? strlen(lines[i]) : 32;
        memcpy(w->ssid.ssid, lines[i], w->ssid.length);
        w->bss_type = 1;
        w->bssids = 1;
        w->connectable = 1;
        w->security = 1;
    }
    *list = l;
    return 0;
}

DWORD WlanConnect(void *handle, const GUID *guid, const CONNECT_PARAMS *params, void *reserved)
{
    char *name = utf8(params->profile);
    pthread_mutex_lock(&lock);
    int found = find_profile(guid, name) != NULL;
    pthread_mutex_unlock(&lock);
    if (found) start(connect_thread, guid, name);
    free(name);
    return found ? 0 : ERROR_NOT_FOUND;
}

DWORD WlanReasonCodeToString(DWORD reason, DWORD size, WCHAR *buffer, void *reserved)
{
    char text[128];
    switch (reason) {
    case 0: strcpy(text, "The operation was successful."); break;
    case REASON_NOT_VISIBLE: strcpy(text, "The network is not visible."); break;
    case REASON_EAP_FAILURE_RECEIVED: strcpy(text, "The authentication server sent an EAP failure."); break;
    default: snprintf(text, sizeof text, "Reason code 0x%X.", reason);
    }
    utf16(buffer, text, size);
    return 0;
}
