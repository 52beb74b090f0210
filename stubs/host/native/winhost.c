/* Stand-in for the Win32 DLLs the agent P/Invokes (kernel32, user32, gdi32, cryptui, shell32,
 * netapi32): the functions the agent reaches, with the signatures of NativeMethods.cs, doing the work
 * on this machine (X server in $DISPLAY, the host launcher, the resolver). Strings are UTF-16 as on
 * Windows (wchar_t here is 4 bytes, so they are converted by hand). Also the X11 window lookup the
 * host uses for Process.MainWindowTitle/MainWindowHandle. Loads libX11/libXss with dlopen, so no
 * -dev package is needed to build it. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <netdb.h>
#include <pthread.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int BOOL;
typedef uint32_t DWORD;
extern char **environ;

#define ERROR_INVALID_PARAMETER 87

/* ---- UTF-16 <-> UTF-8 ---- */
static char *utf8(const WCHAR *s)
{
    if (!s) return NULL;
    size_t n = 0;
    while (s[n]) n++;
    char *o = malloc(n * 3 + 1), *p = o;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return o;
}

static WCHAR *utf16(const char *s)
{
    size_t n = strlen(s);
    WCHAR *o = malloc((n + 1) * sizeof(WCHAR)), *p = o;
    const unsigned char *u = (const unsigned char *)s;
    while (*u) {
        uint32_t c = *u++;
        if (c >= 0xF0) { c = (c & 7) << 18 | (u[0] & 63) << 12 | (u[1] & 63) << 6 | (u[2] & 63); u += 3; }
        else if (c >= 0xE0) { c = (c & 15) << 12 | (u[0] & 63) << 6 | (u[1] & 63); u += 2; }
        else if (c >= 0xC0) { c = (c & 31) << 6 | (u[0] & 63); u += 1; }
        if (c >= 0x10000) { c -= 0x10000; *p++ = 0xD800 | c >> 10; *p++ = 0xDC00 | (c & 0x3FF); }
        else *p++ = c;
    }
    *p = 0;
    return o;
}

/* ---- kernel32: AttachConsole. The program's stdout/stderr are already the terminal's. ---- */
BOOL AttachConsole(int dwProcessId) { (void)dwProcessId; return 1; }

/* ---- X11, loaded on first use ---- */
typedef unsigned long XID;
typedef struct {
    int x, y, width, height, border_width, depth;
    void *visual;
    XID root;
    int class_, bit_gravity, win_gravity, backing_store;
    unsigned long backing_planes, backing_pixel;
    int save_under;
    XID colormap;
    int map_installed, map_state;
    long all_event_masks, your_event_mask, do_not_propagate_mask;
    int override_redirect;
    void *screen;
} XWindowAttributes;
typedef struct { XID window; int state, kind; unsigned long til_or_since, idle, event_mask; } XScreenSaverInfo;

static struct {
    void *dpy;
    void *(*OpenDisplay)(const char *);
    XID (*DefaultRootWindow)(void *);
    XID (*InternAtom)(void *, const char *, int);
    int (*GetWindowProperty)(void *, XID, XID, long, long, int, XID, XID *, int *, unsigned long *, unsigned long *, unsigned char **);
    int (*QueryTree)(void *, XID, XID *, XID *, XID **, unsigned int *);
    int (*GetWindowAttributes)(void *, XID, XWindowAttributes *);
    int (*Free)(void *);
    void *(*SetErrorHandler)(void *);
    int (*ChangeProperty)(void *, XID, XID, XID, int, int, const unsigned char *, int);
    int (*Sync)(void *, int);
    int (*SSQueryExtension)(void *, int *, int *);
    int (*SSQueryInfo)(void *, XID, XScreenSaverInfo *);
} X;
static pthread_mutex_t xlock = PTHREAD_MUTEX_INITIALIZER;

