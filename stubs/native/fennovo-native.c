/*
 * Stand-in for the user32.dll and kernel32.dll functions that FennoVo calls, for Mono on Linux:
 * built as libuser32.so and libkernel32.so beside the program, which is where Mono looks for them. SendInput injects the input into the
 * X display with XTest; the desktop and low-level hook functions stand in for Windows features
 * that an X display does not have (there is no secure desktop, and Xvfb has no physical input to
 * block), so they only let the program's code run.
 *   built by src/FennoVo.csproj: gcc -shared -fPIC -O2 -o libuser32.so fennovo-native.c -lX11 -lXtst
 */
#include <stdint.h>
#include <stddef.h>
#include <pthread.h>
#include <unistd.h>
#include <sys/syscall.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>

typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

static Display *display;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static Display *open_display(void)
{
    if (!display) display = XOpenDisplay(NULL);
    return display;
}

/* Windows virtual-key codes (the Windows Forms Keys values) to X keysyms. */
static KeySym keysym(uint16_t vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    switch (vk)
    {
        case 0x08: return XK_BackSpace;   case 0x09: return XK_Tab;       case 0x0D: return XK_Return;
        case 0x10: case 0xA0: return XK_Shift_L;   case 0xA1: return XK_Shift_R;
        case 0x11: case 0xA2: return XK_Control_L; case 0xA3: return XK_Control_R;
        case 0x12: case 0xA4: return XK_Alt_L;     case 0xA5: return XK_Alt_R;
        case 0x13: return XK_Pause;       case 0x14: return XK_Caps_Lock; case 0x1B: return XK_Escape;
        case 0x20: return XK_space;       case 0x21: return XK_Prior;     case 0x22: return XK_Next;
        case 0x23: return XK_End;         case 0x24: return XK_Home;      case 0x25: return XK_Left;
        case 0x26: return XK_Up;          case 0x27: return XK_Right;     case 0x28: return XK_Down;
        case 0x2C: return XK_Print;       case 0x2D: return XK_Insert;    case 0x2E: return XK_Delete;
        case 0x5B: return XK_Super_L;     case 0x5C: return XK_Super_R;   case 0x5D: return XK_Menu;
        case 0x6A: return XK_KP_Multiply; case 0x6B: return XK_KP_Add;    case 0x6D: return XK_KP_Subtract;
        case 0x6E: return XK_KP_Decimal;  case 0x6F: return XK_KP_Divide; case 0x90: return XK_Num_Lock;
        case 0x91: return XK_Scroll_Lock; case 0xBA: return XK_semicolon; case 0xBB: return XK_equal;
        case 0xBC: return XK_comma;       case 0xBD: return XK_minus;     case 0xBE: return XK_period;
        case 0xBF: return XK_slash;       case 0xC0: return XK_grave;     case 0xDB: return XK_bracketleft;
        case 0xDC: return XK_backslash;   case 0xDD: return XK_bracketright; case 0xDE: return XK_apostrophe;
        case 0xE2: return XK_backslash;
    }
    return NoSymbol;
}

static int mouse(Display *d, const MOUSEINPUT *mi)
{
    if (mi->dwFlags & 0x8000)
    {
        /* Absolute coordinates span 0..65535 over the whole X screen (the virtual desktop). */
        int width = DisplayWidth(d, DefaultScreen(d)), height = DisplayHeight(d, DefaultScreen(d));
        XTestFakeMotionEvent(d, -1, (int)((int64_t)mi->dx * (width - 1) / 65535), (int)((int64_t)mi->dy * (height - 1) / 65535), CurrentTime);
    }
    if (mi->dwFlags & 0x0002) XTestFakeButtonEvent(d, 1, True, CurrentTime);
    if (mi->dwFlags & 0x0004) XTestFakeButtonEvent(d, 1, False, CurrentTime);
    if (mi->dwFlags & 0x0008) XTestFakeButtonEvent(d, 3, True, CurrentTime);
    if (mi->dwFlags & 0x0010) XTestFakeButtonEvent(d, 3, False, CurrentTime);
    if (mi->dwFlags & 0x0020) XTestFakeButtonEvent(d, 2, True, CurrentTime);
    if (mi->dwFlags & 0x0040) XTestFakeButtonEvent(d, 2, False, CurrentTime);
    if (mi->dwFlags & 0x0800)
    {
        /* One wheel notch is 120: buttons 4 (up) and 5 (down). */
        int delta = (int32_t)mi->mouseData, notches = (delta < 0 ? -delta : delta) / 120;
        for (int i = 0; i < (notches ? notches : 1); i++)
        {
            XTestFakeButtonEvent(d, delta > 0 ? 4 : 5, True, CurrentTime);
            XTestFakeButtonEvent(d, delta > 0 ? 4 : 5, False, CurrentTime);
        }
    }
    return 1;
}

static int keyboard(Display *d, const KEYBDINPUT *ki)
{
    KeySym sym = keysym(ki->wVk);
    KeyCode code = sym == NoSymbol ? 0 : XKeysymToKeycode(d, sym);
    if (!code) return 0;
    XTestFakeKeyEvent(d, code, (ki->dwFlags & 2) ? False : True, CurrentTime);
    return 1;
}

uint32_t SendInput(uint32_t count, const INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT)) return 0;
    pthread_mutex_lock(&lock);
    Display *d = open_display();
    uint32_t sent = 0;
    if (d)
    {
        for (uint32_t i = 0; i < count; i++)
        {
            int done = inputs[i].type == 0 ? mouse(d, &inputs[i].u.mi) : inputs[i].type == 1 ? keyboard(d, &inputs[i].u.ki) : 0;
            if (!done) break;
            sent++;
        }
        XFlush(d);
    }
    pthread_mutex_unlock(&lock);
    return sent;
}

intptr_t GetForegroundWindow(void)
{
    pthread_mutex_lock(&lock);
    Display *d = open_display();
    Window focus = 0;
    int revert;
    if (d) XGetInputFocus(d, &focus, &revert);
    pthread_mutex_unlock(&lock);
    return (intptr_t)focus;
}

/* Low-level hooks: a handle is handed out and taken back; Xvfb has no physical input to filter. */
static intptr_t next_hook = 1;
intptr_t SetWindowsHookExW(int type, void *callback, intptr_t module, uint32_t thread) { (void)type; (void)callback; (void)module; (void)thread; return __sync_fetch_and_add(&next_hook, 1); }
int UnhookWindowsHookEx(intptr_t hook) { return hook != 0; }
intptr_t CallNextHookEx(intptr_t hook, int code, intptr_t message, intptr_t data) { (void)hook; (void)code; (void)message; (void)data; return 0; }
intptr_t GetModuleHandleW(const void *name) { (void)name; return 1; }
intptr_t GetModuleHandle(const void *name) { return GetModuleHandleW(name); }

/* Desktops: X has one, so the input desktop is always the thread's own. */
intptr_t OpenInputDesktop(uint32_t flags, int inherit, uint32_t access) { (void)flags; (void)inherit; (void)access; return 1; }
int SetThreadDesktop(intptr_t desktop) { return desktop != 0; }
int CloseDesktop(intptr_t desktop) { return desktop != 0; }
intptr_t GetThreadDesktop(uint32_t thread) { (void)thread; return 1; }
uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
