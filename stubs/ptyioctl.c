/* ptyioctl.c - part of the stand-in for the four alignment sensor heads and
 * the Arduino bridge, for machines that have neither (see sensor_heads.py).
 *
 * An LD_PRELOAD library that wraps ioctl(): Mono's SerialPort.Open sets DTR
 * and RTS with TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, which a pseudo-terminal
 * refuses with ENOTTY ("Inappropriate ioctl for device"). For those four
 * requests that failure becomes success; everything else is passed through.
 *
 * Build: gcc -shared -fPIC -O2 -o stubs/ptyioctl.so stubs/ptyioctl.c -ldl
 * Use:   LD_PRELOAD=$PWD/stubs/ptyioctl.so mono ...
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int saved_errno = errno, rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY) {
        switch (request) {
        case TIOCMGET:
            if (arg)
                *(int *)arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
            /* fall through */
        case TIOCMSET:
        case TIOCMBIS:
        case TIOCMBIC:
            errno = saved_errno;
            return 0;
        }
    }
    return rc;
}
