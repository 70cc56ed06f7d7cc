/*
 * Runs the dump against the test server and checks the files written, the request count, the move
 * on to the zip when a dump cannot start, and the database selection. Completion is learned from
 * the shared CostumEvents instance, and each test adds and removes its handler around its run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using mysql_backup;
using mysql_backup.Properties;
using Xunit;

namespace Tests
{
    public class MySQLDumpTests
    {
        /// <summary>
        /// Day folders are named from today's date, so the expected name is built the same way
        /// here.
        /// </summary>
        private static String DayFolder(String baseDir, String name)
        {
            return Path.Combine(baseDir, name + DateTime.Now.ToString("yyyyMMdd"));
        }

        [Fact]
        public void DumpRunWritesEveryFileOfTheSelectedDatabases()
        {
            String baseDir = TestSetup.UseTestServer("dump_");
            Settings settings = Settings.Default;
            settings.dblist = "mbtest_a, mbtest_b";
            settings.useBlackList = false;
            settings.saveInSeparateFiles = false;
            settings.saveInOneFile = false;
            settings.saveBothWays = true;
            settings.saveStructure = true;
            settings.insertIgnore = true;
            settings.compressToZip = false;

            MySQLDump dump = new MySQLDump();
            ManualResetEvent allDumpsDone = new ManualResetEvent(false);
            // Signals only when the counter equals the request count, that is when the last dump
            // has finished. The handler is removed in finally because the shared instance would
            // otherwise call it in later tests.
            CostumEvents.DumpCounterChangedHandler handler = dumpCounter =>
            {
                if (dumpCounter == dump.GetNumberOfDumpRequests())
                {
                    allDumpsDone.Set();
                }
            };
            CostumEvents.CostumEventsinstance.DumpCounterChanged += handler;
            try
            {
                // The dumps finish after DoWorkOnDump returns, so the test waits up to a minute
                // for the last counter event.
                dump.DoWorkOnDump();
                Assert.True(allDumpsDone.WaitOne(60000), "DumpCounterChanged never reached GetNumberOfDumpRequests()");
            }
            finally
            {
                CostumEvents.CostumEventsinstance.DumpCounterChanged -= handler;
            }
            // Two databases with one table each: the all-data file, one table file and the
            // structure file per database give 6.
            Assert.Equal(6, dump.GetNumberOfDumpRequests());

            String date = DateTime.Now.ToString("yyyyMMdd");
            foreach (String[] dbTableValue in new[] { new[] { "mbtest_a", "t_a", "alpha" }, new[] { "mbtest_b", "t_b", "beta" } })
            {
                String dbFolder = Path.Combine(DayFolder(baseDir, "dump_"), dbTableValue[0]);
                // Files go into a folder per database under the day folder, named from the
                // database, the kind, the table where there is one, and the date.
                String allData = File.ReadAllText(Path.Combine(dbFolder, dbTableValue[0] + "_Alldata_dump_" + date + ".sql"));
                String tableData = File.ReadAllText(Path.Combine(dbFolder, dbTableValue[0] + "_Tabledata_" + dbTableValue[1] + "_dump_" + date + ".sql"));
                String structure = File.ReadAllText(Path.Combine(dbFolder, dbTableValue[0] + "_routines_dump_" + date + ".sql"));

                Assert.Contains("INSERT IGNORE INTO `" + dbTableValue[1] + "`", allData);
                Assert.Contains("'" + dbTableValue[2] + "'", allData);
                Assert.Contains("'" + dbTableValue[2] + "'", tableData);
                Assert.Contains("CREATE TABLE `" + dbTableValue[1] + "`", structure);
                Assert.DoesNotContain("INSERT", structure);
            }

            // The last exit still checks the folder for a second before it looks at compressToZip;
            // let it finish before another test changes the settings.
            Thread.Sleep(3000);
        }

        [Fact]
        public void RunGoesOnToTheZipWhenALaterDumpDoesNotStart()
        {
            String baseDir = TestSetup.UseTestServer("nostart_");
            Settings settings = Settings.Default;
            settings.dblist = "mbtest_a";
            settings.useBlackList = false;
            settings.saveInSeparateFiles = false;
            // On one database, saveInOneFile plus saveStructure makes two requests, so exactly one
            // is left to fail.
            settings.saveInOneFile = true;
            settings.saveBothWays = false;
            settings.saveStructure = true;
            settings.compressToZip = true;
            settings.zipPwd1 = "secret";
            // One dump at a time; the program stops being executable after its first run, so the
            // second request fails to start when the first one's exit pulls it from the queue.
            settings.MaxNumberOfThreadsForDumps = 1;
            settings.mysqldumpProgLocation = Path.Combine(baseDir, "dump_once.sh");
            File.WriteAllText(settings.mysqldumpProgLocation, "#!/bin/sh\nchmod -x \"$0\"\nexec mysqldump \"$@\"\n");
            // File.WriteAllText sets no execute bit, so chmod makes the script runnable for the
            // first request.
            Process.Start("chmod", "+x " + settings.mysqldumpProgLocation).WaitForExit();

            ManualResetEvent zipWritten = new ManualResetEvent(false);
            // Any zip event counts here: the test only needs to know that the failed start did not
            // stop the run before the zip.
            CostumEvents.ZipCounterChangedHandler handler = zipCounter => zipWritten.Set();
            CostumEvents.CostumEventsinstance.ZipCounterChanged += handler;
            try
            {
                new MySQLDump().DoWorkOnDump();
                Assert.True(zipWritten.WaitOne(60000), "the zip never ran");
            }
            finally
            {
                CostumEvents.CostumEventsinstance.ZipCounterChanged -= handler;
            }
            // The zip is written beside the day folder and named as the folder plus .zip.
            Assert.True(File.Exists(DayFolder(baseDir, "nostart_") + ".zip"));
        }

        [Fact]
        public void SelectionQueuesOnlyTheChosenDatabasesAndFiles()
        {
            Settings settings = Settings.Default;
            // The databases are listed up front so that the blacklist below can name every
            // database except one.
            String[] allDatabases = new DBHandling().GetDBInfo("show databases").ToArray();

            // With no dump thread allowed, the run only queues its requests and makes the folders.
            String baseDir = TestSetup.UseTestServer("white_");
            settings.MaxNumberOfThreadsForDumps = 0;
            settings.useBlackList = false;
            // Spaces on either side and a repeated name still yield one database and one request.
            settings.dblist = "mbtest_a ,mbtest_a";
            settings.saveInSeparateFiles = true;
            settings.saveInOneFile = false;
            settings.saveBothWays = false;
            settings.saveStructure = false;
            MySQLDump whitelistDump = new MySQLDump();
            whitelistDump.DoWorkOnDump();

            Assert.Equal(new[] { "mbtest_a" }, Directory.GetDirectories(DayFolder(baseDir, "white_")).Select(Path.GetFileName));
            Assert.Equal(1, whitelistDump.GetNumberOfDumpRequests());

            baseDir = TestSetup.UseTestServer("black_");
            settings.MaxNumberOfThreadsForDumps = 0;
            settings.useBlackList = true;
            // Everything but mbtest_b is excluded, including the server's own databases, so only
            // mbtest_b is dumped.
            settings.dblist = String.Join(", ", allDatabases.Where(database => database != "mbtest_b"));
            settings.saveInSeparateFiles = false;
            settings.saveInOneFile = true;
            settings.saveStructure = true;
            MySQLDump blacklistDump = new MySQLDump();
            blacklistDump.DoWorkOnDump();

            Assert.Equal(new[] { "mbtest_b" }, Directory.GetDirectories(DayFolder(baseDir, "black_")).Select(Path.GetFileName));
            // One all-data file plus one structure file for the single database.
            Assert.Equal(2, blacklistDump.GetNumberOfDumpRequests());
        }
    }
}
