/* Stand-in for the backup engine's ExchangeAPI64.dll: the functions that src/Form1.cs calls.
   Strings arrive as UTF-8 (the edb path of DoEdbBackup as UTF-16); BOOL is int; Windows paths
   are made local by win_path, and the trailing '\' that the program appends is dropped. */
#include "winfile.h"
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>

static int exists(const char *path, int directory)
{
    char local[4096];
    struct stat st;
    win_path(local, sizeof local, path, 1);
    return stat(local, &st) == 0 && (directory ? S_ISDIR(st.st_mode) : S_ISREG(st.st_mode));
}

int Filexists(const char *path)
{
    return exists(path, 0);
}

int Directoryexists(const char *path)
{
    return exists(path, 1);
}

static void utf16_to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | c >> 18);
            out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

/* Copies the edb file into FOLDER/DB/, DB being DB<NODB> of [BACKEDUP Databases] in the folder's
   ExchBackupINI.ini, and makes FOLDER/DB/Log Files/. */
int DoEdbBackup(int64_t handle, const uint16_t *edb_path, const char *backup_path, int vss)
{
    char edb[4096], folder[4096], ini[4200], count[32], key[64], database[1024], target[8400];
    const char *name;
    win_path(folder, sizeof folder, backup_path, 1);
    utf16_to_utf8(edb_path, target, sizeof target);
    win_path(edb, sizeof edb, target, 1);
    snprintf(ini, sizeof ini, "%s/ExchBackupINI.ini", folder);
    if (!ini_get(ini, "BACKEDUP Databases", "NODB", count, sizeof count))
        return 0;
    snprintf(key, sizeof key, "DB%s", count);
    if (!ini_get(ini, "BACKEDUP Databases", key, database, sizeof database))
        return 0;
    name = strrchr(edb, '/') ? strrchr(edb, '/') + 1 : edb;
    snprintf(target, sizeof target, "%s/%s", folder, database);
    mkdir(target, 0755);
    snprintf(target, sizeof target, "%s/%s/Log Files", folder, database);
    mkdir(target, 0755);
    snprintf(target, sizeof target, "%s/%s/%s", folder, database, name);
    return copy_file(edb, target, 0);
}

/* Copies the log folder's *.log files into the database backup folder's Log Files; the third
   argument, DB\prefix+generation\, names the checkpoint's log, and all logs are kept here. */
int DoLogBackup(const char *backup_path, const char *log_path, const char *database, int vss)
{
    char folder[4096], logs[4096], target[4200];
    win_path(folder, sizeof folder, backup_path, 1);
    win_path(logs, sizeof logs, log_path, 1);
    snprintf(target, sizeof target, "%s/Log Files", folder);
    return copy_folder_files(logs, target, ".log");
}
