/*
 * Stand-in for the Windows calls that the add-in (GalsaLia.EmailManager) P/Invokes, for running
 * it under Mono on Linux. Mono maps the DLL names to this library through the dllmap entries of
 * win32.dllmap.config; only the entry points the add-in calls are here:
 *
 *   user32.dll   GetKeyState                   every key is up and untoggled (0)
 *                GetDpiForSystem, GetDpiForWindow   96 (100 %)
 *                SetThreadDpiAwarenessContext  keeps the thread's context, returns the previous one
 *   kernel32.dll GetPrivateProfileString (W)   reads the INI file
 *   shell32.dll  ShellExecute (A)              starts the file with its parameters, no waiting
 *   dwmapi.dll   DwmSetWindowAttribute         accepted, nothing to draw (S_OK)
 *
 * Mono marshals CharSet.Unicode strings as UTF-16 (uint16_t here) and strings without a CharSet
 * as UTF-8 char*. Windows' stdcall is the plain C convention on x86-64 Linux.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <sys/wait.h>
#include <unistd.h>

/* ---- user32 ------------------------------------------------------------------------------ */

int16_t GetKeyState(int32_t nVirtKey)
{
	(void)nVirtKey;
	return 0; /* high bit clear: up; low bit clear: not toggled */
}

int32_t GetDpiForSystem(void)
{
	return 96;
}

int32_t GetDpiForWindow(intptr_t hwnd)
{
	(void)hwnd;
	return 96;
}

/* DPI_AWARENESS_CONTEXT handles: UNAWARE -1, SYSTEM_AWARE -2, PER_MONITOR_AWARE -3,
 * PER_MONITOR_AWARE_V2 -4, UNAWARE_GDISCALED -5. A thread starts unaware. */
static __thread intptr_t thread_dpi_context = -1;

intptr_t SetThreadDpiAwarenessContext(intptr_t dpiContext)
{
	if (dpiContext > -1 || dpiContext < -5)
		return 0; /* invalid context: nothing changes, NULL returned */
	intptr_t previous = thread_dpi_context;
	thread_dpi_context = dpiContext;
	return previous;
}

/* ---- dwmapi ------------------------------------------------------------------------------ */

int32_t DwmSetWindowAttribute(intptr_t hwnd, int32_t dwAttribute, const void *pvAttribute, int32_t cbAttribute)
{
	(void)hwnd;
	(void)dwAttribute;
	if (pvAttribute == NULL || cbAttribute <= 0)
		return (int32_t)0x80070057; /* E_INVALIDARG */
	return 0; /* S_OK */
}

/* ---- helpers ----------------------------------------------------------------------------- */

/* UTF-16 string (may be NULL) to a malloc'd UTF-8 string. */
static char *utf16_to_utf8(const uint16_t *s)
{
	if (s == NULL)
		return NULL;
	size_t n = 0;
	while (s[n])
		n++;
	char *out = malloc(n * 3 + 1), *p = out;
	if (out == NULL)
		return NULL;
	for (size_t i = 0; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (c < 0x80) {
			*p++ = (char)c;
		} else if (c < 0x800) {
			*p++ = (char)(0xC0 | (c >> 6));
			*p++ = (char)(0x80 | (c & 0x3F));
		} else if (c < 0x10000) {
			*p++ = (char)(0xE0 | (c >> 12));
			*p++ = (char)(0x80 | ((c >> 6) & 0x3F));
			*p++ = (char)(0x80 | (c & 0x3F));
		} else {
			*p++ = (char)(0xF0 | (c >> 18));
			*p++ = (char)(0x80 | ((c >> 12) & 0x3F));
			*p++ = (char)(0x80 | ((c >> 6) & 0x3F));
			*p++ = (char)(0x80 | (c & 0x3F));
		}
	}
	*p = 0;
	return out;
}

/* Windows paths name Unix files here with '/' for '\\'. Returns the path that exists (malloc'd)
 * or NULL: first as given, then with the backslashes turned. */
static char *existing_path(const char *path)
{
	if (path == NULL || *path == 0)
		return NULL;
	if (access(path, F_OK) == 0)
		return strdup(path);
	if (strchr(path, '\\') == NULL)
		return NULL;
	char *turned = strdup(path);
	if (turned == NULL)
		return NULL;
	for (char *p = turned; *p; p++)
		if (*p == '\\')
			*p = '/';
	if (access(turned, F_OK) == 0)
		return turned;
	free(turned);
	return NULL;
}

/* ---- kernel32: GetPrivateProfileStringW ---------------------------------------------------- */

/* The file's text as UTF-16 units: a UTF-16 BOM file as it is, else UTF-8 (BOM skipped), else
 * (not valid UTF-8) one byte per character, Latin-1. */
