/*
 * Stand-in for the Win32 calls (kernel32, user32, urlmon) that the project's DllImports make.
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
#include <stdint.h>
#include <errno.h>
#include <dirent.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <time.h>
#include <sys/socket.h>
#include <sys/types.h>
#include <sys/un.h>
#include <glib.h>
#include <glib-unix.h>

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

/*
 * Windows (user32).  A window lives while its process lives and is seen by every process of
 * the user: each window is a small file in the registry folder ($WIN32_STUB_DIR, by default
 * /tmp/win32-stub-<uid>; a process that finds the variable unset sets it, so its children
 * share its windows), holding its owner's pid and start time, its parent, class and title.
 * Files of dead processes are dropped when seen.  An HWND is (pid << 16) | n.
 * A process that creates a window listens on <folder>/<pid>.sock; a GLib watch on the default
 * main context takes each message there and calls the window procedure on the main loop, as
 * on Windows, then answers with the LRESULT.  SendMessage waits for that answer; the calls
 * that show or activate a window post WM_SHOWWINDOW / WM_ACTIVATE and return at once.
 */
typedef void *HWND;
typedef intptr_t LRESULT;
typedef uintptr_t WPARAM;
typedef intptr_t LPARAM;
typedef LRESULT (*WNDPROC) (HWND, unsigned int, WPARAM, LPARAM);

typedef struct {
	uintptr_t dwData;
	unsigned int cbData;
	void *lpData;
} COPYDATASTRUCT;

#define WM_ACTIVATE    0x0006
#define WM_SHOWWINDOW  0x0018
#define WM_COPYDATA    0x004A
#define GWL_WNDPROC    (-4)
#define GWL_HINSTANCE  (-6)
#define HINSTANCE_LIVE 0x00400000

static LRESULT DefWindowProcA (HWND hwnd, unsigned int msg, WPARAM wparam, LPARAM lparam);

/* A window of this process. */
struct window {
	HWND hwnd;
	WNDPROC proc;
	struct window *next;
};

/* A window as its file tells it. */
struct record {
	HWND hwnd;
	long pid;
	unsigned long long start;
	HWND parent;
	unsigned long long stamp;
	char cls[256];
	char title[1024];
};

/* What goes over the socket, followed by cb_data bytes. */
struct wire {
	uint32_t kind;                  /* 1 send (answered), 2 post */
	uint32_t msg;
	uint64_t hwnd, wparam, lparam, dw_data;
	uint32_t cb_data, pad;
};

static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static struct window *windows;
static unsigned int window_count;
static char dir[PATH_MAX];
static int listen_fd = -1;

static const char *registry_dir (void)
{
	pthread_mutex_lock (&lock);
	const char *env = getenv ("WIN32_STUB_DIR");
	if (env && env[0] && strcmp (env, dir) != 0) {
		snprintf (dir, sizeof (dir), "%s", env);
		g_mkdir_with_parents (dir, 0700);
	} else if (!dir[0]) {
		snprintf (dir, sizeof (dir), "/tmp/win32-stub-%u", (unsigned int) getuid ());
		setenv ("WIN32_STUB_DIR", dir, 1);
		g_mkdir_with_parents (dir, 0700);
	}
	pthread_mutex_unlock (&lock);
	return dir;
}

static void window_path (char *out, size_t size, HWND hwnd)
{
	snprintf (out, size, "%s/%llx.win", registry_dir (), (unsigned long long) (uintptr_t) hwnd);
}

static void socket_path (char *out, size_t size, long pid)
{
	snprintf (out, size, "%s/%ld.sock", registry_dir (), pid);
}

/* A process's start time (field 22 of /proc/<pid>/stat): tells a reused pid apart. */
static unsigned long long start_time (long pid)
{
	char path[64], buf[1024];
	unsigned long long start = 0;
	snprintf (path, sizeof (path), "/proc/%ld/stat", pid);
	FILE *f = fopen (path, "r");
	if (!f)
		return 0;
	size_t n = fread (buf, 1, sizeof (buf) - 1, f);
	fclose (f);
	buf[n] = 0;
	char *p = strrchr (buf, ')');
	if (!p)
		return 0;
	/* after ")" each space starts the next field, from the third (state) on */
	int field = 2;
	for (p++; *p && field < 22; p++)
		if (*p == ' ')
			field++;
	sscanf (p, "%llu", &start);
	return start;
}