static int x_open(void)
{
    if (X.dpy) return 1;
    void *h = dlopen("libX11.so.6", RTLD_NOW | RTLD_GLOBAL);
    if (!h) return 0;
    X.OpenDisplay = dlsym(h, "XOpenDisplay");
    X.DefaultRootWindow = dlsym(h, "XDefaultRootWindow");
    X.InternAtom = dlsym(h, "XInternAtom");
    X.GetWindowProperty = dlsym(h, "XGetWindowProperty");
    X.QueryTree = dlsym(h, "XQueryTree");
    X.GetWindowAttributes = dlsym(h, "XGetWindowAttributes");
    X.Free = dlsym(h, "XFree");
    X.SetErrorHandler = dlsym(h, "XSetErrorHandler");
    X.ChangeProperty = dlsym(h, "XChangeProperty");
    X.Sync = dlsym(h, "XSync");
    void *ss = dlopen("libXss.so.1", RTLD_NOW);
    if (ss) {
        X.SSQueryExtension = dlsym(ss, "XScreenSaverQueryExtension");
        X.SSQueryInfo = dlsym(ss, "XScreenSaverQueryInfo");
    }
    X.dpy = X.OpenDisplay(NULL);
    return X.dpy != NULL;
}

/* ---- user32: GetLastInputInfo. dwTime is in Environment.TickCount's clock, which under Mono is
 * CLOCK_MONOTONIC in ms; the last input is now minus the X server's idle time. ---- */
typedef struct { DWORD cbSize; DWORD dwTime; } LASTINPUTINFO;

