/*
 * Stand-in for the Windows Installer engine (msi.dll), which this machine lacks. It exports the
 * W entry points that Fenriren.MSI and a host call, with Windows' handles, error codes and UTF-16
 * strings. The database work (views, '?' parameters, records) is done by Debian's libmsi on a real
 * .msi file. This file keeps what the engine keeps per session: the properties (starting from the
 * package's Property table), the log, the component states, [Property] and [n] expansion, and
 * conditions in their plainest form (a property name is true when that property is set).
 */
#include <libmsi.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef uint32_t UINT;
typedef uint16_t WCHAR;

enum { ERROR_SUCCESS = 0, ERROR_INVALID_HANDLE = 6, ERROR_INVALID_PARAMETER = 87, ERROR_MORE_DATA = 234,
       ERROR_NO_MORE_ITEMS = 259, ERROR_BAD_QUERY_SYNTAX = 1615, ERROR_INSTALL_PACKAGE_OPEN_FAILED = 1619,
       ERROR_FUNCTION_FAILED = 1627 };
enum { INSTALLSTATE_UNKNOWN = -1, INSTALLSTATE_ABSENT = 2, INSTALLSTATE_LOCAL = 3 };
enum { MSICONDITION_FALSE, MSICONDITION_TRUE, MSICONDITION_NONE, MSICONDITION_ERROR };
enum { INSTALLMESSAGE_FATALEXIT = 0, INSTALLLOGATTRIBUTES_APPEND = 1 };

typedef struct {
    LibmsiDatabase *db;
    GHashTable *properties;   /* name -> value */
    GHashTable *components;   /* component -> requested state */
} Session;

typedef enum { SESSION, DATABASE, VIEW, RECORD } Kind;
typedef struct { Kind kind; gpointer object; } Handle;

static GPtrArray *handles;   /* handle n is slot n - 1; a closed slot is NULL */
static char *log_path;       /* NULL: the log goes to standard output */

static UINT new_handle(Kind kind, gpointer object)
{
    Handle *h = g_new(Handle, 1);
    h->kind = kind;
    h->object = object;
    if (!handles)
        handles = g_ptr_array_new();
    g_ptr_array_add(handles, h);
    return handles->len;
}

static Handle *slot(UINT h)
{
    return handles && h && h <= handles->len ? g_ptr_array_index(handles, h - 1) : NULL;
}

static gpointer get(UINT h, Kind kind)
{
    Handle *e = slot(h);
    return e && e->kind == kind ? e->object : NULL;
}

static char *utf8(const WCHAR *s)
{
    return s ? g_utf16_to_utf8(s, -1, NULL, NULL, NULL) : g_strdup("");
}

/* Copies value into buf as Windows does: *len is the buffer's size in, the value's length out. */
static UINT out(const char *value, WCHAR *buf, UINT *len)
{
    glong n;
    gunichar2 *w = g_utf8_to_utf16(value ? value : "", -1, NULL, &n, NULL);
    UINT r = ERROR_SUCCESS;
    if (buf && *len > (UINT)n)
        memcpy(buf, w, (n + 1) * sizeof(WCHAR));
    else if (buf)
        r = ERROR_MORE_DATA;
    *len = n;
    g_free(w);
    return r;
}

static const char *property(Session *s, const char *name)
{
    const char *v = g_hash_table_lookup(s->properties, name);
    return v ? v : "";
}

/* Field 0 with [n] replaced by field n and [Name] by the property Name. */
static char *format(Session *s, LibmsiRecord *r)
{
    char *template = libmsi_record_get_string(r, 0);
    GString *text = g_string_new(NULL);
    const char *p = template ? template : "";
    while (*p) {
        const char *end = *p == '[' ? strchr(p, ']') : NULL;
        if (!end) {
            g_string_append_c(text, *p++);
            continue;
        }
        char *name = g_strndup(p + 1, end - p - 1), *rest;
        guint64 field = g_ascii_strtoull(name, &rest, 10);
        if (*name && !*rest) {
            char *v = libmsi_record_get_string(r, field);
            g_string_append(text, v ? v : "");
            g_free(v);
        } else
            g_string_append(text, property(s, name));
        g_free(name);
        p = end + 1;
    }
    g_free(template);
    return g_string_free(text, FALSE);
}