static int process_alive (long pid, unsigned long long start)
{
	if (kill ((pid_t) pid, 0) != 0 && errno != EPERM)
		return 0;
	return start_time (pid) == start;
}

static int write_record (const struct record *r)
{
	char path[PATH_MAX], tmp[PATH_MAX + 16];
	window_path (path, sizeof (path), r->hwnd);
	snprintf (tmp, sizeof (tmp), "%s.tmp", path);
	FILE *f = fopen (tmp, "w");
	if (!f)
		return 0;
	fprintf (f, "%ld %llu\n%llx\n%llu\n%s\n%s", r->pid, r->start,
		(unsigned long long) (uintptr_t) r->parent, r->stamp, r->cls, r->title);
	fclose (f);
	return rename (tmp, path) == 0;
}

/* Reads a window's file; a window whose process is gone loses its file and is not found. */
static int read_record (HWND hwnd, struct record *r)
{
	char path[PATH_MAX], buf[2048], *field[5];
	unsigned long long parent = 0;
	int ok = 0;
	memset (r, 0, sizeof (*r));
	if (!hwnd)
		return 0;
	window_path (path, sizeof (path), hwnd);
	FILE *f = fopen (path, "r");
	if (!f)
		return 0;
	size_t n = fread (buf, 1, sizeof (buf) - 1, f);
	fclose (f);
	buf[n] = 0;
	/* lines: "pid start", parent, stamp, class; the title is the rest */
	field[0] = buf;
	for (int i = 1; i < 5 && field[i - 1]; i++) {
		field[i] = strchr (field[i - 1], '\n');
		if (field[i])
			*field[i]++ = 0;
	}
	if (field[4]) {
		ok = sscanf (field[0], "%ld %llu", &r->pid, &r->start) == 2
			&& sscanf (field[1], "%llx", &parent) == 1
			&& sscanf (field[2], "%llu", &r->stamp) == 1;
		snprintf (r->cls, sizeof (r->cls), "%s", field[3]);
		snprintf (r->title, sizeof (r->title), "%s", field[4]);
	}
	r->hwnd = hwnd;
	r->parent = (HWND) (uintptr_t) parent;
	if (ok && !process_alive (r->pid, r->start)) {
		unlink (path);
		if (kill ((pid_t) r->pid, 0) != 0 && errno == ESRCH) {
			socket_path (path, sizeof (path), r->pid);
			unlink (path);
		}
		ok = 0;
	}
	return ok;
}

static struct window *local_window (HWND hwnd)
{
	struct window *w;
	for (w = windows; w; w = w->next)
		if (w->hwnd == hwnd)
			return w;
	return NULL;
}

static WNDPROC local_proc (HWND hwnd)
{
	pthread_mutex_lock (&lock);
	struct window *w = local_window (hwnd);
	WNDPROC proc = w ? w->proc : NULL;
	pthread_mutex_unlock (&lock);
	return proc;
}

static int read_all (int fd, void *buf, size_t size)
{
	char *p = buf;
	while (size > 0) {
		ssize_t n = read (fd, p, size);
		if (n < 0 && errno == EINTR)
			continue;
		if (n <= 0)
			return 0;
		p += n;
		size -= (size_t) n;
	}
	return 1;
}

static int write_all (int fd, const void *buf, size_t size)
{
	const char *p = buf;
	while (size > 0) {
		ssize_t n = send (fd, p, size, MSG_NOSIGNAL);
		if (n < 0 && errno == EINTR)
			continue;
		if (n <= 0)
			return 0;
		p += n;
		size -= (size_t) n;
	}
	return 1;
}

/* Calls a window procedure of this process for a message that came over the socket. */
static LRESULT deliver (const struct wire *m, void *data)
{
	HWND hwnd = (HWND) (uintptr_t) m->hwnd;
	WNDPROC proc = local_proc (hwnd);
	if (!proc)
		return 0;
	if (m->msg == WM_COPYDATA) {
		COPYDATASTRUCT cds = { (uintptr_t) m->dw_data, m->cb_data, data };
		return proc (hwnd, m->msg, (WPARAM) m->wparam, (LPARAM) (intptr_t) &cds);
	}
	return proc (hwnd, m->msg, (WPARAM) m->wparam, (LPARAM) m->lparam);
}

