/* Stand-in for user32.dll, the Windows window system, off Windows. BoothCli.cs calls
   SendMessageTimeout to broadcast WM_SETTINGCHANGE after a PATH change; with no windows here to
   tell, it prints the message number and the lParam text on standard error and reports the
   message as sent. Built into libuser32.so beside BoothCli.exe, where Mono looks for it. */
#include <stdint.h>
#include <stdio.h>

intptr_t SendMessageTimeoutW(void *window, unsigned int message, void *wParam, const uint16_t *lParam,
                             unsigned int flags, unsigned int timeout, intptr_t *result)
{
    fprintf(stderr, "user32 stand-in: message 0x%x, ", message);
    /* lParam arrives as UTF-16; characters outside ASCII are shown as '?'. */
    for (; lParam != NULL && *lParam != 0; lParam++)
        fputc(*lParam < 0x80 ? (int)*lParam : '?', stderr);
    fputc('\n', stderr);
    *result = 0;
    return 1;
}
