/*
 * Stand-in for the owner program that embeds browser-edge-server as its hidden helper; that
 * program is not part of this project. It does the owner's part of the messages and no more:
 *
 *   owner COMMAND [ARG...]
 *
 * creates an X window, starts COMMAND with "--parent <its window id>" added, and prints a line
 * for each message from the helper: "init hwnd=0x... process=N", "ready", "error <text>". Once
 * init has come it reads commands from stdin, one a line: hide, show (show-browser 0 and 1),
 * ready (client-ready), closing (client-closing) and quit, which destroys its window, waits for
 * the helper and prints "exit N" with the helper's exit status. The end of stdin acts as quit.
 */
#include <X11/Xlib.h>
#include <stdio.h>
#include <string.h>
#include <sys/select.h>
#include <sys/wait.h>
#include <unistd.h>

#include "../utf16.h"

/* The values of src/Win32.cs. */
#define WM_COPYDATA 0x004A
#define WM_BROWSER_HOST_INIT 0x8001
#define WM_BROWSER_HOST_READY 0x8002
#define WM_BROWSER_CLIENT_READY 0x8003
#define WM_BROWSER_CLIENT_CLOSING 0x8004
#define WM_BROWSER_CLIENT_SHOW_BROWSER 0x8005

static Display *display;
static Atom post_atom, copydata_atom;

/* A posted message, as the helper's user32 stand-in sends one. */
static void post(Window window, long msg, long wParam)
{
    XEvent event;
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = window;
    event.xclient.message_type = post_atom;
    event.xclient.format = 32;
    event.xclient.data.l[0] = (long)window;
    event.xclient.data.l[1] = msg;
    event.xclient.data.l[2] = wParam;
    XSendEvent(display, window, False, NoEventMask, &event);
    XFlush(display);
}

/* The text the helper put on this window with WM_COPYDATA. */
static void print_error(Window window)
{
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *bytes = NULL;
    if (XGetWindowProperty(display, window, copydata_atom, 0, 1 << 20, True, AnyPropertyType,
                           &type, &format, &count, &after, &bytes) == Success && bytes != NULL) {
        char *text = utf8((const uint16_t *)bytes);
        printf("error %s\n", text);
        free(text);
        XFree(bytes);
    }
}

int main(int argc, char **argv)
{
    if (argc < 2) {
        fprintf(stderr, "usage: owner COMMAND [ARG...]\n");
        return 2;
    }
    display = XOpenDisplay(NULL);
    if (display == NULL) {
        fprintf(stderr, "owner: cannot open the X display\n");
        return 2;
    }
    Window window = XCreateSimpleWindow(display, DefaultRootWindow(display), 0, 0, 1, 1, 0, 0, 0);
    post_atom = XInternAtom(display, "_SWF_PostMessageAtom", False);
    copydata_atom = XInternAtom(display, "WM_COPYDATA", False);
    XFlush(display);

    char parent[32];
    snprintf(parent, sizeof parent, "0x%lx", window);
    char **command = calloc(argc + 2, sizeof *command);
    memcpy(command, argv + 1, (argc - 1) * sizeof *command);
    command[argc - 1] = "--parent";
    command[argc] = parent;
    pid_t helper_process = fork();
    if (helper_process == 0) {
        close(ConnectionNumber(display));
        execvp(command[0], command);
        perror(command[0]);
        _exit(127);
    }

    /* Unbuffered, so that select sees every line that is not read yet. */
    setvbuf(stdin, NULL, _IONBF, 0);
    Window helper = 0;
    char line[256];
    for (;;) {
        while (XPending(display)) {
            XEvent event;
            XNextEvent(display, &event);
            if (event.type != ClientMessage || event.xclient.message_type != post_atom) {
                continue;
            }
            switch (event.xclient.data.l[1]) {
            case WM_BROWSER_HOST_INIT:
                helper = (Window)event.xclient.data.l[2];
                printf("init hwnd=0x%lx process=%ld\n", helper, event.xclient.data.l[3]);
                break;
            case WM_BROWSER_HOST_READY:
                printf("ready\n");
                break;
            case WM_COPYDATA:
                print_error(window);
                break;
            }
            fflush(stdout);
        }
        fd_set readable;
        FD_ZERO(&readable);
        FD_SET(ConnectionNumber(display), &readable);
        if (helper != 0) {
            FD_SET(0, &readable);
        }
        select(ConnectionNumber(display) + 1, &readable, NULL, NULL, NULL);
        if (helper == 0 || !FD_ISSET(0, &readable)) {
            continue;
        }
        if (fgets(line, sizeof line, stdin) == NULL) {
            break;
        }
        line[strcspn(line, "\r\n")] = 0;
        if (strcmp(line, "quit") == 0) {
            break;
        } else if (strcmp(line, "hide") == 0 || strcmp(line, "show") == 0) {
            post(helper, WM_BROWSER_CLIENT_SHOW_BROWSER, strcmp(line, "show") == 0);
        } else if (strcmp(line, "ready") == 0) {
            post(helper, WM_BROWSER_CLIENT_READY, 0);
        } else if (strcmp(line, "closing") == 0) {
            post(helper, WM_BROWSER_CLIENT_CLOSING, 0);
        } else if (line[0] != 0) {
            fprintf(stderr, "owner: unknown command %s\n", line);
        }
    }

    XDestroyWindow(display, window);
    XFlush(display);
    int status;
    waitpid(helper_process, &status, 0);
    printf("exit %d\n", WIFEXITED(status) ? WEXITSTATUS(status) : 128 + WTERMSIG(status));
    return 0;
}
