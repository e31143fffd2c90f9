/* Stand-in for Windows' user32.dll on Linux: the six functions ArcaneWindows imports, over Xlib.
   Built as libuser32.so beside TalteTia.exe, where Mono looks for a "user32.dll" import. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <stdint.h>

typedef int (*EnumWindowsCallback)(Window window, void *parameter);
static Display *display;

static int IgnoreError(Display *d, XErrorEvent *e) { return 0; } /* windows may be gone by the time we ask */

static Display *Open(void)
{
    if(!display) { display=XOpenDisplay(NULL); XSetErrorHandler(IgnoreError); }
    return display;
}

int EnumWindows(EnumWindowsCallback callback, void *parameter)
{
    Window root, parent, *children=NULL;
    unsigned int count;
    if(!Open()||!XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count)) return 0;
    for(unsigned int i=0; i<count&&callback(children[i], parameter); i++);
    if(children) XFree(children);
    return 1;
}

int IsWindow(Window window)
{
    XWindowAttributes attributes;
    return Open()&&XGetWindowAttributes(display, window, &attributes);
}

int IsWindowVisible(Window window)
{
    XWindowAttributes attributes;
    return Open()&&XGetWindowAttributes(display, window, &attributes)&&attributes.map_state==IsViewable;
}

int ShowWindow(Window window, int command)
{
    int wasVisible=IsWindowVisible(window);
    if(command==0) XUnmapWindow(display, window);
    else if(command==5) XMapWindow(display, window);
    XSync(display, False);
    return wasVisible;
}

int GetClassName(Window window, uint16_t *name, int count)
{
    XClassHint hint;
    int length=0;
    if(count<1||!Open()||!XGetClassHint(display, window, &hint)) return 0;
    for(; hint.res_class[length]&&length<count-1; length++) name[length]=(unsigned char)hint.res_class[length];
    name[length]=0;
    XFree(hint.res_name);
    XFree(hint.res_class);
    return length;
}

unsigned int GetWindowThreadProcessId(Window window, unsigned int *processId)
{
    Atom type;
    int format;
    unsigned long items, remaining;
    unsigned char *data=NULL;
    *processId=0;
    if(Open()&&XGetWindowProperty(display, window, XInternAtom(display, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL,
                                  &type, &format, &items, &remaining, &data)==Success&&data&&items==1)
        *processId=(unsigned int)*(unsigned long *)data;
    if(data) XFree(data);
    return *processId;
}
