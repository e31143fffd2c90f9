/* Stand-in for the ArcaneMP game and the MafiaHub updater, packed under both names into client.zip.
   As MafiaHubUpdater.exe (no argument): a patcher window for about three seconds.
   As ArcaneMPClient.dll (the server address): an Unreal window that appends, one a second, the lines of
   $ARCANEMP_SESSION (else session.log beside it) to logs/ArcaneMP.log after the server it was given, then exits. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    Display *display=XOpenDisplay(NULL);
    if(!display) { fprintf(stderr, "no X display\n"); return 1; }
    Window window=XCreateSimpleWindow(display, DefaultRootWindow(display), 460, 0, 480, 270, 0, 0, 0);
    XClassHint hint={"arcanemp", argc>1?"UnrealWindow":"MafiaHubPatcherWindowV2"};
    XSetClassHint(display, window, &hint);
    long pid=getpid();
    XChangeProperty(display, window, XInternAtom(display, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&pid, 1);
    XMapWindow(display, window);
    XFlush(display);
    if(argc<2) { sleep(3); return 0; }

    char folder[4096], path[4200], line[4096];
    ssize_t length=readlink("/proc/self/exe", folder, sizeof folder-1);
    if(length<0) return 1;
    folder[length]=0;
    *strrchr(folder, '/')=0;
    snprintf(path, sizeof path, "%s/session.log", folder);
    FILE *session=fopen(getenv("ARCANEMP_SESSION")?getenv("ARCANEMP_SESSION"):path, "r");
    snprintf(path, sizeof path, "%s/logs", folder);
    mkdir(path, 0755);
    strcat(path, "/ArcaneMP.log");
    FILE *log=fopen(path, "a");
    if(!session||!log) { perror("ArcaneMPClient"); return 1; }
    sleep(2);
    fprintf(log, "[Client] [info] server %s\n", argv[1]);
    while(fgets(line, sizeof line, session)) { fputs(line, log); fflush(log); sleep(1); }
    XDestroyWindow(display, window);
    XCloseDisplay(display);
    return 0;
}
