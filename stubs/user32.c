/* Stand-in for user32.dll under Mono on Linux: only the four calls that Calratec makes.
   Built as libuser32.so beside Calratec.exe. GetAsyncKeyState reads the real key state of the
   X display; SetProcessDPIAware, RegisterHotKey and UnregisterHotKey succeed and do nothing. */
#include <X11/Xlib.h>
#include <X11/keysym.h>

int SetProcessDPIAware(void) { return 1; }
int RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key) { return 1; }
int UnregisterHotKey(void *window, int id) { return 1; }

static int down(Display *display, const char *keys, KeySym symbol)
{
    KeyCode code = XKeysymToKeycode(display, symbol);
    return code && (keys[code / 8] & (1 << (code % 8)));
}

/* Virtual keys 0x10 (Shift), 0x11 (Ctrl) and 0x30-0x39 (digits); bit 0x8000 means down now. */
short GetAsyncKeyState(int key)
{
    static Display *display;
    char keys[32];
    if (!display && !(display = XOpenDisplay(NULL))) return 0;
    XQueryKeymap(display, keys);
    int pressed = key == 0x10 ? down(display, keys, XK_Shift_L) || down(display, keys, XK_Shift_R)
        : key == 0x11 ? down(display, keys, XK_Control_L) || down(display, keys, XK_Control_R)
        : key >= 0x30 && key <= 0x39 ? down(display, keys, XK_0 + key - 0x30) : 0;
    return pressed ? (short)0x8000 : 0;
}
