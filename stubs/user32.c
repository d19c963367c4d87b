/*
 * Stand-in for the parts of Windows' user32.dll that WelsaTec Capture calls, for running it under
 * Mono on Linux. Built as libuser32.so, which Mono loads for DllImport("user32.dll"). Each
 * function does the real work on the X display through Xlib and XTest: window handles are X
 * window ids, top-level windows are the children of the root window.
 * GetCursorInfo is a plain stand-in: it always answers that the cursor is not showing (flags 0),
 * so CaptureEngine draws no cursor into captures.
 * RegisterHotKey, UnregisterHotKey and gdi32's DeleteObject are only reached from the WPF main
 * window, which does not run under Mono, and are left out.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <X11/Xlib.h>
#include <X11/extensions/XTest.h>

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t cbSize, flags; void *hCursor; POINT ptScreenPos; } CURSORINFO;

#define WM_MOUSEWHEEL 0x020A
#define WM_MOUSEHWHEEL 0x020E
#define MOUSEEVENTF_WHEEL 0x0800
#define MOUSEEVENTF_HWHEEL 0x1000
#define WHEEL_DELTA 120

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static XErrorHandler previous_handler;

/* A window that vanishes between two calls must not end the process; errors on other
   connections go to the handler that was there before. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == display) return 0;
    return previous_handler ? previous_handler(d, e) : 0;
}

static Display *begin(void)
{
    pthread_mutex_lock(&lock);
    if (!display && (display = XOpenDisplay(NULL)) != NULL) previous_handler = XSetErrorHandler(on_error);
    if (!display) pthread_mutex_unlock(&lock);
    return display;
}

static void end(void)
{
    XSync(display, False);
    pthread_mutex_unlock(&lock);
}

static Window top_level(Display *d, Window w)
{
    Window root = DefaultRootWindow(d), parent, *children;
    unsigned count;
    while (w && w != root)
    {
        if (!XQueryTree(d, w, &root, &parent, &children, &count)) return 0;
        if (children) XFree(children);
        if (parent == root) return w;
        w = parent;
    }
    return 0;
}

static int viewable(Display *d, Window w)
{
    XWindowAttributes a;
    return w && XGetWindowAttributes(d, w, &a) && a.map_state == IsViewable;
}

static void pointer(Display *d, int *x, int *y)
{
    Window root, child;
    int wx, wy;
    unsigned mask;
    *x = *y = 0;
    XQueryPointer(d, DefaultRootWindow(d), &root, &child, x, y, &wx, &wy, &mask);
}

/* One press and release of the X wheel button per 120 units of delta: 4 up, 5 down, 6 left,
   7 right, sent to the window under the pointer. */
static void wheel(Display *d, int horizontal, int delta)
{
    unsigned button = horizontal ? (delta > 0 ? 7 : 6) : (delta > 0 ? 4 : 5);
    for (int i = 0; i < abs(delta) / WHEEL_DELTA; i++)
    {
        XTestFakeButtonEvent(d, button, True, CurrentTime);
        XTestFakeButtonEvent(d, button, False, CurrentTime);
    }
}

int GetCursorPos(POINT *point)
{
    Display *d = begin();
    if (!d) return 0;
    int x, y;
    pointer(d, &x, &y);
    point->x = x; point->y = y;
    end();
    return 1;
}

int GetPhysicalCursorPos(POINT *point)
{
    return GetCursorPos(point);
}

int SetCursorPos(int x, int y)
{
    Display *d = begin();
    if (!d) return 0;
    XWarpPointer(d, None, DefaultRootWindow(d), 0, 0, 0, 0, x, y);
    end();
    return 1;
}

/* The topmost viewable top-level window that holds the point, or 0 over the bare desktop. */
uintptr_t WindowFromPoint(POINT point)
{
    Display *d = begin();
    if (!d) return 0;
    Window root, parent, *children, found = 0;
    unsigned count;
    if (XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &count))
    {
        for (int i = (int)count - 1; i >= 0 && !found; i--)
        {
            XWindowAttributes a;
            if (XGetWindowAttributes(d, children[i], &a) && a.map_state == IsViewable && a.class == InputOutput
                && point.x >= a.x && point.y >= a.y && point.x < a.x + a.width + 2 * a.border_width && point.y < a.y + a.height + 2 * a.border_width)
                found = children[i];
        }
        if (children) XFree(children);
    }
    end();
    return found;
}

