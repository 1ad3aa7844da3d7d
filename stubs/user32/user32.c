/* Stand-in for the Windows desktop's user32 calls that the add-ins make (FindWindow, GetWindowRect,
 * GetClientRect, SendMessage, SetWindowPos, SetForegroundWindow, UpdateWindow), done over Xlib on
 * the X server that Mono's Windows Forms draws on. A handle is an X window; a Windows Forms handle
 * is Mono's client window, so every call measures and moves its top-level parent. Mono's windows
 * carry no class, so a class name is matched against the title. X errors are not fatal. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <stdlib.h>
#include <string.h>

#define WM_SYSCOMMAND 0x0112
#define SC_MAXIMIZE 0xF030
#define SC_RESTORE 0xF120

typedef struct { int left, top, right, bottom; } RECT;

static Display *dpy;
static int (*mono_handler)(Display *, XErrorEvent *);

static int ignore_error(Display *d, XErrorEvent *e) { return 0; }

static Display *begin(void)
{
    if (!dpy)
        dpy = XOpenDisplay(NULL);
    if (dpy)
        mono_handler = XSetErrorHandler(ignore_error);
    return dpy;
}

static void end(void)
{
    XSync(dpy, False);
    XSetErrorHandler(mono_handler);
}

/* The ancestor of w that is a child of the root window. */
static Window top_level(Window w)
{
    Window root, parent, *children;
    unsigned int n;
    while (XQueryTree(dpy, w, &root, &parent, &children, &n)) {
        if (children)
            XFree(children);
        if (parent == root || parent == 0)
            break;
        w = parent;
    }
    return w;
}

static int title_is(Window w, const char *name)
{
    XTextProperty text;
    int same = 0;
    if (XGetWMName(dpy, w, &text) && text.value) {
        same = strcmp((char *)text.value, name) == 0;
        XFree(text.value);
    }
    return same;
}

static Window find(Window w, const char *name)
{
    Window root, parent, *children, found = 0;
    unsigned int i, n;
    if (title_is(w, name))
        return w;
    if (!XQueryTree(dpy, w, &root, &parent, &children, &n))
        return 0;
    for (i = 0; i < n && !found; i++)
        found = find(children[i], name);
    if (children)
        XFree(children);
    return found;
}

void *FindWindow(const char *class_name, const char *title)
{
    Window found = 0;
    const char *name = title ? title : class_name;
    if (!name || !begin())
        return NULL;
    found = find(DefaultRootWindow(dpy), name);
    end();
    return (void *)found;
}

static int window_rect(Window w, RECT *r)
{
    Window root, child;
    int x, y;
    unsigned int width, height, border, depth;
    if (!XGetGeometry(dpy, w, &root, &x, &y, &width, &height, &border, &depth))
        return 0;
    XTranslateCoordinates(dpy, w, root, 0, 0, &x, &y, &child);
    r->left = x;
    r->top = y;
    r->right = x + (int)width;
    r->bottom = y + (int)height;
    return 1;
}

int GetWindowRect(void *hwnd, RECT *r)
{
    int ok;
    if (!begin())
        return 0;
    ok = window_rect(top_level((Window)hwnd), r);
    end();
    return ok;
}

int GetClientRect(void *hwnd, RECT *r)
{
    int ok;
    if (!begin())
        return 0;
    ok = window_rect(top_level((Window)hwnd), r);
    r->right -= r->left;
    r->bottom -= r->top;
    r->left = r->top = 0;
    end();
    return ok;
}

/* WM_SYSCOMMAND: SC_MAXIMIZE keeps the window's rectangle on the window and fills the screen;
 * SC_RESTORE puts the kept rectangle back. */
int SendMessage(void *hwnd, unsigned int msg, int wparam, int lparam)
{
    Window w;
    Atom kept;
    RECT r;
    Atom type;
    int format;
    unsigned long n, after;
    unsigned char *data = NULL;
    if (msg != WM_SYSCOMMAND || !begin())
        return 0;
    w = top_level((Window)hwnd);
    kept = XInternAtom(dpy, "_USER32_RESTORE_RECT", False);
    if (wparam == SC_MAXIMIZE && window_rect(w, &r)) {
        int sw = DisplayWidth(dpy, DefaultScreen(dpy)), sh = DisplayHeight(dpy, DefaultScreen(dpy));
        if (r.left != 0 || r.top != 0 || r.right != sw || r.bottom != sh) {
            long value[4] = { r.left, r.top, r.right, r.bottom };
            XChangeProperty(dpy, w, kept, XA_CARDINAL, 32, PropModeReplace, (unsigned char *)value, 4);
        }
        XMoveResizeWindow(dpy, w, 0, 0, sw, sh);
    } else if (wparam == SC_RESTORE &&
               XGetWindowProperty(dpy, w, kept, 0, 4, True, XA_CARDINAL, &type, &format, &n, &after, &data) == Success &&
               data && n == 4) {
        long *v = (long *)data;
        XMoveResizeWindow(dpy, w, (int)v[0], (int)v[1], (unsigned)(v[2] - v[0]), (unsigned)(v[3] - v[1]));
    }
    if (data)
        XFree(data);
    end();
    return 0;
}

int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned int flags)
{
    if (!begin())
        return 0;
    XMoveResizeWindow(dpy, top_level((Window)hwnd), x, y, cx, cy);
    end();
    return 1;
}

int SetForegroundWindow(void *hwnd)
{
    Window w;
    if (!begin())
        return 0;
    w = top_level((Window)hwnd);
    XRaiseWindow(dpy, w);
    XSetInputFocus(dpy, w, RevertToParent, CurrentTime);
    end();
    return 1;
}

int UpdateWindow(void *hwnd)
{
    if (!begin())
        return 0;
    XFlush(dpy);
    end();
    return 1;
}
