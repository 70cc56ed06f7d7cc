using System;
using Ionic.Zip;
using mysql_backup;

namespace FolderZipper
{
    public class ZipUtil
    {
        /// <summary>
        /// Writes every file under inputFolderPath to outputPathAndFile, paths relative to the
        /// folder, encrypted when password is not empty. With deleteFolder the folder is removed
        /// afterwards.
        /// </summary>
        public static void ZipFiles(String inputFolderPath, String outputPathAndFile, String password, bool deleteFolder)
        {
            using (ZipFile zip = new ZipFile())
            {
                if (!String.IsNullOrEmpty(password))
                {
                    zip.Password = password;
                }
                zip.AddDirectory(inputFolderPath);
                zip.Save(outputPathAndFile);
            }

            if (deleteFolder)
            {
                DirChecker.DelDir(inputFolderPath);
            }
        }
    }
}
