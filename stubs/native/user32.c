/* Stand-in for the one user32.dll call the launcher makes, built as libuser32.so. SetWindowPos
   moves and resizes the X11 top-level window that holds the given window; the flags the launcher
   passes keep the stacking order and focus, as X does anyway. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>

int SetWindowPos(void *handle, void *after, int x, int y, int width, int height, unsigned int flags) {
    static Display *display;
    Window window = (Window)handle, root, parent, *children;
    unsigned int count;
    XWMHints *hints;
    if (display == NULL && (display = XOpenDisplay(NULL)) == NULL) return 0;
    /* The handle is the window's client area. The window to move is the program's own top-level
       window, which carries the hints for the window manager, or else the root's child; a window
       manager's frame around it follows the request. */
    while ((hints = XGetWMHints(display, window)) == NULL && XQueryTree(display, window, &root, &parent, &children, &count)) {
        if (children != NULL) XFree(children);
        if (parent == root) break;
        window = parent;
    }
    if (hints != NULL) XFree(hints);
    XMoveResizeWindow(display, window, x, y, (unsigned int)width, (unsigned int)height);
    XFlush(display);
    return 1;
}
