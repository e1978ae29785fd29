/*
 * Keeps a copy of <dbFolder>/<dbName>.sqlite at Backup/<dbName>.sqlite and can restore it.
 * InitBackup backs up at once and then every hour on a timer. Each backup is first copied into
 * Backup/New and checked with the database manager's integrity check, and it replaces the previous
 * backup only when the check passes. RecoverDatabase copies the backup over the live file only
 * when the backup exists and passes the same check. Failures are logged and reported as false, not
 * thrown.
 */
using System;
using System.IO;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.SQLiteWrapper.Interfaces;

namespace Torritix.Remediation.Agent.Common.Utilities
{
    /// <summary>
    /// Backs a SQLite database up into the Backup folder beside it every hour, and recovers it from there.
    /// </summary>
    public sealed class BackupAndRecovery : IBackupAndRecovery
    {
        private static readonly TimeSpan BackupInterval = TimeSpan.FromHours(1);

        private readonly string DbName;
        private readonly string DbFile;
        private readonly string BackupFolder;
        private readonly string BackupFile;
        private readonly string OwnerName;
        private readonly ILog Log;
        private readonly ISQLiteDbMgrFactory DbMgrFactory;
        private readonly ITimerFactory TimerFactory;
        /// <summary>
        /// Replaced on each InitBackup call; the old timer is disposed first so that repeated calls
        /// do not leave two backup timers running.
        /// </summary>
        private Timer BackupTimer;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="dbFolder">folder of the database file</param>
        /// <param name="dbName">name of the database, without extension</param>
        /// <param name="ownerName">name of the owner, for the log</param>
        /// <param name="log">ILog instance for logging</param>
        /// <param name="dbMgrFactory">opens the backup to check it</param>
        /// <param name="timerFactory">makes the backup timer</param>
        public BackupAndRecovery(string dbFolder, string dbName, string ownerName, ILog log, ISQLiteDbMgrFactory dbMgrFactory, ITimerFactory timerFactory)
        {
            DbName = dbName;
            // For example, dbFolder "C:\Data" and dbName "rules" give C:\Data\rules.sqlite, with
            // the backup at C:\Data\Backup\rules.sqlite.
            DbFile = Path.Combine(dbFolder, dbName + ".sqlite");
            BackupFolder = Path.Combine(dbFolder, "Backup");
            BackupFile = Path.Combine(BackupFolder, dbName + ".sqlite");
            OwnerName = ownerName;
            Log = log;
            DbMgrFactory = dbMgrFactory;
            TimerFactory = timerFactory;
        }

        /// <inheritdoc />
        public void InitBackup()
        {
            BackupDatabase(null);
            BackupTimer?.Dispose();
            // The first timed backup comes one hour after the immediate one above, then one
            // follows every hour.
            BackupTimer = TimerFactory.CreateTimer(BackupDatabase, null, BackupInterval, BackupInterval);
        }

        /// <inheritdoc />
        public bool RecoverDatabase()
        {
            try
            {
                // The existence test comes first because the factory opens or creates the file, so
                // checking a missing backup would create an empty one.
                if (!File.Exists(BackupFile) || !IsBackupSound(BackupFolder))
                {
                    Log.Warning($"[{OwnerName}] {nameof(RecoverDatabase)} - No sound backup of {DbName}");
                    return false;
                }

                File.Copy(BackupFile, DbFile, true);
                Log.Info($"[{OwnerName}] {nameof(RecoverDatabase)} - {DbName} recovered from its backup");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"[{OwnerName}] {nameof(RecoverDatabase)} - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The unused state parameter lets this method serve as the TimerCallback. Everything is
        /// caught because the method also runs on timer threads, where an escaping exception would
        /// be unhandled.
        /// </summary>
        private void BackupDatabase(object state)
        {
            try
            {
                // the copy is checked beside the last backup, which it replaces only when sound
                var newFolder = Path.Combine(BackupFolder, "New");
                var newFile = Path.Combine(newFolder, DbName + ".sqlite");
                // This also creates the Backup folder on the first run, since parent folders are
                // created too.
                Directory.CreateDirectory(newFolder);
                File.Copy(DbFile, newFile, true);
                // The factory resolves newFolder and DbName to newFile, so this checks the fresh
                // copy.
                if (IsBackupSound(newFolder))
                {
                    File.Move(newFile, BackupFile, true);
                    Log.Trace($"[{OwnerName}] {nameof(BackupDatabase)} - {DbName} backed up");
                }
                else
                {
                    File.Delete(newFile);
                    Log.Error($"[{OwnerName}] {nameof(BackupDatabase)} - Copy of {DbName} failed its integrity check and was deleted; the last backup is kept");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[{OwnerName}] {nameof(BackupDatabase)} - {ex.Message}");
            }
        }

        private bool IsBackupSound(string folder)
        {
            var backupDbMgr = DbMgrFactory.CreateInstance(folder, DbName);
            try
            {
                return backupDbMgr.IntegrityCheck();
            }
            finally
            {
                // This runs in finally, so the checked file's connection is closed even when the
                // check throws, before the caller moves, deletes or copies that file.
                backupDbMgr.CloseDb();
            }
        }
    }
}
