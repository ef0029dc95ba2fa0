/* Stand-in for the backup engine's ExchangeRestore64.dll: the functions that src/Form1.cs calls.
   Strings arrive as UTF-8, BOOL is int; Windows paths are made local by win_path, and the
   trailing '\' that the program appends is dropped. The paths come from the backup's INI. */
#include "winfile.h"
#include <stdint.h>
#include <stdio.h>
#include <string.h>

/* The database's entry "DB->NAME" in the backup INI, made local. */
static int backup_entry(const char *database, const char *ini, const char *name, char *value, size_t size)
{
    char db[1024], file[4096], key[1200], entry[4096];
    snprintf(db, sizeof db, "%.*s", (int)strcspn(database, "\\"), database);
    win_path(file, sizeof file, ini, 1);
    snprintf(key, sizeof key, "%s->%s", db, name);
    if (!ini_get(file, db, key, entry, sizeof entry))
        return 0;
    win_path(value, size, entry, 1);
    return 1;
}

/* Copies the backed-up edb file back to "DB->Database File Path". */
int RestoreEDBFile(int64_t handle, const char *backup_path, const char *database, const char *ini, int version, int vss)
{
    char edb[4096], folder[4096], source[8200];
    const char *name;
    if (!backup_entry(database, ini, "Database File Path", edb, sizeof edb))
        return 0;
    win_path(folder, sizeof folder, backup_path, 1);
    name = strrchr(edb, '/') ? strrchr(edb, '/') + 1 : edb;
    snprintf(source, sizeof source, "%s/%s", folder, name);
    return copy_file(source, edb, 0);
}

/* Copies the log backup folder's files into "DB->Database LogFolder Path". */
int Exchange2010LogfileRestore(const char *log_backup_path, const char *database, const char *ini, int vss)
{
    char logs[4096], folder[4096];
    if (!backup_entry(database, ini, "Database LogFolder Path", logs, sizeof logs))
        return 0;
    win_path(folder, sizeof folder, log_backup_path, 1);
    return copy_folder_files(folder, logs, "");
}
