/*
 * Holds the program's user-scoped settings in one instance shared by the window, the dump, the
 * deletion and the tests. Each property is a typed view over the base indexer, and its default is
 * given as text in the attribute.
 */
using System.Configuration;

namespace mysql_backup.Properties
{
    /// <summary>
    /// User-scoped settings: the window changes them and Save() keeps them for the next start.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance, so reads and writes from the dump and deletion worker
        /// threads are serialized.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Mono saves a setting that still holds its default as an empty value, which then loads
        /// as empty; setting each one to its own value first makes every value be written.
        /// </summary>
        public override void Save()
        {
            foreach (SettingsProperty property in Properties)
            {
                this[property.Name] = this[property.Name];
            }
            base.Save();
        }

        [UserScopedSetting, DefaultSettingValue("root")]
        public string dbuser
        {
            get { return (string)this["dbuser"]; }
            set { this["dbuser"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string dbpwd
        {
            get { return (string)this["dbpwd"]; }
            set { this["dbpwd"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("localhost")]
        public string dbserver
        {
            get { return (string)this["dbserver"]; }
            set { this["dbserver"] = value; }
        }

        /// <summary>
        /// The default is a relative path, so it resolves against the working directory.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("backups")]
        public string baseDirForBackup
        {
            get { return (string)this["baseDirForBackup"]; }
            set { this["baseDirForBackup"] = value; }
        }

        /// <summary>
        /// Comma-separated database names. Spaces around names and repeats are tolerated: a list
        /// naming one database twice yields one folder and one request. With useBlackList the list
        /// names the databases to skip instead.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string dblist
        {
            get { return (string)this["dblist"]; }
            set { this["dblist"] = value; }
        }

        /// <summary>
        /// Prefix of each backup: the day's folder and its zip are named prefix plus yyyyMMdd, and
        /// deletion matches only names with this prefix.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("mysql_backup_")]
        public string NameForBackup
        {
            get { return (string)this["NameForBackup"]; }
            set { this["NameForBackup"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("mysqldump")]
        public string mysqldumpProgLocation
        {
            get { return (string)this["mysqldumpProgLocation"]; }
            set { this["mysqldumpProgLocation"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string zipPwd1
        {
            get { return (string)this["zipPwd1"]; }
            set { this["zipPwd1"] = value; }
        }

        /// <summary>
        /// Makes the data files use INSERT IGNORE statements, as the dump test checks.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool insertIgnore
        {
            get { return (bool)this["insertIgnore"]; }
            set { this["insertIgnore"] = value; }
        }

        /// <summary>
        /// For each selected database, saveInOneFile gives one all-data file, saveInSeparateFiles
        /// one file per table and saveBothWays both, and saveStructure adds a structure file.
        /// Example: two databases with one table each, saveBothWays and saveStructure give 2 × (1 +
        /// 1 + 1) = 6 requests.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool saveInSeparateFiles
        {
            get { return (bool)this["saveInSeparateFiles"]; }
            set { this["saveInSeparateFiles"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool saveInOneFile
        {
            get { return (bool)this["saveInOneFile"]; }
            set { this["saveInOneFile"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool saveBothWays
        {
            get { return (bool)this["saveBothWays"]; }
            set { this["saveBothWays"] = value; }
        }

        /// <summary>
        /// The structure file holds CREATE TABLE statements and no INSERT.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool saveStructure
        {
            get { return (bool)this["saveStructure"]; }
            set { this["saveStructure"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool useBlackList
        {
            get { return (bool)this["useBlackList"]; }
            set { this["useBlackList"] = value; }
        }

        /// <summary>
        /// When on, the day's folder is zipped with zipPwd1 and removed, and old backups are
        /// deleted only after the zip; when off, they are deleted after the last dump.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool compressToZip
        {
            get { return (bool)this["compressToZip"]; }
            set { this["compressToZip"] = value; }
        }

        /// <summary>
        /// Number of dumps allowed to run at once; further requests wait and start as earlier ones
        /// exit. At 0 nothing runs and the requests stay queued.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("2")]
        public int MaxNumberOfThreadsForDumps
        {
            get { return (int)this["MaxNumberOfThreadsForDumps"]; }
            set { this["MaxNumberOfThreadsForDumps"] = value; }
        }

        /// <summary>
        /// Number of newest dated backups kept; a date counts once whether it exists as folder, zip
        /// or both. At 0 the deletion removes nothing.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("7")]
        public int keepXBackups
        {
            get { return (int)this["keepXBackups"]; }
            set { this["keepXBackups"] = value; }
        }

        /// <summary>
        /// Form1 builds the version check from this; the tests point it at a local feed file.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("http://sourceforge.net/api/file/index/project-id/305287/mtime/desc/rss?path=%2Fversioninfo")]
        public string RssURL
        {
            get { return (string)this["RssURL"]; }
            set { this["RssURL"] = value; }
        }
    }
}
