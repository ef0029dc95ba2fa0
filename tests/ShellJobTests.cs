/*
 * Runs the program with "0", "4" or "InitiateBkRs" and checks the ExchTreeInfo.ini it writes or
 * the saved organization. Lists in the INI are \b-separated, and the server and recovery-database
 * cases come from changing the sample organization before the run.
 */
using System.Xml.Linq;
using Xunit;

// J1 (0), J2 (4) and J5 (InitiateBkRs): the Exchange Management Shell queries and ExchTreeInfo.ini.
public class ShellJobTests
{
    /// <summary>
    /// Drops empty parts, so "\bDB01\bDB02" gives DB01 and DB02; a null value throws.
    /// </summary>
    private static string[] List(string? value) => value!.Split('\b', StringSplitOptions.RemoveEmptyEntries);

    [Fact]
    public void LocalServerDatabases_ListsTheServerAndItsNonRecoveryDatabases()
    {
        using var folder = new ProgramFolder();
        Assert.True(folder.Run(60, "0"));
        Assert.Equal("EXCH01", folder.Ini("ExchTreeInfo.ini", "IBEXCHINFO", "EXCHServer"));
        Assert.Equal("1", folder.Ini("ExchTreeInfo.ini", "IBEXCHINFO", "EXCHANGE"));
        // Expected in this order, with the recovery database RDB01 left out.
        Assert.Equal(new[] { "PF01", "DB02", "DB01" }, List(folder.Ini("ExchTreeInfo.ini", "IBEXCHINFO", "EXCHDatabaseNames")));
    }

    [Fact]
    public void LocalServerDatabases_TakesOnlyTheServerWithoutRedundantMachines()
    {
        using var folder = new ProgramFolder();
        // The added server names EXCH01 as redundant, and EXCH01 is still expected.
        folder.Organization.Add(new XElement("MailboxServer", new XAttribute("Name", "EXCH02"), new XAttribute("RedundantMachines", "EXCH01")));
        Assert.True(folder.Run(60, "0"));
        Assert.Equal("EXCH01", folder.Ini("ExchTreeInfo.ini", "IBEXCHINFO", "EXCHServer"));
    }

    [Fact]
    public void LocalServerDatabases_RecordsAFailedShellRun()
    {
        using var folder = new ProgramFolder();
        // Removing DB01's Recovery attribute is expected to make the shell run fail.
        folder.Find("DB01").Attribute("Recovery")!.Remove();
        Assert.True(folder.Run(60, "0"));
        Assert.Equal("Failure", folder.Ini("ExchTreeInfo.ini", "IBEXCHINFO", "ExExecution"));
        Assert.Null(folder.Ini("ExchTreeInfo.ini", "IBEXCHINFO", "EXCHDatabaseNames"));
    }

    [Fact]
    public void ServersDatabasesMailboxes_ListsEachDatabasesMailboxesUnderItsServer()
    {
        using var folder = new ProgramFolder();
        Assert.True(folder.Run(60, "4"));
        Assert.Equal(new[] { "EXCH01" }, List(folder.Ini("ExchTreeInfo.ini", "IBEXCHINFO", "EXCHServer")));
        Assert.Equal(new[] { "PF01", "DB02", "DB01" }, List(folder.Ini("ExchTreeInfo.ini", "IBEXCHINFO", "EXCH01")));
        // The value starts with a \b.
        Assert.Equal("\bDB01\bDB02", folder.Ini("ExchTreeInfo.ini", "EXCH01", "Exchdatabase"));
        Assert.Equal("corp.test/Staff/ann\b", folder.Ini("ExchTreeInfo.ini", "EXCH01", "DB01"));
        // Each mailbox is its organizational-unit path and name followed by a \b.
        Assert.Equal("corp.test/Staff/ben\bcorp.test/Guests/cid\b", folder.Ini("ExchTreeInfo.ini", "EXCH01", "DB02"));
        Assert.Null(folder.Ini("ExchTreeInfo.ini", "EXCH01", "RDB01"));
    }

    [Fact]
    public void InitiateBackupRestore_AssignsTheImportExportRoleToThisUser()
    {
        using var folder = new ProgramFolder();
        // No GrantImportExport beforehand, so the single assignment must come from the program.
        Assert.True(folder.Run(60, "InitiateBkRs"));
        var assignment = Assert.Single(folder.SavedOrganization().Elements("RoleAssignment"));
        Assert.Equal("Mailbox Import Export", (string?)assignment.Attribute("Role"));
        Assert.Equal(Environment.UserDomainName + "\\" + Environment.UserName, (string?)assignment.Attribute("User"));
    }
}