/* Takes the messages waiting on this process's socket. */
static void accept_messages (void)
{
	for (;;) {
		int fd = accept4 (listen_fd, NULL, NULL, SOCK_CLOEXEC);
		if (fd < 0)
			return;
		struct timeval timeout = { 10, 0 };
		setsockopt (fd, SOL_SOCKET, SO_RCVTIMEO, &timeout, sizeof (timeout));
		struct wire m;
		if (read_all (fd, &m, sizeof (m))) {
			char *data = calloc (1, (size_t) m.cb_data + 1);
			if (data && read_all (fd, data, m.cb_data)) {
				int64_t result = deliver (&m, data);
				if (m.kind == 1)
					write_all (fd, &result, sizeof (result));
			}
			free (data);
		}
		close (fd);
	}
}

static gboolean on_socket (gint fd, GIOCondition condition, gpointer user_data)
{
	accept_messages ();
	return G_SOURCE_CONTINUE;
}

static void remove_own_windows (void)
{
	char path[PATH_MAX];
	struct window *w;
	for (w = windows; w; w = w->next) {
		window_path (path, sizeof (path), w->hwnd);
		unlink (path);
	}
	if (listen_fd >= 0) {
		socket_path (path, sizeof (path), (long) getpid ());
		unlink (path);
	}
}

/* Opens this process's socket and watches it on the default GLib main context. */
static int start_listening (void)
{
	struct sockaddr_un addr;
	if (listen_fd >= 0)
		return 1;
	memset (&addr, 0, sizeof (addr));
	addr.sun_family = AF_UNIX;
	socket_path (addr.sun_path, sizeof (addr.sun_path), (long) getpid ());
	unlink (addr.sun_path);
	int fd = socket (AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC | SOCK_NONBLOCK, 0);
	if (fd < 0)
		return 0;
	if (bind (fd, (struct sockaddr *) &addr, sizeof (addr)) != 0 || listen (fd, 64) != 0) {
		close (fd);
		return 0;
	}
	listen_fd = fd;
	g_unix_fd_add (fd, G_IO_IN, on_socket, NULL);
	atexit (remove_own_windows);
	return 1;
}

