/*
 * Gives each test its own temporary copy of the built program, an in-memory sample organization
 * that Run saves as ExchangeOrganization.xml before starting the program under xvfb-run and mono,
 * and readers for the files the program writes. Tests change Organization before Run and read
 * results through SavedOrganization, Ini and Trace. Each Run saves the in-memory organization
 * again, so changes the program saved during an earlier run are overwritten. The assembly
 * attribute runs tests one at a time, and Dispose deletes the folder.
 */
using System.Diagnostics;
using System.Text;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A copy of the built program's folder with its own organization, started as the README starts it.
sealed class ProgramFolder : IDisposable
{
    /// <summary>
    /// A new directory with the "exch-" prefix for each instance.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("exch-").FullName;
    /// <summary>
    /// Parsed again for each instance, so one test's changes never reach another.
    /// </summary>
    public readonly XElement Organization = XElement.Parse(SampleOrganization);

    public ProgramFolder()
    {
        string root = AppContext.BaseDirectory;
        // Walks up from the test output until the project file is found; at the file-system root
        // GetDirectoryName returns null and Path.Combine throws ArgumentNullException.
        while (!File.Exists(Path.Combine(root, "src", "WindowsApplication4.csproj")))
            root = Path.GetDirectoryName(root)!;
        string built = Path.Combine(root, "src", "bin", "Debug", "net48");
        // Copies only top-level files of the build output, not its subdirectories.
        foreach (string file in Directory.GetFiles(built))
            File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
        Directory.CreateDirectory(Path.Combine(Dir, "IBCOMMON"));
    }

    /// <summary>
    /// A drive-letter path such as "C:/Backups/ann.pst" is not rooted on Unix, so Path.Combine
    /// keeps it inside Dir.
    /// </summary>
    public string this[string relative] => Path.Combine(Dir, relative);

    /// <summary>
    /// Searches only direct children of the root; First throws when no element has that Name.
    /// </summary>
    public XElement Find(string name) => Organization.Elements().First(e => (string?)e.Attribute("Name") == name);

    public XElement SavedOrganization() => XElement.Load(this["ExchangeOrganization.xml"]);

    /// <summary>
    /// Creates missing parent directories and overwrites any existing file.
    /// </summary>
    public void Write(string relative, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(this[relative])!);
        File.WriteAllText(this[relative], text);
    }

    // The value of [section] key in an INI file the program wrote, or null.
    public string? Ini(string file, string section, string key)
    {
        string? current = null;
        // Throws FileNotFoundException when the program wrote no such file.
        foreach (string line in File.ReadAllLines(this[file]))
        {
            // Lines are not trimmed and the key match is case-sensitive, so "Exchdatabase" and
            // "EXCHDatabaseNames" must be asked for exactly; within a section the first matching
            // line wins, e.g. "DB01=corp.test/Staff/ann\b" under [EXCH01] gives
            // "corp.test/Staff/ann\b".
            if (line.StartsWith('['))
                current = line.Trim('[', ']');
            else if (current == section && line.StartsWith(key + "="))
                return line.Substring(key.Length + 1);
        }
        return null;
    }

    /// <summary>
    /// Adds the assignment only in memory; it reaches the program when Run saves the organization.
    /// </summary>
    public void GrantImportExport() =>
        Organization.Add(new XElement("RoleAssignment", new XAttribute("Role", "Mailbox Import Export"),
            new XAttribute("User", Environment.UserDomainName + "\\" + Environment.UserName)));

    /// <summary>
    /// Reads the trace as UTF-16 and returns "" for a missing file, so Assert.Contains fails with a
    /// message instead of an exception.
    /// </summary>
    public string Trace(string file) => File.Exists(this[file]) ? File.ReadAllText(this[file], Encoding.Unicode) : "";

    // Starts the program in this folder; true when it exited by itself within the time given.
    public bool Run(int seconds, params string[] args)
    {
        Organization.Save(this["ExchangeOrganization.xml"]);
        // xvfb-run -a picks a free display for the program.
        var start = new ProcessStartInfo("xvfb-run") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { "-a", "mono", "WindowsApplication4.exe" }.Concat(args))
            start.ArgumentList.Add(arg);
        // Asks Mono to map Windows-style paths onto the Unix file system.
        start.Environment["MONO_IOMAP"] = "all";
        using var process = Process.Start(start)!;
        // The empty handlers with asynchronous reading drain both pipes, so the child does not
        // block on full output buffers.
        process.OutputDataReceived += (s, e) => { };
        process.ErrorDataReceived += (s, e) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (process.WaitForExit(seconds * 1000))
            return true;
        // Kills xvfb-run with its children and waits, so Dispose does not delete files a process
        // still has open.
        process.Kill(entireProcessTree: true);
        process.WaitForExit();
        return false;
    }

    public void Dispose()
    {
        Directory.Delete(Dir, true);
    }

    /// <summary>
    /// ann is in DB01, ben and cid in DB02; RDB01 is the recovery database and PF01 the public
    /// folder database.
    /// </summary>
    private const string SampleOrganization = """
        <ExchangeOrganization>
          <MailboxServer Name="EXCH01" />
          <MailboxDatabase Name="DB01" Server="EXCH01" Guid="11111111-0000-0000-0000-000000000001" EdbFilePath="C:\Exch\DB01\DB01.edb" LogFolderPath="C:\Exch\DB01" LogFilePrefix="E00" Recovery="False" Mounted="True" AllowFileRestore="False" />
          <MailboxDatabase Name="DB02" Server="EXCH01" Guid="11111111-0000-0000-0000-000000000002" EdbFilePath="C:\Exch\DB02\DB02.edb" LogFolderPath="C:\Exch\DB02" LogFilePrefix="E01" Recovery="False" Mounted="True" AllowFileRestore="False" />
          <MailboxDatabase Name="RDB01" Server="EXCH01" Guid="11111111-0000-0000-0000-000000000003" EdbFilePath="C:\Exch\RDB01\RDB01.edb" LogFolderPath="C:\Exch\RDB01" LogFilePrefix="E02" Recovery="True" Mounted="False" AllowFileRestore="True" />
          <PublicFolderDatabase Name="PF01" Server="EXCH01" Guid="11111111-0000-0000-0000-000000000004" EdbFilePath="C:\Exch\PF01\PF01.edb" LogFolderPath="C:\Exch\PF01" LogFilePrefix="E03" Mounted="True" AllowFileRestore="False" />
          <Mailbox Name="ann" OrganizationalUnit="corp.test/Staff" Database="DB01">
            <Permission User="CORP\Administrator" AccessRights="FullAccess" />
            <Item Folder="Inbox" Subject="Plan">Quarter plan</Item>
          </Mailbox>
          <Mailbox Name="ben" OrganizationalUnit="corp.test/Staff" Database="DB02">
            <Permission User="CORP\Domain Admins" AccessRights="ReadPermission, FullAccess" />
            <Item Folder="Inbox" Subject="Invoice">Invoice 7 is paid</Item>
            <Item Folder="Drafts" Subject="Note">Call the bank</Item>
          </Mailbox>
          <Mailbox Name="cid" OrganizationalUnit="corp.test/Guests" Database="DB02">
            <Permission User="CORP\eve" AccessRights="FullAccess" />
            <Permission User="CORP\Administrator" AccessRights="ReadPermission" />
            <Item Folder="Inbox" Subject="Hi">Hello</Item>
          </Mailbox>
        </ExchangeOrganization>
        """;
}
