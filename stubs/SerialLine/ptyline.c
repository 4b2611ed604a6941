/*
 * Stand-in for a UART's line settings and modem lines, so that System.IO.Ports can open a
 * pseudo terminal as if it were a serial port. Load it with LD_PRELOAD into the process that
 * opens the port:
 *   gcc -shared -fPIC -o ptyline.so ptyline.c -ldl
 * A pseudo terminal keeps 8 data bits without parity whatever is asked, and glibc's tcsetattr,
 * reading the settings back, then fails with EINVAL; this one sets them without that check.
 * A pseudo terminal has no modem lines either: where a modem-line ioctl fails with ENOTTY, the
 * lines are kept in one bits word here, so that what was set reads back.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

static int modem_bits;

static int real_ioctl(int fd, unsigned long request, void *arg)
{
	static int (*next)(int, unsigned long, ...);
	if (!next)
		next = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	return next(fd, request, arg);
}

int ioctl(int fd, unsigned long request, ...)
{
	va_list ap;
	va_start(ap, request);
	void *arg = va_arg(ap, void *);
	va_end(ap);

	int result = real_ioctl(fd, request, arg);
	if (result != -1 || errno != ENOTTY)
		return result;
	int *bits = arg;
	switch (request) {
	case TIOCMGET: *bits = modem_bits; return 0;
	case TIOCMSET: modem_bits = *bits; return 0;
	case TIOCMBIS: modem_bits |= *bits; return 0;
	case TIOCMBIC: modem_bits &= ~*bits; return 0;
	}
	return result;
}

int tcsetattr(int fd, int optional_actions, const struct termios *termios_p)
{
	switch (optional_actions) {
	case TCSANOW: return real_ioctl(fd, TCSETS, (void *)termios_p);
	case TCSADRAIN: return real_ioctl(fd, TCSETSW, (void *)termios_p);
	case TCSAFLUSH: return real_ioctl(fd, TCSETSF, (void *)termios_p);
	}
	errno = EINVAL;
	return -1;
}
