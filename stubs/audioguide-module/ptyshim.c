/* Stand-in for the modem-control lines of a real USB serial port (part of the audioguide-module
 * stand-in). Mono's SerialPort (libMonoPosixHelper set_signal/get_signals) reads and sets DTR/RTS
 * with TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, which a pty refuses (ENOTTY, "Inappropriate ioctl for
 * device"). Loaded with LD_PRELOAD, this answers those requests when the kernel refuses them, keeping
 * the lines in a per-process variable; every other ioctl passes through unchanged.
 * Build: gcc -shared -fPIC -O2 -o ptyshim.so ptyshim.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines = TIOCM_CTS | TIOCM_DSR | TIOCM_CAR;

int ioctl(int fd, unsigned long req, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, req);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int rc = real(fd, req, arg);
    if (rc != -1 || (errno != ENOTTY && errno != EINVAL) || !arg) return rc;
    switch (req) {
    case TIOCMGET: *(int *)arg = lines; return 0;
    case TIOCMSET: lines = *(int *)arg; return 0;
    case TIOCMBIS: lines |= *(int *)arg; return 0;
    case TIOCMBIC: lines &= ~*(int *)arg; return 0;
    }
    return rc;
}
