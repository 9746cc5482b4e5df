/*
 * Stand-in for a serial line's hardware: IQS's serial port is a pseudo-terminal here
 * (stubs/net2machines.py). Preloaded into mono with LD_PRELOAD so that Mono's SerialPort
 * can open it: a pty cannot hold parity, so tcsetattr's EINVAL is no error, and a pty has
 * no modem lines, so TIOCMGET and TIOCMSET succeed with none set.
 * Build: gcc -shared -fPIC -o ptyserial.so ptyserial.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

int tcsetattr(int fd, int actions, const struct termios *t)
{
    static int (*real)(int, int, const struct termios *);
    if (!real)
        real = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    int rc = real(fd, actions, t);
    if (rc == -1 && errno == EINVAL)
        return 0;
    return rc;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    int rc = real(fd, request, arg);
    if (rc == -1 && (request == TIOCMGET || request == TIOCMSET) && isatty(fd)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return rc;
}
