/* Stand-in for the file-mount host's marshaller (libpfmnative.so); see the README. Handles are file
   descriptors; UTF-16 text goes out as Latin-1. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

/* The error codes; nameMax is the size, in characters, of each name buffer. */
enum { errFailed = 1, errNotFound, errAccessDenied, errExists, errInvalid, errUnsupported, nameMax = 256, lineMax = 4096 };

static int ConvertSystemError(void *m, int e)
{
	return !e ? 0 : e == ENOENT ? errNotFound : e == EACCES || e == EPERM ? errAccessDenied : e == EEXIST ? errExists : e == EINVAL ? errInvalid : errFailed;
}

typedef uint16_t wchar;
typedef struct { void **table; long status; char *trace; } Marshaller;
typedef struct { void **table; void *handle; } Ops;
typedef struct { void **table; char *reply; int added, noMore; } ListResult;
typedef struct { const wchar *name; void *reserved[3]; } NamePart;
typedef struct { long openId, openSequence; int accessLevel, pad, fileType, fileFlags; long fileId, fileSize, times[4]; } OpenAttribs;

static char *narrow(const wchar *s)
{
	static char text[lineMax];
	int n = 0;
	for (; s && s[n] && n < lineMax - 1; n++)
		text[n] = s[n];
	text[n] = 0;
	return text;
}

static wchar *widen(wchar *out, const char *s)
{
	for (wchar *p = out; (*p++ = (unsigned char)*s++);)
		;
	return out;
}

static void Print(Marshaller *m, const wchar *data)
{
	char *text = narrow(data);
	write(m->status, text, strlen(text));
}

/* Reads a line without its end; -1 at end of input. */
static int readLine(long fd, char *line, int max)
{
	int n = 0, got;
	char c;
	while ((got = read(fd, &c, 1)) == 1 && c != '\n')
		if (n < max - 1 && c != '\r')
			line[n++] = c;
	line[n] = 0;
	return got == 1 || n ? n : -1;
}

static void Release(Marshaller *m)
{
	free(m->trace);
	free(m);
}

static void SetTrace(Marshaller *m, const wchar *name)
{
	free(m->trace);
	m->trace = strdup(narrow(name));
}

static void SetStatus(Marshaller *m, long write)
{
	m->status = write;
}

static int Identify(Marshaller *m, const char *data, int size, const wchar *formatterName)
{
	char *name = narrow(formatterName);
	return size >= strlen(name) && !memcmp(data, name, strlen(name)) ? 0 : errInvalid;
}

/* password holds nameMax characters. */
static int GetPassword(Marshaller *m, long read, const wchar *prompt, wchar *password)
{
	char line[nameMax];
	Print(m, prompt);
	if (readLine(read, line, nameMax) <= 0)
		return errFailed;
	widen(password, line);
	return 0;
}

static char Add(ListResult *r, const void *attribs, const wchar *endName, char *needMore)
{
	char *name = narrow(endName);
	size_t used = strlen(r->reply);
	if ((*needMore = used + strlen(name) + 2 < lineMax))
		sprintf(r->reply + used, " %s", name), r->added++;
	return *needMore;
}

static void NoMore(ListResult *r)
{
	r->noMore = 1;
}

/* Each request after the count of numbers it starts with, and its slot in each table. */
static const char requests[][9] = {"1open", "2move", "2delete", "2close", "2list", "2listend", "3read", "2write"};
static const int fullSlot[] = {0, 2, 4, 5, 7, 8, 9, 10}, readOnlySlot[] = {0, -1, -1, 1, 2, 3, 4, -1};
#define CALL(...) ((int (*)(Ops *, __VA_ARGS__))f)

