/*
 * Stand-in for the four INI-file functions of the Windows kernel32 library that IniMgr imports:
 * GetPrivateProfileSectionNames, GetPrivateProfileSection, GetPrivateProfileString and
 * WritePrivateProfileString. They read and write real INI files; a backslash in a path is a
 * directory separator, as on Windows. Strings are the ANSI (8-bit) forms.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

#define MAX_LINE 4096

static void unix_path(const char *in, char *out, size_t size)
{
    size_t i;
    for (i = 0; in[i] && i + 1 < size; i++)
        out[i] = in[i] == '\\' ? '/' : in[i];
    out[i] = 0;
}

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = 0;
    return s;
}

/* Reads the whole file into memory; NULL when it cannot be opened. */
static char *read_file(const char *path, long *len)
{
    char p[MAX_LINE];
    FILE *f;
    char *buf;
    unix_path(path, p, sizeof p);
    f = fopen(p, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    *len = ftell(f);
    fseek(f, 0, SEEK_SET);
    buf = malloc(*len + 1);
    if (fread(buf, 1, *len, f) != (size_t)*len)
        *len = 0;
    buf[*len] = 0;
    fclose(f);
    return buf;
}

/* Section name of a "[name]" line, or NULL when the line is not a section header. */
static char *section_of(char *line)
{
    char *s = trim(line), *close;
    if (*s != '[')
        return NULL;
    close = strchr(s, ']');
    if (!close)
        return NULL;
    *close = 0;
    return trim(s + 1);
}

/* Copies a list of zero-terminated strings, ending with an extra zero, into buf of size chars.
 * Returns the characters written, not counting the final zero. */
static int put_item(char *buf, int size, int pos, const char *item)
{
    int n = (int)strlen(item);
    if (pos + n + 2 > size)
        return -1;
    memcpy(buf + pos, item, n + 1);
    return pos + n + 1;
}

int GetPrivateProfileSectionNames(char *buf, int size, const char *path)
{
    long len;
    char *text = read_file(path, &len), *line, *save = NULL;
    int pos = 0;
    if (size < 2)
        return 0;
    buf[0] = buf[1] = 0;
    if (!text)
        return 0;
    for (line = strtok_r(text, "\r\n", &save); line; line = strtok_r(NULL, "\r\n", &save)) {
        char *name = section_of(line);
        int next;
        if (!name)
            continue;
        next = put_item(buf, size, pos, name);
        if (next < 0)
            break;
        pos = next;
    }
    buf[pos] = 0;
    free(text);
    return pos;
}

int GetPrivateProfileSection(const char *section, char *buf, int size, const char *path)
{
    long len;
    char *text = read_file(path, &len), *line, *save = NULL;
    int pos = 0, inside = 0;
    if (size < 2)
        return 0;
    buf[0] = buf[1] = 0;
    if (!text)
        return 0;
    for (line = strtok_r(text, "\r\n", &save); line; line = strtok_r(NULL, "\r\n", &save)) {
        char copy[MAX_LINE], *name, *entry;
        int next;
        strncpy(copy, line, sizeof copy - 1);
        copy[sizeof copy - 1] = 0;
        name = section_of(copy);
        if (name) {
            inside = strcasecmp(name, section) == 0;
            continue;
        }
        entry = trim(line);
        if (!inside || !*entry || *entry == ';')
            continue;
        next = put_item(buf, size, pos, entry);
        if (next < 0)
            break;
        pos = next;
    }
    buf[pos] = 0;
    free(text);
    return pos;
}

/* Finds key in section; on success copies its trimmed value into out. */
static int find_value(char *text, const char *section, const char *key, char *out, size_t size)
{
    char *line, *save = NULL;
    int inside = 0;
    for (line = strtok_r(text, "\r\n", &save); line; line = strtok_r(NULL, "\r\n", &save)) {
        char copy[MAX_LINE], *name, *eq;
        strncpy(copy, line, sizeof copy - 1);
        copy[sizeof copy - 1] = 0;
        name = section_of(copy);
        if (name) {
            inside = strcasecmp(name, section) == 0;
            continue;
        }
        if (!inside || !(eq = strchr(line, '=')))
            continue;
        *eq = 0;
        if (strcasecmp(trim(line), key) == 0) {
            strncpy(out, trim(eq + 1), size - 1);
            out[size - 1] = 0;
            return 1;
        }
    }
    return 0;
}

long GetPrivateProfileString(const char *section, const char *key, const char *def,
                             char *buf, int size, const char *path)
{
    long len;
    char *text, value[MAX_LINE];
    if (size < 1)
        return 0;
    text = read_file(path, &len);
    if (!text || !section || !key || !find_value(text, section, key, value, sizeof value)) {
        strncpy(value, def ? def : "", sizeof value - 1);
        value[sizeof value - 1] = 0;
    }
    free(text);
    strncpy(buf, value, size - 1);
    buf[size - 1] = 0;
    return (long)strlen(buf);
}

/* Sets key=val in section, adding the section or key when missing. A NULL key removes the
 * section, a NULL val removes the key. Returns nonzero on success. */
long WritePrivateProfileString(const char *section, const char *key, const char *val,
                               const char *path)
{
    char p[MAX_LINE];
    long len = 0;
    char *text = read_file(path, &len), *line, *save = NULL;
    FILE *f;
    int inside = 0, done = 0, seen = 0;
    if (!section)
        return 0;
    unix_path(path, p, sizeof p);
    f = fopen(p, "wb");
    if (!f) {
        free(text);
        return 0;
    }
    if (text) {
        for (line = strtok_r(text, "\n", &save); line; line = strtok_r(NULL, "\n", &save)) {
            char copy[MAX_LINE], *name, *eq;
            size_t n = strlen(line);
            int cr = n > 0 && line[n - 1] == '\r';
            if (cr)
                line[n - 1] = 0;
            strncpy(copy, line, sizeof copy - 1);
            copy[sizeof copy - 1] = 0;
            name = section_of(copy);
            if (name) {
                if (inside && !done && key && val) {
                    fprintf(f, "%s=%s\r\n", key, val);
                    done = 1;
                }
                inside = strcasecmp(name, section) == 0;
                seen |= inside;
                if (inside && !key)
                    continue;
            } else if (inside && key && (eq = strchr(line, '='))) {
                char keycopy[MAX_LINE];
                size_t klen = (size_t)(eq - line);
                if (klen >= sizeof keycopy)
                    klen = sizeof keycopy - 1;
                memcpy(keycopy, line, klen);
                keycopy[klen] = 0;
                if (strcasecmp(trim(keycopy), key) == 0) {
                    if (val && !done)
                        fprintf(f, "%s=%s\r\n", key, val);
                    done = 1;
                    continue;
                }
            }
            if (inside && !key)
                continue;
            fprintf(f, "%s\r\n", line);
        }
    }
    if (!done && key && val) {
        if (!seen)
            fprintf(f, "[%s]\r\n", section);
        fprintf(f, "%s=%s\r\n", key, val);
    }
    fclose(f);
    free(text);
    return 1;
}
