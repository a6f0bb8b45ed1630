/*
 * Stand-in for Windows' user32 off Windows, where there is no keyboard or window system to poll:
 * built with cc into the shared library that the runtime loads for "user32.dll". The program's own
 * window always has the focus; keybd_event holds or releases a key as the Windows call of that name
 * does, and GetAsyncKeyState reports a held key with the high bit set.
 */
#include <stdint.h>
#include <unistd.h>

#define KEYEVENTF_KEYUP 0x0002

static volatile unsigned char held[256];

short GetAsyncKeyState(int virtualKey)
{
    return virtualKey >= 0 && virtualKey < 256 && held[virtualKey] ? (short)0x8000 : 0;
}

void *GetForegroundWindow(void)
{
    return (void *)1;
}

uint32_t GetWindowThreadProcessId(void *window, uint32_t *processId)
{
    if (processId)
    {
        *processId = (uint32_t)getpid();
    }
    return (uint32_t)getpid();
}

void keybd_event(unsigned char virtualKey, unsigned char scanCode, uint32_t flags, uintptr_t extraInfo)
{
    held[virtualKey] = (flags & KEYEVENTF_KEYUP) ? 0 : 1;
}
