/*
 * Checks deletion against a temporary folder that mixes matching folders and zips with another
 * prefix, another extension and a read-only file. It then repeats the call with nothing to keep
 * and with a missing folder.
 */
using System;
using System.IO;
using MyInterfaces;
using Xunit;

namespace Tests
{
    public class DeleteOldBackupsTests
    {
        [Fact]
        public void KeepsTheNewestDatesAndAlwaysReportsDone()
        {
            String baseDir = Path.Combine(Path.GetTempPath(), "delete_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(baseDir, "name_20240101", "db"));
            String readOnlyFile = Path.Combine(baseDir, "name_20240101", "db", "old.sql");
            File.WriteAllText(readOnlyFile, "");
            // This read-only file sits inside the oldest folder, which must still be removed
            // whole.
            File.SetAttributes(readOnlyFile, FileAttributes.ReadOnly);
            File.WriteAllText(Path.Combine(baseDir, "name_20240101.zip"), "");
            File.WriteAllText(Path.Combine(baseDir, "name_20240102.zip"), "");
            Directory.CreateDirectory(Path.Combine(baseDir, "name_20240103"));
            File.WriteAllText(Path.Combine(baseDir, "name_20240103.zip"), "");
            File.WriteAllText(Path.Combine(baseDir, "other_20240101.zip"), "");
            File.WriteAllText(Path.Combine(baseDir, "name_20240101.txt"), "");

            IDeleteOldBackups deleteOldBackups = new DeleteOldBackups.DeleteOldBackups();
            int doneEvents = 0;
            deleteOldBackups.LetGuiKnowBackupDeletionIsDoneEvent += () => doneEvents++;

            // Three dates match the prefix: the first as folder and zip, the second as zip only,
            // the third as both. Keeping 2 removes only the first date's folder and zip, while the
            // other prefix and the .txt file stay.
            deleteOldBackups.DeleteBackupsNow(baseDir, "name_", 2);

            Assert.Equal(1, doneEvents);
            Assert.False(Directory.Exists(Path.Combine(baseDir, "name_20240101")));
            Assert.False(File.Exists(Path.Combine(baseDir, "name_20240101.zip")));
            Assert.True(File.Exists(Path.Combine(baseDir, "name_20240102.zip")));
            Assert.True(Directory.Exists(Path.Combine(baseDir, "name_20240103")));
            Assert.True(File.Exists(Path.Combine(baseDir, "name_20240103.zip")));
            Assert.True(File.Exists(Path.Combine(baseDir, "other_20240101.zip")));
            Assert.True(File.Exists(Path.Combine(baseDir, "name_20240101.txt")));

            // Keeping 0 and a missing folder both delete nothing, yet each still raises the done
            // event that the window needs to end a run.
            deleteOldBackups.DeleteBackupsNow(baseDir, "name_", 0);
            deleteOldBackups.DeleteBackupsNow(Path.Combine(baseDir, "missing"), "name_", 2);

            Assert.Equal(3, doneEvents);
            Assert.True(File.Exists(Path.Combine(baseDir, "name_20240102.zip")));
        }
    }
}
