/*
 * Stand-in for user32.dll's GetAsyncKeyState on Linux, where Windows' keyboard state does not
 * exist. Built as libuser32.so beside DNFLoadout.exe, so Mono's DllImport("user32.dll") finds it.
 * It reads the X server's keyboard state (XQueryKeymap on the display in DISPLAY). It knows
 * F1-F12, letters, digits and Ctrl, Alt and Shift on either side; other keys read as up.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>

static Display *display;

static int is_down(const char keys[32], KeySym sym)
{
    KeyCode code = XKeysymToKeycode(display, sym);
    return code != 0 && (keys[code / 8] & (1 << (code % 8)));
}

short GetAsyncKeyState(int vKey)
{
    KeySym left, right = NoSymbol;
    char keys[32];

    if (vKey == 0x10) { left = XK_Shift_L; right = XK_Shift_R; }        /* VK_SHIFT */
    else if (vKey == 0x11) { left = XK_Control_L; right = XK_Control_R; } /* VK_CONTROL */
    else if (vKey == 0x12) { left = XK_Alt_L; right = XK_Alt_R; }        /* VK_MENU */
    else if (vKey >= 0x70 && vKey <= 0x7B) left = XK_F1 + (vKey - 0x70);  /* VK_F1..VK_F12 */
    else if (vKey >= 'A' && vKey <= 'Z') left = XK_a + (vKey - 'A');
    else if (vKey >= '0' && vKey <= '9') left = XK_0 + (vKey - '0');
    else return 0;

    if (display == NULL && (display = XOpenDisplay(NULL)) == NULL) return 0;
    XQueryKeymap(display, keys);
    return is_down(keys, left) || (right != NoSymbol && is_down(keys, right)) ? (short)0x8000 : 0;
}
