/*
 * Covers database backup (argument "1") and restore (argument "3"). Databases builds a
 * ProgramFolder with DB02 marked dismounted, a checkpoint file and a 70,000-byte .edb for DB01, a
 * small .edb for DB02 and a dblist.txt naming both. Each test calls Run on it and asserts that Run
 * returns true. It then checks the files, INI entries, trace text and saved organization left in
 * the folder.
 */
using Xunit;

// J3 (1) and J4 (3): database backup through diskshadow, and restore and mount.
public class DatabaseJobTests
{
    /// <summary>
    /// Each byte is i*7 mod 251, so the bytes run 0, 7, 14, … and i = 36 gives 252 mod 251 = 1;
    /// copies are compared byte for byte against this varied pattern.
    /// </summary>
    private readonly byte[] edb = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7 % 251)).ToArray();

    private ProgramFolder Databases()
    {
        var folder = new ProgramFolder();
        // DB02 is marked dismounted so that the backup test can check it is skipped: no
        // C:/Backup/DB02 folder and a "Database dismounted" trace line.
        folder.Find("DB02").SetAttributeValue("Mounted", "False");
        folder.Write("C:/Exch/DB01/E00.chk", "checkpoint");
        folder.Write("C:/Exch/DB02/DB02.edb", "second database");
        File.WriteAllBytes(folder["C:/Exch/DB01/DB01.edb"], edb);
        folder.Write("dblist.txt", "DB01\bDB02");
        return folder;
    }

    [Fact]
    public void DatabaseBackup_CopiesMountedDatabasesAndSkipsDismountedOnes()
    {
        using var folder = Databases();
        Assert.True(folder.Run(120, "1", "dblist.txt", "C:/Backup/"));
        Assert.Equal(edb, File.ReadAllBytes(folder["C:/Backup/DB01/DB01.edb"]));
        Assert.Equal("checkpoint", File.ReadAllText(folder["C:/Backup/DB01/Log Files/E00.chk"]));
        Assert.True(File.Exists(folder["C:/Backup/ib-data.cab"]));
        Assert.False(Directory.Exists(folder["C:/Backup/DB02"]));
        string ini = "C:/Backup/ExchBackupINI.ini";
        Assert.Equal("EXCH01", folder.Ini(ini, "Microsoft Exchange Server", "SAName"));
        Assert.Equal("C:\\Exch\\DB01\\DB01.edb", folder.Ini(ini, "DB01", "DB01->Database File Path"));
        Assert.Equal("C:\\Exch\\DB01\\", folder.Ini(ini, "DB01", "DB01->Database LogFolder Path"));
        Assert.Equal("DB01", folder.Ini(ini, "BACKEDUP Databases", "DB1"));
        Assert.Equal("1", folder.Ini(ini, "BACKEDUP Databases", "NODB"));
        Assert.Contains("database :DB02 Reason :: Database dismounted", folder.Trace("IBCOMMON/IBWServiceLog.txt"));
        // The command file that diskshadow's exec runs hands wscript the whole wait script's path.
        Assert.Contains("IBCOMMON/vss_wait.vbs: a Windows script, not run here.", File.ReadAllText(folder["IBCOMMON/ExchangeVSS_Trace.txt"]).Replace('\\', '/'));
    }

    [Fact]
    public void DatabaseBackup_FailsWhenDiskshadowEndsWithoutAShadowCopy()
    {
        using var folder = Databases();
        // The only difference from the passing backup is that DB02's file is on drive E:, and the
        // expected shadow copy failure rests on that; Run still returns true.
        folder.Find("DB02").SetAttributeValue("EdbFilePath", "E:\\Exch\\DB02\\DB02.edb");
        Assert.True(folder.Run(120, "1", "dblist.txt", "C:/Backup/"));
        Assert.Contains("Failed to create shadow copy", folder.Trace("IBCOMMON/IBWServiceLog.txt"));
    }

    [Fact]
    public void DatabaseBackup_CancelledCopiesNothing()
    {
        using var folder = Databases();
        // A status file that already holds "2" before Run is the cancelled case: Run still returns
        // true, but DB01's .edb isn't copied.
        folder.Write("IBCOMMON/ExchBackupStatus.txt", "2");
        Assert.True(folder.Run(120, "1", "dblist.txt", "C:/Backup/"));
        Assert.False(File.Exists(folder["C:/Backup/DB01/DB01.edb"]));
    }

    [Fact]
    public void DatabaseRestore_PutsTheBackupBackAndMountsTheDatabase()
    {
        using var folder = Databases();
        Assert.True(folder.Run(120, "1", "dblist.txt", "C:/Backup/"));
        // Before restoring, the live .edb is deleted, and DB01 is dismounted and allowed a file
        // restore, so the bytes found afterwards can only come from the backup.
        File.Delete(folder["C:/Exch/DB01/DB01.edb"]);
        folder.Find("DB01").SetAttributeValue("Mounted", "False");
        folder.Find("DB01").SetAttributeValue("AllowFileRestore", "True");
        folder.Write("restore.txt", "DB01");
        Assert.True(folder.Run(120, "3", "C:/Backup/", "restore.txt"));
        Assert.Equal(edb, File.ReadAllBytes(folder["C:/Exch/DB01/DB01.edb"]));
        Assert.Equal("True", (string?)folder.SavedOrganization().Elements().Single(e => (string?)e.Attribute("Name") == "DB01").Attribute("Mounted"));
        Assert.Equal(new[] { "DB01" }, File.ReadAllLines(folder["IBCOMMON/mount.txt"]));
    }

    [Fact]
    public void DatabaseRestore_RefusesADatabaseThatIsStillMounted()
    {
        using var folder = Databases();
        folder.Write("C:/Backup/DB01/DB01.edb", "backed up");
        // An INI written by hand gives the restore a backup without running one. DB01 is still
        // mounted from Databases, so the restore must refuse, writing "2" to Restorefailure.txt
        // and leaving the live .edb unchanged.
        folder.Write("C:/Backup/ExchBackupINI.ini", "[DB01]\r\nDB01->Database File Path=C:\\Exch\\DB01\\DB01.edb\r\n");
        folder.Write("restore.txt", "DB01");
        Assert.True(folder.Run(120, "3", "C:/Backup/", "restore.txt"));
        Assert.Equal("2", File.ReadAllText(folder["IBCOMMON/Restorefailure.txt"]));
        Assert.Equal(edb, File.ReadAllBytes(folder["C:/Exch/DB01/DB01.edb"]));
    }
}
