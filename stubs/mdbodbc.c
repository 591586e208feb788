/*
 * Sostituto del driver ODBC "Microsoft Access Driver (*.mdb)": registrato per unixODBC
 * nell'odbcinst.ini scritto dal build, passa al driver SQLite di Debian (libsqliteodbc),
 * al quale e' collegato, cosi' ogni altra chiamata ODBC va a lui. SQLDriverConnect
 * cambia solo il Dbq= della stringa di connessione nel Database= che quel driver legge.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>
#include <strings.h>
#include <stdlib.h>

#define SQL_NTS (-3)

short SQLDriverConnect(void *dbc, void *hwnd, unsigned char *in, short lin, unsigned char *out,
	short max, short *lout, unsigned short completion)
{
	short (*driver)(void *, void *, unsigned char *, short, unsigned char *, short, short *, unsigned short) =
		dlsym(RTLD_NEXT, "SQLDriverConnect");
	size_t n = lin == SQL_NTS ? strlen((char *)in) : (size_t)lin;
	char *s = malloc(3 * n + 1), *d = s;
	short r;

	for (size_t i = 0; i < n; ) {
		if ((i == 0 || in[i - 1] == ';') && strncasecmp((char *)in + i, "Dbq=", 4) == 0) {
			memcpy(d, "Database=", 9);
			d += 9;
			i += 4;
		} else
			*d++ = in[i++];
	}
	*d = 0;
	r = driver(dbc, hwnd, (unsigned char *)s, SQL_NTS, out, max, lout, completion);
	free(s);
	return r;
}
