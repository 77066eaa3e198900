/*
 * Stand-in for Windows' kernel32.dll (a Windows system library that Mono cannot find on Linux):
 * only GetPrivateProfileString and WritePrivateProfileString, which Miravik.Common.IniFunction
 * calls for every part's settings (AppConfig.ini). Built by the build as libkernel32.so beside
 * each program; Mono maps DllImport("kernel32.dll") to it.
 *
 * Semantics follow the Windows functions: section and key names match case-insensitively, the
 * value is trimmed and one pair of surrounding quotes is removed, the default (trailing blanks
 * trimmed) is returned when the key or file is missing, the result is truncated to the buffer
 * size, a null section reads the section names and a null key the key names (each ending in a
 * NUL, the list in two), a null key deletes the section and a null value deletes the key.
 * Strings are bytes as Mono marshals them (UTF-8 under Linux) and are stored as they come;
 * buffer sizes count bytes, and truncation never splits a UTF-8 character. A '\' in the file
 * name is read as '/'.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct {
    char **lines;   /* each line without its end-of-line */
    int count;
    int bom;        /* the file began with a UTF-8 byte-order mark */
    int crlf;       /* lines end in \r\n (new files too) */
} IniFile;

static char *unix_path(const char *path)
{
    char *copy = strdup(path);
    for (char *p = copy; copy && *p; p++)
        if (*p == '\\')
            *p = '/';
    return copy;
}

static void ini_free(IniFile *ini)
{
    for (int i = 0; i < ini->count; i++)
        free(ini->lines[i]);
    free(ini->lines);
    ini->lines = NULL;
    ini->count = 0;
}

static int ini_insert(IniFile *ini, int at, const char *text, size_t len)
{
    char **lines = realloc(ini->lines, sizeof(char *) * (ini->count + 1));
    if (!lines)
        return 0;
    ini->lines = lines;
    char *line = malloc(len + 1);
    if (!line)
        return 0;
    memcpy(line, text, len);
    line[len] = '\0';
    memmove(&ini->lines[at + 1], &ini->lines[at], sizeof(char *) * (ini->count - at));
    ini->lines[at] = line;
    ini->count++;
    return 1;
}

static void ini_remove(IniFile *ini, int at)
{
    free(ini->lines[at]);
    memmove(&ini->lines[at], &ini->lines[at + 1], sizeof(char *) * (ini->count - at - 1));
    ini->count--;
}

/* Returns 1 when the file was read, 0 when it does not exist or cannot be read. */
static int ini_load(const char *path, IniFile *ini)
{
    memset(ini, 0, sizeof(*ini));
    ini->crlf = 1;
    FILE *file = fopen(path, "rb");
    if (!file)
        return 0;
    size_t size = 0, cap = 4096;
    char *data = malloc(cap);
    size_t n;
    while (data && (n = fread(data + size, 1, cap - size, file)) > 0) {
        size += n;
        if (size == cap) {
            char *bigger = realloc(data, cap *= 2);
            if (!bigger)
                free(data);
            data = bigger;
        }
    }
    fclose(file);
    if (!data)
        return 0;
    size_t start = 0;
    if (size >= 3 && (unsigned char)data[0] == 0xEF && (unsigned char)data[1] == 0xBB && (unsigned char)data[2] == 0xBF) {
        ini->bom = 1;
        start = 3;
    }
    ini->crlf = size == start || memchr(data, '\r', size) != NULL;
    size_t begin = start;
    for (size_t i = start; i <= size; i++) {
        if (i == size || data[i] == '\n') {
            size_t end = i;
            if (end > begin && data[end - 1] == '\r')
                end--;
            if (i < size || end > begin)
                ini_insert(ini, ini->count, data + begin, end - begin);
            begin = i + 1;
        }
    }
    free(data);
    return 1;
}

static int ini_save(const char *path, IniFile *ini)
{
    FILE *file = fopen(path, "wb");
    if (!file)
        return 0;
    if (ini->bom)
        fwrite("\xEF\xBB\xBF", 1, 3, file);
    for (int i = 0; i < ini->count; i++) {
        fputs(ini->lines[i], file);
        fputs(ini->crlf ? "\r\n" : "\n", file);
    }
    return fclose(file) == 0;
}

