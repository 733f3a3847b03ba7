/*
 * Stand-in for the modem-control lines (RTS, DTR, CTS, ...) of a serial port, loaded with
 * LD_PRELOAD. A pseudo-terminal has no modem lines, so the kernel refuses TIOCMGET, TIOCMSET,
 * TIOCMBIS and TIOCMBIC on it, and Mono's SerialPort.Open fails when it sets RTS/DTR. On a pty
 * slave these four requests are answered here from a per-descriptor set of line bits; every other
 * request and every other descriptor goes to the real ioctl.
 * The output discard (SerialPort.DiscardOutBuffer, tcflush TCOFLUSH) on a pty slave keeps the
 * bytes already written, as on Windows, where a completed write has left the port; on a pty they
 * wait unread for the device and would be dropped.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdlib.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>

#define MAX_FDS 4096

static int lines[MAX_FDS];

/* The preload serves this process only: programs it starts do not inherit it (the relative path
   the test run uses would not resolve from their working directory). */
__attribute__((constructor)) static void keep_to_this_process(void)
{
    unsetenv("LD_PRELOAD");
}

static int is_pty_slave(int fd)
{
    struct stat st;
    /* Unix98 pty slaves have the majors 136 to 143 */
    return fd >= 0 && fd < MAX_FDS && fstat(fd, &st) == 0 && S_ISCHR(st.st_mode)
        && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    void *arg;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    if ((request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
        && is_pty_slave(fd))
    {
        int *bits = (int *)arg;
        if (!bits)
        {
            errno = EFAULT;
            return -1;
        }
        if (request == TIOCMGET)
            *bits = lines[fd];
        else if (request == TIOCMSET)
            lines[fd] = *bits;
        else if (request == TIOCMBIS)
            lines[fd] |= *bits;
        else
            lines[fd] &= ~*bits;
        return 0;
    }
    return real_ioctl(fd, request, arg);
}

int tcflush(int fd, int queue)
{
    static int (*real_tcflush)(int, int);

    if (!real_tcflush)
        real_tcflush = (int (*)(int, int))dlsym(RTLD_NEXT, "tcflush");
    if (is_pty_slave(fd)) {
        if (queue == TCOFLUSH)
            return 0;
        if (queue == TCIOFLUSH)
            queue = TCIFLUSH;
    }
    return real_tcflush(fd, queue);
}