static int serve(Marshaller *m, Ops *ops, long in, long out, int readOnly)
{
	static void *listTable[] = {Add, NoMore};
	char line[lineMax], tail[lineMax], word[16], name[nameMax], path[nameMax], data[lineMax / 2], *p;
	wchar w[nameMax], endName[nameMax];
	NamePart parts[nameMax / 2];
	long nextId = 1;
	while (readLine(in, line, lineMax) >= 0)
	{
		int i = 0, k, e = errInvalid, size = 0, count = 0;
		long n[3] = {0}, parent = 0;
		OpenAttribs attribs = {0};
		ListResult list = {listTable, tail};
		char existed;
		void *f;
		if (sscanf(line, "%15s%n", word, &k) < 1)
			continue;
		if (m->trace)
			dprintf(2, "%s: %s\n", m->trace, line);
		while (i < 8 && strcmp(requests[i] + 1, word))
			i++;
		p = line + k;
		for (int j = 0; i < 8 && j < requests[i][0] - '0'; j++)
			n[j] = strtol(p, &p, 10);
		*name = *path = *tail = *endName = 0;
		sscanf(p, "%255s %255s", name, path);
		p += *p == ' ';
		/* An open's path is its first word, a move's its second. */
		widen(w, i ? path : name);
		for (wchar *c = w; *c; c++)
			if (*c == '/')
				*c = 0;
			else if (c == w || !c[-1])
				parts[count++].name = c;
		if (i < 8 && readOnly && readOnlySlot[i] < 0)
			e = errUnsupported;
		else if (i < 8)
		{
			f = ops->table[readOnly ? readOnlySlot[i] : fullSlot[i]];
			switch (i)
			{
			case 0:
				e = readOnly ? CALL(NamePart *, int, int, long, OpenAttribs *, wchar *)(ops, parts, count, 1, nextId, &attribs, endName)
					: CALL(NamePart *, int, int, int, long, long, int, long, char *, OpenAttribs *, long *, wchar *)(ops, parts, count, n[0], 0, 0, nextId, 1, nextId, &existed, &attribs, &parent, endName);
				nextId++;
				sprintf(tail, " %ld %ld %d %ld %s", attribs.openId, parent, attribs.fileType, attribs.fileSize, narrow(endName));
				break;
			case 1:
				e = CALL(long, long, wchar *, NamePart *, int, char, long, long, char *, OpenAttribs *, long *, wchar *)(ops, n[0], n[1], widen(endName, name), parts, count, 1, 0, nextId++, &existed, &attribs, &parent, endName);
				sprintf(tail, " %ld %s", attribs.openId, narrow(endName));
				break;
			case 2:
				e = CALL(long, long, wchar *, long)(ops, n[0], n[1], widen(endName, name), 0);
				break;
			case 4:
				do
					list.added = 0, e = CALL(long, long, ListResult *)(ops, n[0], n[1], &list);
				while (!e && !list.noMore && list.added);
				break;
			case 6:
			case 7:
				/* A read's size is its third number, a write's data the rest. */
				e = CALL(long, long, char *, int, int *)(ops, n[0], n[1], i == 6 ? data : p, i == 6 ? (n[2] < sizeof data ? n[2] : sizeof data) : strlen(p), &size);
				sprintf(tail, i == 6 ? " %.*s" : " %d", size, data);
				break;
			default:
				e = CALL(long, long)(ops, n[0], n[1]);
			}
		}
		dprintf(out, "%s %d%s\n", word, e, e ? "" : tail);
	}
	return 0;
}

static int Serve(Marshaller *m, Ops *ops, int flags, const wchar *name, long in, long out)
{
	return serve(m, ops, in, out, 0);
}

static int ServeReadOnly(Marshaller *m, Ops *ops, int flags, const wchar *name, long in, long out)
{
	return serve(m, ops, in, out, 1);
}

int PfmMarshallerFactory(Marshaller **marshaller)
{
	static void *table[] = {Release, SetTrace, SetStatus, ConvertSystemError, Identify, GetPassword, Serve, ServeReadOnly, Print};
	if (!(*marshaller = calloc(1, sizeof **marshaller)))
		return errFailed;
	(*marshaller)->table = table;
	(*marshaller)->status = 1;
	return 0;
}