static uint16_t *read_text(const char *path, size_t *len)
{
	FILE *f = fopen(path, "rb");
	if (f == NULL)
		return NULL;
	size_t cap = 4096, n = 0, got;
	unsigned char *b = malloc(cap);
	while (b != NULL && (got = fread(b + n, 1, cap - n, f)) > 0) {
		n += got;
		if (n == cap) {
			unsigned char *bigger = realloc(b, cap *= 2);
			if (bigger == NULL)
				free(b);
			b = bigger;
		}
	}
	fclose(f);
	if (b == NULL)
		return NULL;
	uint16_t *t = malloc((n + 1) * sizeof(uint16_t));
	size_t m = 0;
	if (t == NULL) {
		free(b);
		return NULL;
	}
	if (n >= 2 && ((b[0] == 0xFF && b[1] == 0xFE) || (b[0] == 0xFE && b[1] == 0xFF))) {
		int le = b[0] == 0xFF;
		for (size_t i = 2; i + 1 < n; i += 2)
			t[m++] = le ? (uint16_t)(b[i] | b[i + 1] << 8) : (uint16_t)(b[i] << 8 | b[i + 1]);
	} else {
		size_t i = (n >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) ? 3 : 0;
		int valid = 1;
		while (i < n) {
			uint32_t c = b[i];
			int extra = c < 0x80 ? 0 : (c & 0xE0) == 0xC0 ? 1 : (c & 0xF0) == 0xE0 ? 2 : (c & 0xF8) == 0xF0 ? 3 : -1;
			if (extra < 0 || i + extra >= n + (extra == 0)) {
				valid = 0;
				break;
			}
			if (extra > 0)
				c &= 0x3F >> extra;
			for (int k = 1; k <= extra; k++) {
				if ((b[i + k] & 0xC0) != 0x80) {
					valid = 0;
					break;
				}
				c = c << 6 | (b[i + k] & 0x3F);
			}
			if (!valid)
				break;
			i += extra + 1;
			if (c >= 0x10000) {
				t[m++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
				t[m++] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF));
			} else {
				t[m++] = (uint16_t)c;
			}
		}
		if (!valid)
			for (m = 0; m < n; m++)
				t[m] = b[m];
	}
	free(b);
	t[m] = 0;
	*len = m;
	return t;
}

static int is_blank(uint16_t c)
{
	return c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\v' || c == '\f';
}

static uint16_t fold(uint16_t c)
{
	return (c >= 'A' && c <= 'Z') ? (uint16_t)(c + 32) : c;
}

/* Case-insensitive (as the profile API) compare of t[0..n) with the NUL-terminated s. */
static int same_name(const uint16_t *t, size_t n, const uint16_t *s)
{
	size_t i = 0;
	for (; i < n; i++)
		if (s[i] == 0 || fold(t[i]) != fold(s[i]))
			return 0;
	return s[i] == 0;
}

/* Appends t[0..n) and a NUL to a list of names in buf (size size), keeping room for the final
 * NUL. Returns 0 when it no longer fits (then buf ends with two NULs, as Windows leaves it). */
static int list_add(uint16_t *buf, uint32_t size, uint32_t *used, const uint16_t *t, size_t n)
{
	if (*used + n + 2 > size) {
		size_t room = size - *used >= 2 ? size - *used - 2 : 0;
		memcpy(buf + *used, t, room * sizeof(uint16_t));
		*used = size - 2;
		return 0;
	}
	memcpy(buf + *used, t, n * sizeof(uint16_t));
	*used += (uint32_t)n;
	buf[(*used)++] = 0;
	return 1;
}

static uint32_t copy_value(uint16_t *buf, uint32_t size, const uint16_t *t, size_t n)
{
	if (n > size - 1)
		n = size - 1;
	memcpy(buf, t, n * sizeof(uint16_t));
	buf[n] = 0;
	return (uint32_t)n;
}

/* Windows' GetPrivateProfileStringW: the value of key in section of the INI file (blanks around
 * it and one pair of enclosing quotes removed), else lpDefault (trailing blanks removed). With a
 * NULL section, the section names; with a NULL key, the section's key names (each NUL-ended,
 * a second NUL after the last). Returns the number of characters copied, not counting the
 * final NUL; a cut value gives nSize - 1, a cut list nSize - 2. */
