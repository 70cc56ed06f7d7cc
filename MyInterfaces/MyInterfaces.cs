/*
 * Contracts through which the window starts the dumps, asks how many were requested, deletes old
 * backups and checks the feed version. Deletion reports its end through an argument-free event
 * rather than a return value.
 */
using System;
using System.Collections.Generic;

namespace MyInterfaces
{
    public delegate void TriggerGUIWhenDone();

    public interface IDeleteOldBackups
    {
        event TriggerGUIWhenDone LetGuiKnowBackupDeletionIsDoneEvent;
        void DeleteBackupsNow(string baseFolder, string myDefaultName, int keepXBackups);
    }

    public interface IVersionCheck
    {
        bool NewVersionAvailable(string currentVersion);
        string GetLatestVersionOnServer();
    }

    public interface IMySQLDump
    {
        void DoWorkOnDump();
        int GetNumberOfDumpRequests();
    }

    public interface IDBHandling
    {
        List<String> GetDBInfo(String query);
    }
}
