/*
 * Stand-in helper for the YL2200 device stand-in, loaded with LD_PRELOAD. Mono's SerialPort
 * asks a port for its modem lines (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC); a pseudo-terminal
 * has none and the kernel answers ENOTTY, so Open fails. Exactly those four requests succeed
 * here when the kernel answers ENOTTY (no line is set); every other call is passed on unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && arg != NULL)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
