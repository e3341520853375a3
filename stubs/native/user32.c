/*
 * Stands in for the user32.dll functions User32.EnsureWindowVisible calls, answered from the X11
 * display ($DISPLAY): a window is visible when it is viewable, minimised when its WM_STATE is
 * IconicState, and showing it maps it. Without a display, or for a bad window, nothing is visible
 * and nothing happens.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>

static int ignore_error(Display *display, XErrorEvent *error) {
    return 0;
}

static Display *open_display(Window hwnd) {
    Display *display = hwnd ? XOpenDisplay(NULL) : NULL;
    if (display) {
        XSetErrorHandler(ignore_error);
    }
    return display;
}

int IsWindowVisible(Window hwnd) {
    Display *display = open_display(hwnd);
    XWindowAttributes attributes;
    int visible = display && XGetWindowAttributes(display, hwnd, &attributes) && attributes.map_state == IsViewable;
    if (display) {
        XCloseDisplay(display);
    }
    return visible;
}

int IsIconic(Window hwnd) {
    Display *display = open_display(hwnd);
    int iconic = 0;
    if (display) {
        Atom wmState = XInternAtom(display, "WM_STATE", False), type;
        int format;
        unsigned long count, left;
        unsigned char *value = NULL;
        if (XGetWindowProperty(display, hwnd, wmState, 0, 1, False, wmState, &type, &format, &count, &left, &value) == Success && value) {
            iconic = count == 1 && *(unsigned long *)value == IconicState;
            XFree(value);
        }
        XCloseDisplay(display);
    }
    return iconic;
}

/* Any show command maps the window; the result is whether it was visible before. */
int ShowWindow(Window hwnd, int command) {
    int wasVisible = IsWindowVisible(hwnd);
    Display *display = open_display(hwnd);
    if (display) {
        XMapRaised(display, hwnd);
        XCloseDisplay(display);
    }
    return wasVisible;
}
