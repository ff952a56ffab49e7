/*
 * Stand-in for Windows' user32.dll, built to libuser32.so, which Mono loads for the
 * [DllImport("user32.dll")] declarations of src/Win32.cs. It exports only what Win32 imports,
 * over Xlib: a window handle is an X window id, as a Mono WinForms control's Handle is.
 */
#include <X11/Xlib.h>
#include <pthread.h>
#include <stdio.h>
#include <string.h>

#include "../utf16.h"

#define IDOK 1

#define WM_COPYDATA 0x004A

typedef struct {
    uintptr_t dwData;
    uint32_t cbData;
    void *lpData;
} COPYDATASTRUCT;

/* One display connection for every call, guarded by the lock: callers may be on any thread. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static int (*previous_handler)(Display *, XErrorEvent *);
static int request_failed;

/* X error handlers are process-wide: errors on Mono's own connection go on to its handler. */
static int on_error(Display *d, XErrorEvent *error)
{
    if (d == display) {
        request_failed = 1;
        return 0;
    }
    return previous_handler ? previous_handler(d, error) : 0;
}

/* Takes the lock and catches this connection's X errors until end(); false without a display. */
static int begin(void)
{
    pthread_mutex_lock(&lock);
    if (display == NULL) {
        display = XOpenDisplay(NULL);
    }
    request_failed = 0;
    previous_handler = XSetErrorHandler(on_error);
    return display != NULL;
}

/* Waits until the X server has handled every request, then drops the lock; false on an X error. */
static int end(void)
{
    if (display != NULL) {
        XSync(display, False);
    }
    XSetErrorHandler(previous_handler);
    int succeeded = display != NULL && !request_failed;
    pthread_mutex_unlock(&lock);
    return succeeded;
}

static int window_exists(Window window)
{
    XWindowAttributes attributes;
    return window != 0 && XGetWindowAttributes(display, window, &attributes) != 0;
}

/* The message as Mono's WinForms takes a posted one: data.l holds hwnd, message, wParam, lParam. */
static void send_message_event(Window window, unsigned msg, uintptr_t wParam, intptr_t lParam)
{
    XEvent event;
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = window;
    event.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = (long)window;
    event.xclient.data.l[1] = (long)msg;
    event.xclient.data.l[2] = (long)wParam;
    event.xclient.data.l[3] = (long)lParam;
    XSendEvent(display, window, False, NoEventMask, &event);
}

int SetProcessDPIAware(void)
{
    return 1;
}

int IsWindow(Window window)
{
    int exists = begin() && window_exists(window);
    return end() && exists;
}

int PostMessageW(Window window, unsigned msg, uintptr_t wParam, intptr_t lParam)
{
    int exists = begin() && window_exists(window);
    if (exists) {
        send_message_event(window, msg, wParam, lParam);
    }
    return end() && exists;
}

/*
 * Sent as posted, but returns only once the X server has it. WM_COPYDATA's bytes go first on the
 * target window as its WM_COPYDATA property, and the message's lParam is then dwData.
 */
intptr_t SendMessageW(Window window, unsigned msg, uintptr_t wParam, intptr_t lParam)
{
    if (begin() && window_exists(window)) {
        if (msg == WM_COPYDATA) {
            const COPYDATASTRUCT *data = (const COPYDATASTRUCT *)lParam;
            Atom property = XInternAtom(display, "WM_COPYDATA", False);
            XChangeProperty(display, window, property, property, 8, PropModeReplace,
                            data->lpData, (int)data->cbData);
            lParam = (intptr_t)data->dwData;
        }
        send_message_event(window, msg, wParam, lParam);
    }
    end();
    return 0;
}

/* No dialog: the caption and text go to stderr, and the answer is always OK. */
int MessageBoxW(Window owner, const uint16_t *text, const uint16_t *caption, unsigned type)
{
    char *caption_utf8 = utf8(caption), *text_utf8 = utf8(text);
    fprintf(stderr, "%s: %s\n", caption_utf8, text_utf8);
    free(caption_utf8);
    free(text_utf8);
    return IDOK;
}
