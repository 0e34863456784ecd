/*
 * Stand-in for the modem-control lines of a USB serial port, which a pty lacks: an LD_PRELOAD shim
 * that lets the DTR/RTS ioctls (TIOCMBIS, TIOCMBIC, TIOCMSET, TIOCMGET) succeed when the real call
 * fails with ENOTTY, so DrabeLix.LevelerInterface LevelerConnection (DtrEnable = true) can open the stand-in leveler's pty.
 * Every other ioctl, and these on a real serial port, go to the real ioctl unchanged.
 *   gcc -shared -fPIC -O2 -o dtr_shim.so dtr_shim.c -ldl ; LD_PRELOAD=/abs/path/dtr_shim.so <program>
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY &&
        (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET || request == TIOCMGET)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CAR;
        errno = 0;
        return 0;
    }
    return rc;
}