uint32_t GetPrivateProfileString(const uint16_t *lpAppName, const uint16_t *lpKeyName,
	const uint16_t *lpDefault, uint16_t *lpReturnedString, uint32_t nSize, const uint16_t *lpFileName)
{
	if (lpReturnedString == NULL || nSize == 0)
		return 0;
	int listing = lpAppName == NULL || lpKeyName == NULL;
	if (listing && nSize < 2) {
		lpReturnedString[0] = 0;
		return 0;
	}

	size_t len = 0;
	uint16_t *text = NULL;
	char *given = utf16_to_utf8(lpFileName);
	char *path = existing_path(given);
	if (path != NULL)
		text = read_text(path, &len);
	free(given);
	free(path);

	uint32_t used = 0;
	int cut = 0, in_section = 0, found = 0;
	for (size_t pos = 0; text != NULL && pos < len && !found && !cut;) {
		size_t end = pos;
		while (end < len && text[end] != '\n')
			end++;
		size_t a = pos, z = end;
		pos = end + 1;
		while (a < z && is_blank(text[a]))
			a++;
		while (z > a && is_blank(text[z - 1]))
			z--;
		if (a == z || text[a] == ';')
			continue;
		if (text[a] == '[') {
			size_t close = a + 1;
			while (close < z && text[close] != ']')
				close++;
			size_t na = a + 1, nz = close;
			while (na < nz && is_blank(text[na]))
				na++;
			while (nz > na && is_blank(text[nz - 1]))
				nz--;
			if (lpAppName == NULL)
				cut = !list_add(lpReturnedString, nSize, &used, text + na, nz - na);
			else
				in_section = same_name(text + na, nz - na, lpAppName);
			continue;
		}
		if (!in_section)
			continue;
		size_t eq = a;
		while (eq < z && text[eq] != '=')
			eq++;
		size_t kz = eq;
		while (kz > a && is_blank(text[kz - 1]))
			kz--;
		if (lpKeyName == NULL) {
			cut = !list_add(lpReturnedString, nSize, &used, text + a, kz - a);
			continue;
		}
		if (eq == z || !same_name(text + a, kz - a, lpKeyName))
			continue;
		size_t va = eq + 1;
		while (va < z && is_blank(text[va]))
			va++;
		if (z - va >= 2 && (text[va] == '"' || text[va] == '\'') && text[z - 1] == text[va]) {
			va++;
			z--;
		}
		used = copy_value(lpReturnedString, nSize, text + va, z - va);
		found = 1;
	}
	free(text);

	if (listing) {
		lpReturnedString[used] = 0;
		if (used + 1 < nSize)
			lpReturnedString[used + 1] = 0;
		return used;
	}
	if (found)
		return used;
	size_t dn = 0;
	if (lpDefault != NULL) {
		while (lpDefault[dn])
			dn++;
		while (dn > 0 && lpDefault[dn - 1] == ' ')
			dn--;
	}
	return copy_value(lpReturnedString, nSize, lpDefault, dn);
}

/* ---- shell32: ShellExecuteA ------------------------------------------------------------------ */

/* Splits a Windows command line as the C runtime does (CommandLineToArgvW): blanks separate,
 * double quotes group, 2n backslashes before a quote give n, 2n+1 give n and a literal quote.
 * Returns a NULL-ended malloc'd array of malloc'd strings, placed after `lead` leading slots. */
static char **split_parameters(const char *s, int lead, int *count)
{
	size_t n = s ? strlen(s) : 0;
	char **argv = calloc(lead + n / 2 + 2, sizeof(char *));
	int argc = lead;
	if (argv == NULL)
		return NULL;
	while (s && *s) {
		while (*s == ' ' || *s == '\t')
			s++;
		if (*s == 0)
			break;
		char *arg = malloc(strlen(s) + 1), *o = arg;
		int quoted = 0;
		if (arg == NULL)
			break;
		while (*s && (quoted || (*s != ' ' && *s != '\t'))) {
			if (*s == '\\') {
				size_t k = 0;
				while (s[k] == '\\')
					k++;
				if (s[k] == '"') {
					for (size_t j = 0; j < k / 2; j++)
						*o++ = '\\';
					if (k % 2) {
						*o++ = '"';
						s += k + 1;
					} else {
						s += k;
					}
				} else {
					for (size_t j = 0; j < k; j++)
						*o++ = '\\';
					s += k;
				}
			} else if (*s == '"') {
				if (quoted && s[1] == '"') { /* "" inside quotes: a literal quote */
					*o++ = '"';
					s += 2;
				} else {
					quoted = !quoted;
					s++;
				}
			} else {
				*o++ = *s++;
			}
		}
		*o = 0;
		argv[argc++] = arg;
	}
	argv[argc] = NULL;
	*count = argc;
	return argv;
}