/* Copies text[0..len) trimmed of blanks into out (a new string). */
static char *trimmed(const char *text, size_t len)
{
    while (len > 0 && isspace((unsigned char)*text)) {
        text++;
        len--;
    }
    while (len > 0 && isspace((unsigned char)text[len - 1]))
        len--;
    char *out = malloc(len + 1);
    if (out) {
        memcpy(out, text, len);
        out[len] = '\0';
    }
    return out;
}

/* The section name of a "[name]" line, or NULL when the line is not a section header. */
static char *section_name(const char *line)
{
    while (isspace((unsigned char)*line))
        line++;
    if (*line != '[')
        return NULL;
    const char *close = strchr(line, ']');
    if (!close)
        close = line + strlen(line);
    return trimmed(line + 1, (size_t)(close - line - 1));
}

/* The key of a "key=value" line (NULL for comments, blanks and lines without '='); *value gets
 * the text after '='. */
static char *key_name(const char *line, const char **value)
{
    const char *p = line;
    while (isspace((unsigned char)*p))
        p++;
    if (*p == ';' || *p == '[' || *p == '\0')
        return NULL;
    const char *eq = strchr(p, '=');
    if (!eq)
        return NULL;
    if (value)
        *value = eq + 1;
    return trimmed(p, (size_t)(eq - p));
}

/* Index of the header line of the section, or -1. */
static int find_section(IniFile *ini, const char *section)
{
    for (int i = 0; i < ini->count; i++) {
        char *name = section_name(ini->lines[i]);
        int match = name && strcasecmp(name, section) == 0;
        free(name);
        if (match)
            return i;
    }
    return -1;
}

/* Index one past the last line of the section whose header is at index head. */
static int section_end(IniFile *ini, int head)
{
    int i = head + 1;
    while (i < ini->count) {
        char *name = section_name(ini->lines[i]);
        int header = name != NULL;
        free(name);
        if (header)
            break;
        i++;
    }
    return i;
}

/* Index of the key line inside the section, or -1; *value gets its raw value. */
static int find_key(IniFile *ini, int head, const char *key, const char **value)
{
    int end = section_end(ini, head);
    for (int i = head + 1; i < end; i++) {
        const char *raw = NULL;
        char *name = key_name(ini->lines[i], &raw);
        int match = name && strcasecmp(name, key) == 0;
        free(name);
        if (match) {
            if (value)
                *value = raw;
            return i;
        }
    }
    return -1;
}

/* Bytes of text that fit in limit bytes without splitting a UTF-8 character. */
static size_t fit_utf8(const char *text, size_t len, size_t limit)
{
    if (len <= limit)
        return len;
    size_t n = limit;
    while (n > 0 && ((unsigned char)text[n] & 0xC0) == 0x80)
        n--;
    return n;
}

/* Copies one string into the buffer; returns the bytes copied without the NUL. */
static unsigned copy_string(const char *text, char *buffer, unsigned size)
{
    if (size == 0)
        return 0;
    size_t n = fit_utf8(text, strlen(text), size - 1);
    memcpy(buffer, text, n);
    buffer[n] = '\0';
    return (unsigned)n;
}

/* Copies a list of names, each ending in NUL, the list ending in a second NUL. When the list does
 * not fit, the last name is cut and the result is size - 2, as Windows does. */
static unsigned copy_list(char **names, int count, char *buffer, unsigned size)
{
    if (size == 0)
        return 0;
    if (size == 1) {
        buffer[0] = '\0';
        return 0;
    }
    size_t used = 0;
    for (int i = 0; i < count; i++) {
        size_t len = strlen(names[i]);
        if (used + len + 2 > size) {
            size_t n = fit_utf8(names[i], len, size - 2 - used);
            memcpy(buffer + used, names[i], n);
            memset(buffer + used + n, '\0', size - used - n);
            return size - 2;
        }
        memcpy(buffer + used, names[i], len + 1);
        used += len + 1;
    }
    buffer[used] = '\0';
    return (unsigned)used;
}

