/*
 * Stand-in for a USB serial adapter's modem-control lines, for tests and tries without hardware.
 * Preloaded (LD_PRELOAD) into Mono, it answers TIOCMGET and TIOCMSET on a pseudo-terminal slave,
 * which Linux refuses with ENOTTY and Mono's SerialPort.Open then fails on ("Inappropriate ioctl
 * for device"). The lines set with TIOCMSET are kept per descriptor and read back by TIOCMGET, as
 * a real adapter would do. Linux also clears PARENB on a pty, which the C library's tcsetattr then
 * reports as EINVAL, so setting odd parity a second time fails; there it keeps the settings made,
 * PARODD among them, and answers success, as an adapter that keeps its parity. Every other call
 * goes to the C library unchanged.
 * Build: gcc -shared -fPIC -o stubs/ptyserial.so stubs/ptyserial.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>

#define MAX_FD 1024

static int lines[MAX_FD];
static char known[MAX_FD];

static int is_pty_slave(int fd)
{
    struct stat st;
    /* Unix98 pseudo-terminal slaves have the majors 136 to 143. */
    return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode)
        && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if ((request == TIOCMGET || request == TIOCMSET) && fd >= 0 && fd < MAX_FD && is_pty_slave(fd)) {
        if (!known[fd]) {
            lines[fd] = TIOCM_DTR | TIOCM_RTS;      /* raised on open, as Linux does for a tty */
            known[fd] = 1;
        }
        if (request == TIOCMGET)
            *(int *)arg = lines[fd];
        else
            lines[fd] = *(int *)arg;
        return 0;
    }
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    return real_ioctl(fd, request, arg);
}

int tcsetattr(int fd, int actions, const struct termios *settings)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);
    int result;

    if (!real_tcsetattr)
        real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    result = real_tcsetattr(fd, actions, settings);
    if (result < 0 && errno == EINVAL && (settings->c_cflag & PARENB) && is_pty_slave(fd))
        return 0;
    return result;
}
