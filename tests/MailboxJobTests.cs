/*
 * Tests the ClusterBackup and ClusterRestore runs end to end: each test builds a fresh
 * ProgramFolder, writes a job file or passes arguments, runs the program, then reads back the PST
 * files, stats, progress and trace files and the saved organization. Restore tests first call
 * BackUp, so a PST made from the sample mailboxes exists to import. Cancelling is driven from
 * outside by writing the status file and sch_term.txt into IBCOMMON, before the run or while it is
 * going.
 */
using System.Xml.Linq;
using Xunit;

// J6 (ClusterBackup) and J7 (ClusterRestore): single mailboxes to and from PST files.
public class MailboxJobTests
{
    // Fields separated by \b\b: [1] server, [2] domain, [11] users, the last the backup folder.
    private static string Job(string users, string backupFolder) =>
        string.Join("\b\b", new[] { "job", "EXCH01", "CORP" }.Concat(Enumerable.Range(3, 8).Select(i => "f" + i)).Concat(new[] { users, backupFolder }));

    /// <summary>
    /// Reads a PST written by the program as XML and returns the Subject of each top-level Item in
    /// document order, so the assertions check the order too.
    /// </summary>
    private static string[] Subjects(string pst) =>
        XElement.Load(pst).Elements("Item").Select(i => (string)i.Attribute("Subject")!).ToArray();

    /// <summary>
    /// Shared setup: users "US_CORP\ann;MB_DB02" with backup folder "C:/Backups/", and the run must
    /// exit by itself within 60 seconds.
    /// </summary>
    private static void BackUp(ProgramFolder folder)
    {
        folder.GrantImportExport();
        folder.Write("job.txt", Job("US_CORP\\ann;MB_DB02", "C:/Backups/"));
        Assert.True(folder.Run(60, "ClusterBackup", "job.txt"));
    }

    [Fact]
    public void MailboxBackup_WritesAPstForEachPermittedMailbox()
    {
        using var folder = new ProgramFolder();
        BackUp(folder);
        Assert.Equal(new[] { "Plan" }, Subjects(folder["C:/Backups/ann.pst"]));
        // ben lies in DB02, so his PST comes from the MB_DB02 entry and sits under his
        // organizational-unit path, while ann's sits directly in the backup folder.
        Assert.Equal(new[] { "Invoice", "Note" }, Subjects(folder["C:/Backups/corp.test/Staff/ben.pst"]));
        // cid is also in DB02, but its only FullAccess permission in the sample belongs to
        // CORP\eve, and the test expects it to be skipped.
        Assert.False(File.Exists(folder["C:/Backups/corp.test/Guests/cid.pst"]));
        // Each stats line is status, name and the PST path relative to the backup folder,
        // separated by single \b characters; the lines must match in number and order.
        Assert.Equal(new[] { "success\bann\b\\ann.pst", "success\bcorp.test/Staff/ben\b\\corp.test\\Staff\\ben.pst" },
            File.ReadAllLines(folder["IBCOMMON/brickstats.txt"]));
        Assert.True(File.Exists(folder["IBCOMMON/ExchBrickBackupProgress.txt"]));
        Assert.Contains("is not granted :: corp.test/Guests/cid", folder.Trace("IBCOMMON/clusterMailTrace.txt"));
    }

    [Fact]
    public void MailboxBackup_CancelledWritesNoPst()
    {
        using var folder = new ProgramFolder();
        folder.GrantImportExport();
        folder.Write("job.txt", Job("US_CORP\\ann;MB_DB02", "C:/Backups/"));
        folder.Write("IBCOMMON/sch_term.txt", "");
        folder.Write("IBCOMMON/ExchBackupStatus.txt", "3");
        // The run's result is not asserted, so the test passes whether or not the program exits
        // within the 15 seconds.
        folder.Run(15, "ClusterBackup", "job.txt");
        // The users line in the trace shows the run reached the mailbox stage before it stopped.
        Assert.Contains("Mailbox backup::users::", folder.Trace("IBCOMMON/clusterMailTrace.txt"));
        // Passes when the backup folder is absent or holds no .pst at any depth.
        Assert.False(Directory.Exists(folder["C:/Backups"]) && Directory.EnumerateFiles(folder["C:/Backups"], "*.pst", SearchOption.AllDirectories).Any());
        Assert.False(File.Exists(folder["IBCOMMON/brickstats.txt"]));
    }

    [Fact]
    public void MailboxRestore_ImportsABackedUpPstIntoAMailbox()
    {
        using var folder = new ProgramFolder();
        BackUp(folder);
        Assert.True(folder.Run(60, "ClusterRestore", "cid", "C:\\Backups\\corp.test\\Staff\\ben.pst"));
        // Single throws unless exactly one mailbox is named cid.
        var cid = folder.SavedOrganization().Elements("Mailbox").Single(m => (string?)m.Attribute("Name") == "cid");
        // cid's own item comes first, then ben's two items in their PST order.
        Assert.Equal(new[] { "Hi", "Invoice", "Note" }, cid.Elements("Item").Select(i => (string)i.Attribute("Subject")!));
        // The progress file's first '|' field is cid's database.
        Assert.StartsWith("DB02|100|", File.ReadAllText(folder["IBCOMMON/ExchBrickRestoreProgress.txt"]));
    }

    [Fact]
    public async Task MailboxRestore_CancelledRemovesItsImportRequest()
    {
        using var folder = new ProgramFolder();
        BackUp(folder);
        // Cancel once the import request is made: the program checks a second later.
        var cancel = Task.Run(() =>
        {
            // The file already exists because BackUp's run saved it; the loop gives up after 60
            // seconds and writes the cancel files anyway.
            for (var end = DateTime.Now.AddSeconds(60); DateTime.Now < end && !File.ReadAllText(folder["ExchangeOrganization.xml"]).Contains("<MailboxImportRequest");)
                Thread.Sleep(20);
            folder.Write("IBCOMMON/ExchBackupStatus.txt", "3");
            folder.Write("IBCOMMON/sch_term.txt", "");
        });
        Assert.True(folder.Run(60, "ClusterRestore", "cid", "C:\\Backups\\ann.pst"));
        await cancel;
        Assert.Empty(folder.SavedOrganization().Elements("MailboxImportRequest"));
    }

    [Fact]
    public void MailboxRestore_MissingPstEndsTheRequestFailed()
    {
        using var folder = new ProgramFolder();
        folder.GrantImportExport();
        // No BackUp here, so the PST path does not exist.
        Assert.True(folder.Run(60, "ClusterRestore", "cid", "C:\\Backups\\none.pst"));
        Assert.Contains("Error :: The restore operaion for user :: cidFailed", folder.Trace("IBCOMMON/clusterMailTrace.txt"));
        // cid keeps just its original item.
        Assert.Single(folder.SavedOrganization().Elements("Mailbox").Single(m => (string?)m.Attribute("Name") == "cid").Elements("Item"));
    }
}
