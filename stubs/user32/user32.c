/*
 * Stand-in for Windows' user32.dll, built to libuser32.so, which Mono loads for the
 * [DllImport("user32.dll")] declarations of src/Win32.cs. It exports only what Win32 imports,
 * over Xlib: a window handle is an X window id, as a Mono WinForms control's Handle is.
 */
#include <X11/Xlib.h>
#include <iconv.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define IDOK 1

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

/* With the lock held: whether window is an existing X window. */
static int window_exists(Window window)
{
    XWindowAttributes attributes;
    if (window == 0 || (display == NULL && (display = XOpenDisplay(NULL)) == NULL)) {
        return 0;
    }
    request_failed = 0;
    previous_handler = XSetErrorHandler(on_error);
    int status = XGetWindowAttributes(display, window, &attributes);
    XSetErrorHandler(previous_handler);
    return status != 0 && !request_failed;
}

/* The UTF-16 string as UTF-8, to be freed by the caller. */
static char *utf8(const uint16_t *text)
{
    size_t units = 0;
    while (text != NULL && text[units] != 0) {
        units++;
    }
    size_t in_left = units * 2, out_left = units * 3 + 1;
    char *result = calloc(out_left, 1), *in = (char *)text, *out = result;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &in_left, &out, &out_left);
    iconv_close(cd);
    return result;
}

int SetProcessDPIAware(void)
{
    return 1;
}

int IsWindow(Window window)
{
    pthread_mutex_lock(&lock);
    int exists = window_exists(window);
    pthread_mutex_unlock(&lock);
    return exists;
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
