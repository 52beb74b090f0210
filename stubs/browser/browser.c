/* Stand-in for a web browser as the agent sees it: a native process under the browser's name (the
 * name Mono reports is that of the executable file) with a top-level X11 window titled as given,
 * marked with _NET_WM_PID so the host's Process.MainWindowTitle finds it. Prints the window's id once
 * it is shown, then runs until killed.
 * Loads libX11 with dlopen, so no -dev package is needed. Built and started by run.sh. */
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

typedef unsigned long XID;

int main(int argc, char **argv)
{
    void *x = dlopen("libX11.so.6", RTLD_NOW);
    if (argc != 2 || !x) { fprintf(stderr, "usage: NAME TITLE (with libX11.so.6 and $DISPLAY)\n"); return 2; }
    void *(*open)(const char *) = dlsym(x, "XOpenDisplay");
    XID (*root)(void *) = dlsym(x, "XDefaultRootWindow");
    XID (*create)(void *, XID, int, int, unsigned, unsigned, unsigned, unsigned long, unsigned long) = dlsym(x, "XCreateSimpleWindow");
    XID (*atom)(void *, const char *, int) = dlsym(x, "XInternAtom");
    int (*change)(void *, XID, XID, XID, int, int, const void *, int) = dlsym(x, "XChangeProperty");
    int (*store)(void *, XID, const char *) = dlsym(x, "XStoreName");
    int (*map)(void *, XID) = dlsym(x, "XMapWindow");
    int (*sync)(void *, int) = dlsym(x, "XSync");
    int (*next)(void *, void *) = dlsym(x, "XNextEvent");
    void *dpy = open(NULL);
    if (!dpy) { fprintf(stderr, "cannot open display\n"); return 1; }
    XID w = create(dpy, root(dpy), 0, 0, 640, 480, 0, 0, 0xffffff);
    long pid = getpid();
    store(dpy, w, argv[1]);
    change(dpy, w, atom(dpy, "_NET_WM_NAME", 0), atom(dpy, "UTF8_STRING", 0), 8, 0, argv[1], (int)strlen(argv[1]));
    change(dpy, w, atom(dpy, "_NET_WM_PID", 0), 6 /* CARDINAL */, 32, 0, &pid, 1);
    map(dpy, w);
    sync(dpy, 0);
    printf("0x%lx\n", w);
    fflush(stdout);
    long event[24];
    for (;;) next(dpy, event);
}
