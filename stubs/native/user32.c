/* Stand-in for the Windows user32.dll call the launcher makes (GetAsyncKeyState), for Mono on Linux.
   Answers from the real X keyboard state of $DISPLAY; 0 without a display. */
#include <X11/Xlib.h>
#include <X11/keysym.h>

static Display *dpy;

static int down(KeySym sym)
{
    char keys[32];
    KeyCode code = XKeysymToKeycode(dpy, sym);
    XQueryKeymap(dpy, keys);
    return code && (keys[code / 8] & (1 << (code % 8)));
}

short GetAsyncKeyState(int vKey)
{
    if (!dpy && !(dpy = XOpenDisplay(NULL))) return 0;
    switch (vKey) {
    case 0x10: return down(XK_Shift_L) || down(XK_Shift_R) ? (short)0x8000 : 0;   /* VK_SHIFT */
    default: return 0;
    }
}
