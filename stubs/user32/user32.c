/*
 * Stand-in for Windows' user32 on X11, for running the overlay under Mono: only the calls that
 * Win32Native declares. A hotkey is a key grab on the root window, made on a connection of its
 * own whose thread posts each press to the registering window as WM_HOTKEY, through the
 * ClientMessage that Mono's X11 driver turns into a window message. The foreground window is the
 * X input focus, and keybd_event types through XTest.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <xcb/xcb.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>

#define WM_HOTKEY 0x0312
#define KEYEVENTF_KEYUP 0x0002
#define MOD_ALT 0x0001
#define MOD_CONTROL 0x0002
#define MOD_SHIFT 0x0004
#define MOD_WIN 0x0008
#define MAX_HOTKEYS 32

typedef struct { xcb_window_t hwnd; int id; xcb_keycode_t key; uint16_t mods; } HotKey;

static Display *dpy;
static xcb_connection_t *conn;
static xcb_window_t root;
static xcb_atom_t post_message;
static HotKey hotkeys[MAX_HOTKEYS];
static int hotkey_count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static KeySym keysym_of(unsigned int vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    switch (vk) {
    case 0x10: return XK_Shift_L;
    case 0x11: return XK_Control_L;
    case 0x12: return XK_Alt_L;
    }
    return NoSymbol;
}

static uint16_t x_mods(unsigned int mods)
{
    return (mods & MOD_ALT ? XCB_MOD_MASK_1 : 0) | (mods & MOD_CONTROL ? XCB_MOD_MASK_CONTROL : 0)
        | (mods & MOD_SHIFT ? XCB_MOD_MASK_SHIFT : 0) | (mods & MOD_WIN ? XCB_MOD_MASK_4 : 0);
}

/* Waits for presses of the grabbed keys and posts WM_HOTKEY to the window that registered each. */
static void *hotkey_loop(void *unused)
{
    xcb_generic_event_t *event;
    while ((event = xcb_wait_for_event(conn))) {
        xcb_key_press_event_t *press = (xcb_key_press_event_t *)event;
        uint16_t state = press->state & (XCB_MOD_MASK_1 | XCB_MOD_MASK_CONTROL | XCB_MOD_MASK_SHIFT | XCB_MOD_MASK_4);
        /* As on Windows, only the key press is taken: its release and those of the modifiers
           still reach the focused window. */
        xcb_ungrab_keyboard(conn, XCB_CURRENT_TIME);
        pthread_mutex_lock(&lock);
        for (int i = 0; (event->response_type & 0x7f) == XCB_KEY_PRESS && i < hotkey_count; i++) {
            if (hotkeys[i].key != press->detail || hotkeys[i].mods != state) continue;
            xcb_client_message_event_t message;
            memset(&message, 0, sizeof message);
            message.response_type = XCB_CLIENT_MESSAGE;
            message.format = 32;
            message.window = hotkeys[i].hwnd;
            message.type = post_message;
            message.data.data32[0] = hotkeys[i].hwnd;
            message.data.data32[1] = WM_HOTKEY;
            message.data.data32[2] = hotkeys[i].id;
            xcb_send_event(conn, 0, hotkeys[i].hwnd, XCB_EVENT_MASK_NO_EVENT, (const char *)&message);
        }
        pthread_mutex_unlock(&lock);
        xcb_flush(conn);
        free(event);
    }
    return 0;
}

static void open_display(void)
{
    pthread_t thread;
    int screen;
    dpy = XOpenDisplay(0);
    conn = xcb_connect(0, &screen);
    if (!dpy || xcb_connection_has_error(conn)) { dpy = 0; return; }
    root = DefaultRootWindow(dpy);
    xcb_intern_atom_reply_t *atom = xcb_intern_atom_reply(conn,
        xcb_intern_atom(conn, 0, strlen("_SWF_PostMessageAtom"), "_SWF_PostMessageAtom"), 0);
    post_message = atom ? atom->atom : XCB_NONE;
    free(atom);
    pthread_create(&thread, 0, hotkey_loop, 0);
}

static Display *display(void)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, open_display);
    return dpy;
}

/* Fails, as on Windows, when another program holds the same key combination. */
int RegisterHotKey(void *hwnd, int id, unsigned int mods, unsigned int vk)
{
    Display *d = display();
    xcb_keycode_t key = d ? XKeysymToKeycode(d, keysym_of(vk)) : 0;
    if (!key) return 0;
    uint16_t state = x_mods(mods);
    xcb_generic_error_t *error = xcb_request_check(conn,
        xcb_grab_key_checked(conn, 0, root, state, key, XCB_GRAB_MODE_ASYNC, XCB_GRAB_MODE_ASYNC));
    pthread_mutex_lock(&lock);
    int ok = !error && hotkey_count < MAX_HOTKEYS;
    if (ok) hotkeys[hotkey_count++] = (HotKey){ (xcb_window_t)(uintptr_t)hwnd, id, key, state };
    pthread_mutex_unlock(&lock);
    free(error);
    return ok;
}

int UnregisterHotKey(void *hwnd, int id)
{
    int found = 0;
    if (!display()) return 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < hotkey_count; i++) {
        if (hotkeys[i].hwnd != (xcb_window_t)(uintptr_t)hwnd || hotkeys[i].id != id) continue;
        xcb_ungrab_key(conn, hotkeys[i].key, root, hotkeys[i].mods);
        hotkeys[i--] = hotkeys[--hotkey_count];
        found = 1;
    }
    pthread_mutex_unlock(&lock);
    xcb_flush(conn);
    return found;
}

void *GetForegroundWindow(void)
{
    Window focus = None;
    int revert;
    if (display()) XGetInputFocus(dpy, &focus, &revert);
    return (void *)focus;
}

int SetForegroundWindow(void *hwnd)
{
    if (!display() || !hwnd) return 0;
    XRaiseWindow(dpy, (Window)hwnd);
    XSetInputFocus(dpy, (Window)hwnd, RevertToParent, CurrentTime);
    XFlush(dpy);
    return 1;
}

void keybd_event(unsigned char vk, unsigned char scan, unsigned int flags, unsigned long extra)
{
    KeyCode key = display() ? XKeysymToKeycode(dpy, keysym_of(vk)) : 0;
    if (!key) return;
    XTestFakeKeyEvent(dpy, key, !(flags & KEYEVENTF_KEYUP), CurrentTime);
    XFlush(dpy);
}
