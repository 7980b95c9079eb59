/* Stand-in for a serial line's modem-control signals (DTR, RTS), not a real line: a pseudo-terminal
 * has none, and refuses Mono SerialPort's TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC with ENOTTY.
 * Preloaded (LD_PRELOAD), it makes only those four requests succeed when the real call fails with
 * ENOTTY, TIOCMGET reporting no line set; every other ioctl passes through untouched.
 * Build: gcc -shared -fPIC -o stubs/libptyline.so stubs/ptyline.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list arguments;
    va_start(arguments, request);
    void *argument = va_arg(arguments, void *);
    va_end(arguments);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, argument);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET
                                            || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)argument = 0;
        return 0;
    }
    return result;
}
