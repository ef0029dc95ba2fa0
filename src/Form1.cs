using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace WindowsApplication4
{
    public class Form1 : System.Windows.Forms.Form
    {
        // Exchange 2013 Runspace Variable
        System.Management.Automation.Runspaces.Runspace runSpace_cluster;
        /// <summary>
        /// Configuration kept next to runSpace_cluster; runspace() replaces both on every call.
        /// Every cluster-mode method (mailbox listing, size query, rights check, export, import,
        /// request removal) sends its commands through runSpace_cluster, so runspace() must run
        /// before any of them; until it has opened the runspace, their CreatePipeline calls throw,
        /// and their own catch blocks trace or swallow that.
        /// </summary>
        System.Management.Automation.Runspaces.RunspaceConfiguration rsconfig_cluster;
        /// <summary>
        /// Registry key under HKLM whose value named by keyValue holds the full path of
        /// esebcli2.dll; both eseutil helpers cut the DLL file name off that value and append
        /// eseutilExe, so eseutil.exe is looked for in the same folder as the DLL.
        /// </summary>
        private static readonly string RegKeyPathDllPath = @"SYSTEM\CurrentControlSet\Control\BackupRestore\DllPaths";
        private const string esebcli2Dll = "esebcli2.dll";
        private const string eseutilExe = "eseutil.exe";
        private const string keyValue = "esebcli2";
        /// <summary>
        /// Text that the signer certificate subject of eseutil.exe must contain before either
        /// eseutil helper will start it.
        /// </summary>
        private const string microSoftPublisher = "Microsoft Corporation";
        private const string briveDorPublisher = "BriveDor, Inc.";
        #region "import external dlls"
        /// <summary>
        /// exchange_database calls this with a zero handle, the database file path inside a shadow
        /// copy device, the backup folder and vssbackup set to true; its Boolean result is not
        /// checked there.
        /// </summary>
        [DllImport("ExchangeAPI64.dll", EntryPoint = "DoEdbBackup")]
        private extern static Boolean DoEdbBackup(Int64 Handle, [MarshalAs( UnmanagedType.LPWStr)] string Edbpath,string backuppath, Boolean vssbackup);


        /// <summary>
        /// exchange_database calls this with the per-database backup folder, the log folder inside
        /// the shadow copy and a "database\prefix+generation\" label, and only when eseutil
        /// produced a checkpoint generation.
        /// </summary>
        [DllImport("ExchangeAPI64.dll", EntryPoint = "DoLogBackup")]
        private extern static Boolean DoLogBackup(string backuppath,string logpath ,string database, Boolean vssbackup);


        [DllImport("ExchangeAPI64.dll", EntryPoint = "DoCheckFileBackup")]

        private extern static Boolean DoCheckFileBackup(char[] logpath, char[] bkpath, char[] chkprefix, int version);



        /// <summary>
        /// ExchangeRestore reaches this through Do_EdbRestore, which passes the per-database backup
        /// folder, the database name and the INI path (each of the last two with a backslash
        /// appended), version 1 and vssbackup true.
        /// </summary>
        [DllImport("ExchangeRestore64.dll", EntryPoint = "RestoreEDBFile")]
        private extern static Boolean RestoreEDBFile(System.Int64 Handle, string  cEdbFilePath, string database, string cBackupINIPath, int g_nVersion, Boolean vssbackup);

        /// <summary>
        /// Reached through Do_LogRestore; its result is the only signal ExchangeRestore uses to
        /// choose which databases it tries to mount afterwards.
        /// </summary>
        [DllImport("ExchangeRestore64.dll", EntryPoint = "Exchange2010LogfileRestore")]
        private extern static Boolean Exchange2010LogfileRestore(string logfile, string database, string cBkpINIFilePath, Boolean vssbackup);

        /// <summary>
        /// Existence checks done inside the native helper library; exchange_database uses them to
        /// probe paths under shadow copy device names, and ChkfileBackup uses Filexists on the
        /// checkpoint file.
        /// </summary>
        [DllImport("ExchangeAPI64.dll", EntryPoint = "Filexists")]
        private extern static Boolean Filexists(string pzPath);


        [DllImport("ExchangeAPI64.dll", EntryPoint = "Directoryexists")]
        private extern static Boolean Directoryexists(string pzpath);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetShortPathName([MarshalAs(UnmanagedType.LPTStr)]
        string path, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder shortPath, int shortPathLength);

        /// <summary>
        /// Win32 CopyFile; ChkfileBackup passes bFailIfExists true, so an existing target is kept
        /// and the call returns false, which is not checked.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CopyFile")]
        private extern static Boolean CopyFile(string lpExistingFileName, string lpNewFileName, Boolean bFailIfExists);

        /// <summary>
        /// Writes key=value into a section of an INI file, creating the file and section when
        /// needed; every INI written by this class goes through it and its return value is ignored
        /// everywhere.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "WritePrivateProfileString")]
        private static extern long WritePrivateProfileString(string section,

        string key, string val, string filePath);

        /// <summary>
        /// Reads an INI value into a caller-sized StringBuilder and truncates anything longer than
        /// size minus one, which is why callers size the buffer (255 in writetrace, 10240 in
        /// FillMailboxfortree).
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string section,
        string key, string def, StringBuilder retVal,
        int size, string filePath);
        #endregion

        #region "member variables"
        /// <summary>
        /// Drive letters handed out by GetDiskExposerure, such as "E:"; CreateEndShadowScript turns
        /// each into a "delete shadows exposed" line.
        /// </summary>
        private System.Collections.ArrayList arr_Exposedisk = new System.Collections.ArrayList();
        /// <summary>
        /// Distinct upper-cased two-character prefixes such as "D:" taken from every database and
        /// log path in ExchangeDatabaseBackup; CreateDiskShadowScript adds one "Add volume" line
        /// for each entry.
        /// </summary>
        private System.Collections.ArrayList volumes = new System.Collections.ArrayList();
        /// <summary>
        /// Maps a database name to "edbpath&lt;8&gt;logpath&lt;8&gt;logprefix" (joined with
        /// character code 8); ExchangeDatabaseBackup fills it and exchange_database splits it back
        /// into three parts. Hashtable.Add throws when a name repeats.
        /// </summary>
        private System.Collections.Hashtable datainfo = new System.Collections.Hashtable();
        /// <summary>
        /// Names of mounted mailbox and public-folder databases collected by mount_databases;
        /// exchange_database backs up only requested databases found here and stops before shadow
        /// creation when it is empty.
        /// </summary>
        private System.Collections.ArrayList mountdb = new System.Collections.ArrayList();
        /// <summary>
        /// Base folder for every status, trace and script file; it starts as the executable folder
        /// and is replaced by the first line of IBLocalAppPath.txt when that file exists.
        /// </summary>
        private String Applocation = "";
        /// <summary>
        /// Overwritten per database; exchange_database sets it from datainfo before building the
        /// checkpoint file name prefix + ".chk" and the log label.
        /// </summary>
        private String logprefix = "";
        public string tempdirname = "";
        /// <summary>
        /// UNC-style form of the cluster backup path produced by getbackuppath, for example
        /// "//HOST//D$/Bk/"; getpath strips this many leading characters from export paths.
        /// </summary>
        public string tempbackuppath = "";
        /// <summary>
        /// Backup path as it was before getbackuppath rewrote it; ClusterBackup puts it in front of
        /// organizational-unit folders so the local folder tree matches the UNC export path.
        /// </summary>
        private string dynamic_path = "";

        /// <summary>
        /// Sum of TotalItemSize bytes over every mailbox GetTotalMailboxSize measured; the
        /// denominator of the overall backup percentage.
        /// </summary>
        private Int64 AllMailBoxSizes = 0;
        /// <summary>
        /// Bytes of finished mailboxes plus the share already exported from the current one,
        /// recalculated at each poll in BackupReplicationMailbox.
        /// </summary>
        private Int64 TotalTransferedBytes = 0;
        /// <summary>
        /// Running total of the sizes of mailboxes whose export reached Completed or Failed; it
        /// grows only at those end states, so the in-progress share is added on top of it.
        /// </summary>
        private Int64 tempBytes = 0;
        /// <summary>
        /// Per-mailbox byte size, keyed by the same string later passed to
        /// BackupReplicationMailbox.
        /// </summary>
        Dictionary<string, Int64> MailBoxSizeList = new Dictionary<string, Int64>();
        /// <summary>
        /// Number of exports that reached Completed; failed exports are not counted.
        /// </summary>
        private int fileCount = 0;
        /// <summary>
        /// Count of statistics rows seen by GetTotalMailboxSize; the progress line reports
        /// TotalFileCount - fileCount as the objects still remaining.
        /// </summary>
        private int TotalFileCount = 0;
        /// <summary>
        /// Kept in a field so the named mutex stays referenced for the life of the process; a
        /// second instance fails WaitOne(0) and exits.
        /// </summary>
        private System.Threading.Mutex mutex;
        #endregion

        /// <summary>
        /// Ends the first process named diskshadow, called when shadow creation fails so a
        /// diskshadow held in its exec step does not stay behind. Each attempt has its own try, so
        /// an empty process array (IndexOutOfRangeException) or a failed Kill is ignored.
        /// </summary>
        public void kill_diskshadow()
        {
            try
            {
                System.Diagnostics.Process[] p;
                p = System.Diagnostics.Process.GetProcessesByName("diskshadow");
                // Only the first match is ended; further diskshadow instances keep running.
                p[0].Kill();
            }
            catch (Exception )
            {

            }
            try
            {
                System.Diagnostics.Process[] p;
                p = System.Diagnostics.Process.GetProcessesByName("diskshadow.exe");
                p[0].Kill();
            }
            catch (Exception )
            {

            }
        }

        /// <summary>
        /// Does all the work of the process: the single-instance check, resolving the application
        /// folder, and dispatch on command-line tokens, then Environment.Exit(0). Tokens are "0"
        /// server/database list, "1" database backup, "3" database restore, "4" mailbox list,
        /// "InitiateBkRs" role assignment, "ClusterRestore" mailbox import and "ClusterBackup"
        /// mailbox export. Each token is compared with every argument, index 0 included, and
        /// operands are read at the fixed positions 2 and 3 wherever the token appeared. Any
        /// exception that escapes goes to the VSS trace.
        /// </summary>
        public Form1()
        {
            try
            {
                string mutexId = "c0a76b5a-12ab-45c5-b9d9-d693faa6e7b9";
                string[] console_args = Environment.GetCommandLineArgs();
                // The "Global\" prefix makes the mutex visible across sessions; created with
                // initiallyOwned false, it is then claimed by WaitOne with a zero timeout, which
                // tests and takes ownership without blocking.
                mutex = new Mutex(false, @"Global\" + mutexId);
                {
                    if (!mutex.WaitOne(0, false))
                    {
                        Environment.Exit(0);
                        return;
                    }
                }
                Applocation = System.Windows.Forms.Application.StartupPath;

                // Only the first line of this file is used, taken as is without trimming.
                if (System.IO.File.Exists(System.Windows.Forms.Application.StartupPath + "\\IBLocalAppPath.txt"))
                {
                    System.IO.StreamReader sr = new System.IO.StreamReader(System.Windows.Forms.Application.StartupPath + "\\IBLocalAppPath.txt");
                    String line = sr.ReadLine();
                    sr.Close();
                    Applocation = line;
                }
             foreach (var item in console_args)
                {
                    if (item == "0")
                    {
                     Fillexchangetreeview();
                    }
                    // args[2] goes to ExchangeDatabaseBackup as the database list file and args[3]
                    // as the backup folder; with fewer than four arguments the indexing throws and
                    // the outer catch traces it.
                    if (item == "1")
                    {
                        string Backup_path = "";
                        string exchangeserver = "";
                        string serverversion = "";
                        if (console_args[2].ToString() != "")
                            Backup_path = console_args[2].ToString();
                        if (console_args[3].ToString() != "")
                            exchangeserver = console_args[3].ToString();
                        ExchangeDatabaseBackup(Backup_path, exchangeserver);
                    }
                    // args[2] is the backup folder and args[3] the file listing databases to
                    // restore; deletefiles then removes the generated scripts and the IBVSS
                    // folder.
                    if (item == "3")
                    {
                        string Backup_path = "";
                        string exchangeserver = "";
                        string serverversion = "";
                        if (console_args[2].ToString() != "")
                            Backup_path = console_args[2].ToString();
                        if (console_args[3].ToString() != "")
                            exchangeserver = console_args[3].ToString();
                        ExchangeRestore(Backup_path, exchangeserver);
                        deletefiles();
                    }

                    if (item == "4")
                    {
                        FillMailboxfortree();
                    }
                    // Opens the shared runspace and grants the running user the Mailbox Import
                    // Export role, which the export and import request cmdlets used by the cluster
                    // modes require.
                    if (item == "InitiateBkRs")
                    {
                        // Cluster Mailbox Backup
                        runspace();
                        BackupclusterMailbox();
                       
                    }
                    // Mailbox import: args[2] names the target mailbox and args[3] the PST path.
                    if (item == "ClusterRestore")
                    {
                        try
                        {
                            string uniqueName, curName;
                            string[] args;
                            DateTime cur_time = DateTime.Now;
                            // "ID" plus the clock tick count gives this run its own request name,
                            // which the polling and removal commands below use to find the request
                            // again.
                            uniqueName = "ID" + cur_time.Ticks;
                            args = Environment.GetCommandLineArgs();
                            runspace(); // Cluster Restore

                            // A short argument list is only traced here; reading args[3] below
                            // then throws and the catch at the end of this block logs it.
                            if (args.Length < 2)
                            {
                                writetraceforcluster("Invalid Commandline arguements ");
                            }

                            var backuppath = args[3].ToString();

                            // Turns a local path such as "D:\Bk\a.pst" into "//HOST//D$/Bk/a.pst"
                            // so the mailbox server can reach the file through the drive's
                            // administrative share.
                            getbackuppath(ref backuppath);

                            var mailbox = args[2].ToString();

                            // Cancelled before starting: import requests still in progress or
                            // queued for this mailbox are removed instead of a new one being
                            // created.
                            if (Checkforclustercancel())
                            {
                                removeAllInProgressMailbox(mailbox, "Import");
                                removeAllQueuedMailbox(mailbox, "Import");
                                return;
                            }
                            else
                            {
                                writetraceforcluster("Started the Cluster Mailbox restore " + args[2].ToString());
                                // Mailbox and path are quoted with QuotePowerShellString;
                                // uniqueName holds only "ID" and digits and needs no quoting.
                                curName = "New-MailboxImportRequest -Mailbox " + QuotePowerShellString(args[2].ToString()) + " -Name " + uniqueName + " -FilePath " + QuotePowerShellString(backuppath) + " -TargetRootFolder / -baditemlimit 200 -AcceptLargeDataLoss";

                                writetraceforcluster("Commands of Exchange 2013 " + curName);
                                Pipeline PowerShellpipe = runSpace_cluster.CreatePipeline(curName);
                                var PowerShellscriptoutput = PowerShellpipe.Invoke();

                                // An empty result from New-MailboxImportRequest is treated as
                                // failure to reach the database and nothing is polled.
                                if (PowerShellscriptoutput.Count > 0)
                                {
                                    bool Status = false;
                                    // Polls once a second until the statistics report Completed or
                                    // Failed, a cancel is seen, the statistics come back empty, or
                                    // reading a row throws.
                                    while (true)
                                    {
                                        System.Threading.Thread.Sleep(1000);
                                        if (Checkforclustercancel())
                                        {
                                            removeclustermailbox(mailbox + "\\" + uniqueName, "Import");
                                            break;
                                        }
                                        curName = "Get-MailboxImportRequest -Name " + uniqueName + " | Get-MailboxImportRequestStatistics -IncludeReport";
                                        Pipeline ipipe = runSpace_cluster.CreatePipeline(curName);
                                        var output = ipipe.Invoke();
                                        if (output.Count > 0)
                                        {
                                            foreach (PSObject sample_item in output)
                                            {
                                                try
                                                {

                                                    var PercentComplete = sample_item.Properties["PercentComplete"]?.Value?.ToString();
                                                    var Database = sample_item.Properties["TargetDatabase"]?.Value?.ToString();
                                                    var EstimatedTransferSize = sample_item.Properties["EstimatedTransferSize"]?.Value?.ToString();

                                                    // Searches EstimatedTransferSize for "(n bytes)":
                                                    // for "12 MB (12,582,912 bytes)" number becomes
                                                    // "12582912", and with PercentComplete 50 totalbytes
                                                    // = 50 × 12582912 / 100 = 6291456. Without a match
                                                    // number stays "0"; a null EstimatedTransferSize
                                                    // makes Regex.Match throw, which the catch below
                                                    // turns into the end of polling.
                                                    string pattern = @"\(([\d,]+) bytes\)";
                                                    var match = Regex.Match(EstimatedTransferSize, pattern);
                                                    string number = "0";
                                                    if (match.Success)
                                                    {
                                                        number = match.Groups[1].Value;
                                                        number = number.Replace(",", "");
                                                    }
                                                    // completetransfersize and tinfosize are fixed at 1
                                                    // and 0, so the last two fields of the restore
                                                    // progress line are "0|1" on every poll.
                                                    Int64 completetransfersize = 1;
                                                    Int64 tinfosize = 0;
                                                    Int64 totalbytes = Convert.ToInt64(PercentComplete) * Convert.ToInt64(number) / 100;
                                                    Int64 fileCnt = Convert.ToInt64(completetransfersize) - Convert.ToInt64(tinfosize);

                                                    // Line layout: database|percent|estimated
                                                    // bytes|transferred bytes|0|1, overwriting
                                                    // ExchBrickRestoreProgress.txt at each poll.
                                                    string progressString = string.Format("{0}|{1}|{2}|{3}|{4}|{5}", Database, PercentComplete, number, totalbytes, tinfosize, fileCnt);
                                                    System.IO.File.WriteAllText(Applocation + "\\IBCOMMON\\ExchBrickRestoreProgress.txt", progressString);
                                                    writetraceforcluster("Cluster Mailbox Restore :: ProgressString New :: " + progressString);

                                                    // Status is matched by substring, so any status text
                                                    // containing "Completed" or "Failed" ends the loop.
                                                    var status = ((sample_item.Properties["Status"]).Value).ToString();

                                               
                                                        writetraceforcluster("Cluster Mailbox Restore :: Status New :: " + status);

                                                        if (status.Contains("Completed"))
                                                        {
                                                            writetraceforcluster("completed the restore operaion for user :: " + args[2].ToString());

                                                            Status = true;
                                                            break;

                                                        }
                                                        else if (status.Contains("Failed"))
                                                        {
                                                            writetraceforcluster("Error :: The restore operaion for user :: " + args[2].ToString() + "Failed");
                                                            Status = true;
                                                            break;
                                                        }
                                                
                                                }
                                                catch (Exception e)
                                                {
                                                    // Any error while reading a row, such as a missing
                                                    // property or an unparsable number, ends polling as
                                                    // if the request had finished.
                                                    writetraceforcluster($"Error in writing progress file ::{e}");
                                                    Status = true;
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Empty statistics mean the request could not be
                                            // found, so polling stops.
                                            writetraceforcluster("Failed completed the restore operaion for user due to restore cmd failure:: " + args[2].ToString());
                                            break;
                                        }
                                        if (Status)
                                            break;
                                    }
                                }
                                else
                                {
                                    string error_message = "failed to Communicate with the Mailbox database";

                                    writetraceforcluster(error_message);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            writetraceforcluster(string.Format("Error :- {0}", ex));
                        }
                    }

                    // args[2] is a job file parsed by getdatabaseusers; the shared runspace is
                    // opened first because every step below uses runSpace_cluster.
                    if (item == "ClusterBackup")
                    {

                        string servername = "";
                        string domain = "";
                        string users = "";
                        string backuppath = "";
                        var args = Environment.GetCommandLineArgs();
                        runspace(); // For Cluster Backup

                        // brickstats.txt gets one result line per mailbox from successstate;
                        // deleting it first leaves only this run's results in it.
                        if (System.IO.File.Exists(Applocation + "\\IBCOMMON\\brickstats.txt"))
                        {
                            try
                            {
                                System.IO.File.Delete(Applocation + "\\IBCOMMON\\brickstats.txt");
                            }
                            catch (Exception e)
                            {

                                writetraceforcluster("Error in deleting the brickstats file " + e.ToString());

                            }
                        }


                        writetraceforcluster("Started Cluster Mailbox backup");

                        // Cleared so that getbackuppath, reached through getdatabaseusers, sets
                        // them fresh for this job.
                        tempdirname = "";
                        tempbackuppath = "";
                        dynamic_path = "";

                        writetraceforcluster("Mailbox backup::1::" + args[2].ToString());



                        getdatabaseusers(args[2].ToString(), ref servername, ref domain, ref users, ref backuppath);

                        writetraceforcluster("Mailbox backup::servername::" + servername);
                        writetraceforcluster("Mailbox backup::domainname::" + domain);
                        writetraceforcluster("Mailbox backup::users::" + users);
                        writetraceforcluster("Mailbox backup::backuppath::" + backuppath);

                        List<string> arraymailbox = new List<string>();


                        // "US_" entries: each ';'-separated entry containing a backslash
                        // contributes the text between its first and second backslash, for example
                        // "US_x\alice" gives "alice"; entries with nothing there are skipped.
                        if (users.Contains("US_"))
                        {
                            string[] split = users.Split(';');
                            foreach (string s in split)
                            {
                                if (s.Contains("\\"))
                                {
                                    string[] split1 = s.Split('\\');
                                    if (split1.Length > 1)
                                    {
                                        if (split1[1].Length > 0)
                                        {
                                            arraymailbox.Add(split1[1]);
                                        }
                                    }

                                }

                            }
                        }
                        // "MB_" entries name databases: the first three characters are dropped and
                        // backslashes trimmed, so "MB_DB01\" gives "DB01", and Getclustermailbox
                        // appends every mailbox of that database as "OU/Name". When both markers
                        // occur, every non-empty entry also passes through this branch.
                        if (users.Contains("MB_"))
                        {
                            string[] split = users.Split(';');

                            if (split.Length > 0)
                            {
                                for (int j = 0; j < split.Length; j++)
                                {
                                    if (split[j].Length > 0)
                                    {
                                        string username = split[j].Substring(3);
                                        if (username.Length > 0)
                                        {

                                            username = username.Trim('\\');

                                            Getclustermailbox(username, servername, ref arraymailbox);
                                        }

                                    }
                                }
                            }
                        }
                        // The cancel check falls after listing and before any size query or export
                        // starts.
                        if (Checkforclustercancel())
                        {
                            arraymailbox.Clear();
                            return;
                        }

                        // Sizes for all mailboxes are gathered before the first export, so
                        // AllMailBoxSizes is already the full denominator when progress is first
                        // reported.
                        TotalFileCount = 0;

                        if (arraymailbox.Count > 0)
                        {
                            for (int k = 0; k < arraymailbox.Count; k++)
                            {
                                GetTotalMailboxSize(arraymailbox[k]);
                            }
                        }

                        if (arraymailbox.Count > 0)
                        {
                            for (int i = 0; i < arraymailbox.Count; i++)
                            {
                                bool userpresent = true;
                                if (userpresent)
                                {
                                    // A mailbox whose FullAccess holders fail checkMailboxRights'
                                    // name rules is skipped with a trace, and the loop moves on.
                                    if (!checkMailboxRights(arraymailbox[i], backuppath, domain))
                                    {
                                        userpresent = false;

                                        writetraceforcluster("Mailbox permission for backup/restore operation is not granted :: " + arraymailbox[i]);
                                        writetraceforcluster("Unable to perform the Mailbox backup/restore operation. Please grant the mailbox permission from the link  https://www.backupvendor.example/online-backup-exchange-server/exchange_brickrights");

                                    }
                                }


                                if (Checkforclustercancel())
                                {
                                    arraymailbox.Clear();
                                    return;
                                }

                                if (userpresent)
                                {
                                    // Directory.Delete without recursion succeeds only on an empty
                                    // folder; any failure is ignored, and the next block recreates
                                    // the folder if it is gone. backuppath here is the UNC-style
                                    // form built by getbackuppath.
                                    if (Directory.Exists(backuppath))
                                    {
                                        try
                                        {
                                            Directory.Delete(backuppath);
                                        }
                                        catch (Exception) { }


                                    }


                                    if (!Directory.Exists(backuppath))
                                    {
                                        try
                                        {
                                            Directory.CreateDirectory(backuppath);
                                        }
                                        catch (Exception e)
                                        {
                                            writetraceforcluster("Directory creation error1" + e.ToString());
                                        }
                                    }

                                    string createdirname="";
                                    string dirname = "";
                                    string filename = "";
                                    string folderpath = "";

                                    

                                    // Entries from Getclustermailbox carry "OU/Name", and the OU
                                    // part becomes a local folder under dynamic_path. With
                                    // dynamic_path "D:\Bk\" and entry "corp.local/Users/Alice",
                                    // folderpath is "corp.local/Users", the folder
                                    // "D:\Bk\corp.local\Users" is created, and the export goes to
                                    // tempbackuppath + "corp.local/Users/Alice.pst".
                                    if (arraymailbox[i].Contains("/"))
                                    {
                                        dirname = arraymailbox[i];
                                        writetraceforcluster("Directory creation path::"+ dirname);


                                        filename = arraymailbox[i];

                                        if (filename.Contains("/"))
                                        {
                                            writetraceforcluster("Directory creation path1::" + dirname);
                                            int a = filename.LastIndexOf('/');
                                            if (a >= 0)
                                            {                                                

                                                    folderpath = filename.Substring(0, a);                                          
                                               
                                            }

                                            if (a > 0)
                                            {
                                                filename = filename.Substring(a + 1);
                                            }

                                           
                                            writetraceforcluster("Directory creation path1::" + filename);

                                        }

                                        
                                        

                                        createdirname = "";

                                        // When folderpath is empty, createdirname stays "" and
                                        // CreateDirectory throws, which is only traced.
                                        if (folderpath.Length > 0)
                                        {
                                            string createdirname1 = folderpath.Replace('/', '\\');

                                            createdirname = dynamic_path + createdirname1;
                                        }
                                        try
                                        {
                                            writetraceforcluster("Directory creation path1 createdirname::" + createdirname);
                                            Directory.CreateDirectory(createdirname);
                                        }
                                        catch (Exception e)
                                        {
                                            writetraceforcluster("Directory creation error2" + e.ToString());
                                        }

                                    }
                                    else{
                                        filename = arraymailbox[i];
                                    }


                                    // Entries with an OU keep their full "OU/Name" as the PST path
                                    // so the file lands in the folder created above; plain names
                                    // from "US_" entries go straight under backuppath.
                                    if (dirname.Length > 1)
                                    {
                                        BackupReplicationMailbox(arraymailbox[i], servername, backuppath + dirname + ".pst");
                                    }
                                    else
                                    {
                                        BackupReplicationMailbox(arraymailbox[i], servername, backuppath + filename + ".pst");
                                    }
                                }

                            }
                        }

                    }

                }
                // Ends the process once every argument has been checked; the dispatch above is the
                // whole run.
                Environment.Exit(0);
                InitializeComponent();
            }
            catch (Exception e)
            {
                writetrace("Error in Form1 : " + e.ToString(), 2);
            }
        }
        /// <summary>
        /// Returns the IPv4 address of an interface of the given type that is up; when several
        /// match, the last one enumerated wins, and "" means none matched or enumeration threw.
        /// </summary>
        public string GetLocalIPv4(NetworkInterfaceType _type)
        {
            string output = "";
            try
            {
                foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (item.NetworkInterfaceType == _type && item.OperationalStatus == OperationalStatus.Up)
                    {
                        foreach (UnicastIPAddressInformation ip in item.GetIPProperties().UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                output = ip.Address.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                writetraceforcluster("error in getting IP " + ex.ToString());
            }
            return output;
        }

        // Wraps a value in a single-quoted PowerShell string literal.
        private static string QuotePowerShellString(string value)
        {
            // A null value becomes the empty literal ''.
            if (value == null)
                value = "";
            StringBuilder quoted = new StringBuilder("'");
            foreach (char ch in value)
            {
                // Single-quoted PowerShell strings escape a quote by doubling it, and PowerShell
                // also accepts the typographic single quotes U+2018 to U+201B as quote characters,
                // so those are doubled too; "O'Neil" becomes 'O''Neil'.
                if (ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B')
                    quoted.Append(ch);
                quoted.Append(ch);
            }
            quoted.Append('\'');
            return quoted.ToString();
        }

        
        /// <summary>
        /// Converts a backup path into a forward-slash form the mailbox server can open: colons
        /// become '$', backslashes become '/', and a local path gets "//" + machine name + "//" in
        /// front. "D:\Bk\" on HOST gives "//HOST//D$/Bk/", while "\\srv\share\" gives
        /// "//srv/share/". The input is kept in dynamic_path and the result in tempbackuppath; the
        /// DNS lookups run before any change, so if they throw, the path and both fields are left
        /// as they were.
        /// </summary>
        private void getbackuppath(ref string backuppath)
        {
            try
            {              
                writetraceforcluster("backup Consideration ::" + backuppath);
                bool uncpath = false;
                if (backuppath.StartsWith("\\"))
                    uncpath = true;


                string strHostName = System.Net.Dns.GetHostName();
                System.Net.IPHostEntry ipEntry = System.Net.Dns.GetHostEntry(strHostName);
                System.Net.IPAddress[] addr = ipEntry.AddressList;

                string machinename = Environment.MachineName;
                dynamic_path = backuppath;
                backuppath = backuppath.Replace(':', '$');
                backuppath = backuppath.Replace('\\', '/');

                if (uncpath)
                    backuppath = backuppath;
                else
                    backuppath = @"//" + machinename + "//" + backuppath;


                tempbackuppath = backuppath;
            }
            catch (Exception e)
            {
                writetraceforcluster("backup Consideration error::" + e.ToString());
            }

            writetraceforcluster("backup Consideration after conversion::" + backuppath);

        }

        /// <summary>
        /// Creates and opens the shared runSpace_cluster with the E2010 management snap-in; on
        /// failure the field keeps its earlier value and the error is traced.
        /// </summary>
        private void runspace()
        {
            try
            {
                rsconfig_cluster = RunspaceConfiguration.Create();
                PSSnapInException snapInException = null;
                PSSnapInInfo info = rsconfig_cluster.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out snapInException);
                runSpace_cluster = RunspaceFactory.CreateRunspace(rsconfig_cluster);
                runSpace_cluster.Open();
            }
            catch (Exception e)
            {
                writetraceforcluster("error in runspace " + e.ToString());
            }
        }
        /// <summary>
        /// Appends "OrganizationalUnit/Name" for each mailbox Get-Mailbox returns for the database.
        /// The list is passed in and shared across databases, so a cancel seen afterwards empties
        /// everything gathered so far, not only this database's entries; other exceptions are
        /// swallowed and leave partial results.
        /// </summary>
        private void Getclustermailbox(string database, string server, ref List<string> arraymailbox)
        {
            try
            {
                if (Checkforclustercancel())
                    return;

                string curName = "Get-mailbox -database " + QuotePowerShellString(database);
                Pipeline GetPowerShellpipe = runSpace_cluster.CreatePipeline(curName);
                var GetPowerShellscriptoutput = GetPowerShellpipe.Invoke();
                if (GetPowerShellscriptoutput.Count > 0)
                {
                    foreach (PSObject getPSobject in GetPowerShellscriptoutput)
                    {
                        var OrganizationUnit = ((getPSobject.Properties["OrganizationalUnit"]).Value).ToString();
                        var Name = ((getPSobject.Properties["Name"]).Value).ToString();
                        arraymailbox.Add(OrganizationUnit + "/" + Name);

                    }
                }

                if (Checkforclustercancel())
                {
                    arraymailbox.Clear();
                    return;
                }
            }
            catch (Exception )
            {

            }
        }
        /// <summary>
        /// Job file fields are separated by two consecutive character-code-8 characters: field 1 is
        /// the server, field 2 the domain, field 11 the user/database list and the last field the
        /// backup path, which getbackuppath then converts. A file with fewer fields throws partway
        /// through, leaving the remaining outputs empty, and the error is traced.
        /// </summary>
        private void getdatabaseusers(string filepath, ref string servername, ref string domain, ref string users, ref string backuppath)
        {
            try
            {
                using (System.IO.StreamReader sr = new System.IO.StreamReader(filepath))
                {
                    char sp = (char)8;
                    if (sr != null)
                    {
                        string text = sr.ReadToEnd();
                        sr.Close();
                        string[] temp;
                        temp = System.Text.RegularExpressions.Regex.Split(text, sp.ToString() + sp.ToString());
                        servername = temp[1];
                        domain = temp[2];
                        users = temp[11];
                        backuppath = temp[temp.Length - 1];
                        getbackuppath(ref backuppath);
                    }

                }
            }
            catch (Exception e)
            {
                writetraceforcluster("Error in getdatabaseusers " + e.ToString());
            }
        }
        /// <summary>
        /// Restores requested databases from a diskshadow backup folder. It checks that each
        /// requested database is dismounted and allows file restore, starts diskshadow with a
        /// restore script whose exec step waits on VSS_status.txt, runs the native EDB and log
        /// restore for each database while diskshadow waits, then writes "2" to release it and
        /// tries to mount each database whose log restore succeeded. Results go to mount.txt,
        /// mountfailure.txt and Restorefailure.txt; returns true when the steps complete without an
        /// exception and false on a precondition or diskshadow failure.
        /// </summary>
        private Boolean ExchangeRestore(string Backuppath, string databasename)
        {
            string Scrippath = "";
            string scriptcontext = "";
            string database = "";
            string VSSfilepath = "";
            string Inifilepath = "";
            string mountretry = "";
            string Database;
            string BackupScrDir;
            Boolean ret = false;

            try
            {
                if (System.IO.File.Exists(Applocation + "\\IBCOMMON\\ExchangeVSS_Trace.txt"))
                {
                    System.IO.File.Delete(Applocation + "\\IBCOMMON\\ExchangeVSS_Trace.txt");
                }

                Boolean found = false;
                VSSfilepath = Applocation + "\\IBCOMMON\\";

                string restore_diskshadow = "";
                string database_collection = "";
                // Only dismounted databases with AllowFileRestore set are valid restore targets;
                // every requested name must appear in one of these two result lists.
                string CheckdatabaseMounted = "Get-Mailboxdatabase  -status |  Where-Object { $_.mounted -eq $false} | where-Object{ $_.AllowFileRestore -eq $true}";
                string CheckdatabaseMounted_PF = "Get-PublicFolderdatabase -status |  Where-Object { $_.mounted -eq $false} | where-Object{ $_.AllowFileRestore -eq $true}";
                RunspaceConfiguration rsconfig = RunspaceConfiguration.Create();
                PSSnapInException snapInException = null;
                PSSnapInInfo info = rsconfig.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out snapInException);
                Runspace runSpace = RunspaceFactory.CreateRunspace(rsconfig);
                runSpace.Open();
                Pipeline PowerShellpipe = runSpace.CreatePipeline(CheckdatabaseMounted);
                Pipeline PowerShellpipe_PF = runSpace.CreatePipeline(CheckdatabaseMounted_PF);

                var PowerShellscriptoutput = PowerShellpipe.Invoke();
                var PowerShellscriptoutput_PF = PowerShellpipe_PF.Invoke();





                if (System.IO.File.Exists(databasename))
                {
                    using (System.IO.StreamReader sr = new System.IO.StreamReader(databasename))
                    {
                        database_collection = sr.ReadToEnd();
                        sr.Close();
                    }
                }

                // The list file is split on character code 8 and empty pieces, such as one after a
                // trailing separator, are skipped; when the file is missing the list is a single
                // empty string and nothing is restored.
                string[] Database_collection = database_collection.Split((char)8);
                ArrayList resultcollection = new ArrayList();
                ArrayList restorefailurecollection = new ArrayList();
                ArrayList resultrestore = new ArrayList();

                foreach (PSObject RetObj in PowerShellscriptoutput)
                {
                    string name = ((RetObj.Properties["Name"]).Value).ToString();
                    resultcollection.Add(name);
                }
                foreach (PSObject RetObj in PowerShellscriptoutput_PF)
                {
                    string name = ((RetObj.Properties["Name"]).Value).ToString();
                    resultcollection.Add(name);

                }

                for (int j = 0; j < Database_collection.Length; j++)
                {
                    if (Database_collection[j] != "")
                    {
                        if (!resultcollection.Contains(Database_collection[j]))
                        {
                            restorefailurecollection.Add(Database_collection[j]);
                        }
                    }
                }
                // Any requested database that is not ready aborts the whole restore before
                // diskshadow starts, with 2 written to Restorefailure.txt.
                if (restorefailurecollection.Count > 0)
                {
                    if (!System.IO.File.Exists(Applocation + "\\IBCOMMON\\Restorefailure.txt"))
                    {
                        using (FileStream fs = System.IO.File.Create(Applocation + "\\IBCOMMON\\Restorefailure.txt"))
                        {
                            fs.Close();
                        }
                    }
                    System.IO.StreamWriter writestatus = new StreamWriter(Applocation + "\\IBCOMMON\\Restorefailure.txt");
                    writestatus.Write(2);
                    writestatus.Close();
                    return false;
                }

                if (System.IO.File.Exists(Backuppath + "ib-data.cab"))
                {
                    // The target is relative to the current directory, matching the relative
                    // metadata path in createrestorescript and the vssdisk.cmd path below; all of
                    // them expect the working directory to be the application folder.
                    System.IO.File.Copy(Backuppath + "ib-data.cab", "IBCOMMON\\ib-data.cab", true);
                }


                restore_diskshadow = createrestorescript(Backuppath, VSSfilepath);

                using (System.IO.StreamWriter restore_diskshadow_script = new System.IO.StreamWriter(VSSfilepath + "VSS_restore.dsh"))
                {
                    restore_diskshadow_script.Write(restore_diskshadow);
                    restore_diskshadow_script.Close();
                }

                // diskshadow's exec step runs this command, which blocks on vss_wait.vbs until
                // VSS_status.txt holds "2", keeping the restore session open while the native
                // restore calls run.
                using (System.IO.StreamWriter writestatus = new System.IO.StreamWriter("IBCOMMON\\vssdisk.cmd"))
                {
                    writestatus.Write("START /Wait wscript \"" + VSSfilepath + "vss_wait.vbs\"");
                    writestatus.Close();
                }

                Create_waitscript(VSSfilepath);



                string arg = "-s \"" + VSSfilepath + "VSS_restore.dsh\"";
                ProcessStartInfo startInfo = new ProcessStartInfo(Environment.SystemDirectory + @"\diskshadow.exe", arg);
                startInfo.UseShellExecute = false;
                startInfo.ErrorDialog = false;
                startInfo.CreateNoWindow = true;



                startInfo.RedirectStandardOutput = true;
                Process process = System.Diagnostics.Process.Start(startInfo);
                System.IO.StreamReader p_out = process.StandardOutput;
                string output = "";

                string line = "";
                string success_string = "The restore operation has started. Please issue END RESTORE when it is complete";
                Boolean restorestarted = false;
                // "1" keeps the wait script looping; it is written before diskshadow reaches its
                // exec step.
                using (System.IO.StreamWriter writestatus = new System.IO.StreamWriter(VSSfilepath + "VSS_status.txt"))
                {
                    writestatus.Write("1");
                    writestatus.Close();
                }
                mountretry = "1";
                string tempoutput = "";
                // Reads diskshadow output until the restore-started line appears; if the output
                // ends first, the restore is abandoned and false is returned with diskshadow still
                // waiting.
                do
                {
                    mountretry = "1";
                    output = p_out.ReadLine();
                    tempoutput = tempoutput + output + "\r\n";
                    if (output == null)
                    {
                        mountretry = "5";
                    }
                    if (output == null)
                    {
                        return false;
                    }
                    writetrace(output, 2);
                    if (output.Contains(success_string))
                    {

                        mountretry = "5";
                        writetrace("Exit from the diskshadow with null", 2);
                        break;
                    }

                }
                while (mountretry != "5");
                writetrace(tempoutput, 2);
                // For each database the EDB is restored from Backuppath\<db>\ and the logs from
                // Backuppath\<db>\Log Files\, both with Backuppath + "ExchBackupINI.ini"; only
                // databases whose log restore returns true are mounted later.
                for (int l = 0; l < Database_collection.Length; l++)
                {
                    if (Database_collection[l] != "")
                    {
                        string line1 = "";
                        string shadowpth = "";


                        String database1 = "";

                        database1 = null;
                        database1 = Database_collection[l];


                        BackupScrDir = null;
                        BackupScrDir = Backuppath + database1 + "\\";


                        shadowpth = null;
                        shadowpth = Backuppath + database1 + "\\Log Files\\";




                        Database = null;
                        Database = database1;

                        System.Windows.Forms.Application.DoEvents();


                        String edbfile = Backuppath + "ExchBackupINI.ini";

                        writetrace("Started the Restore for the database :" + Database, 1);
                        writetrace("Started the Restore for the database in Do_EdbRestore for the database :" + Database, 2);

                        Do_EdbRestore(BackupScrDir, Database, Backuppath + "ExchBackupINI.ini");


                        writetrace("Started the Restore for the database in Do_EdbRestore for the database :" + Database, 2);

                        Boolean RestoreStatus = false;
                        RestoreStatus = Do_LogRestore(shadowpth, Database, Backuppath + "ExchBackupINI.ini");
                        if (RestoreStatus)
                        {
                            resultrestore.Add(Database_collection[l]);
                            System.Windows.Forms.Application.DoEvents();
                        }
                        writetrace("Completed the Restore for the database :" + Database, 1);
                    }
                }
                Thread.Sleep(100);
                try
                {
                    // "2" releases the wait script so diskshadow can run end restore; the loop
                    // below then reads output to the end, which returns only once diskshadow
                    // closes its output.
                    using (System.IO.StreamWriter writestatus = new System.IO.StreamWriter(VSSfilepath + "VSS_status.txt"))
                    {
                        writestatus.Write("2");
                        writestatus.Close();
                    }
                }
                catch
                { }
                do
                {
                    mountretry = "1";
                    output = p_out.ReadLine();
                    tempoutput = tempoutput + output + "\r\n";
                    if (output == null)
                    {
                        mountretry = "5";
                    }

                }
                while (mountretry != "5");
                p_out.Close();
                process.Close();

                if (System.IO.File.Exists(Backuppath + "ib-data.cab"))
                {
                    System.IO.File.Delete("IBCOMMON\\ib-data.cab");
                }

                // mount the databases at first. 
                {

                    RunspaceConfiguration rsconfig1 = RunspaceConfiguration.Create();
                    PSSnapInException snapInException1 = null;

                    PSSnapInInfo info1 = rsconfig1.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out snapInException1);
                    Runspace runSpace1 = RunspaceFactory.CreateRunspace(rsconfig1);
                    runSpace1.Open();
                    // Each restored database gets its own mount-database call; a failure only
                    // appends its name to mountfailure.txt and the loop goes on to the next one.
                    for (int k = 0; k < resultrestore.Count; k++)
                    {
                        System.Collections.ObjectModel.Collection<PSObject> PowerShellscriptoutput1 = null;
                        string CheckdatabaseMounted1 = "mount-database " + QuotePowerShellString(resultrestore[k].ToString());
                        Pipeline PowerShellpipe1 = runSpace1.CreatePipeline(CheckdatabaseMounted1);
                        try
                        {



                            PowerShellscriptoutput1 = PowerShellpipe1.Invoke();

                        }
                        catch
                        {
                            writetrace("Failed in mounting the database", 3);
                            if (PowerShellscriptoutput1 != null)
                            {
                                foreach (PSObject RetObj2 in PowerShellscriptoutput1)
                                {
                                    writetrace(RetObj2.ToString(), 2);
                                }
                            }
                            // failed to mount the database, move on to the next database.

                            using (System.IO.StreamWriter results = new System.IO.StreamWriter(Applocation + "\\IBCOMMON\\mountfailure.txt", true))
                            {
                                results.WriteLine(resultrestore[k]);
                                results.Close();
                            }
                        }

                    }

                }

                // Mounted databases are queried again; each restored name found mounted is
                // appended to mount.txt and sets failure to true. When no restored database is
                // mounted, Restorefailure.txt receives 2, and ret still becomes true because no
                // exception occurred.
                string checkmount = "Get-Mailboxdatabase  -status |  Where-Object { $_.mounted -eq $true}";
                string checkmount_ps = "Get-PublicFolderdatabase -status |  Where-Object { $_.mounted -eq $true}";
                RunspaceConfiguration rsconfig2 = RunspaceConfiguration.Create();
                PSSnapInException snapInException2 = null;

                PSSnapInInfo info2 = rsconfig2.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out snapInException2);
                Runspace runSpace2 = RunspaceFactory.CreateRunspace(rsconfig2);
                runSpace2.Open();
                Pipeline checkpipe1 = runSpace2.CreatePipeline(checkmount);
                Pipeline checkpipe_ps = runSpace2.CreatePipeline(checkmount_ps);
                Boolean failure = false;

                var PowerShellscriptoutput2 = checkpipe1.Invoke();

                foreach (PSObject RetObj1 in PowerShellscriptoutput2)
                {
                    string name = ((RetObj1.Properties["Name"]).Value).ToString();
                    if (resultrestore.Contains(name))
                    {

                        writetrace("Successfully mounted the database ::" + name, 1);

                        StreamWriter results;

                        results = new StreamWriter(Applocation + "\\IBCOMMON\\mount.txt", true);

                        results.WriteLine(name);
                        results.Close();
                        failure = true;
                    }


                }
                var PowerShellscriptoutput3 = checkpipe_ps.Invoke();
                foreach (PSObject RetObj1 in PowerShellscriptoutput3)
                {
                    string name = ((RetObj1.Properties["Name"]).Value).ToString();
                    if (resultrestore.Contains(name))
                    {
                        writetrace("Successfully mounted the database ::" + name, 1);
                        using (System.IO.StreamWriter results = new System.IO.StreamWriter(Applocation + "\\IBCOMMON\\mount.txt", true))
                        {

                            results.WriteLine(name);
                            results.Close();
                        }
                        failure = true;
                    }

                }
                if (!failure)
                {
                    if (!System.IO.File.Exists(Applocation + "\\IBCOMMON\\Restorefailure.txt"))

                    {
                        using (FileStream fs = System.IO.File.Create(Applocation + "\\IBCOMMON\\Restorefailure.txt"))
                        {
                            fs.Close();
                        }

                    }

                    using (System.IO.StreamWriter writestatus = new System.IO.StreamWriter(Applocation + "\\IBCOMMON\\Restorefailure.txt"))
                    {
                        writestatus.Write(2);
                        writestatus.Close();
                    }
                }
                ret = true;
            }
            catch (Exception e)
            {
                writetrace("Error in Do_EdbRestore : " + e.ToString(), 2);
            }

            return ret;
        }
        /// <summary>
        /// Builds the diskshadow restore script: volatile context, verbose output, load metadata
        /// from the relative IBCOMMON\ib-data.cab, begin restore, run vssdisk.cmd (which blocks
        /// until released) and end restore.
        /// </summary>
        private string createrestorescript(string Backuppath, string Scrippath)
        {
            string script = "";

            script = "set context volatile \r\n";
            script += "set verbose on \r\n";
            script += "load metadata IBCOMMON\\ib-data.cab\r\n";
            script += "begin restore\r\n";
            script += "exec IBCOMMON\\vssdisk.cmd\r\n";
            script += "end restore";
            return script;
        }


        /// <summary>
        /// Appends a backslash to the database name and INI path before the native call, ignores
        /// its result, and pauses 100 ms afterwards.
        /// </summary>
        private void Do_EdbRestore(string backuppath, string database, string inifile)
        {

            try
            {
                database += "\\";
                inifile += "\\";
                writetrace("Entered the Do_EdbRestore for Database :" + database, 2);
                RestoreEDBFile(0, backuppath, database, inifile, 1, true);
                Thread.Sleep(100);
                writetrace("Exist from the Do_EdbRestore" + database, 2);
            }
            catch (Exception e)
            {
                writetrace("Error in Do_EdbRestore : " + e.ToString(), 2);
            }
        }

        /// <summary>
        /// Appends a backslash to the database name and INI path and returns the native result; an
        /// exception is traced and gives false.
        /// </summary>
        private Boolean Do_LogRestore(string logbackuppath, string database, string inifile)
        {
            database += "\\";
            inifile += "\\";
            Boolean ret = false;

            try
            {
                writetrace("Entered the Exchange2010LogfileRestore for databae :" + database, 2);
                ret = Exchange2010LogfileRestore(logbackuppath, database, inifile, true);
                writetrace("Exist from Exchange2010LogfileRestore for database :" + database, 2);
            }
            catch (Exception e)
            {
                writetrace("Error in Do_LogRestore : " + e.ToString(), 2);
            }
            return ret;
        }
        /// <summary>
        /// Replaces the file's content with value (append false); any failure is silent.
        /// </summary>
        private void writestatusfile(string path, string value)
        {
            try
            {
                StreamWriter results = null;

                results = new StreamWriter(path, false);


                results.Write(value);
                results.Close();
            }
            catch (Exception )
            {

            }
        }

        /// <summary>
        /// Appends "MM/dd/yyyy H:mm :: text" in UTF-16 to clusterMailTrace.txt; failures are
        /// swallowed so tracing never interrupts the caller.
        /// </summary>
        private void writetraceforcluster(string tracecontent)
        {
            try
            {
                using (System.IO.StreamWriter tracewrite = new System.IO.StreamWriter(Applocation + "\\IBCOMMON\\clusterMailTrace.txt", true, System.Text.Encoding.Unicode))
                {
                    DateTime dt = DateTime.Now;
                    string date = dt.ToString("MM/dd/yyyy H:mm");

                    tracewrite.WriteLine(date + " :: " + tracecontent);
                    tracewrite.Close();
                }
            }
            catch (Exception )
            {
            }
        }
        // normal trace writer
        private void writetrace(string tracecontent, int value)
        {
            // value picks the target: 1 writes to IBWServiceLog.txt with an "Information : date
            // time : " prefix in UTF-16; 2 writes the raw text to ExchangeVSS_Trace.txt with the
            // writer's default encoding; 3 writes the prefixed text in UTF-16 to the file named by
            // SessionFile in section [ElmeRa] of IBCOMMON\IBDetails.ini. Every failure is
            // swallowed.
            try
            {
                String tracefile = "";
                string logfile = "";
                string SessionFile = "";


                StringBuilder status = new StringBuilder(255);
                if (value == 3)
                {
                    // The session file path is read into a 255-character buffer, so a longer path
                    // is truncated.
                    int ret =  GetPrivateProfileString("ElmeRa", "SessionFile","", status,  255, Applocation + "\\IBCOMMON\\IBDetails.ini");
                    SessionFile = status.ToString();
                }

                if (value == 1)
                {
                    logfile = Applocation + "\\IBCOMMON\\IBWServiceLog.txt";
                    tracecontent = "Information : " + System.DateTime.Today.ToString("MM/dd/yyyy") + " " + System.DateTime.Now.ToString("HH:mm:ss") + " : " + tracecontent;
                }
                else if (value == 2)
                    tracefile = Applocation + "\\IBCOMMON\\ExchangeVSS_Trace.txt";
                else if (value == 3)
                {
                    tracefile = SessionFile;
                    tracecontent = "Information : " + System.DateTime.Today.ToString("MM/dd/yyyy") + " " + System.DateTime.Now.ToString("HH:mm:ss") + " : " + tracecontent;
                }

                if (value == 1 || value == 3)
                {
                    if (value == 1)
                    {
                        if (!(System.IO.File.Exists(logfile)))
                        {
                            using (FileStream fs = System.IO.File.Create(logfile))
                            {
                                fs.Close();
                            }
                        }

                        using (System.IO.StreamWriter tracewrite = new System.IO.StreamWriter(logfile, true, System.Text.Encoding.Unicode))
                        {
                            tracewrite.WriteLine(tracecontent);
                            tracewrite.Close();
                        }
                    }
                    else if (value == 3)
                    {
                        if (!(System.IO.File.Exists(tracefile)))
                        {
                            using (FileStream fs = System.IO.File.Create(tracefile))
                            {
                                fs.Close();
                            }
                        }

                        using (System.IO.StreamWriter tracewrite = new System.IO.StreamWriter(tracefile, true, System.Text.Encoding.Unicode))
                        {
                            tracewrite.WriteLine(tracecontent);
                            tracewrite.Close();
                        }
                    }
                }
                else
                {

                    if (!(System.IO.File.Exists(tracefile)))
                    {
                        using (FileStream fs = System.IO.File.Create(tracefile))
                        {
                            fs.Close();
                        }
                    }


                    using (System.IO.StreamWriter tracewrite = new System.IO.StreamWriter(tracefile, true))
                    {
                        tracewrite.WriteLine(tracecontent);
                        tracewrite.Close();
                    }
                }
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// Returns "2013" when the v15 Setup key has a non-blank Services value; a missing key or
        /// value makes the lookups throw, and the catch answers "2010".
        /// </summary>
        public string GetExchangeServerVersion()
        {
            try
            {
                RegistryKey localMachine = Registry.LocalMachine;

                RegistryKey sub = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\Setup");

                string serverservice = (string)sub.GetValue("Services");

                if (serverservice.Trim().Length > 0)
                    return "2013";
                   
                return "2010";

            }
            catch (Exception )
            {
                return "2010";
            }
        }
        /// <summary>
        /// Same output as Fillexchangetreeview, but loads the snap-in named ...PowerShell.SnapIn,
        /// first runs Get-Mailboxserver in a default PowerShell and discards the result, and does
        /// not delete ExchTreeInfo.ini, so keys from earlier runs remain. Ends the process when
        /// done.
        /// </summary>
        private void Fillexchangetreeview_2013()
        {


            String allmailboxsrvstring = "";

            String mailboxsrvstring = "";

            String EDatabaseNamestring = "";

            // Filters mailbox servers whose RedundantMachines equals $Localhst as that variable
            // stands in the runspace.
            string ServerHost = "Get-MailboxServer | Where-Object { $_.RedundantMachines -eq $Localhst }";


            EDatabaseNamestring = Applocation + "\\ExchTreeInfo.ini";
            try
            {
                using (PowerShell pss = PowerShell.Create())
                {
                    pss.AddCommand("Get-Mailboxserver");
                    pss.Invoke();
                }


                RunspaceConfiguration runspaceConfiguration = RunspaceConfiguration.Create();
                PSSnapInException snapInException = null;

                PSSnapInInfo info = runspaceConfiguration.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.SnapIn", out snapInException);
                Runspace runspace = RunspaceFactory.CreateRunspace(runspaceConfiguration);
                runspace.Open();

                Pipeline pipeline = runspace.CreatePipeline();
                // Add commands to the pipeline as required.

                Command getpfdb = new Command("Get-PublicFolderdatabase");

                Command getdatabase = new Command("Get-Mailboxdatabase");


                Command getmailbox = new Command("Get-Mailbox");




                Pipeline hostpipe = runspace.CreatePipeline(ServerHost);
                Collection<PSObject> result = hostpipe.Invoke();

                // Each server passing the filter rewrites EXCHServer and EXCHANGE, so the last one
                // enumerated decides the stored values.
                foreach (PSObject serverinfo in result)
                {
                    mailboxsrvstring = serverinfo.BaseObject.ToString();
                    if (mailboxsrvstring.Length > 0)
                    {
                        WritePrivateProfileString("IBEXCHINFO", "EXCHServer", mailboxsrvstring, EDatabaseNamestring);
                        WritePrivateProfileString("IBEXCHINFO", "EXCHANGE", "1", EDatabaseNamestring);
                    }
                    else
                        WritePrivateProfileString("IBEXCHINFO", "EXCHANGE", "0", EDatabaseNamestring);
                }

                Pipeline pipe12 = runspace.CreatePipeline();
                pipe12.Commands.Add(getdatabase);

                result = pipe12.Invoke();
                foreach (PSObject dbinfo in result)
                {
                    string server = ((dbinfo.Properties["Server"]).Value).ToString();
                    string recovery = ((dbinfo.Properties["Recovery"]).Value).ToString();
                    // Recovery databases are left out; public folder databases are all listed.
                    if (recovery.ToLower() == "false")
                    {
                        // Names are put in front with '\b', so databases A then B give "B\bA\b":
                        // reverse order with a trailing separator.
                        allmailboxsrvstring = dbinfo.BaseObject.ToString() + "\b" + allmailboxsrvstring;
                    }

                }


                Pipeline pipe2 = runspace.CreatePipeline();
                pipe2.Commands.Add(getpfdb);

                result = pipe2.Invoke();
                foreach (PSObject dbinfo in result)
                {
                    string server = ((dbinfo.Properties["Server"]).Value).ToString();
                    allmailboxsrvstring = dbinfo.BaseObject.ToString() + "\b" + allmailboxsrvstring;

                }
                WritePrivateProfileString("IBEXCHINFO", "EXCHDatabaseNames", allmailboxsrvstring, EDatabaseNamestring);

            }
            catch (Exception )
            {
                WritePrivateProfileString("IBEXCHINFO", "ExExecution", "Failure", EDatabaseNamestring);

            }
            Environment.Exit(0);
        }

        /// <summary>
        /// Runs dbcmd with a -database parameter and returns "OU/Name\b" for each mailbox, such as
        /// "corp/Users/Alice\bcorp/Users/Bob\b"; on an error it returns whatever was gathered
        /// before it.
        /// </summary>
        private string GetMaibox(Runspace runSpace, string dbcmd, string database, string inifile)
        {
            string mailbox = "";
            try
            {
                Command getmailbox = new Command(dbcmd);
                getmailbox.Parameters.Add("database", database);
                Pipeline mbpipe = runSpace.CreatePipeline();
                mbpipe.Commands.Add(getmailbox);
                Collection<PSObject> result = mbpipe.Invoke();
                foreach (PSObject dbinfo in result)
                {
                    string ou = ((dbinfo.Properties["OrganizationalUnit"]).Value).ToString();
                    string mb = ((dbinfo.Properties["Name"]).Value).ToString();
                    mailbox = mailbox + ou + "/" + mb + "\b";


                }
            }
            catch (Exception ex)
            {
                writetrace("Error in GetMaibox" + ex.ToString(), 2);
            }



            return mailbox;


        }
        /// <summary>
        /// Returns an empty string for any input.
        /// </summary>
        public string getemailaddress(string servername, string mailbox)
        {
            return "";
        }
        public void BackupclusterMailbox()
        {
            try
            {
                string userName = System.Environment.UserDomainName + @"\" + System.Environment.UserName;

                // Start a local Exchange Management Shell session.
                System.Management.Automation.Runspaces.RunspaceConfiguration runspaceConfiguration = System.Management.Automation.Runspaces.RunspaceConfiguration.Create();

                System.Management.Automation.Runspaces.PSSnapInException snapInException = null;

                System.Management.Automation.PSSnapInInfo info = runspaceConfiguration.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out snapInException);

                System.Management.Automation.Runspaces.Runspace runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(runspaceConfiguration);

                string roleName = "Mailbox Import Export";

                // Open the Exchange Management Shell session.
                runspace.Open();
                string cmdstr = "New-ManagementRoleAssignment -Role " + QuotePowerShellString(roleName) + " -User " + QuotePowerShellString(userName);
                // Create a pipeline and run commands to create a new management role assignment.

                System.Management.Automation.Runspaces.Pipeline pipeline = runspace.CreatePipeline();


                System.Management.Automation.Runspaces.Pipeline pipeline1 = runspace.CreatePipeline(cmdstr);
                System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject> result1 = pipeline1.Invoke();
                foreach (System.Management.Automation.PSObject pso in result1)
                {
                }
            }
            catch (Exception e)
            {
                writetraceforcluster("Error in BackupclusterMailbox " + e.ToString());
            }
        }

        /// <summary>
        /// True when any FullAccess holder's User value contains "Domain Admins", "Administrator",
        /// "Enterprise Admins" or the current Windows user name, matched as case-sensitive
        /// substrings; false when no row matches, none is returned, or an exception occurs.
        /// </summary>
        public bool checkMailboxRights(string username, string Servername, string domainname)
        {
            bool userpresent = false;
            try
            {

                writetraceforcluster("Checking the Mailbox Permission for Username");


                string currentdomain = System.Environment.UserDomainName;



                string cmdstr = @"get-mailboxPermission -Identity " + QuotePowerShellString(username) + @"  |Where {$_.AccessRights -like '*FullAccess*'} | select User, identity,accessrights";




                DateTime dt = DateTime.Now;



                Pipeline powershellpipe = runSpace_cluster.CreatePipeline(cmdstr);
                var powershellscriptoutput = powershellpipe.Invoke();
                if (powershellscriptoutput.Count > 0)
                {
                    foreach (PSObject userobject in powershellscriptoutput)
                    {
                        var curname = ((userobject.Properties["User"]).Value).ToString();



                        writetraceforcluster("Checking the Mailbox Permission for Username ::  " + curname);

                        if (
                            curname.Contains("Domain Admins") || curname.Contains("Administrator") ||
                               curname.Contains(Environment.UserName) || curname.Contains("Enterprise Admins")
                           )
                        {
                            writetraceforcluster("Mailbox Permission Granted :: " + curname);
                            userpresent = true;
                            break;

                        }

                    }
                }
                powershellscriptoutput.Clear();
                powershellpipe.Dispose();
                return userpresent;

            }
            catch (Exception e)
            {
                writetraceforcluster("Error in checkMailboxRights " + e.ToString());
                return userpresent;
            }
        }
        /// <summary>
        /// Turns an export path into a path relative to tempbackuppath: with tempbackuppath
        /// "//HOST//D$/Bk/" (14 characters), "//HOST//D$/Bk/corp/Alice.pst" gives
        /// "\corp\Alice.pst". A path not longer than the prefix gives "\".
        /// </summary>
        public string getpath(string path)
        {
            String output = "";
            try
            {
                if (path.Length > tempbackuppath.Length)
                {
                    output = path.Substring(tempbackuppath.Length);


                }
                output = output.Replace('/', '\\');
                if (!output.StartsWith("\\"))
                {
                    output = "\\" + output;
                }

            }
            catch (Exception e)
            {
                writetraceforcluster("Exception in getpath ::" + e.ToString());
            }
            return output;
        }
        /// <summary>
        /// Appends "status\busername\b\relative path" to brickstats.txt, for example
        /// "success\bcorp.local/Users/Alice\b\corp.local\Users\Alice.pst".
        /// </summary>
        public void successstate(string username, string status, string path)
        {
            try
            {
                StreamWriter results = new StreamWriter(Applocation + "\\IBCOMMON\\brickstats.txt", true);
                if (results != null)
                {
                    results.WriteLine(status + "\b" + username + "\b" + getpath(path));
                    results.Close();
                }
            }
            catch (Exception e)
            {
                writetraceforcluster("Error in successstate::" + e.ToString());
            }
        }
        /// <summary>
        /// Adds one mailbox's byte size to MailBoxSizeList and AllMailBoxSizes and counts each
        /// statistics row in TotalFileCount. A repeated username makes Dictionary.Add throw after
        /// the count is raised but before the size is added; the error is traced.
        /// </summary>
        public void GetTotalMailboxSize(string username)
        {
            try
            {
                if (Checkforclustercancel())
                {
                    return;
                }

                writetraceforcluster("GetTotalMailboxSize started " + username);

                string cmdstr = @"Get-MailboxStatistics -Identity " + QuotePowerShellString(username);
                writetraceforcluster("Cluster cmdlets " + cmdstr);

                Pipeline powershellpipe = runSpace_cluster.CreatePipeline(cmdstr);
                var powershellscriptoutput = powershellpipe.Invoke();

                if (powershellscriptoutput.Count > 0)
                {
                    foreach (PSObject sample_item in powershellscriptoutput)
                    {
                        TotalFileCount++;
                        var fsize = ((sample_item.Properties["TotalItemSize"]).Value).ToString();
                        // Strips everything through '(', all commas, and lower-case letters before
                        // ')': "1.2 GB (1,234,567 bytes)" becomes "1234567 ", and Convert.ToInt64
                        // accepts the trailing space, giving 1234567.
                        string cleansed = Regex.Replace(fsize, @"(.*\()|,|[a-z]*\)", "");
                        MailBoxSizeList.Add(username, Convert.ToInt64(cleansed));
                        AllMailBoxSizes += Convert.ToInt64(cleansed);
                    }
                    powershellscriptoutput.Clear();
                }
                powershellpipe.Dispose();
            }
            catch (Exception e)
            {
                writetraceforcluster("Error in GetTotalMailboxSize " + e.ToString());
            }
        }


        /// <summary>
        /// Exports one mailbox to a PST with New-MailboxExportRequest, polls its statistics once a
        /// second, writes overall progress across all mailboxes to ExchBrickBackupProgress.txt,
        /// records the result in brickstats.txt and removes the request once it has finished. When
        /// a cancel is already set, it only removes this mailbox's in-progress and queued export
        /// requests.
        /// </summary>
        public void BackupReplicationMailbox(string username, string Servername, string Backuppath)
        {
            try
            {
                if (Checkforclustercancel())
                {
                    removeAllInProgressMailbox(username);
                    removeAllQueuedMailbox(username);
                }
                else
                {
                    writetraceforcluster("Started the cluster mailbox backup operation " + username);

                    DateTime dt = DateTime.Now;
                    string uniqueName = "ID" + dt.Ticks;
                    string cmdstr = "New-MailboxExportRequest -Mailbox " + QuotePowerShellString(username) + " -Name " + uniqueName + " -FilePath " + QuotePowerShellString(Backuppath) + " -baditemlimit 200 -AcceptLargeDataLoss";
                    writetraceforcluster("Cluster cmdlets " + cmdstr);
                    Pipeline PowerShellpipe = runSpace_cluster.CreatePipeline(cmdstr);
                    var PowerShellscriptoutput = PowerShellpipe.Invoke();
                    // check for pipe start status
                    if (PowerShellscriptoutput.Count > 0)
                    {
                        bool curstatus = false;
                        long totalbytes = 0;
                        // Polling ends on cancel (the request is removed), on empty statistics, or
                        // when a row reports Completed or Failed.
                        while (true)
                        {
                            if (Checkforclustercancel())
                            {
                                removeclustermailbox(username + "\\" + uniqueName);
                                break;
                            }
                            System.Threading.Thread.Sleep(10);
                            System.Windows.Forms.Application.DoEvents();
                            cmdstr = "Get-MailboxExportRequest -Name " + uniqueName + " | Get-MailboxExportRequestStatistics -IncludeReport";
                            Pipeline powershellpipe = runSpace_cluster.CreatePipeline(cmdstr);
                            var powershellscriptoutput = powershellpipe.Invoke();

                            if (powershellscriptoutput.Count > 0)
                            {
                                foreach (PSObject sample_item in powershellscriptoutput)
                                {
                                    var PercentComplete = ((sample_item.Properties["PercentComplete"]).Value).ToString();
                                    // Overall percent: with sizes 100 and 300 bytes
                                    // (AllMailBoxSizes 400), the first finished (tempBytes 100)
                                    // and the second at 50%, transferred = 50 × 300 / 100 = 150,
                                    // TotalTransferedBytes = 250, test = 62.5, and Convert.ToInt64
                                    // rounds half to even, giving 62.
                                    if (AllMailBoxSizes > 0 && MailBoxSizeList.Count > 0)
                                    {
                                        if (MailBoxSizeList.TryGetValue(username, out totalbytes))
                                        {
                                            Int64 transferred = Convert.ToInt64(PercentComplete) * totalbytes / 100;
                                            TotalTransferedBytes = tempBytes + transferred;
                                            double test = ((double)TotalTransferedBytes / AllMailBoxSizes) * 100;
                                            var Database = ((sample_item.Properties["SourceDatabase"])?.Value)?.ToString();
                                            Int64 inttest = Convert.ToInt64(test);
                                            string writepercentage = inttest.ToString();
                                            Int64 tinfosize = AllMailBoxSizes;
                                            Int64 completetransfersize = TotalTransferedBytes;
                                            Int64 fileCnt = fileCount;
                                            Int64 remainingObj = TotalFileCount - fileCnt;

                                            // Line layout: database|overall percent|total
                                            // bytes|transferred bytes|completed count|remaining
                                            // count.
                                            string progressString = string.Format("{0}|{1}|{2}|{3}|{4}|{5}", Database, writepercentage, tinfosize, completetransfersize, fileCnt, remainingObj);
                                            System.IO.File.WriteAllText(Applocation + "\\IBCOMMON\\ExchBrickBackupProgress.txt", progressString);
                                            writetraceforcluster("Mailbox backup :: ProgressString :: " + progressString);
                                        }
                                    }
                                    // totalbytes holds this mailbox's size only when the progress
                                    // branch above ran, so with no sizes known tempBytes does not
                                    // grow at the end states.
                                    var status = (sample_item.Properties["Status"]).Value.ToString();
                                    writetraceforcluster("Mailbox backup :: ProgressStatus :: " + status);
                                    if (status.Contains("Completed"))
                                    {
                                        fileCount++;
                                        tempBytes += totalbytes;
                                        writetraceforcluster("Finished the cluster mailbox backup operation " + username);
                                        successstate(username, "success", Backuppath);

                                        curstatus = true;
                                        break;
                                    }
                                    else if (status.Contains("Failed"))
                                    {
                                        tempBytes += totalbytes;
                                        writetraceforcluster("Cluster mailbox backup operation Failed" + username);
                                        successstate(username, "failure", Backuppath);

                                        curstatus = true;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                break;
                            }
                            if (curstatus)
                            {
                                powershellpipe.Dispose();
                                break;
                            }
                            System.Threading.Thread.Sleep(1000);
                        }
                        // The finished request is removed so it does not stay in the server's
                        // request list; after a cancel it was already removed inside the loop.
                        if (curstatus)
                        {
                            removeclustermailbox(username + "\\" + uniqueName);
                        }
                        PowerShellscriptoutput.Clear();
                    }
                    else
                    {
                        // An empty result from New-MailboxExportRequest counts as a failure for
                        // this mailbox in brickstats.txt.
                        string error_message = "Failed to Communicate with the Mailbox database";
                        successstate(username, "failure", Backuppath);
                        writetraceforcluster(error_message);
                    }
                    PowerShellpipe.Dispose();
                }
            }
            catch (Exception e)
            {
                writetraceforcluster("Error in BackupReplicationMailbox " + e.ToString());
            }


        }


        /// <summary>
        /// getemailaddress returns "", so this method returns straight away.
        /// </summary>
        public void BackpMailbox(string servername, string mailbox, string backuppath)
        {
            try
            {
                string emailaddress = getemailaddress("exchange-host.example", "Administrator");
                if (emailaddress == "")
                {
                    return;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds ExchTreeInfo.ini with every mailbox server, and for each non-recovery mailbox
        /// database a per-server section mapping the database name to its "OU/Name\b" mailbox list
        /// plus an Exchdatabase key listing those databases; under IBEXCHINFO a key named after the
        /// last server holds all the database names. Any failure writes ExExecution=Failure. Unlike
        /// the other list builders, it does not end the process.
        /// </summary>
        public void FillMailboxfortree()
        {
            string allmailboxsrvstring = "";

            string mailboxsrvstring = "";


            string EDatabaseNamestring = "";

            string transportsrvstring = "Get-MailboxServer";

            EDatabaseNamestring = Applocation + "\\ExchTreeInfo.ini";
            if (System.IO.File.Exists(EDatabaseNamestring))
            {
                System.IO.File.Delete(EDatabaseNamestring);
            }
            string servername = "";
            string mailboxservers = "";
            try
            {
                RunspaceConfiguration runspaceConfiguration = RunspaceConfiguration.Create();
                PSSnapInException snapInException = null;

                PSSnapInInfo info = runspaceConfiguration.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out snapInException);
                Runspace runspace = RunspaceFactory.CreateRunspace(runspaceConfiguration);
                runspace.Open();

                Pipeline pipeline = runspace.CreatePipeline();
                //Add commands to the pipeline as required.

                Command getpfdb = new Command("Get-PublicFolderdatabase");

                Command getdatabase = new Command("Get-Mailboxdatabase");

                Command getmailbox = new Command("Get-Mailbox");




                Pipeline transportpipe = runspace.CreatePipeline(transportsrvstring);
                Collection<PSObject> result = transportpipe.Invoke();

                foreach (PSObject serverinfo in result)
                {
                    mailboxsrvstring = serverinfo.BaseObject.ToString();
                    servername = mailboxsrvstring;

                    if (mailboxsrvstring.Length > 0)
                    {
                        // Servers are joined with character code 8, as in "EX1<8>EX2<8>"; when the
                        // joined text is longer than three characters it replaces the single
                        // EXCHServer value written in the loop.
                        mailboxservers = mailboxservers + mailboxsrvstring + (char)8;
                        WritePrivateProfileString("IBEXCHINFO", "EXCHServer", mailboxsrvstring, EDatabaseNamestring);
                        WritePrivateProfileString("IBEXCHINFO", "EXCHANGE", "1", EDatabaseNamestring);
                    }
                    else
                        WritePrivateProfileString("IBEXCHINFO", "EXCHANGE", "0", EDatabaseNamestring);


                }

                if (mailboxservers.Length > 3)

                    WritePrivateProfileString("IBEXCHINFO", "EXCHServer", mailboxservers, EDatabaseNamestring);



                Pipeline pipe12 = runspace.CreatePipeline();
                pipe12.Commands.Add(getdatabase);
                result = pipe12.Invoke();
                foreach (PSObject dbinfo in result)
                {
                    string tempserver = ((dbinfo.Properties["Server"]).Value).ToString();
                    string recovery = ((dbinfo.Properties["Recovery"]).Value).ToString();
                    if (recovery.ToLower() == "false")
                    {
                        string getmailboxcmd = "Get-Mailbox";
                        string mailboxstring = GetMaibox(runspace, getmailboxcmd, dbinfo.BaseObject.ToString(), EDatabaseNamestring);
                        allmailboxsrvstring = dbinfo.BaseObject.ToString() + "\b" + allmailboxsrvstring;

                        // Read, append, write: Exchdatabase becomes existing text + "\b" +
                        // database, so the first database gives "\bDB01"; only up to the buffer's
                        // 10240 characters of the existing list are read back.
                        StringBuilder chk = new StringBuilder(10240);

                        GetPrivateProfileString(tempserver, "Exchdatabase", "", chk, chk.Capacity, EDatabaseNamestring);
                        string chk1 = chk.ToString() + "\b" + dbinfo.BaseObject.ToString();

                        WritePrivateProfileString(tempserver, dbinfo.BaseObject.ToString(), mailboxstring, EDatabaseNamestring);
                        WritePrivateProfileString(tempserver, "Exchdatabase", chk1, EDatabaseNamestring);


                    }


                }
                Pipeline pipe22 = runspace.CreatePipeline();
                pipe22.Commands.Add(getpfdb);
                result = pipe22.Invoke();
                foreach (PSObject dbinfo in result)
                {
                    string tempserver = ((dbinfo.Properties["Server"]).Value).ToString();
                    // A public folder database is listed only when its Server equals
                    // mailboxsrvstring, the last server enumerated above.
                    if (tempserver == mailboxsrvstring)
                    {
                        allmailboxsrvstring = dbinfo.BaseObject.ToString() + "\b" + allmailboxsrvstring;
                    }

                }

                // The key name is the last server enumerated; its value is the reverse-ordered,
                // '\b'-terminated database list.
                WritePrivateProfileString("IBEXCHINFO", servername, allmailboxsrvstring, EDatabaseNamestring);
            }
            catch (Exception )
            {
                WritePrivateProfileString("IBEXCHINFO", "ExExecution", "Failure", EDatabaseNamestring);

            }

        }



        /// <summary>
        /// Deletes and rebuilds ExchTreeInfo.ini with the mailbox server that passes the $Localhst
        /// filter and a '\b'-separated list of non-recovery mailbox databases and all public folder
        /// databases, writing ExExecution=Failure if any cmdlet fails, then ends the process.
        /// </summary>
        private void Fillexchangetreeview()
        {
            try
            {

                String allmailboxsrvstring = "";

                String mailboxsrvstring = "";

                String EDatabaseNamestring = "";

                string ServerHost = "Get-MailboxServer | Where-Object { $_.RedundantMachines -eq $Localhst }";

                EDatabaseNamestring = Applocation + "\\ExchTreeInfo.ini";

                if (System.IO.File.Exists(EDatabaseNamestring))
                {
                    System.IO.File.Delete(EDatabaseNamestring);
                }

                try
                {
                    RunspaceConfiguration runspaceConfiguration = RunspaceConfiguration.Create();
                    PSSnapInException snapInException = null;

                    PSSnapInInfo info = runspaceConfiguration.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out snapInException);
                    Runspace runspace = RunspaceFactory.CreateRunspace(runspaceConfiguration);
                    runspace.Open();

                    Pipeline pipeline = runspace.CreatePipeline();
                    // Add commands to the pipeline as required.

                    Command getpfdb = new Command("Get-PublicFolderdatabase");

                    Command getdatabase = new Command("Get-Mailboxdatabase");

                    Command getmailbox = new Command("Get-Mailbox");




                    Pipeline hostpipe = runspace.CreatePipeline(ServerHost);
                    Collection<PSObject> result = hostpipe.Invoke();

                    foreach (PSObject serverinfo in result)
                    {
                        mailboxsrvstring = serverinfo.BaseObject.ToString();
                        if (mailboxsrvstring.Length > 0)
                        {
                            WritePrivateProfileString("IBEXCHINFO", "EXCHServer", mailboxsrvstring, EDatabaseNamestring);
                            WritePrivateProfileString("IBEXCHINFO", "EXCHANGE", "1", EDatabaseNamestring);
                        }
                        else
                            WritePrivateProfileString("IBEXCHINFO", "EXCHANGE", "0", EDatabaseNamestring);
                    }

                    Pipeline pipe12 = runspace.CreatePipeline();
                    pipe12.Commands.Add(getdatabase);

                    result = pipe12.Invoke();
                    foreach (PSObject dbinfo in result)
                    {
                        string server = ((dbinfo.Properties["Server"]).Value).ToString();
                        string recovery = ((dbinfo.Properties["Recovery"]).Value).ToString();
                        if (recovery.ToLower() == "false")
                        {
                            allmailboxsrvstring = dbinfo.BaseObject.ToString() + "\b" + allmailboxsrvstring;
                        }

                    }

                    Pipeline getpfdbPipeline = runspace.CreatePipeline();
                    getpfdbPipeline.Commands.Add(getpfdb);
                    result = getpfdbPipeline.Invoke();
                    foreach (PSObject dbinfo in result)
                    {
                        string server = ((dbinfo.Properties["Server"]).Value).ToString();
                        allmailboxsrvstring = dbinfo.BaseObject.ToString() + "\b" + allmailboxsrvstring;
                    }
                    WritePrivateProfileString("IBEXCHINFO", "EXCHDatabaseNames", allmailboxsrvstring, EDatabaseNamestring);

                }
                catch (Exception )
                {
                    WritePrivateProfileString("IBEXCHINFO", "ExExecution", "Failure", EDatabaseNamestring);
                }

                Environment.Exit(0);

            }
            catch (Exception e)
            {
                writetrace("Error in Fillexchangetreeview" + e.ToString(), 2);
            }
        }

        /// <summary>
        /// Prepares a database backup: empties and recreates the backup folder, removes leftover
        /// trace and script files, records server, database GUID, file and log paths in
        /// ExchBackupINI.ini, fills datainfo and volumes, then runs exchange_database. Backup_path
        /// is joined directly with "ExchBackupINI.ini", so it must end with a path separator.
        /// </summary>
        public void ExchangeDatabaseBackup(string file_path, string Backup_path)
        {
            try
            {
                try
                {
                    if (System.IO.Directory.Exists(Backup_path))
                    {
                        // Recursive delete: whatever an earlier backup left in this folder is
                        // removed before the new run.
                        System.IO.Directory.Delete(Backup_path, true);
                    }
                    if (System.IO.File.Exists(Applocation + "\\IBCOMMON\\ExchangeVSS_Trace.txt"))
                    {
                        System.IO.File.Delete(Applocation + "\\IBCOMMON\\ExchangeVSS_Trace.txt");
                    }

                }
                catch (Exception )
                {
                    writetrace("Unable to delelte the folder backup folder", 1);
                }
                try
                {
                    if (!(System.IO.Directory.Exists(Backup_path)))
                        System.IO.Directory.CreateDirectory(Backup_path);
                }
                catch (Exception )
                {
                    writetrace("Unable to create the folder backup folder", 1);
                }
                deletefiles();
                string disk_exposures = "";
                string disk_root = "";
                string shadowname1 = "Microsoft Information Store";
                string strServerName = "";
                string Server_version = "";
                string Evssname = "";
                string database = "";
                string SPeriod = "";
                string getboject = "";
                object o = new object();
                string disk_execute = "";
                string VSSfilepath = "";
                VSSfilepath = Applocation + "\\IBCOMMON\\";

                string Inifilepath = "";
                Inifilepath = Backup_path;

                string cparam = "";





                RunspaceConfiguration rsconfig = RunspaceConfiguration.Create();
                PSSnapInException snapInException = null;
                PSSnapInInfo info = rsconfig.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out snapInException);
                using (Runspace runSpace = RunspaceFactory.CreateRunspace(rsconfig))
                {


                    runSpace.Open();


                    Pipeline PowerShellpipe = runSpace.CreatePipeline();
                    Command PowerShellGetCmds_PF = new Command("Get-PublicFolderdatabase");


                    Command PowerShellGetCmds = new Command("Get-Mailboxdatabase");
                    Pipeline PowerShellpipe_volume = runSpace.CreatePipeline();
                    PowerShellpipe_volume.Commands.Add(PowerShellGetCmds);



                    Pipeline PowerShellpipe_PF = runSpace.CreatePipeline();
                    PowerShellpipe_PF.Commands.Add(PowerShellGetCmds_PF);

                    Pipeline pipeline_exchange2013serverlist = runSpace.CreatePipeline();
                    Command getexchangelist = new Command("Get-MailboxServer");
                    pipeline_exchange2013serverlist.Commands.Add(getexchangelist);
                    Collection<PSObject> result_exchange2013serverlist = pipeline_exchange2013serverlist.Invoke();

                    // Each server object is piped on its own into Where-Object with
                    // $_.RedundantMachines -eq $Localhst; each one that passes writes SAName and
                    // VSSBackup=True, so the last match wins and strServerName names the INI
                    // section that receives NODB below (empty when none matched).
                    foreach (PSObject item in result_exchange2013serverlist)
                    {

                        Pipeline findexchange2013host = runSpace.CreatePipeline();
                        Command findhost = new Command("Where-Object");
                        findhost.Parameters.Add("FilterScript", ScriptBlock.Create("$_.RedundantMachines -eq $Localhst"));
                        findexchange2013host.Commands.Add(findhost);
                        findexchange2013host.Input.Write(item);
                        findexchange2013host.Input.Close();
                        Collection<PSObject> res = findexchange2013host.Invoke();

                        foreach (PSObject target in res)
                        {
                            strServerName = target.BaseObject.ToString();
                            WritePrivateProfileString("Microsoft Exchange Server", "SAName", strServerName, Inifilepath + "ExchBackupINI.ini");
                            WritePrivateProfileString("Microsoft Exchange Server", "VSSBackup", "True", Inifilepath + "ExchBackupINI.ini");
                        }
                    }

                    int lp = 1;
                    int i_pf = 1;
                    string url = "";
                    string logpath = "";
                    string edbpath = "";
                    string prefix = "";
                    var retobj = PowerShellpipe_volume.Invoke();

                    // get the log and volume infor

                    string chkfilepath = "";
                    string checkdatabase_name = "";
                    string checkfile_path = "";
                    string lastdatabase = "";


                    foreach (PSObject RetObj in retobj)
                    {

                        logprefix = ((RetObj.Properties["LogFilePrefix"]).Value).ToString();
                        logpath = ((RetObj.Properties["LogFolderPath"]).Value).ToString();
                        database = ((RetObj.Properties["Name"]).Value).ToString();
                        url = ((RetObj.Properties["GUID"]).Value).ToString();
                        edbpath = ((RetObj.Properties["EdbFilePath"]).Value).ToString();
                        // NODB is rewritten every pass with the running count lp, starting at 1,
                        // so after both loops it holds the number of databases listed, mailbox and
                        // public folder together.
                        WritePrivateProfileString(strServerName, "NODB", lp.ToString(), Inifilepath + "ExchBackupINI.ini");
                        WritePrivateProfileString(database, database + "->Guid", url, Inifilepath + "ExchBackupINI.ini");
                        WritePrivateProfileString(database, database + "->Database File Path", edbpath, Inifilepath + "ExchBackupINI.ini");
                        WritePrivateProfileString(database, database + "->Database LogFolder Path", logpath + "\\", Inifilepath + "ExchBackupINI.ini");

                        lp += 1;
                        string ret = "";
                        logprefix = ((RetObj.Properties["LogFilePrefix"]).Value).ToString();
                        // A database name seen twice makes Hashtable.Add throw; the outer catch
                        // traces it and the backup does not start.
                        datainfo.Add(database, edbpath + (char)8 + logpath + (char)8 + logprefix);

                        checkdatabase_name = database;
                        checkfile_path = logpath;
                        lastdatabase = database;

                        // The first two characters become the volume, for example "d:\DB\x.edb"
                        // gives "D:".
                        if (!volumes.Contains(edbpath.Substring(0, 2).ToUpper()))
                        {
                            volumes.Add(edbpath.Substring(0, 2).ToUpper());
                        }
                        if (!volumes.Contains(logpath.Substring(0, 2).ToUpper()))
                        {
                            volumes.Add(logpath.Substring(0, 2).ToUpper());
                        }


                    }


                    var retobj_PF = PowerShellpipe_PF.Invoke();
                    foreach (PSObject RetObj in retobj_PF)
                    {

                        logpath = ((RetObj.Properties["LogFolderPath"]).Value).ToString();
                        database = ((RetObj.Properties["Name"]).Value).ToString();
                        url = ((RetObj.Properties["GUID"]).Value).ToString();
                        edbpath = ((RetObj.Properties["EdbFilePath"]).Value).ToString();
                        WritePrivateProfileString(strServerName, "NODB", lp.ToString(), Inifilepath + "ExchBackupINI.ini");
                        WritePrivateProfileString(database, database + "->Guid", url, Inifilepath + "ExchBackupINI.ini");
                        WritePrivateProfileString(database, database + "->Database File Path", edbpath, Inifilepath + "ExchBackupINI.ini");
                        WritePrivateProfileString(database, database + "->Database LogFolder Path", logpath + "\\", Inifilepath + "ExchBackupINI.ini");
                        lp += 1;
                        string ret = "";
                        logprefix = ((RetObj.Properties["LogFilePrefix"]).Value).ToString();

                        datainfo.Add(database, edbpath + (char)8 + logpath + (char)8 + logprefix);

                        checkdatabase_name = database;
                        checkfile_path = logpath;
                        lastdatabase = database;
                        if (!volumes.Contains(edbpath.Substring(0, 2).ToUpper()))
                        {
                            volumes.Add(edbpath.Substring(0, 2).ToUpper());
                        }
                        if (!volumes.Contains(logpath.Substring(0, 2).ToUpper()))
                        {
                            volumes.Add(logpath.Substring(0, 2).ToUpper());
                        }

                    }

                    if (!Checkforcancel())
                    {
                        Boolean status = false;

                        // Status.txt is set to "1" before and again after exchange_database runs.
                        writestatusfile(Inifilepath + "\\Status.txt", "1");

                        status = exchange_database(file_path, Backup_path, Applocation + "\\IBCOMMON\\");


                        writestatusfile(Inifilepath + "\\Status.txt", "1");

                    }

                }
            }
            catch (Exception e)
            {
                writetrace("Error in ExchangeDatabaseBackup" + e.ToString(), 2);
            }
        }
        /// <summary>
        /// Builds one "delete shadows exposed X:" line per letter in arr_Exposedisk.
        /// </summary>
        private string CreateEndShadowScript(string diskdrive)
        {
            string expose = "";
            try
            {
                for (int i = 0; i < arr_Exposedisk.Count; i++)
                {
                    expose = expose + "delete shadows exposed " + arr_Exposedisk[i].ToString() + "\r\n";
                }
            }
            catch (Exception e)
            {
                writetrace("Error in CreateEndShadowScript" + e.ToString(), 2);
            }
            return expose;
        }
        /// <summary>
        /// Picks the first free drive letter from C to Y. Candidates are stored as character codes
        /// in text ("67" for C up to "89" for Y) and each existing drive's code is removed, so with
        /// drives C and D present the first left is "69", returned as "E:" and added to
        /// arr_Exposedisk. With no free letter, fulldrive[0] throws, the error is traced and ":" is
        /// returned.
        /// </summary>
        private string GetDiskExposerure()
        {
            string updatedisk = "";
            try
            {
                ArrayList fulldrive = new ArrayList();
                for (int i = 'C'; i < 'Z'; i++)
                {
                    fulldrive.Add(i.ToString());
                }
                Boolean found = false;

                DriveInfo[] allDrives = DriveInfo.GetDrives();
                foreach (DriveInfo d in allDrives)
                {
                    string dname = d.ToString();
                    char ch = dname[0];
                    int intch = Convert.ToInt32(ch);

                    found = fulldrive.Contains(intch.ToString());

                    if (found)
                        fulldrive.Remove(intch.ToString());
                }
                updatedisk = char.ConvertFromUtf32(Convert.ToInt32(fulldrive[0]));
                arr_Exposedisk.Add(updatedisk + ":");
            }
            catch (Exception e)
            {
                writetrace("Error in GetDiskExposerure" + e.ToString(), 2);
            }
            return updatedisk + ":";
        }

        // snapshot code src
        private string CreateDiskShadowScript(string backuppath, string VolshadLet, string scrippath)
        {
            // Builds the backup script: verbose output, volatile context, metadata to <app
            // drive>\IBVSS\ib-data.cab, one writer verify/exclude line per writer, begin backup,
            // "Add volume D: alias shadow_D" per entry in volumes, create, run vssdisk.cmd (which
            // waits on VSS_status.txt), end backup. With Applocation "C:\Tools\App" the data
            // folder is "C:\IBVSS". The folder, vssdisk.cmd and vss_wait.vbs are written as side
            // effects.
            string script = "";
            try
            {
                script = "set verbose on \r\n";
                script += "set context volatile \r\n";
                string datadisk = "";
                datadisk = Applocation.ToString().Substring(0, 3) + "IBVSS";
                script = script + "set metadata " + datadisk + "\\ib-data.cab\r\n";

                script = script + GetWriters() + "\r\n";

                script = script + "begin backup \r\n";
                for (int i = 0; i < volumes.Count; i++)
                {
                    script = script + "Add volume " + volumes[i].ToString() + " alias shadow_" + volumes[i].ToString().Substring(0, 1) + "\r\n";
                }
                script += "create\r\n";

                Directory.CreateDirectory(datadisk);
                StreamWriter writestatus = new StreamWriter(datadisk + "\\vssdisk.cmd");
                writestatus.Write("START /Wait wscript \"" + scrippath + "vss_wait.vbs\"");
                writestatus.Close();

                Create_waitscript(scrippath);
                script = script + "exec  " + datadisk + "\\vssdisk.cmd\r\n";
                script += "end backup";
            }
            catch (Exception e)
            {
                writetrace("Error in CreateDiskShadowScript" + e.ToString(), 2);
            }
            return script;
        }
        /// <summary>
        /// Writes vss_wait.vbs: every 5 seconds it reads VSS_status.txt to the end and exits its
        /// loop once the last line read is "2". An empty file leaves the previous line value in
        /// place, so the script keeps waiting.
        /// </summary>
        private void Create_waitscript(string scrippath)
        {
            try
            {
                string script = "";
                script = "Const HIDDEN_WINDOW = 0\r\n";
                script += "Set objFSO = CreateObject(\"Scripting.FileSystemObject\")\r\n";
                script += "Const ForReading = 1\r\n";
                script += "strNextLine = \"1\"\r\n";
                script += "Do While strNextLine <> \"2\"\r\n";
                script += "WScript.Sleep(5000)\r\n";

                script += "Set objFile = objFSO.OpenTextFile(\"" + scrippath + "VSS_status.txt\", ForReading)\r\n";
                script += "i = 0\r\n";
                script += "Do Until objFile.AtEndOfStream\r\n";
                script += "strNextLine = objFile.Readline\r\n";
                script += "If strNextLine <> \"\"Then\r\n";
                script += "End If\r\n";
                script += "i = i + 1\r\n";
                script += "Loop\r\n";
                script += "objFile.Close\r\n";



                script += "Loop";
                using (System.IO.StreamWriter writestatus = new System.IO.StreamWriter(scrippath + "vss_wait.vbs"))
                {
                    writestatus.Write(script);
                    writestatus.Close();
                }

            }
            catch (Exception e)
            {
                writetrace("Error in Create_waitscript" + e.ToString(), 2);
            }


        }
        /// <summary>
        /// Runs "vssadmin list writers" and emits "writer verify &lt;id&gt;" for the Exchange
        /// writer and "writer exclude &lt;id&gt;" for every other writer, so the shadow set covers
        /// only that writer. The id is taken from the line after each "Writer name:" line, starting
        /// four characters past the "Writer Id:" label length, which expects a fixed layout of that
        /// output.
        /// </summary>
        private string GetWriters()
        {
            string writescript = "";
            try
            {
                string output = "";
                string writername = "Writer Id:";
                string instance = "Writer name:";

                ProcessStartInfo startInfo = new ProcessStartInfo(Environment.SystemDirectory + @"\vssadmin.exe", "list writers");
                startInfo.UseShellExecute = false;
                startInfo.ErrorDialog = false;
                startInfo.CreateNoWindow = true;

                startInfo.RedirectStandardOutput = true;
                Process process = System.Diagnostics.Process.Start(startInfo);
                System.IO.StreamReader p_out = process.StandardOutput;
                string strOutput = p_out.ReadToEnd();
                p_out.Close();
                process.Close();

                string[] lines;
                lines = System.Text.RegularExpressions.Regex.Split(strOutput, "\r\n");
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].Contains(instance))
                    {
                        if (lines[i].Substring(instance.Length + 2).Contains("Microsoft Exchange Writer"))
                        {
                            output = output + "writer verify " + lines[i + 1].Substring(writername.Length + 4) + "\r\n";
                        }
                        else
                        {
                            output = output + "writer exclude " + lines[i + 1].Substring(writername.Length + 4) + "\r\n";
                        }
                    }
                }
                writescript = output;


            }
            catch (Exception e)
            {
                writetrace("Error in GetWriters" + e.ToString(), 2);
            }
            return writescript;
        }


        /// <summary>
        /// Collects the names of mounted mailbox and public folder databases into mountdb,
        /// appending to whatever it already holds; errors are traced, and it returns true in every
        /// case.
        /// </summary>
        public Boolean mount_databases()
        {
            string CheckdatabaseMounted = "Get-Mailboxdatabase  -status |  Where-Object { $_.mounted -eq $true}";
            string CheckdatabaseMounted_PF = "Get-PublicFolderdatabase -status |  Where-Object { $_.mounted -eq $true}";

            try
            {
                RunspaceConfiguration rsconfig = RunspaceConfiguration.Create();
                PSSnapInException snapInException = null;
                PSSnapInInfo info = rsconfig.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out snapInException);
                Runspace runSpace = RunspaceFactory.CreateRunspace(rsconfig);
                runSpace.Open();
                Pipeline PowerShellpipe = runSpace.CreatePipeline(CheckdatabaseMounted);

                Pipeline PowerShellpipe_PF = runSpace.CreatePipeline(CheckdatabaseMounted_PF);

                var PowerShellscriptoutput = PowerShellpipe.Invoke();

                foreach (PSObject RetObj in PowerShellscriptoutput)
                {
                    string name = ((RetObj.Properties["Name"]).Value).ToString();
                    mountdb.Add(name);
                }
                var PowerShellscriptoutput_PF = PowerShellpipe_PF.Invoke();
                foreach (PSObject RetObj in PowerShellscriptoutput_PF)
                {
                    string name = ((RetObj.Properties["Name"]).Value).ToString();
                    mountdb.Add(name);

                }
            }
            catch (Exception e)
            {
                writetrace("Error in Mount_database" + e.ToString(), 2);

            }
            return true;
        }

        // left-pad the number with zeros to eight digits
        private string inserttohex(string strNum)
        {
            // "1A3" becomes "000001A3"; input longer than eight characters makes Substring throw,
            // and "" is returned.
            string pre_addr = "00000000";
            String post_addr;
            try
            {
                pre_addr = pre_addr.Substring(0, pre_addr.Length - strNum.Length);
                pre_addr += strNum;
                post_addr = pre_addr;
            }
            catch (Exception )
            {
                post_addr = "";
            }
            return post_addr;

        }

        /// <summary>
        /// Copies the checkpoint file into "&lt;backup&gt;\Log Files\&lt;prefix&gt;.chk" and
        /// records its name under [BKP INFO OF-&gt;&lt;database&gt;] CHKFILEPATH in
        /// ExchBackupINI.ini; missing files and errors are skipped without a trace.
        /// </summary>
        private void ChkfileBackup(string Backuppath, string chkfilepath, string database, string prefix, string inelmera)
        {
            try
            {
                if (Filexists(chkfilepath))
                {
                    CopyFile(chkfilepath, Backuppath + "\\Log Files\\" + prefix, true);
                    WritePrivateProfileString("BKP INFO OF->" + database, "CHKFILEPATH", prefix, inelmera + "\\ExchBackupINI.ini");
                }
            }
            catch (Exception )
            {
            }
        }
        /// <summary>
        /// Runs the shadow-copy backup: starts diskshadow with the generated script, reads its
        /// output until the shadow copies are listed while collecting each shadow device name, then
        /// for each requested mounted database copies the EDB file, its logs and its checkpoint
        /// file from the shadow through the native helpers while diskshadow waits on
        /// VSS_status.txt. It writes "2" to let diskshadow finish, moves the metadata cab into the
        /// backup folder and cleans up. A cancel, a failed shadow, or a log folder missing from the
        /// shadow returns false after releasing diskshadow and deleting the temporary files.
        /// </summary>
        public Boolean exchange_database(string file_path, string Backup_path, string scrippath)
        {
            string output_shadow = "";
            string VSS_shadow = "";
            string shadow_disk = "";
            string shadowpth = "";
            int i_backup = 1;
            string database = "";
            string Evssname = "";
            string BackupScrDir = "";
            string destvolume = "";

            BackupScrDir = Backup_path;


            String database_collection = "";

            Boolean found = false;

            System.Text.Encoding enc = System.Text.Encoding.ASCII;
            try
            {
                // With no mounted database there is nothing to back up, so the run stops before
                // any shadow is created.
                mount_databases();
                if (mountdb.Count == 0)
                {
                    writetrace("Unable to perform the Backup: Reason:: Databases are dismounted", 1);
                    writetrace("Unable to perform the Backup: Reason:: Databases are dismounted", 3);
                    return false;
                }
                shadow_disk = CreateDiskShadowScript(BackupScrDir, VSS_shadow, scrippath);

                using (System.IO.StreamWriter writestatus = new System.IO.StreamWriter(scrippath + "VSS_Script.dsh"))
                {
                    writestatus.Write(shadow_disk);
                    writestatus.Close();
                }

                string arg = "-s \"" + scrippath + "VSS_Script.dsh\"";
                ProcessStartInfo startInfo = new ProcessStartInfo(Environment.SystemDirectory + @"\diskshadow.exe", arg);
                startInfo.UseShellExecute = false;
                startInfo.ErrorDialog = false;
                startInfo.CreateNoWindow = true;

                startInfo.RedirectStandardOutput = true;
                Process process = System.Diagnostics.Process.Start(startInfo);
                System.IO.StreamReader p_out = process.StandardOutput;
                string output = "";
                string volumePath = "";
                // Each line carrying this label contributes the text starting three characters
                // past the label's length, so the label is expected at a fixed position in
                // diskshadow's output.
                string volume_id = "- Shadow copy device name:";
                found = false;
                using (System.IO.StreamWriter writestatus = new System.IO.StreamWriter(scrippath + "VSS_status.txt"))
                {
                    writestatus.Write("1");
                    writestatus.Close();
                }
                string destination = "";
                if (Checkforcancel())
                {
                    writetrace("User canceled the Backup operation", 2);
                    writefile(scrippath + "VSS_status.txt", "2");


                    try
                    {
                        System.Threading.Thread.Sleep(10000);
                        process.Close();
                        System.Threading.Thread.Sleep(10000);
                        deletefiles();
                    }
                    catch (Exception )
                    {
                        writetrace("unable kill the process", 2);
                    }
                    return false;
                }
                // Either of these texts marks shadow creation as failed and ends reading with
                // found false.
                string textvalue1 = "\"Microsoft Exchange Writer\"is in a failed state";
                string textvalue2 = "\"m_pVssBackup->StartSnapshotSet\"failed";

                do
                {
                    output_shadow = "1";
                    output = p_out.ReadLine();
                    writetrace(output, 2);
                    destination = destination + output + "\r\n";
                    if (output == null)
                    {
                        output_shadow = "5";
                        writetrace("Exited from the Diskshadow with null", 1);
                        break;
                    }
                    if (output.Contains(volume_id))
                    {
                        found = true;
                        // Device names are collected with a leading character-code-8 separator, so
                        // splitting later yields an empty first element that the probe loop skips.
                        volumePath = volumePath + (char)8 + output.Substring(volume_id.Length + 3);

                    }
                    if (output.Contains(textvalue1))
                    {
                        found = false;
                        output_shadow = "5";
                    }
                    if (output.Contains(textvalue2))
                    {
                        found = false;
                        output_shadow = "5";
                    }

                    // The listing line appears once creation succeeded; reading stops here with
                    // diskshadow still blocked in its exec step.
                    if (output.Contains("Number of shadow copies listed"))
                    {
                        found = true;
                        output_shadow = "5";
                    }

                } while (output_shadow != "5");

                // No shadow device: after waiting, diskshadow is closed and killed, the temporary
                // files removed, and false returned.
                if (!found)
                {
                    writetrace("Unable to perform the Backup: Reason:: Failed to create shadow copy get shadow", 1);
                    writetrace("Unable to perform the Backup: Reason:: Failed to create shadow copy get shadow", 3);
                    writetrace("Unable to perform the Backup: Reason:: Failed to create shadow copy get shadow", 2);
                    try
                    {
                        System.Threading.Thread.Sleep(10000);
                        process.Close();
                        System.Threading.Thread.Sleep(10000);
                        kill_diskshadow();
                        deletefiles();
                        return false;
                    }
                    catch (Exception )
                    {
                        kill_diskshadow();
                    }
                    return false;
                }
                if (Checkforcancel())
                {
                    writetrace("User canceled the Backup operation", 2);
                    writefile(scrippath + "VSS_status.txt", "2");


                    try
                    {
                        System.Threading.Thread.Sleep(10000);
                        process.Close();
                        System.Threading.Thread.Sleep(10000);
                        deletefiles();
                    }
                    catch (Exception )
                    {
                        writetrace("unable kill the process", 2);
                    }
                    return false;
                }

                string[] Database_collection;


                // The database list file is split on character code 8; empty pieces are skipped.
                System.IO.StreamReader myFile = new System.IO.StreamReader(file_path);


                database_collection = myFile.ReadToEnd();

                Database_collection = database_collection.Split((char)8);






                myFile.Close();

                for (int l = 0; l < Database_collection.Length; l++)
                {
                    BackupScrDir = Backup_path;

                    if (Database_collection[l] != "")
                    {
                        if (mountdb.Contains(Database_collection[l]))
                        { 
                            string line = "";
                            shadowpth = "";
                            string logfilepath = "";
                            database = "";

                            database = Database_collection[l];

                            Evssname = Database_collection[l];

                            string databaseinfo = datainfo[Database_collection[l]].ToString();

                            string[] split_dbinfo = databaseinfo.Split((char)8);


                            string tempbk_path1 = "";
                            string shadowpath_1 = "";

                            destination = "";
                            // With edb path "D:\DB\db1.edb" and log path "E:\Logs\db1",
                            // shadowpath_1 is "\DB\db1.edb" (drive removed) and tempbk_path1 is
                            // "Logs\db1" (drive and separator removed); each is looked up under
                            // every shadow device.
                            shadowpath_1 = split_dbinfo[0].Substring(2);
                            tempbk_path1 = split_dbinfo[1].Substring(3);
                            logprefix = split_dbinfo[2];

                            string[] tempchkpath1 = volumePath.Split((char)8);

                            shadowpth = "";
                            string tempbk_edbpath = "";






                            // Every shadow device is probed; the last device holding the log
                            // folder and the last holding the EDB file are the ones kept.
                            for (int i1 = 0; i1 < tempchkpath1.Length; i1++)
                            {
                                if (tempchkpath1[i1] != "")
                                {
                                    if (Directoryexists(tempchkpath1[i1] + "\\" + tempbk_path1))
                                    {
                                        tempbk_edbpath = tempchkpath1[i1];
                                    }

                                    if (Filexists(tempchkpath1[i1] + shadowpath_1))
                                    {
                                        shadowpth = tempchkpath1[i1];
                                    }

                                }
                            }


                            // Device name plus the drive-less EDB path gives the file inside the
                            // shadow copy to hand to DoEdbBackup.
                            destination = shadowpth + shadowpath_1;
                            destvolume = destination;
                            WritePrivateProfileString("SPLITFILEINFO", "SplitFiles", "yes", BackupScrDir + "ExchBackupINI.ini");

                            // DB<n> and NODB use i_backup, which grows only after a database's log
                            // and checkpoint steps finish, so databases that abort do not get a
                            // number.
                            WritePrivateProfileString("BACKEDUP Databases", "DB" + i_backup.ToString(), database, BackupScrDir + "ExchBackupINI.ini");
                            WritePrivateProfileString("BACKEDUP Databases", "NODB", i_backup.ToString(), BackupScrDir + "ExchBackupINI.ini");
                            WritePrivateProfileString("SPLITFILEINFO", "SplitFiles", "yes", BackupScrDir + "ExchBackupINI.ini");
                            char[] bdfile = new char[256];
                            bdfile.Initialize();
                            bdfile = BackupScrDir.ToCharArray();


                            String tempdbscrdir = BackupScrDir;

                            writetrace("Started the backup of database :" + Database_collection[l], 1);
                            writetrace("Started the backup of database :" + Database_collection[l], 3);
                            writetrace("Entered the DoEdbBackup for database from VSS :" + Database_collection[l], 2);
                            if (!Checkforcancel())
                            {
                                String epath = BackupScrDir + Database_collection[l];
                                // The result of the native copy is not checked; only a cancel seen
                                // afterwards stops the run.
                                DoEdbBackup(0, destvolume.ToString(), tempdbscrdir, true);
                                if (Checkforcancel())
                                {
                                    writetrace("User canceled the Backup operation :", 2);
                                    writefile(scrippath + "VSS_status.txt", "2");


                                    try
                                    {
                                        System.Threading.Thread.Sleep(10000);
                                        process.Close();
                                        System.Threading.Thread.Sleep(10000);
                                        deletefiles();
                                    }
                                    catch (Exception )
                                    {
                                        writetrace("unable kill the process", 2);
                                    }
                                    return false;

                                }

                            }
                            else
                            {
                                writetrace("User canceled the Backup operation :", 2);
                                writefile(scrippath + "VSS_status.txt", "2");


                                try
                                {
                                    System.Threading.Thread.Sleep(10000);
                                    process.Close();
                                    System.Threading.Thread.Sleep(10000);
                                    deletefiles();
                                }
                                catch (Exception )
                                {
                                    writetrace("unable kill the process", 2);
                                }
                                return false;

                            }
                            writetrace("Exit from the DoEdbBackup for database from the VSS :" + Database_collection[l], 2);

                            string logpath = "";
                            string actbkpath = "";
                            bool DBE = false;


                            // Log folder inside the shadow copy, for example "<device>\Logs\db1".
                            logpath = tempbk_edbpath + "\\" + tempbk_path1;
                            actbkpath = BackupScrDir + database + "\\";
                            DBE = Checkforcancel();
                            if (!DBE)
                            {
                                if (Directoryexists(logpath))
                                {
                                    char[] shdwfile = new char[256];


                                    logpath += "\\";
                                    shdwfile = logpath.ToCharArray();

                                    char[] checkpoint = new char[256];





                                    char[] logbksPath = new char[256];
                                    string logpath1 = "";
                                    // Reads the checkpoint generation through eseutil: "2F" is
                                    // padded to "0000002F", and with prefix "E00" and database
                                    // "db1" the label becomes "db1\E000000002F\". An empty result
                                    // skips the log backup.
                                    string temp = GetEseutilLogPath(logpath + logprefix + ".chk");
                                    bool findlog = false;
                                    if (temp.Length > 0)
                                    {
                                        findlog = true;
                                        temp = inserttohex(temp);
                                        logpath1 = database + "\\" + logprefix + temp + "\\";

                                        logbksPath = logpath1.ToCharArray();
                                        writetrace("Entered the logbackup for database from VSS :" + Database_collection[l], 2);
                                        System.Windows.Forms.Application.DoEvents();
                                        System.Windows.Forms.Application.DoEvents();

                                    }
                                    if (findlog)
                                    {
                                        DoLogBackup(actbkpath, logpath, logpath1, true);
                                    }
                                    writetrace("Exit from the logbackup of database :" + Database_collection[l], 2);
                                    writetrace("Completed the backup of database :" + Database_collection[l], 1);
                                    writetrace("Completed the backup of database :" + Database_collection[l], 3);
                                }
                                else
                                {
                                    // A log folder missing from the shadow aborts the whole
                                    // backup, not only this database.
                                    writetrace("VSS Path does not exists in DoLogBackup", 2);
                                    writefile(scrippath + "VSS_status.txt", "2");


                                    try
                                    {
                                        System.Threading.Thread.Sleep(10000);
                                        process.Close();
                                        System.Threading.Thread.Sleep(10000);
                                        deletefiles();
                                    }
                                    catch (Exception )
                                    {
                                        writetrace("unable kill the process", 2);
                                    }
                                    return false;
                                }
                                string chkfileback = "";
                                chkfileback = logprefix + "\\" + database + "\\";
                                System.Windows.Forms.Application.DoEvents();
                                if (Filexists(logpath + logprefix + ".chk"))
                                {
                                    string chkwriteback = "";
                                    chkwriteback = logpath + "\\";
                                    writetrace("Entered checkfilebackup for the  :" + Database_collection[l], 2);
                                    ChkfileBackup(actbkpath, logpath + logprefix + ".chk", database, logprefix + ".chk", Backup_path);
                                    writetrace("Exit from the checkfilebackup for the database  :" + Database_collection[l], 2);
                                }
                                else
                                {
                                    writetrace("VSS Path does not exists in checkpoint file backup", 2);
                                }
                                actbkpath = "";

                                i_backup += 1;
                            }
                            else
                            {
                                writetrace("User canceled the Backup operation", 2);
                                writefile(scrippath + "VSS_status.txt", "2");
                                process.Close();
                                System.Threading.Thread.Sleep(10000);
                                deletefiles();
                                return false;
                            }
                        }
                        else
                        {
                            // A requested database that is not mounted is reported and skipped
                            // while the loop continues.
                            writetrace("Unable to Perform the backup for database :" + Database_collection[l].ToString() + " Reason :: Database dismounted", 1);
                            writetrace("Unable to Perform the backup for database :" + Database_collection[l].ToString() + " Reason :: Database dismounted", 3);
                        }
                    }
                }





                if (Checkforcancel())
                {
                    writetrace("User canceled the Backup operation", 2);
                    writefile(scrippath + "VSS_status.txt", "2");


                    try
                    {
                        System.Threading.Thread.Sleep(10000);
                        process.Close();
                        System.Threading.Thread.Sleep(10000);
                        deletefiles();
                    }
                    catch (Exception )
                    {
                        writetrace("unable kill the process", 2);
                    }
                    return false;
                }
                // diskshadow wrote the metadata cab to <app drive>\IBVSS; it is moved into the
                // backup folder, where ExchangeRestore looks for it.
                if (System.IO.File.Exists(Applocation.ToString().Substring(0, 3) + "IBVSS\\ib-data.cab"))
                {
                    System.IO.File.Copy(Applocation.ToString().Substring(0, 3) + "IBVSS\\ib-data.cab", Backup_path + "ib-data.cab", true);
                    System.IO.File.Delete(Applocation.ToString().Substring(0, 3) + "IBVSS\\ib-data.cab");
                }

                try
                {
                    // "2" releases vss_wait.vbs so diskshadow can run end backup; the loop below
                    // reads output until diskshadow closes it.
                    writefile(scrippath + "VSS_status.txt", "2");
                }
                catch (Exception )
                {
                    writetrace("unable write the file", 1);
                    writefile(scrippath + "VSS_status.txt", "2");
                }
                string tstr = "";
                output_shadow = "1";
                output = "";
                if (Checkforcancel())
                {
                    writetrace("User canceled the Backup operation", 2);
                    writefile(scrippath + "VSS_status.txt", "2");


                    try
                    {
                        System.Threading.Thread.Sleep(10000);
                        process.Close();
                        System.Threading.Thread.Sleep(10000);
                        deletefiles();
                    }
                    catch (Exception )
                    {
                        writetrace("unable kill the process", 2);
                    }
                    return false;
                }
                do
                {
                    tstr = p_out.ReadLine();
                    output = output + tstr + "\r\n";
                    if (tstr == null)
                    {
                        output_shadow = "5";
                    }

                }
                while (output_shadow != "5");
                writetrace(output, 2);
                System.Windows.Forms.Application.DoEvents();
                try
                {
                    p_out.Close();


                    // The sleeps give diskshadow time to end before the IBVSS folder and the
                    // scripts are deleted.
                    System.Threading.Thread.Sleep(10000);
                    process.Close();
                    System.Threading.Thread.Sleep(10000);
                    writefile(scrippath + "VSS_status.txt", "2");
                    deletefiles();

                }
                catch (Exception e)
                {
                    writetrace("unable kill the process" + e.ToString(), 2);
                }
            }
            catch (Exception e)
            {
                writetrace("Error in exchange_database : " + e.ToString(), 2);
                return false;

            }





            return true;
        }


        /*
         * write a file to the path, overwriting existing writes and stuff.
        */
        public void writefile(string filepath, string value)
        {
            // Creates the file first when missing, then overwrites its content with value; errors
            // go to the VSS trace.
            try
            {
                if (!(System.IO.File.Exists(filepath)))
                {
                    using (FileStream fs = System.IO.File.Create(filepath))
                    {
                        fs.Close();
                    }
                }


                using (System.IO.StreamWriter tracewrite = new System.IO.StreamWriter(filepath))
                {
                    tracewrite.Write(value);
                    tracewrite.Close();
                }
            }
            catch (Exception e)
            {
                writetrace("Error in write file " + e.ToString(), 2);
            }
        }
        /// <summary>
        /// Finds eseutil.exe through the esebcli2 registry value, requires that value to contain
        /// the Exchange Server folder fragment and the executable to carry a verified signature
        /// from the expected publisher, then runs it with /mk on the checkpoint file and returns
        /// the text between the first 'x' and the first comma of the checkpoint line. Any failure
        /// returns "".
        /// </summary>
        public string Geteseutillogpath(string chkpath)
        {
            String getstr = "";
            try
            {
                string strValue;
                RegistryKey eseutilRegKey = Registry.LocalMachine.OpenSubKey(RegKeyPathDllPath);
                string esebcliDllPath = (string)eseutilRegKey.GetValue(keyValue);
                if (!IsPathTrusted(esebcliDllPath))
                {
                    writetrace("Registry value points to an untrusted path", 2);
                    return string.Empty;
                }
                string esebcliDllName = esebcli2Dll;
                // Drops the 12 characters of "esebcli2.dll" from the end, so
                // "...\Bin\esebcli2.dll" gives "...\Bin\", to which eseutil.exe is appended.
                string eseutilPath = esebcliDllPath.Substring(0, esebcliDllPath.Length - esebcliDllName.Length);
                if (eseutilPath != "")
                {
                    strValue = eseutilPath + eseutilExe;
                }
                else
                {
                    writetrace("Eseutil Path Doesnot Exists", 2);
                    return "";
                }
                if (!File.Exists(strValue))
                {
                    writetrace("Eseutil executable does not exist", 2);
                    return string.Empty;
                }
                if (!IsExecutableSignedAndTrusted(strValue, microSoftPublisher))
                {
                    writetrace("Eseutil executable is not signed or trusted", 2);
                    return string.Empty;
                }
                string arg = "";
                arg = " /mk \"" + chkpath + "\"";
                ProcessStartInfo startInfo = new ProcessStartInfo("\"" + strValue + "\"", arg);

                startInfo.UseShellExecute = false;
                startInfo.ErrorDialog = false;
                startInfo.CreateNoWindow = true;

                startInfo.RedirectStandardOutput = true;
                string mountretry;
                string strIdentifier = "      Checkpoint: (";

                Process process = System.Diagnostics.Process.Start(startInfo);
                System.IO.StreamReader p_out = process.StandardOutput;
                string output = "";


                // Reads output lines until one contains the checkpoint label; reaching the end of
                // output ends the method through the catch, which returns "".
                do
                {
                    mountretry = "1";
                    output = p_out.ReadLine();

                    if (output == null)
                    {
                        mountretry = "5";
                    }
                    if (output.Contains(strIdentifier))
                    {
                        getstr = output;
                        mountretry = "5";
                        break;
                    }

                }
                while (mountretry != "5");

                // Keeps the text between the first 'x' and the first comma, e.g. "
                // Checkpoint: (0x2F,10,20)" gives "2F".
                if (getstr.Contains("      Checkpoint: ("))
                {
                    int idxEnd = getstr.IndexOf(',');
                    int idxStart = getstr.IndexOf('x');
                    int ldx = idxEnd - idxStart - 1;

                    getstr = getstr.Substring(idxStart + 1, idxEnd - idxStart - 1);

                }

            }
            catch (Exception e)
            {
                writetrace("Error in Geteseutillogpath " + e.ToString(), 2);
                getstr = "";
            }
            return getstr;
        }
        /// <summary>
        /// Reads the Authenticode signer certificate of the file, requires its Subject to contain
        /// expectedPublisher and its chain to pass X509Certificate2.Verify; an unsigned file or any
        /// error gives false.
        /// </summary>
        static bool IsExecutableSignedAndTrusted(string exePath, string expectedPublisher)
        {
            try
            {
                // Load the certificate from the executable
                X509Certificate cert = X509Certificate.CreateFromSignedFile(exePath);

                // Convert the X509Certificate to an X509Certificate2
                X509Certificate2 cert2 = new X509Certificate2(cert);

                string subject = cert2.Issuer;
                string issuer = cert2.Subject;

                // Validate the publisher and the certificate's chain of trust
                return issuer.Contains(expectedPublisher) && cert2.Verify();
            }
            catch
            {
                // The executable is not signed or trusted
                return false;
            }
        }
        /// <summary>
        /// Substring test only: true when the path contains "\Microsoft\Exchange Server\" anywhere;
        /// a null path throws, which the caller's catch handles.
        /// </summary>
        static bool IsPathTrusted(string path)
        {
            // Validate that the path is within the expected location
            string expectedKeyFragment = @"\Microsoft\Exchange Server\";
            return path.Contains(expectedKeyFragment);
        }
        /// <summary>
        /// Same result as Geteseutillogpath, without the folder-fragment test, checking chkPath for
        /// invalid path characters instead and reading output until it ends. The process and reader
        /// are disposed by using blocks; "" comes back when eseutil is missing, unsigned, the path
        /// is invalid, no checkpoint line appears, or anything throws.
        /// </summary>
        public string GetEseutilLogPath(string chkPath)
        {
            string logPath = "";

            try
            {
                string eseutilPath = GetEseutilPathFromRegistry();
                if (string.IsNullOrEmpty(eseutilPath) || !File.Exists(eseutilPath))
                {
                    writetrace("Eseutil path does not exist in registry", 2);
                    return "";
                }

                if (!IsExecutableSignedAndTrusted(eseutilPath, microSoftPublisher))
                {
                    writetrace("IsExecutableSignedAndTrusted :: Eseutil executable is not signed or trusted", 2);
                    return string.Empty;
                }

                // Rejects an empty path or one with characters Path.GetInvalidPathChars lists
                // before it is quoted into the eseutil arguments.
                if (string.IsNullOrEmpty(chkPath) || chkPath.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                {
                    writetrace("Invalid chkPath provided", 2);
                    return "";
                }

                string arguments = $" /mk \"{chkPath}\"";

                ProcessStartInfo startInfo = new ProcessStartInfo(eseutilPath, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    ErrorDialog = false,
                    CreateNoWindow = true
                };

                using (Process process = System.Diagnostics.Process.Start(startInfo))
                {
                    if (process != null)
                    {
                        using (StreamReader reader = process.StandardOutput)
                        {
                            string line;

                            while ((line = reader.ReadLine()) != null)
                            {
                                if (line.Contains("      Checkpoint: ("))
                                {
                                    logPath = ExtractLogFilePath(line);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                writetrace($"Error in GetEseutilLogPath: {ex}", 2);
                logPath = "";
            }

            return logPath;
        }

        /// <summary>
        /// Builds the eseutil.exe path from the esebcli2 value: "C:\Ex\Bin\esebcli2.dll" gives
        /// "C:\Ex\Bin\eseutil.exe". A missing key or value returns ""; a value shorter than the DLL
        /// name makes Substring throw, which is traced, and "" is returned.
        /// </summary>
        private string GetEseutilPathFromRegistry()
        {
            try
            {
                using (var eseutilRegKey = Registry.LocalMachine.OpenSubKey(RegKeyPathDllPath))
                {
                    if (eseutilRegKey != null)
                    {
                        string esebcliDllPath = eseutilRegKey.GetValue(keyValue) as string;

                        if (!string.IsNullOrEmpty(esebcliDllPath))
                        {
                            string eseutilExePath = esebcliDllPath.Substring(0, esebcliDllPath.Length - esebcli2Dll.Length) + eseutilExe;
                            return eseutilExePath;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                writetrace($"Error reading registry: {ex}", 2);
            }

            return "";
        }

        private string ExtractLogFilePath(string line)
        {
            // Text between the first 'x' and the first comma: "(0x2F,10" gives "2F". With no
            // comma, endIndex is -1, the length is negative and Substring throws into the caller's
            // catch.
            int endIndex = line.IndexOf(',');
            int startIndex = line.IndexOf('x');
            int length = endIndex - startIndex - 1;

            return line.Substring(startIndex + 1, length);
        }

        public void removeAllQueuedMailbox(string mailbox, string request = "Export")
        {
            try
            {
                // Default request "Export" gives "Get-MailboxExportRequest -Mailbox '<m>' -Status
                // Queued | Remove-MailboxExportRequest -Confirm:$false"; ClusterRestore passes
                // "Import". Failures are silent.
                string aa = "Get-Mailbox" + request + "Request -Mailbox " + QuotePowerShellString(mailbox) + " -Status Queued | Remove-Mailbox" + request + "Request -Confirm:$false";
                Pipeline curpipe = runSpace_cluster.CreatePipeline(aa);
                Collection<PSObject> curoutput = curpipe.Invoke();

                writetraceforcluster("Removed Queued Request from the clustermailbox request" + aa);
            }
            catch (Exception )
            {

            }
        }

        public void removeAllInProgressMailbox(string mailbox, string request = "Export")
        {
            try
            {
                // Same pattern for requests in the InProgress state; failures are silent.
                string Aa = "Get-Mailbox" + request + "Request -Mailbox " + QuotePowerShellString(mailbox) + " -Status InProgress | Remove-Mailbox" + request + "Request -Confirm:$false";
                Pipeline curipipe = runSpace_cluster.CreatePipeline(Aa);
                Collection<PSObject> curoutput = curipipe.Invoke();

                writetraceforcluster("Removed InProgress Request from the clustermailbox request" + Aa);
            }
            catch (Exception )
            {

            }
        }
        /// <summary>
        /// Removes one request by identity "mailbox\requestName", the form both polling loops pass;
        /// failures are traced with the exception message only.
        /// </summary>
        public void removeclustermailbox(string mailbox, string request = "Export")
        {
            try
            {

                string stringremove_cluster = "Remove-Mailbox" + request + "Request -Identity " + QuotePowerShellString(mailbox) + " -Confirm:$false";

                Pipeline removepipe = runSpace_cluster.CreatePipeline(stringremove_cluster);
                Collection<PSObject> removeoutput = removepipe.Invoke();


                writetraceforcluster("Removed from the clustermailbox request" + stringremove_cluster);
            }
            catch (Exception e)
            {
                writetraceforcluster("removeclustermailbox :: Exception" + e.Message);
            }
        }
        /// <summary>
        /// True only when sch_term.txt exists and the first line of ExchBackupStatus.txt is "3"; if
        /// that second file is missing while the first exists, opening it throws to the caller.
        /// </summary>
        public Boolean Checkforclustercancel()
        {
            String readstatus = "";
            if (System.IO.File.Exists(Applocation + "\\IBCOMMON\\sch_term.txt"))
            {
                using (System.IO.StreamReader readstatus_f = new System.IO.StreamReader(Applocation + "\\IBCOMMON\\ExchBackupStatus.txt"))
                {
                    readstatus = readstatus_f.ReadLine();
                    readstatus_f.Close();
                }
            }
            if (readstatus == "3")
                return true;
            else
                return false;

        }
        /// <summary>
        /// True only when ExchBackupStatus.txt exists and its first line is "2"; a missing or empty
        /// file means no cancel.
        /// </summary>
        public Boolean Checkforcancel()
        {
            String readstatus = "";
            if (System.IO.File.Exists(Applocation + "\\IBCOMMON\\ExchBackupStatus.txt"))
            {
                using (System.IO.StreamReader readstatus_f = new System.IO.StreamReader(Applocation + "\\IBCOMMON\\ExchBackupStatus.txt"))
                {
                    readstatus = readstatus_f.ReadLine();
                    readstatus_f.Close();
                }
            }
            if (readstatus == "2")
                return true;
            else
                return false;
        }
        /// <summary>
        /// Removes the generated scripts from IBCOMMON and, recursively, the IBVSS folder on the
        /// application drive; the first failed delete skips the remaining ones and is traced.
        /// </summary>
        public void deletefiles()
        {
            try
            {
                if (System.IO.File.Exists(Applocation + "\\IBCOMMON\\vss_wait.vbs"))
                {
                    System.IO.File.Delete(Applocation + "\\IBCOMMON\\vss_wait.vbs");
                }
                if (System.IO.File.Exists(Applocation + "\\IBCOMMON\\VSS_restore.dsh"))
                {
                    System.IO.File.Delete(Applocation + "\\IBCOMMON\\VSS_restore.dsh");
                }
                if (System.IO.File.Exists(Applocation + "\\IBCOMMON\\vssdisk.cmd"))
                {
                    System.IO.File.Delete(Applocation + "\\IBCOMMON\\vssdisk.cmd");
                }
                if (System.IO.File.Exists(Applocation + "\\IBCOMMON\\VSS_Script.dsh"))
                {
                    System.IO.File.Delete(Applocation + "\\IBCOMMON\\VSS_Script.dsh");
                }
                if (System.IO.File.Exists(Applocation + "\\IBCOMMON\\VSS_Script.dsh"))
                {
                    System.IO.File.Delete(Applocation + "\\IBCOMMON\\VSS_Script.dsh");
                }

                if (System.IO.Directory.Exists(Applocation.ToString().Substring(0, 3) + "IBVSS"))
                {
                    System.IO.Directory.Delete(Applocation.ToString().Substring(0, 3) + "IBVSS", true);
                }


            }
            catch (Exception e)
            {
                writetrace("File deleted in the in delete files : " + e.ToString(), 2);
            }
        }
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes designer-created components, if any, before the base form is disposed.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout for an empty form with a 328×207 client area and font-based scaling.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(328, 207);
            this.Name = "Form1";
            this.Text = "Form1";
            this.ResumeLayout(false);
        }
    }
}
