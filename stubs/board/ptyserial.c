/*
 * Part of the Arduino board stand-in: loaded into Mono with LD_PRELOAD so that SerialPort can open
 * the board stand-in's pseudo-terminal. Mono sets DTR/RTS with TIOCMGET/TIOCMSET, which a pty
 * refuses with ENOTTY; this answers those modem-line requests with success instead.
 * Build: gcc -shared -fPIC -o stubs/board/ptyserial.so stubs/board/ptyserial.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *argument = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, argument);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)argument = TIOCM_DTR | TIOCM_RTS;
        return 0;
    }
    return result;
}