BOOL GetLastInputInfo(LASTINPUTINFO *plii)
{
    if (!plii || plii->cbSize != sizeof(LASTINPUTINFO)) { errno = ERROR_INVALID_PARAMETER; return 0; }
    pthread_mutex_lock(&xlock);
    XScreenSaverInfo info = {0};
    int ev, er, ok = x_open() && X.SSQueryExtension && X.SSQueryExtension(X.dpy, &ev, &er)
                     && X.SSQueryInfo(X.dpy, X.DefaultRootWindow(X.dpy), &info);
    pthread_mutex_unlock(&xlock);
    if (!ok) { errno = ERROR_INVALID_PARAMETER; return 0; }
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    uint64_t now = (uint64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
    plii->dwTime = (DWORD)(now - info.idle);
    return 1;
}

/* ---- gdi32: AddFontMemResourceEx. The font is kept for the process; the handle is its copy. ---- */
void *AddFontMemResourceEx(const void *pbFont, DWORD cbFont, void *pdv, DWORD *pcFonts)
{
    (void)pdv;
    if (!pbFont || !cbFont || !pcFonts) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    void *copy = malloc(cbFont);
    memcpy(copy, pbFont, cbFont);
    *pcFonts = 1;
    /* as on Windows, the process's text output finds the font by its family name: fontconfig gets a file of it */
    char path[] = "/tmp/winhost-font-XXXXXX";
    int fd = mkstemp(path);
    void *fc = dlopen("libfontconfig.so.1", RTLD_NOW);
    int (*add)(void *, const char *) = fc ? (int (*)(void *, const char *))dlsym(fc, "FcConfigAppFontAddFile") : NULL;
    if (fd >= 0 && write(fd, pbFont, cbFont) == (ssize_t)cbFont && add) add(NULL, path);
    if (fd >= 0) close(fd);
    return copy;
}

/* ---- cryptui: CryptUIDlgViewCertificate. Checks the struct as Windows does; the viewer has no
 * window here, nothing can be changed in it. ---- */
typedef struct {
    DWORD dwSize; void *hwndParent; DWORD dwFlags; const WCHAR *szTitle; const void *pCertContext;
    const char **rgszPurposes; DWORD cPurposes; const void *pCryptProviderData;
    BOOL fpCryptProviderDataTrustedUsage; DWORD idxSigner, idxCert; BOOL fCounterSigner;
    DWORD idxCounterSigner, cStores; void **rghStores; DWORD cPropSheetPages; const void *rgPropSheetPages;
    DWORD nStartPage;
} CRYPTUI_VIEWCERTIFICATE_STRUCTW;

BOOL CryptUIDlgViewCertificate(const CRYPTUI_VIEWCERTIFICATE_STRUCTW *p, BOOL *pfPropertiesChanged)
{
    if (!p || p->dwSize != sizeof(*p) || !p->pCertContext) { errno = ERROR_INVALID_PARAMETER; return 0; }
    if (pfPropertiesChanged) *pfPropertiesChanged = 0;
    return 1;
}

/* ---- shell32: ShellExecuteEx. Hands the request to the host (WinHost.exe --shellexec), which
 * resolves it as the Windows shell does and starts it; a managed exe runs under the host. ---- */
typedef struct {
    DWORD cbSize; uint32_t fMask; void *hwnd; const WCHAR *lpVerb, *lpFile, *lpParameters, *lpDirectory;
    int nShow; void *hInstApp; void *lpIDList; const WCHAR *lpClass; void *hkeyClass; DWORD dwHotKey;
    void *hIcon; void *hProcess;
} SHELLEXECUTEINFOW;

BOOL ShellExecuteExW(SHELLEXECUTEINFOW *e)
{
    if (!e || e->cbSize != sizeof(*e) || !e->lpFile) { errno = ERROR_INVALID_PARAMETER; return 0; }
    const char *mono = getenv("WINHOST_MONO"), *host = getenv("WINHOST_EXE");
    if (!mono || !host) { errno = 2; return 0; }
    char *file = utf8(e->lpFile), *params = utf8(e->lpParameters), *dir = utf8(e->lpDirectory);
    char *argv[] = { (char *)mono, (char *)host, "--shellexec", file, params ? params : "", dir ? dir : "", NULL };
    pid_t pid;
    int st = 0, rc = posix_spawn(&pid, mono, NULL, NULL, argv, environ);
    if (rc == 0) while (waitpid(pid, &st, 0) < 0 && errno == EINTR) {}
    free(file); free(params); free(dir);
    int code = rc ? 2 : WIFEXITED(st) ? WEXITSTATUS(st) : 5;
    e->hInstApp = (void *)(intptr_t)(code ? 2 : 42);
    if (code) { errno = code; return 0; }
    return 1;
}
BOOL ShellExecuteEx(SHELLEXECUTEINFOW *e) { return ShellExecuteExW(e); }

/* ---- netapi32: NetGetJoinInformation / NetApiBufferFree. The machine's DNS domain. ---- */
enum { NetSetupUnknownStatus, NetSetupUnjoined, NetSetupWorkgroupName, NetSetupDomainName };

int NetGetJoinInformation(const WCHAR *server, WCHAR **name, int *status)
{
    if (server && server[0]) return 53; /* ERROR_BAD_NETPATH: only the local machine is known */
    char host[256] = "", *dot;
    gethostname(host, sizeof host - 1);
    const char *domain = NULL;
    struct addrinfo hints = { .ai_flags = AI_CANONNAME }, *ai = NULL;
    if ((dot = strchr(host, '.')) && dot[1]) domain = dot + 1;
    else if (getaddrinfo(host, NULL, &hints, &ai) == 0 && ai->ai_canonname
             && (dot = strchr(ai->ai_canonname, '.')) && dot[1]) domain = dot + 1;
    *name = utf16(domain ? domain : "WORKGROUP");
    *status = domain ? NetSetupDomainName : NetSetupWorkgroupName;
    if (ai) freeaddrinfo(ai);
    return 0;
}

int NetApiBufferFree(void *buffer) { free(buffer); return 0; }

/* ---- for the host: the top-level X11 window of a process (by _NET_WM_PID) and its title ---- */
static unsigned char *prop(XID w, XID atom, XID type, unsigned long *n)
{
    XID at; int fmt; unsigned long after; unsigned char *data = NULL;
    if (X.GetWindowProperty(X.dpy, w, atom, 0, 65536, 0, type, &at, &fmt, n, &after, &data) != 0 || !data) return NULL;
    if (*n == 0) { X.Free(data); return NULL; }
    return data;
}

static XID search(XID w, int pid, int depth, char *title, int cap, XID atoms[4])
{
    unsigned long n;
    unsigned char *p = prop(w, atoms[0], 6 /* CARDINAL */, &n);
    if (p) {
        long wpid = *(long *)p;
        X.Free(p);
        XWindowAttributes wa;
        if (wpid == pid && X.GetWindowAttributes(X.dpy, w, &wa) && wa.map_state == 2 /* IsViewable */) {
            unsigned char *t = prop(w, atoms[1], atoms[2], &n);
            if (!t) t = prop(w, 39 /* WM_NAME */, 0 /* AnyPropertyType */, &n);
            if (t) {
                if (title && cap > 0) { strncpy(title, (char *)t, cap - 1); title[cap - 1] = 0; }
                X.Free(t);
                return w;
            }
        }
    }
    if (depth <= 0) return 0;
    XID root, parent, *kids = NULL, found = 0;
    unsigned int nk = 0;
    if (!X.QueryTree(X.dpy, w, &root, &parent, &kids, &nk)) return 0;
    for (unsigned int i = 0; i < nk && !found; i++) found = search(kids[i], pid, depth - 1, title, cap, atoms);
    if (kids) X.Free(kids);
    return found;
}

static int ignore_error(void *dpy, void *ev) { (void)dpy; (void)ev; return 0; }

long winhost_main_window(int pid, char *title, int cap)
{
    if (title && cap > 0) title[0] = 0;
    pthread_mutex_lock(&xlock);
    XID found = 0;
    if (x_open()) {
        /* a window may go away while it is looked at: that error is ignored, not fatal */
        void *old = X.SetErrorHandler(ignore_error);
        XID atoms[4] = { X.InternAtom(X.dpy, "_NET_WM_PID", 0), X.InternAtom(X.dpy, "_NET_WM_NAME", 0),
                         X.InternAtom(X.dpy, "UTF8_STRING", 0), X.InternAtom(X.dpy, "_NET_CLIENT_LIST", 0) };
        XID root = X.DefaultRootWindow(X.dpy);
        unsigned long n = 0;
        XID *list = (XID *)prop(root, atoms[3], 33 /* WINDOW */, &n);
        if (list) {
            for (unsigned long i = 0; i < n && !found; i++) found = search(list[i], pid, 0, title, cap, atoms);
            X.Free(list);
        }
        if (!found) found = search(root, pid, 3, title, cap, atoms);
        X.SetErrorHandler(old);
    }
    pthread_mutex_unlock(&xlock);
    return (long)found;
}

/* For the host: marks the top-level X11 window holding `window` as this process's (_NET_WM_PID), as
 * Windows knows the process of every window; Mono's Windows Forms does not set it. */
int winhost_tag_window(long window, int pid)
{
    int ok = 0;
    pthread_mutex_lock(&xlock);
    if (x_open() && window) {
        void *old = X.SetErrorHandler(ignore_error);
        XID w = (XID)window, root = 0, parent = 0, *kids = NULL;
        unsigned int n;
        while (X.QueryTree(X.dpy, w, &root, &parent, &kids, &n)) {
            if (kids) X.Free(kids);
            kids = NULL;
            if (!parent || parent == root) { ok = 1; break; }
            w = parent;
        }
        if (ok) {
            long v = pid;
            X.ChangeProperty(X.dpy, w, X.InternAtom(X.dpy, "_NET_WM_PID", 0), 6 /* CARDINAL */, 32, 0 /* Replace */, (unsigned char *)&v, 1);
            X.Sync(X.dpy, 0); /* errors arrive while they are ignored */
        }
        X.SetErrorHandler(old);
    }
    pthread_mutex_unlock(&xlock);
    return ok;
}
