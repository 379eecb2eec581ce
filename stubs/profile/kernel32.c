/* Stand-in for kernel32.dll's profile functions, which DisplaySettings and GameSettings call
   through DllImport (CharSet.Unicode). Mono maps kernel32.dll to the running process, so this
   library, loaded with LD_PRELOAD, answers those calls. Strings arrive as UTF-16; the file is
   read and written as UTF-8 text of "[section]" and "key=value" lines, names compared without
   regard to ASCII case, as Windows does. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *utf8(const uint16_t *s) {
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return out;
}

static char *trim(char *s) {
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

/* The whole file as lines; a missing file reads as no lines. */
static char **read_lines(const char *path, size_t *count) {
    char **lines = NULL, buf[4096];
    *count = 0;
    FILE *f = fopen(path, "r");
    if (!f) return NULL;
    while (fgets(buf, sizeof buf, f)) {
        buf[strcspn(buf, "\r\n")] = 0;
        lines = realloc(lines, (*count + 1) * sizeof *lines);
        lines[(*count)++] = strdup(buf);
    }
    fclose(f);
    return lines;
}

/* Index of the line holding key in section, or -1; *end gets the line after the section's last
   entry, or -1 when the section is missing. */
static long find(char **lines, size_t count, const char *section, const char *key, long *end) {
    int inside = 0;
    *end = -1;
    for (size_t i = 0; i < count; i++) {
        char copy[4096];
        strcpy(copy, lines[i]);
        char *t = trim(copy);
        if (*t == '[') {
            char *close = strchr(t, ']');
            if (close) *close = 0;
            inside = strcasecmp(trim(t + 1), section) == 0;
            if (inside) *end = i + 1;
            continue;
        }
        if (!inside || !*t || *t == ';') continue;
        *end = i + 1;
        char *eq = strchr(t, '=');
        if (!eq) continue;
        *eq = 0;
        if (strcasecmp(trim(t), key) == 0) return i;
    }
    return -1;
}

static void release(char **lines, size_t count) {
    for (size_t i = 0; i < count; i++) free(lines[i]);
    free(lines);
}

unsigned int GetPrivateProfileIntW(const uint16_t *section, const uint16_t *key, int fallback, const uint16_t *file) {
    char *s = utf8(section), *k = utf8(key), *path = utf8(file);
    size_t count;
    char **lines = read_lines(path, &count);
    long end, at = find(lines, count, s, k, &end);
    long value = fallback;
    if (at >= 0) {
        value = strtol(trim(strchr(lines[at], '=') + 1), NULL, 10);
        if (value < 0) value = 0;
    }
    release(lines, count);
    free(s); free(k); free(path);
    return (unsigned int)value;
}

int WritePrivateProfileStringW(const uint16_t *section, const uint16_t *key, const uint16_t *value, const uint16_t *file) {
    char *s = utf8(section), *k = utf8(key), *v = utf8(value), *path = utf8(file);
    size_t count;
    char **lines = read_lines(path, &count);
    long end, at = find(lines, count, s, k, &end);
    char entry[4096];
    snprintf(entry, sizeof entry, "%s=%s", k, v);
    int ok = 0;
    FILE *f = fopen(path, "w");
    if (f) {
        for (size_t i = 0; i < count; i++) {
            if ((long)i == end && at < 0) fprintf(f, "%s\n", entry);
            fprintf(f, "%s\n", (long)i == at ? entry : lines[i]);
        }
        if (end < 0) fprintf(f, "[%s]\n%s\n", s, entry);
        else if (at < 0 && end == (long)count) fprintf(f, "%s\n", entry);
        ok = fclose(f) == 0;
    }
    release(lines, count);
    free(s); free(k); free(v); free(path);
    return ok;
}
