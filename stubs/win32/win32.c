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
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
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
	(void)pvAttribute;
	(void)cbAttribute;
	return 0; /* S_OK: nothing to draw */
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

/* Copies the UTF-8 text t[0..n) into buf as UTF-16, at most size - 1 units and a NUL; returns
 * the units copied. */
static uint32_t copy_value(uint16_t *buf, uint32_t size, const char *t, size_t n)
{
	uint32_t m = 0;
	for (size_t i = 0; i < n && m + 1 < size;) {
		uint32_t c = (unsigned char)t[i];
		int extra = c < 0x80 ? 0 : c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
		if (extra > 0)
			c &= 0x3F >> extra;
		for (int k = 1; k <= extra && i + k < n; k++)
			c = c << 6 | (t[i + k] & 0x3F);
		i += extra + 1;
		if (c >= 0x10000) {
			if (m + 2 >= size)
				break;
			buf[m++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
			c = 0xDC00 + ((c - 0x10000) & 0x3FF);
		}
		buf[m++] = (uint16_t)c;
	}
	buf[m] = 0;
	return m;
}

static int is_blank(char c)
{
	return c == ' ' || c == '\t' || c == '\r';
}

/* Windows' GetPrivateProfileStringW for one key of one section: the value (blanks around it and
 * one pair of enclosing quotes removed; section and key names compared without case), else
 * lpDefault (trailing blanks removed). Returns the number of characters copied. */
uint32_t GetPrivateProfileString(const uint16_t *lpAppName, const uint16_t *lpKeyName,
	const uint16_t *lpDefault, uint16_t *lpReturnedString, uint32_t nSize, const uint16_t *lpFileName)
{
	if (lpReturnedString == NULL || nSize == 0)
		return 0;
	char *section = utf16_to_utf8(lpAppName), *key = utf16_to_utf8(lpKeyName);
	char *given = utf16_to_utf8(lpFileName), *path = existing_path(given);
	FILE *f = path != NULL ? fopen(path, "r") : NULL;
	free(given);
	free(path);

	char line[4096];
	int in_section = 0;
	uint32_t result = 0, found = 0;
	while (f != NULL && section != NULL && key != NULL && !found && fgets(line, sizeof line, f) != NULL) {
		char *a = line, *z = line + strcspn(line, "\n");
		while (a < z && is_blank(*a))
			a++;
		while (z > a && is_blank(z[-1]))
			z--;
		*z = 0;
		if (*a == '[') {
			char *close = strchr(a, ']');
			in_section = close != NULL && (size_t)(close - a - 1) == strlen(section) && strncasecmp(a + 1, section, strlen(section)) == 0;
			continue;
		}
		char *eq = strchr(a, '=');
		if (!in_section || eq == NULL || *a == ';')
			continue;
		char *kz = eq;
		while (kz > a && is_blank(kz[-1]))
			kz--;
		if ((size_t)(kz - a) != strlen(key) || strncasecmp(a, key, strlen(key)) != 0)
			continue;
		char *va = eq + 1;
		while (va < z && is_blank(*va))
			va++;
		if (z - va >= 2 && (*va == '"' || *va == '\'') && z[-1] == *va) {
			va++;
			z--;
		}
		result = copy_value(lpReturnedString, nSize, va, (size_t)(z - va));
		found = 1;
	}
	if (f != NULL)
		fclose(f);
	free(section);
	free(key);
	if (found)
		return result;
	char *def = utf16_to_utf8(lpDefault);
	size_t dn = def != NULL ? strlen(def) : 0;
	while (dn > 0 && def[dn - 1] == ' ')
		dn--;
	result = copy_value(lpReturnedString, nSize, def != NULL ? def : "", dn);
	free(def);
	return result;
}

/* ---- shell32: ShellExecuteA ------------------------------------------------------------------ */

/* Splits a Windows command line: blanks separate, double quotes group. The result is NULL-ended,
 * after `lead` empty slots. */
static char **split_parameters(const char *s, int lead)
{
	size_t n = s ? strlen(s) : 0;
	char **argv = calloc(lead + n / 2 + 2, sizeof(char *));
	int argc = lead;
	while (argv != NULL && s && *s) {
		while (*s == ' ' || *s == '\t')
			s++;
		if (*s == 0)
			break;
		char *arg = malloc(strlen(s) + 1), *o = arg;
		int quoted = 0;
		for (; *s && (quoted || (*s != ' ' && *s != '\t')); s++) {
			if (*s == '"')
				quoted = !quoted;
			else
				*o++ = *s;
		}
		*o = 0;
		argv[argc++] = arg;
	}
	return argv;
}

/* Windows' ShellExecuteA for the "open" verb: starts lpFile with lpParameters in lpDirectory and
 * returns without waiting for it; an .exe (a .NET program) runs under mono, anything else through
 * /bin/sh. Returns a value greater than 32 on success, 2 (file not found) or 8 (out of memory). */
intptr_t ShellExecute(intptr_t hwnd, const char *lpOperation, const char *lpFile,
	const char *lpParameters, const char *lpDirectory, int32_t nShowCmd)
{
	(void)hwnd;
	(void)lpOperation;
	(void)nShowCmd;
	char *file = existing_path(lpFile);
	if (file == NULL)
		return 2; /* SE_ERR_FNF */
	size_t n = strlen(file);
	const char *program = n > 4 && strcasecmp(file + n - 4, ".exe") == 0 ? "mono" : "/bin/sh";
	char **argv = split_parameters(lpParameters, 2);
	if (argv == NULL) {
		free(file);
		return 8; /* SE_ERR_OOM */
	}
	argv[0] = (char *)program;
	argv[1] = file;

	/* Started from a grandchild, so the program is nobody's zombie when it ends. */
	pid_t child = fork();
	if (child == 0) {
		if (fork() == 0) {
			if (lpDirectory != NULL && *lpDirectory && chdir(lpDirectory) != 0)
				_exit(127);
			execvp(program, argv);
		}
		_exit(0);
	}
	if (child > 0)
		waitpid(child, NULL, 0);
	for (int i = 2; argv[i]; i++)
		free(argv[i]);
	free(argv);
	free(file);
	return child > 0 ? 42 : 8;
}
