/*
 * Stands in for Oleacc.dll's GetProcessHandleFromHwnd, answered from the X11 display ($DISPLAY):
 * the "process handle" of a window is its _NET_WM_PID, and NULL when the window does not exist,
 * names no process, or there is no display.
 */
#include <X11/Xatom.h>
#include <X11/Xlib.h>

static int ignore_error(Display *display, XErrorEvent *error) {
    return 0;
}

void *GetProcessHandleFromHwnd(Window hwnd) {
    Display *display = hwnd ? XOpenDisplay(NULL) : NULL;
    unsigned long pid = 0;
    if (display) {
        Atom type;
        int format;
        unsigned long count, left;
        unsigned char *value = NULL;
        XSetErrorHandler(ignore_error);
        if (XGetWindowProperty(display, hwnd, XInternAtom(display, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL,
                &type, &format, &count, &left, &value) == Success && value) {
            if (count == 1 && format == 32) {
                pid = *(unsigned long *)value;
            }
            XFree(value);
        }
        XCloseDisplay(display);
    }
    return (void *)pid;
}