UINT MsiEnableLogW(UINT mode, const WCHAR *file, UINT attributes)
{
    g_free(log_path);
    log_path = file ? utf8(file) : NULL;
    if (log_path && !(attributes & INSTALLLOGATTRIBUTES_APPEND)) {
        FILE *f = fopen(log_path, "w");
        if (!f)
            return ERROR_INVALID_PARAMETER;
        fclose(f);
    }
    return ERROR_SUCCESS;
}

UINT MsiOpenPackageW(const WCHAR *path, UINT *handle)
{
    char *p = utf8(path);
    LibmsiDatabase *db = libmsi_database_new(p, LIBMSI_DB_FLAGS_READONLY, NULL, NULL);
    g_free(p);
    if (!db)
        return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
    Session *s = g_new(Session, 1);
    s->db = db;
    s->properties = g_hash_table_new_full(g_str_hash, g_str_equal, g_free, g_free);
    s->components = g_hash_table_new_full(g_str_hash, g_str_equal, g_free, NULL);
    /* Asked of _Tables first: libmsi warns of a query on a table that the package lacks. */
    LibmsiQuery *tables = libmsi_query_new(db, "SELECT `Name` FROM `_Tables` WHERE `Name` = 'Property'", NULL);
    LibmsiRecord *table = tables && libmsi_query_execute(tables, NULL, NULL) ? libmsi_query_fetch(tables, NULL) : NULL;
    LibmsiQuery *q = table ? libmsi_query_new(db, "SELECT `Property`, `Value` FROM `Property`", NULL) : NULL;
    if (table)
        g_object_unref(table);
    if (tables)
        g_object_unref(tables);
    if (q && libmsi_query_execute(q, NULL, NULL)) {
        LibmsiRecord *r;
        while ((r = libmsi_query_fetch(q, NULL))) {
            g_hash_table_insert(s->properties, libmsi_record_get_string(r, 1), libmsi_record_get_string(r, 2));
            g_object_unref(r);
        }
    }
    if (q)
        g_object_unref(q);
    *handle = new_handle(SESSION, s);
    return ERROR_SUCCESS;
}

UINT MsiCloseHandle(UINT h)
{
    Handle *e = slot(h);
    if (!e)
        return h ? ERROR_INVALID_HANDLE : ERROR_SUCCESS;
    if (e->kind == SESSION) {
        Session *s = e->object;
        g_object_unref(s->db);
        g_hash_table_unref(s->properties);
        g_hash_table_unref(s->components);
        g_free(s);
    } else
        g_object_unref(e->object);
    g_free(e);
    handles->pdata[h - 1] = NULL;
    return ERROR_SUCCESS;
}

UINT MsiGetActiveDatabase(UINT h)
{
    Session *s = get(h, SESSION);
    return s ? new_handle(DATABASE, g_object_ref(s->db)) : 0;
}

UINT MsiDatabaseOpenViewW(UINT h, const WCHAR *query, UINT *view)
{
    LibmsiDatabase *db = get(h, DATABASE);
    if (!db)
        return ERROR_INVALID_HANDLE;
    char *sql = utf8(query);
    LibmsiQuery *q = libmsi_query_new(db, sql, NULL);
    g_free(sql);
    if (!q)
        return ERROR_BAD_QUERY_SYNTAX;
    *view = new_handle(VIEW, q);
    return ERROR_SUCCESS;
}

UINT MsiViewExecute(UINT h, UINT parameters)
{
    LibmsiQuery *q = get(h, VIEW);
    if (!q)
        return ERROR_INVALID_HANDLE;
    return libmsi_query_execute(q, get(parameters, RECORD), NULL) ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
}

UINT MsiViewFetch(UINT h, UINT *record)
{
    LibmsiQuery *q = get(h, VIEW);
    if (!q)
        return ERROR_INVALID_HANDLE;
    LibmsiRecord *r = libmsi_query_fetch(q, NULL);
    if (!r)
        return ERROR_NO_MORE_ITEMS;
    *record = new_handle(RECORD, r);
    return ERROR_SUCCESS;
}

