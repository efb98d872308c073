/* Stand-in for Windows' user32.dll (FindWindow only), which Linux lacks: built into libuser32.so,
 * the name Mono loads for DllImport("user32.dll"). FindWindow returns the X11 window on $DISPLAY
 * whose name equals the title, else 0; the class name is ignored. */
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

static Window find(Display *dpy, Window w, const char *title)
{
    Window root, parent, *children = NULL, found = 0;
    unsigned int n, i;
    char *name = NULL;
    if (XFetchName(dpy, w, &name) && name) {
        if (strcmp(name, title) == 0) found = w;
        XFree(name);
    }
    if (!found && XQueryTree(dpy, w, &root, &parent, &children, &n)) {
        for (i = 0; i < n && !found; i++) found = find(dpy, children[i], title);
    }
    if (children) XFree(children);
    return found;
}

void *FindWindow(const char *className, const char *title)
{
    Display *dpy;
    Window found = 0;
    if (title == NULL || (dpy = XOpenDisplay(NULL)) == NULL) return 0;
    found = find(dpy, DefaultRootWindow(dpy), title);
    XCloseDisplay(dpy);
    return (void *)found;
}
