/*
 * Test parallelization is switched off for the whole assembly because every test writes the one
 * shared Settings instance and hooks the shared event instance. The static constructor runs once,
 * before the first use of the class, so the databases exist before any run. Each test then calls
 * UseTestServer to reset the settings that other tests change.
 */
using System;
using System.IO;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Points the program's settings at the MariaDB user that .ci/run creates and at a new empty
    /// backup folder, and makes the two small databases the runs back up.
    /// </summary>
    static class TestSetup
    {
        public const String DbUser = "backup";
        public const String DbPwd = "backup_pwd";
        /// <summary>
        /// A feed file next to the test binaries, so the version check reads no network source.
        /// </summary>
        public static readonly String FeedPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "versioninfo.rss");

        static TestSetup()
        {
            CreateDatabase("mbtest_a", "t_a", "alpha");
            CreateDatabase("mbtest_b", "t_b", "beta");
        }

        public static String UseTestServer(String nameForBackup)
        {
            mysql_backup.Properties.Settings settings = mysql_backup.Properties.Settings.Default;
            settings.dbserver = "localhost";
            settings.dbuser = DbUser;
            settings.dbpwd = DbPwd;
            settings.mysqldumpProgLocation = "mysqldump";
            // Reset here because single tests set other values, such as 0 or 1.
            settings.MaxNumberOfThreadsForDumps = 2;
            settings.NameForBackup = nameForBackup;
            // A new folder per call keeps leftovers of earlier tests out of the deletion and
            // folder-listing checks.
            settings.baseDirForBackup = Path.Combine(Path.GetTempPath(), "mysql_backup_test_" + Guid.NewGuid().ToString("N"));
            settings.RssURL = FeedPath;
            Directory.CreateDirectory(settings.baseDirForBackup);
            return settings.baseDirForBackup;
        }

        private static void CreateDatabase(String database, String table, String value)
        {
            using (MySqlConnection connection = new MySqlConnection("Server=localhost;User ID=" + DbUser + ";Password=" + DbPwd))
            {
                connection.Open();
                // IF NOT EXISTS and REPLACE let reruns on the same server leave one row with the
                // expected value. Names are concatenated because identifiers cannot be SQL
                // parameters, while the value goes in as a parameter.
                new MySqlCommand("CREATE DATABASE IF NOT EXISTS " + database, connection).ExecuteNonQuery();
                new MySqlCommand("CREATE TABLE IF NOT EXISTS " + database + "." + table + " (id INT PRIMARY KEY, name VARCHAR(20))", connection).ExecuteNonQuery();
                MySqlCommand insert = new MySqlCommand("REPLACE INTO " + database + "." + table + " VALUES (1, @name)", connection);
                insert.Parameters.AddWithValue("@name", value);
                insert.ExecuteNonQuery();
            }
        }
    }
}
