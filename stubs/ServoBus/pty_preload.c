/* Stand-in helper for the robot arm's serial link: preloaded (LD_PRELOAD) into Mono so that
 * System.IO.Ports.SerialPort can open the pseudo-terminal the ServoBus stand-in offers.
 * A pty refuses the modem-line and serial-driver requests (TIOCMGET/TIOCMSET, and
 * TIOCGSERIAL/TIOCSSERIAL for non-standard rates such as 1 Mbaud) with ENOTTY; exactly those
 * four then succeed here (reads give zeros). Every other call goes to the real ioctl unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <linux/serial.h>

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
    if (rc != -1 || errno != ENOTTY || !arg)
        return rc;
    switch (request)
    {
    case TIOCMGET: *(int *)arg = 0; return 0;
    case TIOCGSERIAL: memset(arg, 0, sizeof(struct serial_struct)); return 0;
    case TIOCMSET: case TIOCSSERIAL: return 0;
    }
    return rc;
}
