/* Stand-in for the Windows window manager's user32.dll, on X11: the seven functions that
 * Program.cs imports, over the display in DISPLAY. A window's handle is its X window id. */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int left, top, right, bottom; } RECT;
typedef int (*EnumWindowsProc)(Window w, intptr_t param);

static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* A window may vanish between two calls; its errors are ignored rather than ending the program. */
static int ignore(Display *d, XErrorEvent *e) { return 0; }

static Display *take(void)
{
    pthread_mutex_lock(&lock);
    if (!dpy && (dpy = XOpenDisplay(NULL))) XSetErrorHandler(ignore);
    if (!dpy) pthread_mutex_unlock(&lock);
    return dpy;
}

static void give(void) { XFlush(dpy); pthread_mutex_unlock(&lock); }

int EnumWindows(EnumWindowsProc proc, intptr_t param)
{
    Window root, parent, *children = NULL, *copy;
    unsigned int n = 0, i;
    if (!take()) return 0;
    XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &n);
    copy = malloc(n * sizeof(Window) + 1);
    memcpy(copy, children, n * sizeof(Window));
    if (children) XFree(children);
    give();
    for (i = 0; i < n && proc(copy[i], param); i++) { }
    free(copy);
    return 1;
}

/* The title as UTF-16: _NET_WM_NAME (UTF-8), else WM_NAME. Returns its length in UTF-16 units. */
static int title(Window w, uint16_t *out, int max)
{
    Atom utf8 = XInternAtom(dpy, "UTF8_STRING", False), type;
    int format, len = 0;
    unsigned long count, rest;
    unsigned char *s = NULL;
    char **list = NULL;
    XTextProperty prop;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 4096, False, utf8,
                           &type, &format, &count, &rest, &s) != Success || type != utf8) {
        if (s) XFree(s);
        s = NULL;
        if (XGetWMName(dpy, w, &prop)) {
            if (Xutf8TextPropertyToTextList(dpy, &prop, &list, &format) >= Success && list)
                s = (unsigned char *)list[0];
            XFree(prop.value);
        }
    }
    static const unsigned char lead[] = { 0x7F, 0x1F, 0x0F, 0x07 };
    for (unsigned char *p = s; p && *p; ) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= lead[more];
        while (more-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (len < max) out[len] = 0xD800 + ((c - 0x10000) >> 10);
            len++;
            c = 0xDC00 + (c & 0x3FF);
        }
        if (len < max) out[len] = c;
        len++;
    }
    if (list) XFreeStringList(list);
    else if (s) XFree(s);
    return len;
}

int GetWindowTextLength(Window w)
{
    int len;
    if (!take()) return 0;
    len = title(w, NULL, 0);
    give();
    return len;
}

int GetWindowTextW(Window w, uint16_t *buffer, int max)
{
    int len;
    if (max <= 0 || !take()) return 0;
    len = title(w, buffer, max - 1);
    if (len > max - 1) len = max - 1;
    buffer[len] = 0;
    give();
    return len;
}

int IsWindowVisible(Window w)
{
    XWindowAttributes a;
    int visible;
    if (!take()) return 0;
    visible = XGetWindowAttributes(dpy, w, &a) && a.map_state == IsViewable;
    give();
    return visible;
}

static Atom state, above;

static void atoms(void)
{
    state = XInternAtom(dpy, "_NET_WM_STATE", False);
    above = XInternAtom(dpy, "_NET_WM_STATE_ABOVE", False);
}

/* Whether _NET_WM_STATE holds _NET_WM_STATE_ABOVE. */
static int is_above(Window w)
{
    Atom type, *list = NULL;
    int format, found = 0;
    unsigned long count = 0, rest, i;
    atoms();
    if (XGetWindowProperty(dpy, w, state, 0, 64, False, XA_ATOM, &type, &format, &count, &rest,
                           (unsigned char **)&list) == Success && list) {
        for (i = 0; i < count; i++) found |= list[i] == above;
        XFree(list);
    }
    return found;
}

/* Only GWL_EXSTYLE (-20) is asked for; its WS_EX_TOPMOST bit (0x8) mirrors the ABOVE state. */
int GetWindowLong(Window w, int index)
{
    int style;
    if (index != -20 || !take()) return 0;
    style = is_above(w) ? 0x8 : 0;
    give();
    return style;
}

int GetWindowRect(Window w, RECT *r)
{
    XWindowAttributes a;
    Window child;
    int ok;
    if (!take()) return 0;
    ok = XGetWindowAttributes(dpy, w, &a) &&
         XTranslateCoordinates(dpy, w, a.root, 0, 0, &r->left, &r->top, &child);
    r->right = r->left + a.width;
    r->bottom = r->top + a.height;
    give();
    return ok;
}

#define SWP_NOSIZE 0x1
#define SWP_NOMOVE 0x2
#define SWP_SHOWWINDOW 0x40

int SetWindowPos(Window w, intptr_t after, int x, int y, int cx, int cy, unsigned int flags)
{
    Atom *list = NULL, type, *keep;
    int format, n = 0;
    unsigned long count = 0, rest, i;
    if (!take()) return 0;
    if (after == -1 || after == -2) {
        atoms();
        XGetWindowProperty(dpy, w, state, 0, 64, False, XA_ATOM, &type, &format, &count, &rest,
                           (unsigned char **)&list);
        keep = malloc((count + 1) * sizeof(Atom));
        for (i = 0; i < count; i++)
            if (list[i] != above) keep[n++] = list[i];
        if (after == -1) keep[n++] = above;
        XChangeProperty(dpy, w, state, XA_ATOM, 32, PropModeReplace, (unsigned char *)keep, n);
        if (after == -1) XRaiseWindow(dpy, w);
        free(keep);
        if (list) XFree(list);
    }
    if (!(flags & SWP_NOMOVE)) XMoveWindow(dpy, w, x, y);
    if (!(flags & SWP_NOSIZE)) XResizeWindow(dpy, w, cx, cy);
    if (flags & SWP_SHOWWINDOW) XMapWindow(dpy, w);
    give();
    return 1;
}
