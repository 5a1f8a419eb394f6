/* Stand-in for Windows under Mono on Linux: the user32, gdi32, dwmapi and kernel32 functions that
   Win32 declares (Vetrino.exe.config maps those DLLs here), done over the X display, plus Albero
   for the UI Automation stand-in. A Mono hwnd is an X window. */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>

typedef intptr_t (*HookProc)(int, intptr_t, void *);
typedef int (*EnumProc)(Window, void *);
typedef void (*Nodo)(Window, const char *, int, int, int, int);
int GdipCreateBitmapFromScan0(int, int, int, int, void *, void **);
int GdipDrawImageRectI(void *, void *, int, int, int, int);
int GdipGetDC(void *, void **), GdipReleaseDC(void *, void *), GdipDisposeImage(void *);

static Display *d;
static Window root;
static pthread_mutex_t m = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static int errore, (*prima)(Display *, XErrorEvent *);
static HookProc gancio;
static struct { Window w; int id, code; unsigned mods; } tasti[16];
static int ntasti, giro;
static Display *X(void);
#define L pthread_mutex_lock(&m); X()
#define U pthread_mutex_unlock(&m)

/* Errors on this connection (a window gone, a key held by another client) are noted, not fatal. */
static int sbaglio(Display *x, XErrorEvent *e) { if (x == d) { errore = e->error_code; return 0; } return prima ? prima(x, e) : 0; }

/* Watches this connection's grabbed keys, posting WM_HOTKEY as Mono's own message, and the pointer's
   buttons for the mouse hook. */
static void *Giro(void *u) {
    unsigned prec = 0;
    for (;;) {
        Window r, c; int rx = 0, ry = 0, wx, wy; unsigned mask = 0;
        L;
        while (XPending(d)) {
            XEvent e; XNextEvent(d, &e);
            if (e.type != KeyPress) continue;
            for (int i = 0; i < ntasti; i++)
                if (tasti[i].code == (int)e.xkey.keycode && tasti[i].mods == (e.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask))) {
                    XEvent p = { .xclient = { .type = ClientMessage, .window = tasti[i].w, .format = 32,
                                              .message_type = XInternAtom(d, "_SWF_PostMessageAtom", False) } };
                    p.xclient.data.l[0] = tasti[i].w; p.xclient.data.l[1] = 0x312; p.xclient.data.l[2] = tasti[i].id;
                    XSendEvent(d, tasti[i].w, False, 0, &p); XFlush(d);
                }
        }
        HookProc h = gancio;
        if (h) XQueryPointer(d, root, &r, &c, &rx, &ry, &wx, &wy, &mask);
        U;
        int pt[6] = { rx, ry };
        if (h && (mask & ~prec & Button1Mask)) h(0, 0x201, pt);
        if (h && (mask & ~prec & Button3Mask)) h(0, 0x204, pt);
        prec = mask;
        usleep(5000);
    }
    return u;
}

static Display *X(void) {
    if (!d) { d = XOpenDisplay(NULL); root = DefaultRootWindow(d); prima = XSetErrorHandler(sbaglio); }
    if (!giro) { pthread_t t; giro = !pthread_create(&t, NULL, Giro, NULL); }
    return d;
}

static Window Cima(Window w) {
    Window r, p, *f; unsigned n;
    while (XQueryTree(d, w, &r, &p, &f, &n)) { if (f) XFree(f); if (p == r || !p) break; w = p; }
    return w;
}

Window GetForegroundWindow(void) { Window r, c = 0; int a, b; unsigned k; L; XQueryPointer(d, root, &r, &c, &a, &b, &a, &b, &k); U; return c; }

unsigned GetWindowThreadProcessId(Window w, unsigned *pid) {
    XResClientIdSpec s = { w, XRES_CLIENT_ID_PID_MASK }; XResClientIdValue *v = NULL; long n = 0;
    *pid = 0;
    L;
    if (w && XResQueryClientIds(d, 1, &s, &n, &v) == Success) {
        for (long i = 0; i < n; i++) if (XResGetClientPid(&v[i]) > 0) *pid = XResGetClientPid(&v[i]);
        XResClientIdsDestroy(n, v);
    }
    U;
    return *pid;
}

void *SetWindowsHookEx(int id, HookProc fn, void *mod, unsigned thread) { if (id != 14) return NULL; L; gancio = fn; U; return (void *)1; }
int UnhookWindowsHookEx(void *h) { gancio = NULL; return 1; }
intptr_t CallNextHookEx(void *h, int c, intptr_t w, void *l) { return 0; }
void *GetModuleHandle(const void *name) { return (void *)1; }
int DwmSetWindowAttribute(Window w, int a, int *v, int n) { return 0; }

static void Prendi(int code, unsigned mm, int prendi) {
    for (int k = 0; k < 4; k++) {
        unsigned mk = mm | (k & 1 ? LockMask : 0) | (k & 2 ? Mod2Mask : 0);
        if (prendi) XGrabKey(d, code, mk, root, False, GrabModeAsync, GrabModeAsync); else XUngrabKey(d, code, mk, root);
    }
}

