/* Stand-in for the one User32.dll call the program makes (GetLastInputInfo, in
 * Global.GetIdleTime), written for this project. The last input time comes from the X
 * server's screen saver extension (libXss), loaded when present; without it the user never
 * counts as idle. Times are Mono's Environment.TickCount milliseconds (CLOCK_MONOTONIC). */
#include <dlfcn.h>
#include <stdint.h>
#include <time.h>

typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;
typedef struct { unsigned long window; int state; int kind; unsigned long til_or_since; unsigned long idle; unsigned long eventMask; } XScreenSaverInfo;

static unsigned long idle_ms(void)
{
	static void *display;
	static unsigned long (*root)(void *);
	static XScreenSaverInfo *(*alloc)(void);
	static int (*query)(void *, unsigned long, XScreenSaverInfo *);
	static XScreenSaverInfo *info;
	if (!display) {
		void *x11 = dlopen("libX11.so.6", RTLD_LAZY), *xss = dlopen("libXss.so.1", RTLD_LAZY);
		void *(*open)(const char *) = x11 ? (void *(*)(const char *))dlsym(x11, "XOpenDisplay") : 0;
		if (!xss || !open)
			return 0;
		root = (unsigned long (*)(void *))dlsym(x11, "XDefaultRootWindow");
		alloc = (XScreenSaverInfo *(*)(void))dlsym(xss, "XScreenSaverAllocInfo");
		query = (int (*)(void *, unsigned long, XScreenSaverInfo *))dlsym(xss, "XScreenSaverQueryInfo");
		display = open(0);
		if (!display || !root || !alloc || !query)
			return display = 0, 0;
		info = alloc();
	}
	return query(display, root(display), info) ? info->idle : 0;
}

int GetLastInputInfo(LASTINPUTINFO *plii)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	plii->dwTime = (uint32_t)((uint64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000 - idle_ms());
	return 1;
}
