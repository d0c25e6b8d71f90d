/*
 * Stand-in for a serial device's modem lines, for running the service and its tests on a
 * pseudo-terminal pair (socat) in place of a real COM port. Loaded with LD_PRELOAD, its ioctl
 * passes every call on to the C library, and answers the modem-line requests TIOCMGET, TIOCMSET,
 * TIOCMBIS and TIOCMBIC with success where a pty refuses them with ENOTTY (TIOCMGET then reports
 * no lines set). Mono sets DTR and RTS with these when it opens a port.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *argument = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, argument);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)argument = 0;
        return 0;
    }
    return result;
}
