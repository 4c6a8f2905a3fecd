/* Stand-in for the maker's native lua_lib library (lua_lib.dll), which cannot be had.
 * luaLibCS calls it through DllImport "lua_lib.dll"; under Mono luaLibCS.dll.config maps that to liblua_lib.so.
 *
 * Definition files (input of lua_lib_compile), one plain XML format for both the IO and the notification definitions:
 *   <?xml version="1.0"?>                      (optional; comments <!-- --> are allowed between elements)
 *   <definitions>
 *     <item code="1" name="door_open" version="1"/>   (code, version: integers; name: letters, digits, '_')
 *   </definitions>
 * Output: a Lua table source, one entry per item:
 *   return {
 *     door_open = { code = 1, version = 1 },
 *   }
 * An unreadable or malformed input, or an output that cannot be written, returns LN_RET_ERR (1) with a message in
 * errbuf (at most errbuf_size bytes, NUL included); no output is written unless both inputs are read. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>
#include <stdarg.h>
#include <errno.h>

enum { LN_RET_OK = 0, LN_RET_ERR = 1 };
typedef struct { int code; const char *name; int version; } NotifDef;
typedef struct { const char *name; int version; } ActionDef;

/* The library's own table of what it supports. */
static NotifDef notifications[] = { {1, "call_started", 1}, {2, "call_ended", 1}, {3, "door_open", 2}, {4, "alarm", 3} };
static ActionDef actions[] = { {"call", 1}, {"hang_up", 1}, {"set_output", 2}, {"play_message", 3} };
#define SCRIPT_VERSION 3
#define SCRIPT_BASE_VERSION 1

static char *err_buf; static int err_size;

static int fail(const char *fmt, ...)
{
    va_list ap;
    if (err_buf && err_size > 0) { va_start(ap, fmt); vsnprintf(err_buf, err_size, fmt, ap); va_end(ap); }
    return LN_RET_ERR;
}

static const char *skip(const char *p)
{
    for (;;) {
        while (isspace((unsigned char)*p)) p++;
        if (!strncmp(p, "<?", 2) && strstr(p, "?>")) p = strstr(p, "?>") + 2;
        else if (!strncmp(p, "<!--", 4) && strstr(p, "-->")) p = strstr(p, "-->") + 3;
        else return p;
    }
}

/* Reads attribute `key` of the tag starting at tag (up to end) into val; 0 when missing. */
static int attr(const char *tag, const char *end, const char *key, char *val, size_t len)
{
    size_t k = strlen(key);
    for (const char *p = tag + 1; p + k + 2 < end; p++)
        if (isspace((unsigned char)p[-1]) && !strncmp(p, key, k) && p[k] == '=' && p[k + 1] == '"') {
            const char *v = p + k + 2, *q = memchr(v, '"', end - v);
            if (!q || (size_t)(q - v) >= len) return 0;
            memcpy(val, v, q - v); val[q - v] = 0;
            return 1;
        }
    return 0;
}

static int is_int(const char *s) { if (*s == '-') s++; if (!*s) return 0; while (isdigit((unsigned char)*s)) s++; return !*s; }
static int is_name(const char *s) { if (!*s) return 0; for (; *s; s++) if (!isalnum((unsigned char)*s) && *s != '_') return 0; return 1; }

/* Parses file `in` into a Lua table source in *out (malloc'd). */
static int parse(const char *in, char **out)
{
    FILE *f = fopen(in, "rb");
    long n = f && !fseek(f, 0, SEEK_END) ? ftell(f) : -1;
    if (n < 0) { int e = errno; if (f) fclose(f); return fail("cannot read %s: %s", in, strerror(e)); }
    rewind(f);
    char *src = malloc(n + 1), *lua = malloc(n + 32), code[16], name[64], ver[16];
    if (!src || !lua || (long)fread(src, 1, n, f) != n) { fclose(f); free(src); free(lua); return fail("cannot read %s", in); }
    src[n] = 0; fclose(f);
    size_t used = sprintf(lua, "return {\n");
    int line_err = 0; const char *why = "", *p = skip(src);
    if (strncmp(p, "<definitions>", 13)) { why = "<definitions> expected"; goto bad; }
    for (p = skip(p + 13); strncmp(p, "</definitions>", 14); p = skip(p)) {
        const char *end = strstr(p, "/>");
        if (strncmp(p, "<item", 5) || !isspace((unsigned char)p[5]) || !end || memchr(p + 1, '<', end - p - 1)) { why = "<item .../> or </definitions> expected"; goto bad; }
        if (!attr(p, end, "code", code, sizeof code) || !is_int(code)) { why = "item without an integer code"; goto bad; }
        if (!attr(p, end, "name", name, sizeof name) || !is_name(name)) { why = "item without a valid name"; goto bad; }
        if (!attr(p, end, "version", ver, sizeof ver) || !is_int(ver)) { why = "item without an integer version"; goto bad; }
        used += sprintf(lua + used, "  %s = { code = %d, version = %d },\n", name, atoi(code), atoi(ver));
        p = end + 2;
    }
    if (*skip(p + 14)) { why = "text after </definitions>"; goto bad; }
    strcpy(lua + used, "}\n");
    free(src); *out = lua;
    return LN_RET_OK;
bad:
    line_err = 1;
    for (const char *q = src; q < p; q++) line_err += *q == '\n';
    free(src); free(lua);
    return fail("%s: malformed definitions at line %d: %s", in, line_err, why);
}

static int write_out(const char *path, const char *text)
{
    FILE *f = fopen(path, "wb");
    if (!f) return fail("cannot write %s", path);
    fputs(text, f);
    return fclose(f) ? fail("cannot write %s", path) : LN_RET_OK;
}

int lua_lib_compile(const char *xml_def_io_filename, const char *output_io_filename,
    const char *xml_def_notification_filename, const char *output_notification_filename, char *errbuf, int errbuf_size)
{
    char *io = NULL, *notif = NULL;
    err_buf = errbuf; err_size = errbuf_size;
    int ret = parse(xml_def_io_filename, &io);
    if (ret == LN_RET_OK) ret = parse(xml_def_notification_filename, &notif);
    if (ret == LN_RET_OK) ret = write_out(output_io_filename, io);
    if (ret == LN_RET_OK) ret = write_out(output_notification_filename, notif);
    free(io); free(notif);
    return ret;
}

unsigned int lua_lib_get_supported_notifications(NotifDef **data)
{
    *data = notifications;
    return sizeof notifications / sizeof *notifications;
}

unsigned int lua_lib_get_supported_actions(ActionDef **data)
{
    *data = actions;
    return sizeof actions / sizeof *actions;
}

int lua_lib_get_script_version(void) { return SCRIPT_VERSION; }
int lua_lib_get_script_base_version(void) { return SCRIPT_BASE_VERSION; }
