/* Stand-in piece for the USB-to-485 adapter (a device these machines lack): a preload library that
 * lets Mono 6.8's SerialPort open the stand-in sensor's pseudo-terminal. SerialPort sets DTR/RTS with
 * ioctl TIOCMGET/TIOCMSET when it opens a port, and a pseudo-terminal refuses both with ENOTTY; here
 * those two refusals become success with no modem lines set. Every other call passes through.
 * Built at run time: gcc -shared -fPIC -o ptyioctl.so ptyioctl.c -ldl; used as LD_PRELOAD. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, request, arg);
    if (r == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET)) {
        if (request == TIOCMGET) *(int *)arg = 0;
        return 0;
    }
    return r;
}
