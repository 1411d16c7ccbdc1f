/*
 * Stand-in for the modem lines of a real serial cable, loaded with LD_PRELOAD into the program when it
 * talks to the stand-in radio over a pseudo-terminal. Mono's SerialPort.Open() sets DTR and RTS, and a
 * pseudo-terminal answers TIOCMGET and TIOCMSET with ENOTTY. Only there this reports an idle line
 * (TIOCMGET gives 0) and success; every other call is the real ioctl's.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
