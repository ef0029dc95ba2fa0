/* Shared by the native stand-ins in stubs/native: Windows paths, INI files and file copies. */
#include "winfile.h"
#include <ctype.h>
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

void win_path(char *dst, size_t size, const char *src, int trim)
{
    size_t i = 0;
    for (; src[i] && i + 1 < size; i++)
        dst[i] = src[i] == '\\' ? '/' : src[i];
    dst[i] = 0;
    while (trim && i > 1 && dst[i - 1] == '/')
        dst[--i] = 0;
}

static char *trim_space(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = 0;
    return s;
}

typedef struct {
    char *text;
    char **lines;
    int count;
} ini_file;

/* Splits the file into lines; a missing file has none. */
static void ini_read(const char *path, ini_file *ini)
{
    FILE *f = fopen(path, "rb");
    long size = 0;
    char *p;
    ini->count = 0;
    if (f && fseek(f, 0, SEEK_END) == 0)
        size = ftell(f);
    ini->text = calloc(size + 1, 1);
    ini->lines = calloc(size + 2, sizeof(char *));
    if (f) {
        fseek(f, 0, SEEK_SET);
        size = (long)fread(ini->text, 1, size, f);
        fclose(f);
    }
    for (p = ini->text; size > 0 && *p;) {
        char *eol = strchr(p, '\n');
        ini->lines[ini->count++] = p;
        if (!eol)
            break;
        *eol = 0;
        if (eol > p && eol[-1] == '\r')
            eol[-1] = 0;
        p = eol + 1;
    }
}

static void ini_free(ini_file *ini)
{
    free(ini->text);
    free(ini->lines);
}

static int is_section(const char *line, const char *section)
{
    char buf[1024];
    char *s, *end;
    snprintf(buf, sizeof buf, "%s", line);
    s = trim_space(buf);
    if (*s != '[' || !(end = strchr(s, ']')))
        return 0;
    *end = 0;
    return strcasecmp(trim_space(s + 1), section) == 0;
}

/* The line of key within [section], or -1; *last is the section's last line, or -1 without the section. */
static int ini_find(ini_file *ini, const char *section, const char *key, int *last)
{
    int i, in = 0, found = -1;
    *last = -1;
    for (i = 0; i < ini->count; i++) {
        const char *line = ini->lines[i];
        while (isspace((unsigned char)*line))
            line++;
        if (*line == '[') {
            in = is_section(line, section);
            if (in)
                *last = i;
            continue;
        }
        if (!in || !*line)
            continue;
        *last = i;
        if (found < 0) {
            const char *eq = strchr(line, '=');
            size_t n = eq ? (size_t)(eq - line) : 0;
            while (n > 0 && isspace((unsigned char)line[n - 1]))
                n--;
            if (eq && n == strlen(key) && strncasecmp(line, key, n) == 0)
                found = i;
        }
    }
    return found;
}

int ini_get(const char *file, const char *section, const char *key, char *value, size_t size)
{
    ini_file ini;
    int last, line;
    char path[4096];
    win_path(path, sizeof path, file, 0);
    ini_read(path, &ini);
    line = ini_find(&ini, section, key, &last);
    if (line >= 0 && size > 0)
        snprintf(value, size, "%s", trim_space(strchr(ini.lines[line], '=') + 1));
    ini_free(&ini);
    return line >= 0;
}

int ini_set(const char *file, const char *section, const char *key, const char *value)
{
    ini_file ini;
    int i, last, line;
    char path[4096];
    FILE *f;
    win_path(path, sizeof path, file, 0);
    ini_read(path, &ini);
    line = ini_find(&ini, section, key, &last);
    f = fopen(path, "wb");
    if (!f) {
        ini_free(&ini);
        return 0;
    }
    for (i = 0; i < ini.count; i++) {
        if (i == line)
            fprintf(f, "%s=%s\r\n", key, value);
        else
            fprintf(f, "%s\r\n", ini.lines[i]);
        if (line < 0 && i == last)
            fprintf(f, "%s=%s\r\n", key, value);
    }
    if (last < 0)
        fprintf(f, "[%s]\r\n%s=%s\r\n", section, key, value);
    ini_free(&ini);
    return fclose(f) == 0;
}

int copy_file(const char *src, const char *dst, int fail_if_exists)
{
    struct stat st;
    char buf[65536];
    size_t n;
    int ok = 1;
    FILE *in, *out;
    if (fail_if_exists && stat(dst, &st) == 0)
        return 0;
    if (!(in = fopen(src, "rb")))
        return 0;
    if (!(out = fopen(dst, "wb"))) {
        fclose(in);
        return 0;
    }
    while ((n = fread(buf, 1, sizeof buf, in)) > 0)
        if (fwrite(buf, 1, n, out) != n) {
            ok = 0;
            break;
        }
    fclose(in);
    return fclose(out) == 0 && ok;
}

int copy_folder_files(const char *src, const char *dst, const char *suffix)
{
    struct stat st;
    struct dirent *entry;
    char from[4096], to[4096];
    int ok = 1;
    DIR *dir;
    if (stat(dst, &st) != 0 || !S_ISDIR(st.st_mode) || !(dir = opendir(src)))
        return 0;
    while ((entry = readdir(dir))) {
        size_t n = strlen(entry->d_name), m = strlen(suffix);
        snprintf(from, sizeof from, "%s/%s", src, entry->d_name);
        if (stat(from, &st) != 0 || !S_ISREG(st.st_mode) || n < m || strcasecmp(entry->d_name + n - m, suffix) != 0)
            continue;
        snprintf(to, sizeof to, "%s/%s", dst, entry->d_name);
        ok &= copy_file(from, to, 0);
    }
    closedir(dir);
    return ok;
}