/* XGrabKey on the root for the key and its modifiers, with and without Caps and Num Lock; false when
   another client holds it. Virtual-key codes of letters and digits are their capitals and digits. */
int RegisterHotKey(Window w, int id, unsigned mods, unsigned vk) {
    unsigned mm = (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) | (mods & 4 ? ShiftMask : 0) | (mods & 8 ? Mod4Mask : 0);
    L;
    int code = XKeysymToKeycode(d, vk >= 'A' && vk <= 'Z' ? vk + 32 : vk), ok;
    errore = 0;
    Prendi(code, mm, 1);
    XSync(d, False);
    if ((ok = !errore && code && ntasti < 16)) tasti[ntasti++] = (typeof(tasti[0])){ w, id, code, mm };
    else Prendi(code, mm, 0);
    XSync(d, False);
    U;
    return ok;
}

int UnregisterHotKey(Window w, int id) {
    int ok = 0;
    L;
    for (int i = 0; i < ntasti; i++)
        if (tasti[i].w == w && tasti[i].id == id) {
            Prendi(tasti[i].code, tasti[i].mods, 0);
            tasti[i--] = tasti[--ntasti]; ok = 1;
        }
    XSync(d, False);
    U;
    return ok;
}

intptr_t SendMessage(Window w, int msg, intptr_t wp, void *lp) { return 0; }
int ReleaseCapture(void) { return 1; }
int SetWindowDisplayAffinity(Window w, unsigned a) { return 0; }

int SetForegroundWindow(Window w) {
    L; Window t = Cima(w); XRaiseWindow(d, t); XSetInputFocus(d, t, RevertToParent, CurrentTime); XSync(d, False); U;
    return 1;
}

void *GetDC(Window w) { return (void *)1; }
int ReleaseDC(Window w, void *dc) { return 1; }

/* Copies the screen into the destination. Under Mono the DC is libgdiplus's graphics, which draws
   only while the DC is given back. */
int BitBlt(void *dc, int x, int y, int w, int h, void *src, int sx, int sy, unsigned rop) {
    L; XImage *im = XGetImage(d, root, sx, sy, w, h, AllPlanes, ZPixmap); U;
    if (!im) return 0;
    void *b = NULL, *hdc;
    GdipCreateBitmapFromScan0(w, h, im->bytes_per_line, 0x22009 /* 32bppRGB */, im->data, &b);
    GdipReleaseDC(dc, dc); GdipDrawImageRectI(dc, b, x, y, w, h); GdipGetDC(dc, &hdc);
    GdipDisposeImage(b); XDestroyImage(im);
    return 1;
}

int EnumWindows(EnumProc cb, void *l) {
    Window r, p, *f = NULL; unsigned n = 0;
    L;
    if (XQueryTree(d, root, &r, &p, &f, &n))
        for (unsigned i = n; i-- > 0 && cb(f[i], l);) ;   /* top first, as Windows */
    if (f) XFree(f);
    U;
    return 1;
}

int IsWindowVisible(Window w) { XWindowAttributes a; L; int v = XGetWindowAttributes(d, w, &a) && a.map_state == IsViewable; U; return v; }

int GetClassName(Window w, char *s, int n) {
    XClassHint c = { 0 };
    s[0] = 0;
    L;
    if (XGetClassHint(d, w, &c)) { if (c.res_class) strncat(s, c.res_class, n - 1); XFree(c.res_name); XFree(c.res_class); }
    U;
    return strlen(s);
}

/* The top-level window with that WM_CLASS and WM_NAME (either may be NULL); 0 when none. */
Window FindWindow(const char *cls, const char *name) {
    Window r, p, *f = NULL, t = 0; unsigned n = 0; char c[256], *nome;
    L;
    if (XQueryTree(d, root, &r, &p, &f, &n))
        for (unsigned i = 0; i < n && !t; i++) {
            GetClassName(f[i], c, sizeof c);
            if (!XFetchName(d, f[i], &nome)) nome = NULL;
            if ((!cls || !strcmp(cls, c)) && (!name || (nome && !strcmp(name, nome)))) t = f[i];
            if (nome) XFree(nome);
        }
    if (f) XFree(f);
    U;
    return t;
}

static void Rami(Window w, Nodo cb) {
    XWindowAttributes a; Window r, p, *f = NULL; unsigned n = 0; int x, y; char *nome = NULL;
    if (!XGetWindowAttributes(d, w, &a) || a.map_state != IsViewable) return;
    XTranslateCoordinates(d, w, root, 0, 0, &x, &y, &r);
    XFetchName(d, w, &nome);
    cb(w, nome, x, y, a.width, a.height);
    if (nome) XFree(nome);
    if (XQueryTree(d, w, &r, &p, &f, &n)) for (unsigned i = 0; i < n; i++) Rami(f[i], cb);
    if (f) XFree(f);
}

/* For UI Automation: the window and its viewable descendants, each with its name and screen rectangle. */
void Albero(Window w, Nodo cb) { L; Rami(w, cb); U; }
