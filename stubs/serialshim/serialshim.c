/* Stand-in for a serial line's modem-control lines (loaded with LD_PRELOAD): a pty refuses the
   TIOCM* ioctls, so Mono's SerialPort cannot open one (socat pty,raw,echo=0). For a pty slave the
   shim keeps the line bits itself, per descriptor, and answers TIOCMGET/SET/BIS/BIC from them;
   every other call goes to the real ioctl. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

#define MAX_FD 4096
static int lines[MAX_FD];

static int is_pty_slave(int fd)
{
    struct stat st;
    /* UNIX98 pty slaves (/dev/pts/N) have majors 136 to 143. */
    return fd >= 0 && fd < MAX_FD && fstat(fd, &st) == 0 && S_ISCHR(st.st_mode)
        && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int *bits;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    bits = arg;
    switch (request) {
    case TIOCMGET: case TIOCMSET: case TIOCMBIS: case TIOCMBIC:
        if (!is_pty_slave(fd))
            break;
        if (request == TIOCMGET) *bits = lines[fd];
        else if (request == TIOCMSET) lines[fd] = *bits;
        else if (request == TIOCMBIS) lines[fd] |= *bits;
        else lines[fd] &= ~*bits;
        return 0;
    }
    return real_ioctl(fd, request, arg);
}
