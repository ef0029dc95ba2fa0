/* Shared by the native stand-ins in stubs/native: Windows paths, INI files and file copies. */
#ifndef WINFILE_H
#define WINFILE_H
#include <stddef.h>

/* A Windows path on this machine: '\' becomes '/'; with trim, a trailing separator is dropped. */
void win_path(char *dst, size_t size, const char *src, int trim);
/* The value of [section] key in an INI file, section and key case-insensitive; 1 when found. */
int ini_get(const char *file, const char *section, const char *key, char *value, size_t size);
/* Sets [section] key=value, making the section or the file as needed; 1 when written. */
int ini_set(const char *file, const char *section, const char *key, const char *value);
/* Copies a file; 0 when the source or the target's folder is missing, or fail_if_exists and the target exists. */
int copy_file(const char *src, const char *dst, int fail_if_exists);
/* Copies each file of a folder whose name ends in suffix ("" for all) into another folder; 1 when both exist. */
int copy_folder_files(const char *src, const char *dst, const char *suffix);

#endif
