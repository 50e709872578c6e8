/* LD_PRELOAD helper for runs with device stand-ins on Linux ptys: a pty has no modem lines, so Mono's SerialPort
 * fails on DtrEnable/RtsEnable (TIOCMSET: "Inappropriate ioctl for device"). Here the modem-line ioctls
 * (TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC) succeed on a pty, TIOCMGET reporting CTS, DSR and CD up; every other
 * call goes to the real ioctl.
 *     gcc -shared -fPIC -o stubs/ptyioctl.so stubs/ptyioctl.c -ldl
 *     LD_PRELOAD=$PWD/stubs/ptyioctl.so mono Receptora.exe */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...) = 0;
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = TIOCM_CTS | TIOCM_DSR | TIOCM_CD | TIOCM_RTS | TIOCM_DTR;
        errno = 0;
        return 0;
    }
    return result;
}
