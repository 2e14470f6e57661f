/* Stand-in for Windows' user32.dll on Linux: the window functions that GameBrowser declares, done over
   X11 on the program's display (Xvfb has no window manager, so the top-level windows are the root's
   children). Built as libuser32.so, which Mono finds on LD_LIBRARY_PATH set by stubs/ecos. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <stdint.h>
#include <stdlib.h>

typedef int (*EnumWindow)(intptr_t window, intptr_t data);
typedef struct { int left, top, right, bottom; } Rect;
typedef struct { uint32_t size; Rect monitor, work; uint32_t flags; } MonitorInfo;
typedef struct Long { Window window; int index; intptr_t value; struct Long *next; } Long;

static Display *display;
static XErrorHandler previous;
static int failed;
static Long *longs;

/* Windows that went away give X errors: they make the call fail instead of ending the program. */
static int ignore(Display *source, XErrorEvent *error) {
    if (source != display && previous) return previous(source, error);
    failed = 1;
    return 0;
}

static Display *x(void) {
    if (!display && (display = XOpenDisplay(NULL))) previous = XSetErrorHandler(ignore);
    failed = 0;
    return display;
}

static int synced(void) {
    XSync(display, False);
    return !failed;
}

static unsigned char *property(intptr_t window, const char *name, unsigned long *length) {
    Atom type;
    int format;
    unsigned long after;
    unsigned char *value = NULL;
    if (!x() || XGetWindowProperty(display, (Window)window, XInternAtom(display, name, False), 0, 65536, False,
            AnyPropertyType, &type, &format, length, &after, &value) != Success) return NULL;
    return value;
}

static int utf16(const unsigned char *text, unsigned long length, uint16_t *out, int count) {
    int n = 0;
    for (unsigned long i = 0; i < length && n < count - 2;) {
        uint32_t c = text[i++];
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && i < length) c = c << 6 | (text[i++] & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            out[n++] = 0xD800 | c >> 10;
            out[n++] = 0xDC00 | (c & 0x3FF);
        } else out[n++] = c;
    }
    if (count > 0) out[n] = 0;
    return n;
}

int EnumWindows(EnumWindow callback, intptr_t data) {
    Window root, parent, *children = NULL;
    unsigned count = 0;
    if (!x() || !XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count)) return 0;
    while (count > 0 && callback(children[--count], data));
    if (children) XFree(children);
    return 1;
}

int IsWindow(intptr_t window) {
    XWindowAttributes attributes;
    return x() && XGetWindowAttributes(display, (Window)window, &attributes);
}

int IsWindowVisible(intptr_t window) {
    XWindowAttributes attributes;
    return x() && XGetWindowAttributes(display, (Window)window, &attributes) && attributes.map_state == IsViewable;
}

intptr_t GetWindow(intptr_t window, uint32_t command) {
    Window owner = 0;
    if (command != 4 || !x() || !XGetTransientForHint(display, (Window)window, &owner)) return 0;
    return owner;
}

uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *process) {
    unsigned long length = 0;
    unsigned char *value = property(window, "_NET_WM_PID", &length);
    *process = value && length ? (uint32_t)*(unsigned long *)value : 0;
    if (value) XFree(value);
    return *process;
}

int GetClassName(intptr_t window, uint16_t *name, int count) {
    XClassHint hint = { NULL, NULL };
    int n = 0;
    if (x() && XGetClassHint(display, (Window)window, &hint)) {
        for (char *c = hint.res_class; n < count - 1 && *c; c++) name[n++] = (unsigned char)*c;
        XFree(hint.res_name);
        XFree(hint.res_class);
    }
    if (count > 0) name[n] = 0;
    return n;
}

int GetWindowText(intptr_t window, uint16_t *text, int count) {
    unsigned long length = 0;
    unsigned char *value = property(window, "_NET_WM_NAME", &length);
    int n = utf16(value ? value : (unsigned char *)"", length, text, count);
    if (value) XFree(value);
    return n;
}

int GetWindowRect(intptr_t window, Rect *bounds) {
    XWindowAttributes attributes;
    Window child;
    int left, top;
    if (!x() || !XGetWindowAttributes(display, (Window)window, &attributes)
        || !XTranslateCoordinates(display, (Window)window, attributes.root, 0, 0, &left, &top, &child)) return 0;
    *bounds = (Rect){ left, top, left + attributes.width, top + attributes.height };
    return 1;
}

intptr_t MonitorFromWindow(intptr_t window, uint32_t flags) {
    return x() ? 1 : 0;
}

int GetMonitorInfo(intptr_t monitor, MonitorInfo *info) {
    if (!monitor || !x()) return 0;
    info->monitor = info->work = (Rect){ 0, 0, DisplayWidth(display, DefaultScreen(display)), DisplayHeight(display, DefaultScreen(display)) };
    info->flags = 1;
    return 1;
}

/* X has no window styles: keep the value that was set for each window. */
static Long *stored(intptr_t window, int index) {
    Long *item = longs;
    while (item && (item->window != (Window)window || item->index != index)) item = item->next;
    return item;
}

intptr_t GetWindowLongPtrW(intptr_t window, int index) {
    Long *item = stored(window, index);
    return item ? item->value : 0;
}

intptr_t SetWindowLongPtrW(intptr_t window, int index, intptr_t value) {
    Long *item = stored(window, index);
    intptr_t old = item ? item->value : 0;
    if (!item && (item = calloc(1, sizeof *item))) {
        *item = (Long){ (Window)window, index, 0, longs };
        longs = item;
    }
    if (item) item->value = value;
    return old;
}

int ShowWindow(intptr_t window, int command) {
    int visible = IsWindowVisible(window);
    if (x()) {
        XMapWindow(display, (Window)window);
        synced();
    }
    return visible;
}

int SetWindowPos(intptr_t window, intptr_t after, int left, int top, int width, int height, uint32_t flags) {
    if (!x()) return 0;
    XMoveResizeWindow(display, (Window)window, left, top, width, height);
    return synced();
}

int SetForegroundWindow(intptr_t window) {
    if (!x()) return 0;
    XRaiseWindow(display, (Window)window);
    XSetInputFocus(display, (Window)window, RevertToParent, CurrentTime);
    return synced();
}

int PostMessage(intptr_t window, uint32_t message, intptr_t wparam, intptr_t lparam) {
    XEvent event = { 0 };
    if (message != 16 || !x()) return 0;
    event.xclient.type = ClientMessage;
    event.xclient.window = (Window)window;
    event.xclient.message_type = XInternAtom(display, "WM_PROTOCOLS", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = XInternAtom(display, "WM_DELETE_WINDOW", False);
    event.xclient.data.l[1] = CurrentTime;
    XSendEvent(display, (Window)window, False, NoEventMask, &event);
    return synced();
}
