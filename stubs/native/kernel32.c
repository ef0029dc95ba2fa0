/* Stand-in for the kernel32.dll functions that src/Form1.cs calls: INI files and CopyFile.
   Mono maps kernel32.dll here through the program's config; strings arrive as UTF-8. */
#include "winfile.h"
#include <stdio.h>

long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    return ini_set(file, section, key, value ? value : "");
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *value, int size, const char *file)
{
    int n = 0;
    if (size <= 0)
        return 0;
    if (!ini_get(file, section, key, value, size))
        snprintf(value, size, "%s", def ? def : "");
    while (value[n])
        n++;
    return n;
}

int CopyFile(const char *existing, const char *target, int fail_if_exists)
{
    char src[4096], dst[4096];
    win_path(src, sizeof src, existing, 0);
    win_path(dst, sizeof dst, target, 0);
    return copy_file(src, dst, fail_if_exists);
}