/* GA_PARENT (1) gives the parent; GA_ROOT (2) and GA_ROOTOWNER (3) the top-level window. */
uintptr_t GetAncestor(uintptr_t window, unsigned flags)
{
    Display *d = begin();
    if (!d) return 0;
    Window result = 0, root, parent, *children;
    unsigned count;
    if (flags == 1)
    {
        if (window && XQueryTree(d, window, &root, &parent, &children, &count))
        {
            if (children) XFree(children);
            result = parent;
        }
    }
    else if (flags == 2 || flags == 3) result = top_level(d, window);
    end();
    return result;
}

/* Only GW_HWNDNEXT (2) is called: the sibling just below in stacking order, or 0 at the bottom. */
uintptr_t GetWindow(uintptr_t window, unsigned command)
{
    if (command != 2 || !window) return 0;
    Display *d = begin();
    if (!d) return 0;
    Window result = 0, root, parent, *children = NULL;
    unsigned count;
    if (XQueryTree(d, window, &root, &parent, &children, &count))
    {
        if (children) XFree(children);
        if (parent && XQueryTree(d, parent, &root, &parent, &children, &count))
        {
            for (unsigned i = 1; i < count; i++) if (children[i] == window) result = children[i - 1];
            if (children) XFree(children);
        }
    }
    end();
    return result;
}

int IsWindowVisible(uintptr_t window)
{
    Display *d = begin();
    if (!d) return 0;
    int result = viewable(d, window);
    end();
    return result;
}

/* The outer rectangle, border included, in root coordinates. */
int GetWindowRect(uintptr_t window, RECT *rect)
{
    Display *d = begin();
    if (!d) return 0;
    XWindowAttributes a;
    Window child;
    int x, y, result = 0;
    if (window && XGetWindowAttributes(d, window, &a) && XTranslateCoordinates(d, window, DefaultRootWindow(d), -a.border_width, -a.border_width, &x, &y, &child))
    {
        rect->left = x; rect->top = y;
        rect->right = x + a.width + 2 * a.border_width; rect->bottom = y + a.height + 2 * a.border_width;
        result = 1;
    }
    end();
    return result;
}

/* The top-level window that holds the input focus, or 0 when none does. */
uintptr_t GetForegroundWindow(void)
{
    Display *d = begin();
    if (!d) return 0;
    Window focus;
    int revert;
    XGetInputFocus(d, &focus, &revert);
    Window result = focus == None || focus == PointerRoot ? 0 : top_level(d, focus);
    end();
    return result;
}

/* Only the wheel messages are carried out: the pointer moves to the point in lParam and the
   wheel turns there. Other messages are not posted. */
int PostMessage(uintptr_t window, unsigned message, intptr_t wParam, intptr_t lParam)
{
    if (message != WM_MOUSEWHEEL && message != WM_MOUSEHWHEEL) return 0;
    Display *d = begin();
    if (!d) return 0;
    XTestFakeMotionEvent(d, -1, (short)(lParam & 0xffff), (short)((lParam >> 16) & 0xffff), CurrentTime);
    wheel(d, message == WM_MOUSEHWHEEL, (short)((wParam >> 16) & 0xffff));
    end();
    return 1;
}

void mouse_event(unsigned flags, unsigned dx, unsigned dy, unsigned data, uintptr_t extraInfo)
{
    if (!(flags & (MOUSEEVENTF_WHEEL | MOUSEEVENTF_HWHEEL))) return;
    Display *d = begin();
    if (!d) return;
    wheel(d, (flags & MOUSEEVENTF_HWHEEL) != 0, (int)data);
    end();
}

int GetCursorInfo(CURSORINFO *info)
{
    Display *d = begin();
    if (!d) return 0;
    int x, y;
    pointer(d, &x, &y);
    info->flags = 0; info->hCursor = NULL;
    info->ptScreenPos.x = x; info->ptScreenPos.y = y;
    end();
    return 1;
}
