/* Stand-in for Windows' user32.dll, so that HidTester starts under Mono on Linux.
   It holds only the two calls the program makes at start. There is no raw input and no
   low-level keyboard hook here, so both fail as Windows does when they are not available;
   the program then logs it and reads keys from its own window. Built by src/HidTester.csproj
   off Windows as libuser32.so beside HidTester.exe. */
#include <errno.h>
#include <stddef.h>

#define ERROR_CALL_NOT_IMPLEMENTED 120

int RegisterRawInputDevices(const void *devices, unsigned count, unsigned size)
{
    errno = ERROR_CALL_NOT_IMPLEMENTED;
    return 0;
}

void *SetWindowsHookExW(int hook, void *proc, void *module, unsigned thread)
{
    errno = ERROR_CALL_NOT_IMPLEMENTED;
    return NULL;
}