/* A .NET program: a PE file whose optional header has a CLI header (data directory 14). */
static int is_dotnet_exe(const char *path)
{
	unsigned char h[4096];
	int fd = open(path, O_RDONLY | O_CLOEXEC);
	if (fd < 0)
		return 0;
	ssize_t n = read(fd, h, sizeof h);
	close(fd);
	if (n < 0x40 || h[0] != 'M' || h[1] != 'Z')
		return 0;
	uint32_t pe = h[0x3C] | h[0x3D] << 8 | h[0x3E] << 16 | (uint32_t)h[0x3F] << 24;
	if (pe + 24 + 2 > (uint32_t)n || memcmp(h + pe, "PE\0\0", 4) != 0)
		return 0;
	const unsigned char *opt = h + pe + 24;
	uint32_t dirs = (opt[0] == 0x0B && opt[1] == 0x02) ? 112 : 96; /* PE32+ or PE32 */
	uint32_t cli = pe + 24 + dirs + 14 * 8;
	if (cli + 8 > (uint32_t)n)
		return 0;
	return (h[cli] | h[cli + 1] | h[cli + 2] | h[cli + 3]) != 0;
}

/* Waits for a started program to end, so it leaves no zombie behind. */
static void *reap(void *pid)
{
	while (waitpid((pid_t)(intptr_t)pid, NULL, 0) < 0 && errno == EINTR)
		;
	return NULL;
}

static void free_argv(char **argv, int from)
{
	if (argv == NULL)
		return;
	for (int i = from; argv[i]; i++)
		free(argv[i]);
	free(argv);
}

/* Windows' ShellExecuteA for the "open" verb: starts lpFile with lpParameters in lpDirectory and
 * returns without waiting for it. A .NET program runs under mono, an executable file as it is, anything else
 * through /bin/sh. Returns a value greater than 32 on success; on failure an error code:
 * 2 file not found, 3 directory not found, 5 access denied, 8 out of memory, 11 bad format,
 * 31 no program for the verb. */
intptr_t ShellExecute(intptr_t hwnd, const char *lpOperation, const char *lpFile,
	const char *lpParameters, const char *lpDirectory, int32_t nShowCmd)
{
	(void)hwnd;
	(void)nShowCmd;
	if (lpOperation != NULL && *lpOperation && strcasecmp(lpOperation, "open") != 0 && strcasecmp(lpOperation, "runas") != 0)
		return 31; /* SE_ERR_NOASSOC */

	char *file = existing_path(lpFile);
	if (file == NULL)
		return 2; /* SE_ERR_FNF */
	char *dir = NULL;
	if (lpDirectory != NULL && *lpDirectory) {
		dir = existing_path(lpDirectory);
		if (dir == NULL) {
			free(file);
			return 3; /* SE_ERR_PNF */
		}
	}

	int dotnet = is_dotnet_exe(file);
	int lead = !dotnet && access(file, X_OK) == 0 ? 1 : 2;
	const char *program = dotnet ? "mono" : lead == 1 ? file : "/bin/sh";
	int argc = 0;
	char **argv = split_parameters(lpParameters, lead, &argc);
	if (argv == NULL) {
		free(file);
		free(dir);
		return 8; /* SE_ERR_OOM */
	}
	argv[0] = (char *)program;
	argv[lead - 1] = file;

	/* A close-on-exec pipe tells whether exec worked (EOF) or failed (the errno). The caller does
	 * not wait for the program: a detached thread reaps it when it ends. */
	int fds[2];
	intptr_t result = 42;
	if (pipe2(fds, O_CLOEXEC) != 0) {
		result = 8;
	} else {
		pid_t child = fork();
		if (child == 0) {
			sigset_t none;
			sigemptyset(&none);
			sigprocmask(SIG_SETMASK, &none, NULL);
			signal(SIGPIPE, SIG_DFL);
			/* Keep only stdin/out/err and the status pipe (moved to 3). */
			if (fds[1] != 3)
				dup3(fds[1], 3, O_CLOEXEC);
			if (syscall(SYS_close_range, 4, ~0U, 0) != 0)
				for (int fd = 4; fd < 1024; fd++)
					close(fd);
			int err;
			if (dir != NULL && chdir(dir) != 0) {
				err = errno;
			} else {
				execvp(program, argv);
				err = errno;
			}
			(void)!write(3, &err, sizeof err);
			_exit(127);
		}
		close(fds[1]);
		if (child < 0) {
			result = 8; /* SE_ERR_OOM */
		} else {
			int err = 0;
			ssize_t n;
			while ((n = read(fds[0], &err, sizeof err)) < 0 && errno == EINTR)
				;
			if (n == (ssize_t)sizeof err) {
				reap((void *)(intptr_t)child);
				result = err == ENOENT ? 2 : err == EACCES || err == EPERM ? 5 : err == ENOEXEC ? 11 : err == ENOMEM ? 8 : 0;
			} else {
				pthread_t reaper;
				pthread_attr_t attr;
				pthread_attr_init(&attr);
				pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
				pthread_create(&reaper, &attr, reap, (void *)(intptr_t)child);
				pthread_attr_destroy(&attr);
			}
		}
		close(fds[0]);
	}
	free_argv(argv, lead);
	free(file);
	free(dir);
	return result;
}
