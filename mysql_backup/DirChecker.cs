/*
 * Decides whether a directory tree has stopped growing by summing the sizes of all files under it
 * twice, one second apart. DelDir polls that check until the total holds still, then removes the
 * folder recursively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;

namespace mysql_backup
{
    public class DirChecker
    {
        
        /// <summary>
        /// Equal totals across the one-second gap count as stable: 5000 then 5000 bytes gives true,
        /// 5000 then 5200 gives false.
        /// </summary>
        public static bool CheckDirForStableByteNumber(String inputFolderPath)
        {
            long bytes = GetTotalBytesInDir(inputFolderPath);
            Thread.Sleep(1000);
            long bytes2 = GetTotalBytesInDir(inputFolderPath);

            if(bytes == bytes2)
            {
                return true;
            }

            return false;
        }
        private static long GetTotalBytesInDir(String inputFolderPath)
        {
            string[] files = Directory.GetFiles(inputFolderPath,"*.*", SearchOption.AllDirectories);

            return files.Select(file => GetFileLength(file)).Sum();
        }

        private static long GetFileLength(String filename)
        {          
            long fileSize;

            try
            {
                FileInfo fileInfo = new FileInfo(filename);
                fileSize = fileInfo.Length;
            }
            catch (FileNotFoundException)
            {
                // A file removed between listing and measuring adds zero instead of aborting the
                // sum.
                fileSize = 0;
            }
            return fileSize;
        }

        public static void DelDir(String inputFolderPath)
        {
            while (CheckDirForStableByteNumber(inputFolderPath) != true)
            {
                Thread.Sleep(1000);
            }

            try
            {              
                Directory.Delete(inputFolderPath, true);
            }
            catch
            {
                
            }
        }
    }
}
