/*
 * Sostituto nativo delle funzioni Windows chiamate dal programma tramite DllImport
 * (ODBCCP32.dll, kernel32.dll, user32.dll), mappate da Mono con le voci dllmap di App.config.
 * SQLConfigDataSource fa su un file SQLite quello che Sql.ElaboraMDB chiede al driver Access;
 * le funzioni di console agiscono sul terminale (termios), o sul modo che legge WinConsole.Read
 * quando il terminale lo tiene il driver di console di Mono; quelle delle finestre non fanno nulla.
 */
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <unistd.h>
#include <termios.h>
#include <sqlite3.h>

/* Legge il percorso tra virgolette che segue *p e sposta *p dopo di esso. */
static int percorso(const char **p, char *dest, size_t max)
{
	const char *a = strchr(*p, '"'), *b;
	if (!a || !(b = strchr(a + 1, '"')) || (size_t)(b - a - 1) >= max)
		return 0;
	memcpy(dest, a + 1, b - a - 1);
	dest[b - a - 1] = 0;
	*p = b + 1;
	return 1;
}

static int esegui(sqlite3 *db, const char *sql, const char *param, int verifica)
{
	sqlite3_stmt *st;
	int ok;
	if (sqlite3_prepare_v2(db, sql, -1, &st, NULL) != SQLITE_OK)
		return 0;
	if (param)
		sqlite3_bind_text(st, 1, param, -1, SQLITE_TRANSIENT);
	ok = sqlite3_step(st);
	if (verifica)
		ok = ok == SQLITE_ROW && strcmp((const char *)sqlite3_column_text(st, 0), "ok") == 0;
	else
		ok = ok == SQLITE_DONE;
	sqlite3_finalize(st);
	return ok;
}

int SQLConfigDataSource(void *hwnd, int request, const char *driver, const char *attributi)
{
	char db[4096], temp[4096];
	const char *p = attributi;
	sqlite3 *h = NULL;
	int ok = 0, crea = strncmp(attributi, "CREATE_DB", 9) == 0;

	if (!percorso(&p, db, sizeof db))
		return 0;
	if (sqlite3_open_v2(db, &h, crea ? SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE : SQLITE_OPEN_READWRITE, NULL) == SQLITE_OK) {
		if (crea)
			ok = esegui(h, "VACUUM", NULL, 0);
		else if (strncmp(attributi, "REPAIR_DB=", 10) == 0)
			ok = esegui(h, "PRAGMA integrity_check", NULL, 1);
		else if (strncmp(attributi, "COMPACT_DB=", 11) == 0 && percorso(&p, temp, sizeof temp))
			ok = esegui(h, "VACUUM INTO ?", temp, 0);
	}
	sqlite3_close(h);
	return ok;
}

#define ENABLE_LINE_INPUT 2
#define ENABLE_ECHO_INPUT 4

void *GetStdHandle(int n)
{
	return (void *)(intptr_t)(-10 - n);
}

/* Con standard input e output su un terminale e TERM diverso da "dumb", il terminale lo tiene il
 * driver di console di Mono, che ripete da se' i tasti: il modo resta qui, il terminale com'e'. */
static unsigned int modo = ENABLE_LINE_INPUT | ENABLE_ECHO_INPUT;

static int driver_mono(void)
{
	const char *term = getenv("TERM");
	return isatty(0) && isatty(1) && !(term && strcmp(term, "dumb") == 0);
}

int GetConsoleMode(void *handle, unsigned int *mode)
{
	struct termios t;
	if (tcgetattr((int)(intptr_t)handle, &t) != 0)
		return 0;
	if (driver_mono()) {
		*mode = modo;
		return 1;
	}
	*mode = ((t.c_lflag & ICANON) ? ENABLE_LINE_INPUT : 0) | ((t.c_lflag & ECHO) ? ENABLE_ECHO_INPUT : 0);
	return 1;
}

int SetConsoleMode(void *handle, unsigned int mode)
{
	struct termios t;
	if (tcgetattr((int)(intptr_t)handle, &t) != 0)
		return 0;
	if (driver_mono()) {
		modo = mode;
		return 1;
	}
	t.c_lflag = (t.c_lflag & ~(ICANON | ECHO)) | ((mode & ENABLE_LINE_INPUT) ? ICANON : 0) | ((mode & ENABLE_ECHO_INPUT) ? ECHO : 0);
	return tcsetattr((int)(intptr_t)handle, TCSANOW, &t) == 0;
}

short GetKeyState(int tasto) { return 0; }
int SetForegroundWindow(void *hwnd) { return 0; }
int ShowWindowAsync(void *hwnd, int cmd) { return 0; }
int IsIconic(void *hwnd) { return 0; }
