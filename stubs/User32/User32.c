/* Stand-in for Windows' User32.dll, built into libUser32.so, where Mono finds it for
   DllImport("User32.dll"). A plain window manager: each call prints one line to stderr. */
#include <stdint.h>
#include <stdio.h>

static int cursorCounter = 0;
static void *foregroundWindow = 0;

void SetWindowPos(void *hwnd, void *hwndInsertAfter, int x, int y, int width, int height, unsigned int flags)
{
    fprintf(stderr, "SetWindowPos %p %p %d %d %d %d 0x%X\n", hwnd, hwndInsertAfter, x, y, width, height, flags);
}

void keybd_event(unsigned char bVk, unsigned char bScan, int dwFlags, int dwExtraInfo)
{
    fprintf(stderr, "keybd_event 0x%X 0x%X %d %d\n", bVk, bScan, dwFlags, dwExtraInfo);
}

int SetForegroundWindow(void *hWnd)
{
    fprintf(stderr, "SetForegroundWindow %p\n", hWnd);
    foregroundWindow = hWnd;
    return 1;
}

void *GetForegroundWindow(void)
{
    fprintf(stderr, "GetForegroundWindow %p\n", foregroundWindow);
    return foregroundWindow;
}

void *SendMessage(void *hWnd, int Msg, int wParam, int lParam)
{
    fprintf(stderr, "SendMessage %p %d 0x%X %d\n", hWnd, Msg, wParam, lParam);
    return 0;
}

int64_t SetCursorPos(int x, int y)
{
    fprintf(stderr, "SetCursorPos %d %d\n", x, y);
    return 1;
}

int ShowCursor(int bShow)
{
    cursorCounter += bShow ? 1 : -1;
    fprintf(stderr, "ShowCursor %d -> %d\n", bShow, cursorCounter);
    return cursorCounter;
}
