/*
 * Stand-in for Windows' user32: only the five functions that NativeWindow declares, doing their
 * work on the X server (Xvfb here) through Xlib. ./run.sh app builds it into libuser32.so, which
 * Mono loads for DllImport("user32.dll") from LD_LIBRARY_PATH. On Windows it is not used.
 */
#include <X11/Xlib.h>
#include <stdint.h>
#include <string.h>

typedef struct { int32_t left, top, right, bottom; } RECT;

/* An X error (for instance focusing a window that was just closed) fails the call, not the program. */
static int ignore_error(Display *display, XErrorEvent *error) { (void)display; (void)error; return 0; }

static Display *open_display(void)
{
    static Display *display;
    if (!display) {
        XSetErrorHandler(ignore_error);
        display = XOpenDisplay(NULL);
    }
    return display;
}

static Window search(Display *display, Window window, const char *title)
{
    char *name = NULL;
    if (XFetchName(display, window, &name) && name) {
        int same = strcmp(name, title) == 0;
        XFree(name);
        if (same) return window;
    }
    Window root, parent, *children = NULL, found = 0;
    unsigned int count = 0;
    if (XQueryTree(display, window, &root, &parent, &children, &count)) {
        for (unsigned int i = 0; i < count && !found; i++) found = search(display, children[i], title);
        if (children) XFree(children);
    }
    return found;
}

/* The title arrives as UTF-16 and is compared with the X window name as UTF-8. */
void *FindWindowW(const uint16_t *class_name, const uint16_t *title)
{
    (void)class_name;
    Display *display = open_display();
    if (!display || !title) return NULL;
    char text[1024];
    size_t length = 0;
    for (; *title && length < sizeof text - 5; title++) {
        uint32_t c = *title;
        if (c >= 0xD800 && c < 0xDC00 && title[1] >= 0xDC00 && title[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++title - 0xDC00);
        if (c < 0x80) text[length++] = (char)c;
        else if (c < 0x800) { text[length++] = (char)(0xC0 | c >> 6); text[length++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            text[length++] = (char)(0xE0 | c >> 12); text[length++] = (char)(0x80 | (c >> 6 & 0x3F));
            text[length++] = (char)(0x80 | (c & 0x3F));
        } else {
            text[length++] = (char)(0xF0 | c >> 18); text[length++] = (char)(0x80 | (c >> 12 & 0x3F));
            text[length++] = (char)(0x80 | (c >> 6 & 0x3F)); text[length++] = (char)(0x80 | (c & 0x3F));
        }
    }
    text[length] = 0;
    return (void *)(uintptr_t)search(display, DefaultRootWindow(display), text);
}

/* SW_MAXIMIZE (3) fills the screen and raises the window; any other command maps and raises it. */
int ShowWindow(void *handle, int command)
{
    Display *display = open_display();
    Window window = (Window)(uintptr_t)handle;
    if (!display || !window) return 0;
    if (command == 3) {
        /* With a border the window rectangle runs past the screen and the capture fails. */
        XSetWindowBorderWidth(display, window, 0);
        XMoveResizeWindow(display, window, 0, 0,
            DisplayWidth(display, DefaultScreen(display)), DisplayHeight(display, DefaultScreen(display)));
    }
    XMapRaised(display, window);
    XSync(display, False);
    return 1;
}

int IsIconic(void *handle)
{
    Display *display = open_display();
    XWindowAttributes attributes;
    return display && XGetWindowAttributes(display, (Window)(uintptr_t)handle, &attributes)
        && attributes.map_state == IsUnmapped;
}

int SetForegroundWindow(void *handle)
{
    Display *display = open_display();
    Window window = (Window)(uintptr_t)handle;
    if (!display || !window) return 0;
    XRaiseWindow(display, window);
    XSetInputFocus(display, window, RevertToParent, CurrentTime);
    XSync(display, False);
    return 1;
}

int GetWindowRect(void *handle, RECT *rect)
{
    Display *display = open_display();
    Window window = (Window)(uintptr_t)handle, child;
    XWindowAttributes attributes;
    int x, y;
    if (!display || !XGetWindowAttributes(display, window, &attributes) ||
        !XTranslateCoordinates(display, window, DefaultRootWindow(display), 0, 0, &x, &y, &child))
        return 0;
    rect->left = x;
    rect->top = y;
    rect->right = x + attributes.width;
    rect->bottom = y + attributes.height;
    return 1;
}
