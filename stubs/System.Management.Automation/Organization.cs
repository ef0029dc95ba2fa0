// Stand-in for the Exchange organization behind the Exchange Management Shell: its cmdlets
// over ExchangeOrganization.xml in the program's folder, saved back when a cmdlet changes it.
// Elements: MailboxServer, MailboxDatabase, PublicFolderDatabase (their attributes are the
// cmdlets' properties), Mailbox (Name, OrganizationalUnit, Database) holding Permission (User,
// AccessRights) and Item (Folder, Subject, body text), RoleAssignment (Role, User), and the
// MailboxExportRequest and MailboxImportRequest elements that the request cmdlets keep.
// A PST file here holds a mailbox's Item elements as XML; a request runs when it is made.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace System.Management.Automation
{
    internal class Organization
    {
        private const string ImportExportRole = "Mailbox Import Export";
        private static string FilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExchangeOrganization.xml");

        private readonly XElement root;
        private bool changed;
        private readonly Dictionary<string, Func<Shell.Stage, List<PSObject>, IEnumerable<PSObject>>> cmdlets;

        private Organization(XElement root)
        {
            this.root = root;
            cmdlets = new Dictionary<string, Func<Shell.Stage, List<PSObject>, IEnumerable<PSObject>>>(StringComparer.OrdinalIgnoreCase)
            {
                ["Get-MailboxServer"] = (s, input) => Objects("MailboxServer"),
                ["Get-MailboxDatabase"] = (s, input) => Objects("MailboxDatabase"),
                ["Get-PublicFolderDatabase"] = (s, input) => Objects("PublicFolderDatabase"),
                ["Mount-Database"] = MountDatabase,
                ["Get-Mailbox"] = GetMailbox,
                ["Get-MailboxStatistics"] = (s, input) => new[] { new PSObject(s.Text("Identity")).With("TotalItemSize", Size(Mailbox(s.Text("Identity")).Elements("Item"))) },
                ["Get-MailboxPermission"] = GetMailboxPermission,
                ["New-ManagementRoleAssignment"] = NewManagementRoleAssignment,
                ["New-MailboxExportRequest"] = (s, input) => NewRequest(s, "MailboxExportRequest"),
                ["Get-MailboxExportRequest"] = (s, input) => GetRequests(s, "MailboxExportRequest"),
                ["Get-MailboxExportRequestStatistics"] = (s, input) => Statistics(input, "MailboxExportRequest"),
                ["Remove-MailboxExportRequest"] = (s, input) => RemoveRequest(s, input, "MailboxExportRequest"),
                ["New-MailboxImportRequest"] = (s, input) => NewRequest(s, "MailboxImportRequest"),
                ["Get-MailboxImportRequest"] = (s, input) => GetRequests(s, "MailboxImportRequest"),
                ["Get-MailboxImportRequestStatistics"] = (s, input) => Statistics(input, "MailboxImportRequest"),
                ["Remove-MailboxImportRequest"] = (s, input) => RemoveRequest(s, input, "MailboxImportRequest"),
            };
        }

        internal static Organization Load() => new Organization(XElement.Load(FilePath));

        internal void SaveIfChanged()
        {
            if (changed)
                root.Save(FilePath);
        }

        internal IEnumerable<PSObject> Invoke(Shell.Stage stage, List<PSObject> input)
        {
            if (!cmdlets.TryGetValue(stage.Name, out var cmdlet))
                throw new CommandNotFoundException(stage.Name);
            return cmdlet(stage, input);
        }

        private static object Typed(string value)
        {
            if (bool.TryParse(value, out bool flag))
                return flag;
            return value;
        }

        private static PSObject ToObject(XElement element)
        {
            var result = new PSObject((string)element.Attribute("Name"));
            foreach (var attribute in element.Attributes())
                result.With(attribute.Name.LocalName, Typed(attribute.Value));
            return result;
        }

        private IEnumerable<PSObject> Objects(string kind) => root.Elements(kind).Select(ToObject);

        private static bool Named(XElement element, string name) =>
            string.Equals((string)element.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase);

        private XElement Database(string name) =>
            root.Elements().Where(e => e.Name == "MailboxDatabase" || e.Name == "PublicFolderDatabase").FirstOrDefault(e => Named(e, name))
            ?? throw new InvalidOperationException("Couldn't find database \"" + name + "\".");

        private static string Identity(XElement mailbox) => mailbox.Attribute("OrganizationalUnit")?.Value + "/" + mailbox.Attribute("Name")?.Value;

        // A mailbox is named by Name or OrganizationalUnit/Name.
        private static bool IsMailbox(XElement mailbox, string name) =>
            Named(mailbox, name) || string.Equals(Identity(mailbox), name, StringComparison.OrdinalIgnoreCase);

        private XElement Mailbox(string name) =>
            root.Elements("Mailbox").FirstOrDefault(m => IsMailbox(m, name))
            ?? throw new InvalidOperationException("The operation couldn't be performed because object '" + name + "' couldn't be found.");

        // A Windows path: '\' is '/', and a drive path C:\x is the folder C:/x under the working folder.
        private static string LocalPath(string path) => path.Replace('\\', '/');

        // A share of this machine, \\host\C$\x or //host//C$/x, stands for its local path C:/x.
        private static string SharePath(string share)
        {
            string path = LocalPath(share);
            if (!path.StartsWith("//"))
                throw new IOException("The path '" + share + "' isn't a network path.");
            int end = path.IndexOf('/', 2);
            if (end < 0 || !string.Equals(path.Substring(2, end - 2), Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                throw new IOException("The network path '" + share + "' isn't reachable.");
            path = path.Substring(path.Substring(end).StartsWith("//") ? end + 2 : end + 1);
            return path.Length > 1 && path[1] == '$' ? path[0] + ":" + path.Substring(2) : path;
        }

        private static long ItemSize(XElement item) => Encoding.UTF8.GetByteCount((string)item.Attribute("Subject") + item.Value);

        // As Exchange prints a size: 1.21 KB (1,234 bytes).
        private static string Size(IEnumerable<XElement> items)
        {
            long bytes = items.Sum(ItemSize);
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = bytes;
            int unit = 0;
            for (; value >= 1024 && unit < units.Length - 1; unit++)
                value /= 1024;
            return value.ToString("0.##", CultureInfo.InvariantCulture) + " " + units[unit] + " (" + bytes.ToString("N0", CultureInfo.InvariantCulture) + " bytes)";
        }

        private IEnumerable<PSObject> MountDatabase(Shell.Stage stage, List<PSObject> input)
        {
            var database = Database(stage.Text("Identity"));
            if (!File.Exists(LocalPath((string)database.Attribute("EdbFilePath"))))
                throw new InvalidOperationException("Couldn't mount the database \"" + database.Attribute("Name").Value + "\": its database file is missing.");
            database.SetAttributeValue("Mounted", "True");
            changed = true;
            return Enumerable.Empty<PSObject>();
        }

        private IEnumerable<PSObject> GetMailbox(Shell.Stage stage, List<PSObject> input)
        {
            var mailboxes = root.Elements("Mailbox");
            if (stage.Named.TryGetValue("Database", out var database))
            {
                string name = Database(database.ToString()).Attribute("Name").Value;
                mailboxes = mailboxes.Where(m => string.Equals((string)m.Attribute("Database"), name, StringComparison.OrdinalIgnoreCase));
            }
            return mailboxes.Select(ToObject);
        }

        private IEnumerable<PSObject> GetMailboxPermission(Shell.Stage stage, List<PSObject> input)
        {
            var mailbox = Mailbox(stage.Text("Identity"));
            return mailbox.Elements("Permission").Select(p => new PSObject(Identity(mailbox))
                .With("User", (string)p.Attribute("User"))
                .With("Identity", Identity(mailbox))
                .With("AccessRights", (string)p.Attribute("AccessRights")));
        }

        private XElement Assignment(string role, string user) =>
            root.Elements("RoleAssignment").FirstOrDefault(a =>
                string.Equals((string)a.Attribute("Role"), role, StringComparison.OrdinalIgnoreCase) &&
                string.Equals((string)a.Attribute("User"), user, StringComparison.OrdinalIgnoreCase));

        private IEnumerable<PSObject> NewManagementRoleAssignment(Shell.Stage stage, List<PSObject> input)
        {
            string role = stage.Named["Role"].ToString(), user = stage.Named["User"].ToString();
            var assignment = Assignment(role, user);
            if (assignment == null)
            {
                assignment = new XElement("RoleAssignment", new XAttribute("Role", role), new XAttribute("User", user));
                root.Add(assignment);
                changed = true;
            }
            return new[] { ToObject(assignment) };
        }

        // Without the import/export role the request cmdlets aren't in the user's session.
        private void RequireImportExportRole(string cmdlet)
        {
            if (Assignment(ImportExportRole, Environment.UserDomainName + "\\" + Environment.UserName) == null)
                throw new CommandNotFoundException(cmdlet);
        }

        // Export writes the mailbox's items to the PST; import adds the PST's items to the mailbox.
        private IEnumerable<PSObject> NewRequest(Shell.Stage stage, string kind)
        {
            RequireImportExportRole("New-" + kind);
            var mailbox = Mailbox(stage.Named["Mailbox"].ToString());
            string filePath = stage.Named["FilePath"].ToString();
            var request = new XElement(kind,
                new XAttribute("Name", stage.Named["Name"].ToString()),
                new XAttribute("Mailbox", Identity(mailbox)),
                new XAttribute("FilePath", filePath),
                new XAttribute(kind == "MailboxExportRequest" ? "SourceDatabase" : "TargetDatabase", (string)mailbox.Attribute("Database")));
            var items = Enumerable.Empty<XElement>();
            try
            {
                string local = SharePath(filePath);
                if (kind == "MailboxExportRequest")
                {
                    // Under Mono the program's CreateDirectory of C:/Backups/ou\sub makes one folder named "ou\sub": the PST's folder is made here.
                    Directory.CreateDirectory(Path.GetDirectoryName(local));
                    items = mailbox.Elements("Item").ToList();
                    new XElement("PST", items).Save(local);
                }
                else
                {
                    items = XElement.Load(local).Elements("Item").ToList();
                    mailbox.Add(items);
                }
                request.Add(new XAttribute("Status", "Completed"), new XAttribute("PercentComplete", 100));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is Xml.XmlException)
            {
                request.Add(new XAttribute("Status", "Failed"), new XAttribute("PercentComplete", 0), new XAttribute("Message", e.Message));
            }
            if (kind == "MailboxImportRequest")
                request.Add(new XAttribute("EstimatedTransferSize", Size(items)));
            root.Add(request);
            changed = true;
            return new[] { ToObject(request) };
        }

        private IEnumerable<XElement> Requests(Shell.Stage stage, string kind)
        {
            var requests = root.Elements(kind);
            if (stage.Named.TryGetValue("Name", out var name))
                requests = requests.Where(r => Named(r, name.ToString()));
            if (stage.Named.TryGetValue("Mailbox", out var mailbox))
                requests = requests.Where(r => IsMailbox(Mailbox((string)r.Attribute("Mailbox")), mailbox.ToString()));
            if (stage.Named.TryGetValue("Status", out var status))
                requests = requests.Where(r => string.Equals((string)r.Attribute("Status"), status.ToString(), StringComparison.OrdinalIgnoreCase));
            return requests;
        }

        private IEnumerable<PSObject> GetRequests(Shell.Stage stage, string kind) => Requests(stage, kind).Select(ToObject).ToList();

        /// <summary>
        /// Returns the stored request elements themselves, matched only by each piped object's
        /// Name, so same-named requests of different mailboxes all come back and carry only the
        /// request's own attributes, not Exchange's fuller statistics.
        /// </summary>
        private IEnumerable<PSObject> Statistics(List<PSObject> input, string kind) =>
            input.SelectMany(o => root.Elements(kind).Where(r => Named(r, o.Properties["Name"]?.Value?.ToString()))).Select(ToObject).ToList();

        // -Identity MAILBOX\NAME, or the requests handed in by the pipeline.
        private IEnumerable<PSObject> RemoveRequest(Shell.Stage stage, List<PSObject> input, string kind)
        {
            var names = input.Select(o => o.Properties["Name"]?.Value?.ToString()).ToList();
            if (stage.Named.TryGetValue("Identity", out var identity))
            {
                string text = identity.ToString();
                int slash = text.LastIndexOf('\\');
                var request = root.Elements(kind).FirstOrDefault(r =>
                    Named(r, text.Substring(slash + 1)) && (slash < 0 || IsMailbox(Mailbox((string)r.Attribute("Mailbox")), text.Substring(0, slash))))
                    ?? throw new InvalidOperationException("The request '" + text + "' couldn't be found.");
                names.Add(request.Attribute("Name").Value);
            }
            foreach (var request in root.Elements(kind).Where(r => names.Any(n => Named(r, n))).ToList())
            {
                request.Remove();
                changed = true;
            }
            return Enumerable.Empty<PSObject>();
        }
    }
}
