/*
 * Stand-in for the Win32 calls (kernel32, user32) that the project's DllImports make.
 * Mono's dllmap in each program's .exe.config sends those imports here (libwin32.so,
 * built by the build beside the program).
 */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <limits.h>

/* The running program's own path: under Mono, the first .exe on the command line. */
static int program_path (char *out, size_t size)
{
	char cmdline[8192];
	FILE *f = fopen ("/proc/self/cmdline", "rb");
	size_t n = 0;
	if (f) {
		n = fread (cmdline, 1, sizeof (cmdline) - 1, f);
		fclose (f);
	}
	cmdline[n] = 0;
	for (size_t i = 0; i < n; i += strlen (cmdline + i) + 1) {
		const char *arg = cmdline + i;
		size_t len = strlen (arg);
		if (len > 4 && strcasecmp (arg + len - 4, ".exe") == 0) {
			char resolved[PATH_MAX];
			if (realpath (arg, resolved)) {
				snprintf (out, size, "%s", resolved);
				return (int) strlen (out);
			}
		}
	}
	ssize_t r = readlink ("/proc/self/exe", out, size - 1);
	if (r < 0)
		r = 0;
	out[r] = 0;
	return (int) r;
}

unsigned int GetModuleFileNameA (void *module, char *buffer, unsigned int size)
{
	char path[PATH_MAX];
	if (size == 0)
		return 0;
	program_path (path, sizeof (path));
	snprintf (buffer, size, "%s", path);
	return (unsigned int) strlen (buffer);
}

void *GetStdHandle (int device)
{
	return (void *) (long) (device == -12 ? 2 : 1);
}

int SetConsoleTextAttribute (void *handle, short attributes)
{
	return 1;
}

int AllocConsole (void)
{
	return 1;
}
