/*
 * Stand-in for the Windows user32.dll and winmm.dll calls the plug-in makes (not the real ones),
 * built for Mono with the machine's gcc. The game window is the 1920x1080 client area at the
 * screen's origin, the cursor is the host's mouse, SendInput presses keys in the host's keyboard
 * state and mciSendString accepts each command and records it. The host (Rage's HostControl)
 * hands in the cursor and the two callbacks through the user32stub_* functions.
 */
#include <stdint.h>
#include <string.h>

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t dx, dy, mouseData, dwFlags, time; intptr_t extra; } MOUSEINPUT;
typedef struct { int16_t wVk, wScan; int32_t dwFlags, time; intptr_t extra; } KEYBDINPUT;
typedef struct { int32_t uMsg; int16_t wParamL, wParamH; } HARDWAREINPUT;
typedef struct { int32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; HARDWAREINPUT hi; } u; } INPUT;

#define INPUT_KEYBOARD 1
#define KEYEVENTF_KEYUP 0x0002
#define KEYEVENTF_SCANCODE 0x0008

typedef void (*key_callback)(int virtualKey, int up);
typedef void (*command_callback)(const char *command);

static int32_t cursor_x = 960, cursor_y = 540;
static key_callback on_key;
static command_callback on_command;

void user32stub_set_cursor(int x, int y) { cursor_x = x; cursor_y = y; }
void user32stub_set_key_callback(key_callback callback) { on_key = callback; }
void user32stub_set_command_callback(command_callback callback) { on_command = callback; }

void *GetForegroundWindow(void) { return (void *)1; }

int GetCursorPos(POINT *point)
{
    point->x = cursor_x;
    point->y = cursor_y;
    return 1;
}

int ScreenToClient(void *window, POINT *point) { (void)window; (void)point; return 1; }

int GetClientRect(void *window, RECT *rect)
{
    (void)window;
    rect->left = 0;
    rect->top = 0;
    rect->right = 1920;
    rect->bottom = 1080;
    return 1;
}

/* This keyboard's scan codes are the virtual-key codes themselves. */
unsigned int MapVirtualKey(unsigned int code, unsigned int mapType) { (void)mapType; return code; }

unsigned int SendInput(unsigned int count, INPUT *inputs, int size)
{
    unsigned int i;
    for (i = 0; i < count; i++)
    {
        INPUT *input = (INPUT *)((char *)inputs + (size_t)i * (size_t)size);
        if (input->type != INPUT_KEYBOARD || on_key == 0) continue;
        int key = (input->u.ki.dwFlags & KEYEVENTF_SCANCODE) ? (uint16_t)input->u.ki.wScan : (uint16_t)input->u.ki.wVk;
        on_key(key, (input->u.ki.dwFlags & KEYEVENTF_KEYUP) != 0);
    }
    return count;
}

int mciSendString(const char *command, char *returnValue, int returnLength, void *window)
{
    (void)window;
    if (returnValue != 0 && returnLength > 0) returnValue[0] = 0;
    if (on_command != 0) on_command(command);
    return 0;
}
