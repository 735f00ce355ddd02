// Stand-in for the modem lines of a serial port: a pseudo-terminal has none, so .NET's SerialPort fails to set DTR/RTS on one.
// LD_PRELOAD shim: the modem-line ioctls succeed where the real call fails with ENOTTY or EINVAL; everything else is forwarded.
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real)(int, unsigned long, void *);
	va_list ap;
	va_start(ap, request);
	void *arg = va_arg(ap, void *);
	va_end(ap);
	if (!real)
		real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	int r = real(fd, request, arg);
	if (r == -1 && (errno == ENOTTY || errno == EINVAL) &&
		(request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET || request == TIOCMGET))
	{
		// A port whose DTR and RTS are set, as SerialPort sets them, with the other side present.
		if (request == TIOCMGET)
			*(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
		return 0;
	}
	return r;
}
