/*
 * Prunes dated backups in one folder: DeleteBackupsNow collects the top-level .zip files and
 * subfolders named as the default name followed by eight digits. It maps each full path to those
 * digits and deletes every entry whose digits are not among the keepXBackups highest. Files and
 * folders share one dictionary, so a zip and a folder with the same digits count as one backup.
 * Errors are swallowed, and the completion event is raised at the end of every call, even when
 * inputs are rejected or the search fails.
 */
using MyInterfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DeleteOldBackups
{
    public class DeleteOldBackups : IDeleteOldBackups
    {
        /// <summary>
        /// Backing field for the event below; it is public as well, so subscribers can attach
        /// through either one.
        /// </summary>
        public event TriggerGUIWhenDone _triggerGUIWhenBackupDeletionIsDone;

        public event TriggerGUIWhenDone LetGuiKnowBackupDeletionIsDoneEvent
        {
            add
            {
                _triggerGUIWhenBackupDeletionIsDone += value;
            }
            remove
            {
                _triggerGUIWhenBackupDeletionIsDone -= value;
            }
        }

        /// <summary>
        /// The null check keeps a call with no subscribers from throwing NullReferenceException.
        /// </summary>
        private void LetGuiKnowWhenBackupDeletionIsDone()
        {
            if (_triggerGUIWhenBackupDeletionIsDone != null)
            {
                _triggerGUIWhenBackupDeletionIsDone();
            }
        }

        public void DeleteBackupsNow(string baseFolder, string myDefaultName,
           int keepXBackups)
        {
            string myDirectorySeparatorChar = System.IO.Path
               .DirectorySeparatorChar.ToString();
            // A zero or negative count is rejected instead of deleting every backup; rejected
            // inputs still reach the completion event below.
            if (baseFolder != string.Empty && myDefaultName != string.Empty &&
               keepXBackups > 0)
            {
                // The empty catch covers a missing base folder, where GetFiles throws before
                // anything is deleted, and any failure that escapes DeleteOldDirsAndFiles.
                try
                {
                    Dictionary<string, string> fileTrackerDictionary =
                       new Dictionary<string, string>();

                    // Both searches must finish before deletion so the newest dates are chosen
                    // from files and folders together.
                    GetFilesAndAddToDictionary(baseFolder,
                       myDirectorySeparatorChar, myDefaultName,
                       fileTrackerDictionary);

                    GetFolderAndAddToDictionary(baseFolder,
                       myDirectorySeparatorChar, myDefaultName,
                       fileTrackerDictionary);

                    DeleteOldDirsAndFiles(keepXBackups, fileTrackerDictionary);
                }
                catch
                {
                }
            }
            LetGuiKnowWhenBackupDeletionIsDone();
        }

        private void GetFilesAndAddToDictionary(string baseFolder,
           string myDirectorySeparatorChar, string myDefaultName,
           Dictionary<string, string> fileTrackerDictionary)
        {
            IEnumerable<FileInfo> fileList;
            // Groups are name (1), digits plus extension (2), digits (3) and extension (4); the
            // leading .* makes the match start at the path's beginning, so its Value is the full
            // path. For C:\Backups\Data10000002.zip with name Data, the entry is that path mapped
            // to 10000002.
            string txt = ".*\\" + myDirectorySeparatorChar + "(" + myDefaultName
               + ")((\\d{8})(.zip))$";
            Regex searchTerm = new Regex(txt, RegexOptions.IgnoreCase);
            fileList = GetFiles(baseFolder);
            runQueryToCheckDates(fileTrackerDictionary, searchTerm, fileList);
        }

        private void GetFolderAndAddToDictionary(string baseFolder,
           string myDirectorySeparatorChar, string myDefaultName,
           Dictionary<string, string> fileTrackerDictionary)
        {
            IEnumerable<DirectoryInfo> folderList;
            // Same shape without the extension; the doubled parentheses keep the digits in group
            // 3, so runQueryToCheckDates can read Groups[3] for both patterns.
            string txt = ".*\\" + myDirectorySeparatorChar + "(" + myDefaultName
               + ")((\\d{8}))$";
            Regex searchTerm = new Regex(txt, RegexOptions.IgnoreCase);
            folderList = GetFolders(baseFolder);
            runQueryToCheckDates(fileTrackerDictionary, searchTerm, folderList);
        }

        /// <summary>
        /// Adds each matching file as full path to eight-digit string. The pattern starts with .*
        /// and ends with $, so a path yields at most one match, and paths within one folder are
        /// unique, so Add meets no duplicate key.
        /// </summary>
        private void runQueryToCheckDates(Dictionary<string, string>
           fileTrackerDictionary, Regex searchTerm, IEnumerable<FileInfo>
           fileList)
        {
            var matchQuery = from file in fileList
                             let matches = searchTerm.Matches(file.FullName)
                             where searchTerm.Matches(file.FullName).Count > 0
                             select new
                             {
                                 matches = from match in matches.Cast<Match>()
                                           let foundDate = match.Groups[3].ToString()
                                           select new
                                           {
                                               fileName = match.Value,
                                               foundDate
                                           }
                             };

            foreach (var found in matchQuery)
            {
                foreach (var item in found.matches)
                {
                    fileTrackerDictionary.Add(item.fileName, item.foundDate);
                }
            }
        }

        /// <summary>
        /// Folder version of the same query; it fills the same dictionary after the files have been
        /// added.
        /// </summary>
        private void runQueryToCheckDates(Dictionary<string, string>
           fileTrackerDictionary, Regex searchTerm,
           IEnumerable<DirectoryInfo> folderList)
        {
            var matchQuery = from folder in folderList
                             let matches = searchTerm.Matches(folder.FullName)
                             where searchTerm.Matches(folder.FullName).Count > 0
                             select new
                             {
                                 matches = from match in matches.Cast<Match>()
                                           let foundDate = match.Groups[3].ToString()
                                           select new
                                           {
                                               fileName = match.Value,
                                               foundDate
                                           }
                             };

            foreach (var found in matchQuery)
            {
                foreach (var item in found.matches)
                {
                    fileTrackerDictionary.Add(item.fileName, item.foundDate);
                }
            }
        }

        private static IEnumerable<FileInfo> GetFiles(string path)
        {
            // Only the top level of path is listed, so backups in nested folders are never
            // considered.
            if (!System.IO.Directory.Exists(path))
            {
                // Caught by the empty catch in DeleteBackupsNow, which then only raises the
                // completion event.
                throw new System.IO.DirectoryNotFoundException();
            }

            string[] fileNames = null;
            List<FileInfo> matchingFiles = new List<FileInfo>();
            fileNames = System.IO.Directory.GetFiles(path, "*.*");
            foreach (string fileName in fileNames)
            {
                matchingFiles.Add(new FileInfo(fileName));
            }
            return matchingFiles;
        }

        private static IEnumerable<DirectoryInfo> GetFolders(string path)
        {
            if (!System.IO.Directory.Exists(path))
            {
                throw new System.IO.DirectoryNotFoundException();
            }

            string[] folderNames = null;
            List<DirectoryInfo> matchingFolders = new List<DirectoryInfo>();
            folderNames = System.IO.Directory.GetDirectories(path);
            foreach (string folderName in folderNames)
            {
                matchingFolders.Add(new DirectoryInfo(folderName));
            }
            return matchingFolders;
        }

        private static void DeleteOldDirsAndFiles(int keepXBackups,
           Dictionary<string, string> fileAndFolderTracker)
        {
            // String order matches numeric order because every value is exactly eight digits.
            // Example: values 10000003 (a zip and a folder), 10000002 and 10000001 with
            // keepXBackups 2 give topDates [10000003, 10000002], so both 10000003 entries stay and
            // only 10000001 is deleted. With fewer distinct dates than keepXBackups, nothing is
            // deleted.
            List<string> topDates = (from dates in
                                         fileAndFolderTracker.Values
                                     orderby dates descending
                                     select dates).Distinct()
               .Take(keepXBackups).ToList();
            foreach (KeyValuePair<string, string> kvp in fileAndFolderTracker)
            {
                // GetAttributes sits outside the per-entry try, so an error here ends the whole
                // pass and is caught in DeleteBackupsNow.
                FileAttributes attr = System.IO.File.GetAttributes(kvp.Key);
                if ((attr & FileAttributes.Directory) == FileAttributes
                   .Directory)
                {
                    // Each deletion has its own empty catch, so one locked entry does not stop the
                    // rest.
                    try
                    {
                        if (!topDates.Contains(kvp.Value))
                        {
                            // A read-only file inside would make the recursive Delete fail, so
                            // file attributes are reset first.
                            ClearAttributesWithinFolder(kvp.Key);
                            System.IO.Directory.Delete(kvp.Key, true);
                        }
                    }
                    catch
                    {
                    }
                }
                else
                {
                    try
                    {
                        if (!topDates.Contains(kvp.Value))
                        {
                            // Setting Normal clears read-only, which would otherwise make
                            // File.Delete fail.
                            System.IO.File.SetAttributes(kvp.Key,
                               FileAttributes.Normal);
                            System.IO.File.Delete(kvp.Key);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Recurses depth-first and sets each file under currentDir to Normal; the folders' own
        /// attributes are left unchanged.
        /// </summary>
        private static void ClearAttributesWithinFolder(string currentDir)
        {
            if (System.IO.Directory.Exists(currentDir))
            {
                string[] subDirs = System.IO.Directory.GetDirectories(currentDir);
                foreach (string dir in subDirs)
                {
                    ClearAttributesWithinFolder(dir);
                }

                string[] files;
                files = System.IO.Directory.GetFiles(currentDir);
                foreach (string file in files)
                {
                    System.IO.File.SetAttributes(file, FileAttributes.Normal);
                }
            }
        }
    }
}
