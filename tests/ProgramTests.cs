/*
 * Runs the whole program as an unattended start does, through its entry point with the runatstart
 * argument. It checks that the program zips, removes old backups and exits on its own, and that it
 * also exits when the database login fails. A last test checks the zip helper directly.
 */
using System;
using System.IO;
using System.Threading;
using FolderZipper;
using Ionic.Zip;
using mysql_backup;
using mysql_backup.Properties;
using Xunit;

namespace Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Starts the program as a scheduled task would, through its own Main, and waits for it
        /// to end by itself.
        /// </summary>
        private static void RunProgramUnattended()
        {
            // Invoking Main on a separate thread lets the test wait for the window to close
            // itself; a hang shows up as a failed Join instead of a stuck test run.
            Thread program = new Thread(() => typeof(Form1).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "runatstart" } }));
            // Windows Forms needs a single-threaded apartment thread.
            program.SetApartmentState(ApartmentState.STA);
            program.Start();
            Assert.True(program.Join(120000), "the unattended run did not end");
        }

        [Fact]
        public void UnattendedRunZipsTheBackupAndRemovesOldOnesThenEnds()
        {
            String baseDir = TestSetup.UseTestServer("auto_");
            Settings settings = Settings.Default;
            settings.dblist = "mbtest_a";
            settings.useBlackList = false;
            settings.saveInOneFile = true;
            settings.saveStructure = true;
            settings.compressToZip = true;
            settings.zipPwd1 = "zip_pwd";
            // One old folder, one old zip and today's zip make three dates with the prefix, so
            // keeping 2 removes only the old folder; the other prefix is never touched.
            settings.keepXBackups = 2;
            Directory.CreateDirectory(Path.Combine(baseDir, "auto_20200101"));
            File.WriteAllText(Path.Combine(baseDir, "auto_20200102.zip"), "");
            File.WriteAllText(Path.Combine(baseDir, "other_20200101.zip"), "");

            RunProgramUnattended();

            String today = Path.Combine(baseDir, "auto_" + DateTime.Now.ToString("yyyyMMdd"));
            Assert.True(File.Exists(today + ".zip"));
            // Zipping removes the day folder itself.
            Assert.False(Directory.Exists(today));
            Assert.False(Directory.Exists(Path.Combine(baseDir, "auto_20200101")));
            Assert.True(File.Exists(Path.Combine(baseDir, "auto_20200102.zip")));
            Assert.True(File.Exists(Path.Combine(baseDir, "other_20200101.zip")));
        }

        [Fact]
        public void UnattendedRunWithAWrongPasswordEndsWithoutADialog()
        {
            String baseDir = TestSetup.UseTestServer("wrong_");
            Settings.Default.dbpwd = "wrong_pwd";
            Settings.Default.dblist = "mbtest_a";
            Settings.Default.useBlackList = false;

            RunProgramUnattended();

            // A failed login must leave no folder or zip behind and must not wait on a dialog, or
            // Join would time out.
            Assert.Empty(Directory.GetFileSystemEntries(baseDir));
        }

        [Fact]
        public void ZipFilesNeedsThePasswordAndRemovesTheFolder()
        {
            String folder = Path.Combine(Path.GetTempPath(), "zip_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "db1"));
            File.WriteAllText(Path.Combine(folder, "db1", "db1_Alldata.sql"), "INSERT 1");
            String zipFile = folder + ".zip";

            // The last argument asks for the source folder to be removed after zipping.
            ZipUtil.ZipFiles(folder, zipFile, "zip_pwd", true);

            Assert.False(Directory.Exists(folder));
            using (ZipFile zip = ZipFile.Read(zipFile))
            {
                // Entries are stored relative to the zipped folder, with forward slashes.
                ZipEntry entry = zip["db1/db1_Alldata.sql"];
                // Extracting without the password must fail, which shows the entry is encrypted.
                Assert.Throws<BadPasswordException>(() => entry.Extract(new MemoryStream()));
                MemoryStream content = new MemoryStream();
                entry.ExtractWithPassword(content, "zip_pwd");
                Assert.Equal("INSERT 1", System.Text.Encoding.UTF8.GetString(content.ToArray()));
            }
        }
    }
}
