/*
 * Builds mysqldump command lines from application settings for each selected database, queues
 * them, and runs a bounded number of them at once as child processes. DoWorkOnDump fills
 * DumpRequestsQueue and starts as many requests as MaxNumberOfThreadsForDumps allows. Each process
 * exit, handled in Proc_Exited, either starts the next queued request or ends the run. The run
 * ends once queuing is done and nothing is running or waiting: the handler then waits for the
 * backup directory to stop changing and calls InitializeZipProcedure. Running and progress counts
 * are published through the shared CostumEvents instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Text.RegularExpressions;
using System.Diagnostics;
using MyInterfaces;
using DeleteOldBackups;
using System.IO;

namespace mysql_backup
{
    /// <summary>
    /// DoWorkOnDump resets the counters and flags at its start, so an instance can be reused for
    /// later runs.
    /// </summary>
    public class MySQLDump : IMySQLDump
    {
        private IDBHandling _IDBHandling = new DBHandling();

        private CostumEvents myCustomEvents = CostumEvents.CostumEventsinstance;
        private String _cmd;
        private Object _lockObject = new Object();
        /// <summary>
        /// Guards the check-and-dequeue and is also taken by Proc_Exited, so starting the next
        /// request and the final zip decision never interleave.
        /// </summary>
        private Object _lockDeQueueMethod = new Object();
        private Object _RunCmdProgLock = new Object();
        private Object _handleRunCMDProgCounter = new Object();
        private List<String> _myDatabases = new List<string>();
        private List<String> _myDBlist = new List<string>();
        /// <summary>
        /// Counts handled requests, not databases; each exit adds one and the value is published as
        /// DumpCounter.
        /// </summary>
        private int _progressNumberOfDBs = 1;
       
        private Queue<String> DumpRequestsQueue = new Queue<string>();

        /// <summary>
        /// Set once queuing is finished; Proc_Exited zips only when this is true, no process is
        /// running and the queue is empty.
        /// </summary>
        private bool _DoWorkOnDumpDone = false;
        private bool _ZipStarted = false;
        
        private int _numberOfDumpRequests = 0;

        enum counterJob
        {
            add=0,
            substract=1
        }

        public int GetNumberOfDumpRequests()
        {
            return _numberOfDumpRequests;
        }

        /// <summary>
        /// Adds or subtracts one on the referenced counter under its own lock; any other job value
        /// leaves it unchanged.
        /// </summary>
        private void HandleCounter (counterJob myJob,ref int myCounter)
        {
            lock (_handleRunCMDProgCounter)
            {
                if (myJob == counterJob.add)
                {
                    myCounter += 1;
                }

                if (myJob == counterJob.substract)
                {
                    myCounter -= 1;
                }
            }
        }            

        /// <summary>
        /// Quotes a value as one command-line argument by Windows argument rules. Backslashes
        /// before a quote are doubled and the quote is escaped, and trailing backslashes are
        /// doubled so they do not escape the closing quote. Null becomes an empty quoted string.
        /// For example a"b becomes "a\"b", and dir\ becomes "dir\\".
        /// </summary>
        private static String QuoteArg(String value)
        {
            String escaped = Regex.Replace(value ?? "", @"(\\*)""", "$1$1\\\"");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        public void DoWorkOnDump()
        {
            // Held for the whole build-and-start, so concurrent calls run one after another.
            lock(_lockObject)
            {
                myCustomEvents.RunCMDProg = 0;
                _progressNumberOfDBs = 0;
                _numberOfDumpRequests = 0;

                _DoWorkOnDumpDone = false;
                _ZipStarted = false;    

                String myMySQLUser = QuoteArg(Properties.Settings.Default.dbuser);
                String myMySQLPwd = QuoteArg(Properties.Settings.Default.dbpwd);
                String myMySQLHost = QuoteArg(Properties.Settings.Default.dbserver);

                String LocalPath = Properties.Settings.Default.baseDirForBackup;
            
                _myDatabases = _IDBHandling.GetDBInfo("show databases") ;
           
                // Strips all spaces and splits on commas without duplicates, so "db1, db2,db1"
                // yields db1 and db2.
                String myDbs = Properties.Settings.Default.dblist.Replace("  ", "");
                myDbs = myDbs.Replace(" ", "");
                _myDBlist = myDbs.Split(',').Distinct().ToList();

                // Appends a yyyyMMdd stamp of local time; InitializeZipProcedure rebuilds the same
                // name to find the folder.
                String backupName = Properties.Settings.Default.NameForBackup.Trim() + DateString();

                String insertOrRepl;
                                

                // Chooses whether mysqldump writes rows as INSERT IGNORE or REPLACE statements.
                if (Properties.Settings.Default.insertIgnore == true)
                {
                    insertOrRepl = "--insert-ignore";
                }
                else
                {
                    insertOrRepl = "--replace";
                }

                foreach (String _myDatabase in _myDatabases)
                {
                    try
                    {
                        if (CheckIfDBNeedsToBeBackedup(_myDatabase) ==true)
                        {

                            String structPath = LocalPath + Path.DirectorySeparatorChar + backupName + Path.DirectorySeparatorChar + _myDatabase.Trim();
                            if (!Directory.Exists(structPath))
                            {
                                Directory.CreateDirectory(structPath);
                            }

                            // Wrapped in literal quotes so a path with spaces stays one argument
                            // for --result-file.
                            String filePathForAllDataInOneFile = "\"" + structPath + Path.DirectorySeparatorChar + _myDatabase + "_Alldata_" + backupName + ".sql\"";
                            String filePathForStructure = "\"" + structPath + Path.DirectorySeparatorChar + _myDatabase + "_routines_" + backupName + ".sql\"";


                            if (Properties.Settings.Default.saveInSeparateFiles == true || Properties.Settings.Default.saveBothWays == true)
                            {
                                // Backticks in the name are doubled so it stays one quoted
                                // identifier in the SHOW TABLES query.
                                List<String> MyTables = _IDBHandling.GetDBInfo("show tables in `" + _myDatabase.Trim().Replace("`", "``") + "`");
                                foreach (String mytable in MyTables)
                                {
                                    //NumberOfDumpRequests
                                    HandleCounter(counterJob.add, ref _numberOfDumpRequests);

                                    //end NumberOfDumpRequests


                                    String filePathForSingleTable = "\"" + structPath + Path.DirectorySeparatorChar + _myDatabase + "_Tabledata_" + mytable + "_" + backupName + ".sql\"";
                                    // One request per table dumps only its rows, without CREATE
                                    // statements, into a file named after the database and table.
                                    _cmd = string.Format(" -u{0} -p{1} -h{2} " + insertOrRepl + " --no-create-db --no-create-info --complete-insert --dump-date --lock-all-tables --result-file={3} {4} {5}",
                                                          myMySQLUser, myMySQLPwd, myMySQLHost, filePathForSingleTable, QuoteArg(_myDatabase), QuoteArg(mytable));

                                    DumpRequestsQueue.Enqueue(_cmd);
                                }
                            }

                            // The whole-database data dump goes to one _Alldata_ file; with
                            // saveBothWays both this file and the per-table files are written.
                            if (Properties.Settings.Default.saveInOneFile == true || Properties.Settings.Default.saveBothWays == true)
                            {
                                //NumberOfDumpRequests
                                HandleCounter(counterJob.add, ref _numberOfDumpRequests);

                                //end NumberOfDumpRequests

                                _cmd = string.Format(" -u{0} -p{1} -h{2} " + insertOrRepl + " --no-create-db --no-create-info --complete-insert --dump-date --lock-all-tables --result-file={3} {4}",
                                                          myMySQLUser, myMySQLPwd, myMySQLHost, filePathForAllDataInOneFile, QuoteArg(_myDatabase));

                                DumpRequestsQueue.Enqueue(_cmd);
                            }

                            //exporting the structure,triggers and routines
                            if(Properties.Settings.Default.saveStructure == true)
                            {
                                //NumberOfDumpRequests
                                HandleCounter(counterJob.add, ref _numberOfDumpRequests);

                                //end NumberOfDumpRequests

                                _cmd = string.Format(" -u{0} -p{1} -h{2} --no-data --triggers --routines --dump-date --result-file={3} {4}",
                                                          myMySQLUser, myMySQLPwd, myMySQLHost, filePathForStructure, QuoteArg(_myDatabase));

                                // This request carries only the schema, triggers and routines,
                                // using --no-data, and writes them to the _routines_ file.
                                DumpRequestsQueue.Enqueue(_cmd);
                            }
                        }
                    }
                    catch
                    {
                        // A failure for one database, such as creating its folder or listing its
                        // tables, skips it and moves on to the next.
                        continue;
                    }
                }

                // Set before any process starts, so the zip check in Proc_Exited can pass on the
                // last exit.
                _DoWorkOnDumpDone = true;

                   if (Properties.Settings.Default.MaxNumberOfThreadsForDumps > 0)
                   {
                       // Starts up to MaxNumberOfThreadsForDumps requests; each exit then starts
                       // one more, so at most that many run at once. A setting of zero or less
                       // starts none here.
                       for (int i = 0; i < Properties.Settings.Default.MaxNumberOfThreadsForDumps; i++)
                       {
                           DequeueDumpRequests();
                       }
                   }

            }

        }

        /// <summary>
        /// Matches exactly and case-sensitively against the configured list. With useBlackList,
        /// listed databases are skipped; otherwise only listed ones are backed up. An empty list
        /// backs up nothing.
        /// </summary>
        private bool CheckIfDBNeedsToBeBackedup(String database)
        {
            if (_myDBlist.Count>0)
            {
                if (Properties.Settings.Default.useBlackList == true)
                {
                    return !_myDBlist.Contains(database);
                }
                else
                {
                    return _myDBlist.Contains(database);
                }    
            }
            else
            {
                return false;
            }
  
        }

        public void DequeueDumpRequests()
        {
            lock (_lockDeQueueMethod)
            {
               // Checking and dequeuing under one lock keeps two callers from taking the same
               // request or dequeuing an empty queue.
               if (DumpRequestsQueue.Count > 0)
                {
                    RunCmdProg(DumpRequestsQueue.Dequeue());
                }
            }

        }
        
        
        private void RunCmdProg(String cmdCommand)
        {      
            // Serializes process creation and start.
            lock (_RunCmdProgLock)
            {
               
                try
                {
                    // Counted before Start so that a process exiting at once cannot drop the count
                    // to zero while others are still pending. If Start throws, the request is
                    // handled as an exited one, so the queue and the zip still go on.
                    myCustomEvents.RunCMDProg++;

                    Process proc = new Process();

                    // Needed for the Exited event to fire, and that handler drives the rest of the
                    // queue.
                    proc.EnableRaisingEvents = true;
                    proc.Exited += Proc_Exited;

                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.RedirectStandardOutput = true;
                    // Shell execution must be off to redirect output and to start the executable
                    // at mysqldumpProgLocation directly.
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.FileName = Properties.Settings.Default.mysqldumpProgLocation;
                    proc.StartInfo.Arguments = cmdCommand;

                    proc.Start();
                }
                catch (Exception)
                {
                    Proc_Exited(null, EventArgs.Empty);
                }

            } 
        }

        /// <summary>
        /// Runs on a thread-pool thread once per finished dump, and once per request whose process
        /// did not start. The last exit, seen as running count zero with an empty queue, waits for
        /// the folder size to stop changing and then zips. Every other exit starts the next queued
        /// request. It holds the dequeue lock, under which the running count is also raised.
        /// </summary>
        private void Proc_Exited(object sender, EventArgs e)
        {
            (sender as Process)?.Dispose();

            lock (_lockDeQueueMethod)
            {
                myCustomEvents.RunCMDProg--;
          

                // Counts every exit, successful or not, so DumpCounter tracks handled requests.
                HandleCounter(counterJob.add, ref _progressNumberOfDBs);
                myCustomEvents.DumpCounter = _progressNumberOfDBs;

                if (_DoWorkOnDumpDone == true && myCustomEvents.RunCMDProg ==0 && DumpRequestsQueue.Count ==0)
                {
                    // Waits in one-second steps until the whole backup base directory keeps the
                    // same total size across a check, so the zip sees finished files.
                    while (DirChecker.CheckDirForStableByteNumber(Properties.Settings.Default.baseDirForBackup) != true)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }

                    // Set before zipping so any later exit skips dequeuing.
                    _ZipStarted = true;
                    InitializeZipProcedure();
                }
                else if (_ZipStarted==false)
                {
                    // Starts the next request in place of the one that ended.
                    DequeueDumpRequests();
                }
            }
        }

        private void InitializeZipProcedure()
        {
            if (Properties.Settings.Default.compressToZip == true)
            {
                // Recomputes the folder name from the current date, so it matches the name built
                // in DoWorkOnDump on the same day. The zip file is placed beside the folder, with
                // .zip appended.
                String dirForzipping = Properties.Settings.Default.baseDirForBackup + Path.DirectorySeparatorChar + Properties.Settings.Default.NameForBackup.Trim() + DateString();
                String pathToZipfile = Properties.Settings.Default.baseDirForBackup + Path.DirectorySeparatorChar + Properties.Settings.Default.NameForBackup.Trim() + DateString() + ".zip";

                FolderZipper.ZipUtil.ZipFiles(dirForzipping, pathToZipfile, mysql_backup.Properties.Settings.Default.zipPwd1, true);
                // Counted only when compressToZip is on and ZipFiles returns.
                myCustomEvents.ZipCounter += 1;
            }    
        }

        private string DateString()
        {
            return DateTime.Now.ToString("yyyyMMdd");
        }
    }
}