UINT MsiCreateRecord(UINT count)
{
    return new_handle(RECORD, libmsi_record_new(count));
}

UINT MsiRecordSetStringW(UINT h, UINT field, const WCHAR *value)
{
    LibmsiRecord *r = get(h, RECORD);
    if (!r)
        return ERROR_INVALID_HANDLE;
    char *v = utf8(value);
    gboolean done = libmsi_record_set_string(r, field, v);
    g_free(v);
    return done ? ERROR_SUCCESS : ERROR_INVALID_PARAMETER;
}

UINT MsiRecordGetStringW(UINT h, UINT field, WCHAR *buf, UINT *len)
{
    LibmsiRecord *r = get(h, RECORD);
    if (!r)
        return ERROR_INVALID_HANDLE;
    char *v = libmsi_record_get_string(r, field);
    UINT result = out(v, buf, len);
    g_free(v);
    return result;
}

UINT MsiGetPropertyW(UINT h, const WCHAR *name, WCHAR *buf, UINT *len)
{
    Session *s = get(h, SESSION);
    if (!s)
        return ERROR_INVALID_HANDLE;
    char *n = utf8(name);
    UINT result = out(property(s, n), buf, len);
    g_free(n);
    return result;
}

UINT MsiSetPropertyW(UINT h, const WCHAR *name, const WCHAR *value)
{
    Session *s = get(h, SESSION);
    if (!s)
        return ERROR_INVALID_HANDLE;
    char *v = utf8(value);
    if (*v)
        g_hash_table_insert(s->properties, utf8(name), v);
    else {
        char *n = utf8(name);
        g_hash_table_remove(s->properties, n);
        g_free(n);
        g_free(v);
    }
    return ERROR_SUCCESS;
}

UINT MsiFormatRecordW(UINT h, UINT record, WCHAR *buf, UINT *len)
{
    Session *s = get(h, SESSION);
    LibmsiRecord *r = get(record, RECORD);
    if (!s || !r)
        return ERROR_INVALID_HANDLE;
    char *text = format(s, r);
    UINT result = out(text, buf, len);
    g_free(text);
    return result;
}

int MsiEvaluateConditionW(UINT h, const WCHAR *condition)
{
    Session *s = get(h, SESSION);
    if (!s)
        return MSICONDITION_ERROR;
    char *c = utf8(condition);
    g_strstrip(c);
    int result = !*c ? MSICONDITION_NONE : *property(s, c) ? MSICONDITION_TRUE : MSICONDITION_FALSE;
    g_free(c);
    return result;
}

UINT MsiSetComponentStateW(UINT h, const WCHAR *component, int state)
{
    Session *s = get(h, SESSION);
    if (!s)
        return ERROR_INVALID_HANDLE;
    g_hash_table_insert(s->components, utf8(component), GINT_TO_POINTER(state));
    return ERROR_SUCCESS;
}

UINT MsiGetComponentStateW(UINT h, const WCHAR *component, int *installed, int *action)
{
    Session *s = get(h, SESSION);
    if (!s)
        return ERROR_INVALID_HANDLE;
    char *c = utf8(component);
    gpointer state;
    *installed = *property(s, "Installed") ? INSTALLSTATE_LOCAL : INSTALLSTATE_ABSENT;
    *action = g_hash_table_lookup_extended(s->components, c, NULL, &state) ? GPOINTER_TO_INT(state) : INSTALLSTATE_UNKNOWN;
    g_free(c);
    return ERROR_SUCCESS;
}

int MsiProcessMessage(UINT h, int type, UINT record)
{
    Session *s = get(h, SESSION);
    LibmsiRecord *r = get(record, RECORD);
    if (!s || !r)
        return -1;
    char *text = format(s, r);
    FILE *f = log_path ? fopen(log_path, "a") : stdout;
    if (f) {
        fprintf(f, "%s%s\n", (type & 0xFF000000) == INSTALLMESSAGE_FATALEXIT ? "FATAL EXIT: " : "", text);
        if (f == stdout)
            fflush(f);
        else
            fclose(f);
    }
    g_free(text);
    return 1;
}