static int connect_to (long pid)
{
	struct sockaddr_un addr;
	memset (&addr, 0, sizeof (addr));
	addr.sun_family = AF_UNIX;
	socket_path (addr.sun_path, sizeof (addr.sun_path), pid);
	int fd = socket (AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
	if (fd < 0)
		return -1;
	if (connect (fd, (struct sockaddr *) &addr, sizeof (addr)) != 0) {
		close (fd);
		return -1;
	}
	return fd;
}

/* Sends a message to a window of another process; with an answer wanted, waits for it and
 * meanwhile, on the thread that runs this process's main loop, takes messages sent to it. */
static LRESULT remote_message (const struct record *r, uint32_t kind, unsigned int msg, WPARAM wparam, LPARAM lparam)
{
	struct wire m;
	const void *data = NULL;
	int64_t result = 0;
	memset (&m, 0, sizeof (m));
	m.kind = kind;
	m.msg = msg;
	m.hwnd = (uint64_t) (uintptr_t) r->hwnd;
	m.wparam = wparam;
	m.lparam = (uint64_t) lparam;
	if (msg == WM_COPYDATA) {
		const COPYDATASTRUCT *cds = (const COPYDATASTRUCT *) lparam;
		if (!cds)
			return 0;
		m.dw_data = cds->dwData;
		m.cb_data = cds->cbData;
		data = cds->lpData;
		m.lparam = 0;
	}
	int fd = connect_to (r->pid);
	if (fd < 0)
		return 0;
	if (write_all (fd, &m, sizeof (m)) && (m.cb_data == 0 || write_all (fd, data, m.cb_data)) && kind == 1) {
		for (;;) {
			struct pollfd fds[2] = { { fd, POLLIN, 0 }, { listen_fd, POLLIN, 0 } };
			int nested = listen_fd >= 0 && g_main_context_is_owner (g_main_context_default ());
			if (poll (fds, nested ? 2 : 1, -1) < 0) {
				if (errno == EINTR)
					continue;
				break;
			}
			if (fds[0].revents) {
				if (!read_all (fd, &result, sizeof (result)))
					result = 0;
				break;
			}
			if (nested && fds[1].revents)
				accept_messages ();
		}
	}
	close (fd);
	return (LRESULT) result;
}

struct posted {
	HWND hwnd;
	unsigned int msg;
	WPARAM wparam;
	LPARAM lparam;
};

static gboolean deliver_posted (gpointer data)
{
	struct posted *p = data;
	WNDPROC proc = local_proc (p->hwnd);
	if (proc)
		proc (p->hwnd, p->msg, p->wparam, p->lparam);
	free (p);
	return G_SOURCE_REMOVE;
}

int PostMessageA (HWND hwnd, unsigned int msg, WPARAM wparam, LPARAM lparam)
{
	struct record r;
	if (!read_record (hwnd, &r))
		return 0;
	if (r.pid == (long) getpid ()) {
		struct posted *p = malloc (sizeof (*p));
		if (!p)
			return 0;
		p->hwnd = hwnd;
		p->msg = msg;
		p->wparam = wparam;
		p->lparam = lparam;
		g_idle_add (deliver_posted, p);
		return 1;
	}
	if (msg == WM_COPYDATA)
		return 0;
	remote_message (&r, 2, msg, wparam, lparam);
	return 1;
}

LRESULT SendMessageA (HWND hwnd, unsigned int msg, WPARAM wparam, LPARAM lparam)
{
	struct record r;
	if (!read_record (hwnd, &r))
		return 0;
	if (r.pid == (long) getpid ()) {
		WNDPROC proc = local_proc (hwnd);
		return proc ? proc (hwnd, msg, wparam, lparam) : 0;
	}
	return remote_message (&r, 1, msg, wparam, lparam);
}

HWND CreateWindowExA (unsigned int ex_style, const char *class_name, const char *window_name,
	unsigned int style, int x, int y, int width, int height, HWND parent, void *menu,
	void *instance, void *param)
{
	struct record r;
	struct timespec now;
	memset (&r, 0, sizeof (r));
	pthread_mutex_lock (&lock);
	if (!start_listening () || window_count >= 0xffff) {
		pthread_mutex_unlock (&lock);
		return NULL;
	}
	struct window *w = calloc (1, sizeof (*w));
	if (!w) {
		pthread_mutex_unlock (&lock);
		return NULL;
	}
	w->hwnd = (HWND) (((uintptr_t) getpid () << 16) | ++window_count);
	w->proc = DefWindowProcA;
	w->next = windows;
	windows = w;
	pthread_mutex_unlock (&lock);

	clock_gettime (CLOCK_REALTIME, &now);
	r.hwnd = w->hwnd;
	r.pid = (long) getpid ();
	r.start = start_time (r.pid);
	r.parent = (intptr_t) parent > 0 ? parent : NULL;
	r.stamp = (unsigned long long) now.tv_sec * 1000000000ull + (unsigned long long) now.tv_nsec;
	snprintf (r.cls, sizeof (r.cls), "%s", class_name ? class_name : "");
	r.cls[strcspn (r.cls, "\n")] = 0;
	snprintf (r.title, sizeof (r.title), "%s", window_name ? window_name : "");
	if (!write_record (&r))
		return NULL;
	return w->hwnd;
}

int IsWindow (HWND hwnd)
{
	struct record r;
	return read_record (hwnd, &r);
}

HWND GetParent (HWND hwnd)
{
	struct record r;
	return read_record (hwnd, &r) ? r.parent : NULL;
}

HWND SetParent (HWND child, HWND parent)
{
	struct record r;
	if (!read_record (child, &r))
		return NULL;
	HWND old = r.parent;
	r.parent = (intptr_t) parent > 0 ? parent : NULL;
	return write_record (&r) ? old : NULL;
}

static int record_newer (const void *a, const void *b)
{
	const struct record *ra = a, *rb = b;
	if (ra->stamp != rb->stamp)
		return ra->stamp < rb->stamp ? 1 : -1;
	return (uintptr_t) ra->hwnd < (uintptr_t) rb->hwnd ? 1 : -1;
}

/* Top-level windows (parent NULL) or a window's children, newest first, as in a z-order; the
 * search starts after child_after; a NULL class or title matches any. */
HWND FindWindowExA (HWND parent, HWND child_after, const char *class_name, const char *window_name)
{
	struct record *list = NULL;
	size_t count = 0, size = 0;
	HWND found = NULL;
	struct dirent *e;
	DIR *d = opendir (registry_dir ());
	if (!d)
		return NULL;
	if ((intptr_t) parent < 0)
		parent = NULL;
	while ((e = readdir (d)) != NULL) {
		size_t len = strlen (e->d_name);
		if (len < 5 || strcmp (e->d_name + len - 4, ".win") != 0)
			continue;
		HWND hwnd = (HWND) (uintptr_t) strtoull (e->d_name, NULL, 16);
		if (count == size) {
			size = size ? size * 2 : 16;
			struct record *bigger = realloc (list, size * sizeof (*list));
			if (!bigger)
				break;
			list = bigger;
		}
		if (read_record (hwnd, &list[count]) && list[count].parent == parent)
			count++;
	}
	closedir (d);
	qsort (list, count, sizeof (*list), record_newer);
	size_t i = 0;
	if (child_after) {
		while (i < count && list[i].hwnd != child_after)
			i++;
		i++;
	}
	for (; i < count; i++)
		if ((!class_name || strcmp (class_name, list[i].cls) == 0)
				&& (!window_name || strcmp (window_name, list[i].title) == 0)) {
			found = list[i].hwnd;
			break;
		}
	free (list);
	return found;
}

/* The live instance of a window's process (GWL_HINSTANCE), 0 for a window that is gone. */
int GetWindowLongA (HWND hwnd, int index)
{
	struct record r;
	if (index != GWL_HINSTANCE || !read_record (hwnd, &r))
		return 0;
	return HINSTANCE_LIVE;
}

/* Sets the window procedure of a window of this process (GWL_WNDPROC); answers the old one. */
intptr_t SetWindowLongPtrA (HWND hwnd, int index, intptr_t value)
{
	intptr_t old = 0;
	pthread_mutex_lock (&lock);
	struct window *w = local_window (hwnd);
	if (w && index == GWL_WNDPROC && value) {
		old = (intptr_t) w->proc;
		w->proc = (WNDPROC) value;
	}
	pthread_mutex_unlock (&lock);
	return old;
}

LRESULT CallWindowProcA (WNDPROC proc, HWND hwnd, unsigned int msg, WPARAM wparam, LPARAM lparam)
{
	return proc ? proc (hwnd, msg, wparam, lparam) : 0;
}

static LRESULT DefWindowProcA (HWND hwnd, unsigned int msg, WPARAM wparam, LPARAM lparam)
{
	return 0;
}

int ShowWindow (HWND hwnd, int cmd_show)
{
	return PostMessageA (hwnd, WM_SHOWWINDOW, cmd_show != 0, 0) ? 1 : 0;
}

int ShowWindowAsync (HWND hwnd, int cmd_show)
{
	return ShowWindow (hwnd, cmd_show);
}

int SetForegroundWindow (HWND hwnd)
{
	return PostMessageA (hwnd, WM_ACTIVATE, 1, 0) ? 1 : 0;
}

int SwitchToThisWindow (HWND hwnd, int alt_tab)
{
	return SetForegroundWindow (hwnd);
}

HWND SetFocus (HWND hwnd)
{
	return SetForegroundWindow (hwnd) ? hwnd : NULL;
}

/* urlmon: the browser's feature controls of this process (FEATURE_DISABLE_NAVIGATION_SOUNDS ...).
 * There is no browser engine here to read them; they are kept, and S_OK answers. */
#define FEATURE_ENTRY_COUNT 64
static int feature_enabled[FEATURE_ENTRY_COUNT];

int CoInternetSetFeatureEnabled (int feature, unsigned int flags, int enable)
{
	if (feature < 0 || feature >= FEATURE_ENTRY_COUNT)
		return (int) 0x80070057; /* E_INVALIDARG */
	feature_enabled[feature] = enable != 0;
	return 0;
}