unsigned GetPrivateProfileString(const char *section, const char *key, const char *def,
                                 char *buffer, unsigned size, const char *file)
{
    IniFile ini;
    char *path = file ? unix_path(file) : NULL;
    int loaded = path && ini_load(path, &ini);
    free(path);
    if (!buffer || size == 0) {
        if (loaded)
            ini_free(&ini);
        return 0;
    }

    if (loaded && (!section || !key)) {
        /* Names of every section, or of every key in one section. */
        char **names = malloc(sizeof(char *) * (ini.count + 1));
        int count = 0;
        int head = section ? find_section(&ini, section) : -1;
        int from = section ? head + 1 : 0;
        int to = section ? (head < 0 ? -1 : section_end(&ini, head)) : ini.count;
        for (int i = from; names && i < to; i++) {
            char *name = section ? key_name(ini.lines[i], NULL) : section_name(ini.lines[i]);
            if (name)
                names[count++] = name;
        }
        unsigned result = copy_list(names, count, buffer, size);
        for (int i = 0; i < count; i++)
            free(names[i]);
        free(names);
        ini_free(&ini);
        return result;
    }

    if (loaded) {
        int head = find_section(&ini, section);
        const char *raw = NULL;
        if (head >= 0 && find_key(&ini, head, key, &raw) >= 0) {
            char *value = trimmed(raw, strlen(raw));
            size_t len = value ? strlen(value) : 0;
            if (len >= 2 && (value[0] == '"' || value[0] == '\'') && value[len - 1] == value[0]) {
                memmove(value, value + 1, len - 2);
                value[len - 2] = '\0';
            }
            unsigned result = copy_string(value ? value : "", buffer, size);
            free(value);
            ini_free(&ini);
            return result;
        }
        ini_free(&ini);
    }

    if (!section || !key) {
        /* No file: an empty list. */
        buffer[0] = '\0';
        if (size > 1)
            buffer[1] = '\0';
        return 0;
    }
    const char *fallback = def ? def : "";
    size_t len = strlen(fallback);
    while (len > 0 && fallback[len - 1] == ' ')
        len--;
    char *copy = malloc(len + 1);
    if (!copy)
        return 0;
    memcpy(copy, fallback, len);
    copy[len] = '\0';
    unsigned result = copy_string(copy, buffer, size);
    free(copy);
    return result;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    if (!file || !section)
        return 0;
    char *path = unix_path(file);
    if (!path)
        return 0;
    IniFile ini;
    ini_load(path, &ini);

    int ok = 1, changed = 1;
    int head = find_section(&ini, section);
    if (!key) {
        /* A null key deletes the whole section. */
        changed = head >= 0;
        if (head >= 0) {
            int end = section_end(&ini, head);
            for (int i = end - 1; i >= head; i--)
                ini_remove(&ini, i);
        }
    } else {
        int line = head >= 0 ? find_key(&ini, head, key, NULL) : -1;
        if (!value) {
            /* A null value deletes the key. */
            changed = line >= 0;
            if (line >= 0)
                ini_remove(&ini, line);
        } else {
            size_t len = strlen(key) + 1 + strlen(value);
            char *text = malloc(len + 1);
            if (!text) {
                ok = 0;
            } else {
                snprintf(text, len + 1, "%s=%s", key, value);
                if (line >= 0) {
                    /* An existing key keeps the spelling of its name. */
                    char *name = key_name(ini.lines[line], NULL);
                    if (name) {
                        len = strlen(name) + 1 + strlen(value);
                        char *kept = malloc(len + 1);
                        if (kept) {
                            snprintf(kept, len + 1, "%s=%s", name, value);
                            free(text);
                            text = kept;
                        }
                        free(name);
                    }
                    free(ini.lines[line]);
                    ini.lines[line] = text;
                } else {
                    if (head < 0) {
                        /* A missing section is added at the end of the file. */
                        head = ini.count;
                        size_t hlen = strlen(section) + 2;
                        char *header = malloc(hlen + 1);
                        ok = header != NULL;
                        if (header) {
                            snprintf(header, hlen + 1, "[%s]", section);
                            ok = ini_insert(&ini, ini.count, header, hlen);
                            free(header);
                        }
                    }
                    if (ok) {
                        /* A new key goes after the last non-blank line of its section. */
                        int at = section_end(&ini, head);
                        while (at > head + 1 && ini.lines[at - 1][strspn(ini.lines[at - 1], " \t")] == '\0')
                            at--;
                        ok = ini_insert(&ini, at, text, len);
                    }
                    free(text);
                }
            }
        }
    }
    if (ok && changed)
        ok = ini_save(path, &ini);
    ini_free(&ini);
    free(path);
    return ok;
}
