/*
 * Non è codice del programma: libreria di prova per Linux, caricata con LD_PRELOAD nel solo processo mono
 * che parla con la scheda simulata (scheda.py).
 * SerialPort.Open di Mono imposta DTR e RTS con le ioctl delle linee modem, che un pseudo-terminale rifiuta:
 * dove la chiamata vera fallisce con ENOTTY o EINVAL, TIOCMGET, TIOCMSET, TIOCMBIS e TIOCMBIC rispondono
 * come su una porta seriale e tengono lo stato delle linee; ogni altra chiamata passa intatta.
 * gcc -shared -fPIC -o stubs/ptyioctl.so stubs/ptyioctl.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int iLinee;

int ioctl(int fd, unsigned long req, ...)
{
	static int (*ioctl_vera)(int, unsigned long, void *);
	va_list ap;
	void *arg;
	int r;

	va_start(ap, req);
	arg = va_arg(ap, void *);
	va_end(ap);
	if (!ioctl_vera)
		ioctl_vera = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	r = ioctl_vera(fd, req, arg);
	if (r == -1 && (errno == ENOTTY || errno == EINVAL)) {
		switch (req) {
		case TIOCMGET: *(int *)arg = iLinee; return 0;
		case TIOCMSET: iLinee = *(int *)arg; return 0;
		case TIOCMBIS: iLinee |= *(int *)arg; return 0;
		case TIOCMBIC: iLinee &= ~*(int *)arg; return 0;
		}
	}
	return r;
}
