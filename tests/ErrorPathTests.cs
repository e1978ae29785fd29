/*
 * Checks two failure paths of the agent's shared code: how WorkUnitProcessor retries, drops and
 * clears queued work, and when BackupAndRecovery can or cannot restore the database from its
 * Backup folder. WorkUnit wraps a delegate and counts how often the processor calls it, so each
 * test can tell from the counts alone what ran and how many times.
 */
using System;
using System.IO;
using System.Threading;
using SQLite;
using Torritix.Client.Framework;
using Torritix.Client.Framework.Common;
using Torritix.Remediation.Agent.Common;
using Torritix.Remediation.Agent.Common.Exceptions;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.Agent.Common.Utilities;
using Torritix.Remediation.SQLiteWrapper.Implementations;
using Xunit;

namespace TelemetryRules.Tests
{
    public sealed class ErrorPathTests
    {
        /// <summary>
        /// One logger, made from an agent on a fresh temporary folder, serves both tests.
        /// </summary>
        private static readonly ILog Log = new Agent(PluginHost.NewFolder()).CreateLogger("TEST", typeof(ErrorPathTests));

        private sealed class WorkUnit : IWorkUnit
        {
            private readonly Func<bool> Work;

            public WorkUnit(Func<bool> work)
            {
                Work = work;
            }

            /// <summary>
            /// Raised with Interlocked in PerformProcessing and read by the test thread through
            /// WaitFor and the assertions.
            /// </summary>
            public int Tries;

            public bool PerformProcessing()
            {
                Interlocked.Increment(ref Tries);
                return Work();
            }
        }

        [Fact]
        public void WorkUnitProcessorRetriesFalseThreeTimesDropsThrowingAndClearsWaiting()
        {
            var processor = new WorkUnitProcessor(Log, "test");
            var failing = new WorkUnit(() => false);
            var aborting = new WorkUnit(() => throw new AbortWorkUnitException("abort"));
            processor.AddWorkUnitToQueue(failing);
            processor.AddWorkUnitToQueue(aborting);
            // The 300 ms pause after the wait shows the count stops at three, and that a unit
            // throwing AbortWorkUnitException is called only once.
            Assert.True(PluginHost.WaitFor(() => failing.Tries == 3));
            Thread.Sleep(300);
            Assert.Equal(3, failing.Tries);
            Assert.Equal(1, aborting.Tries);

            var release = new ManualResetEventSlim();
            // Keeps the processor busy for up to 20 seconds until release is set, so waiting is
            // still in the queue when ClearQueue runs.
            var blocking = new WorkUnit(() => release.Wait(TimeSpan.FromSeconds(20)));
            var waiting = new WorkUnit(() => true);
            processor.AddWorkUnitToQueue(blocking);
            processor.AddWorkUnitToQueue(waiting);
            Assert.True(PluginHost.WaitFor(() => blocking.Tries == 1));
            processor.ClearQueue();
            // Releasing only after the clear means waiting's count of zero can only come from the
            // clear.
            release.Set();
            Thread.Sleep(300);
            Assert.Equal(0, waiting.Tries);
        }

        [Fact]
        public void RecoverDatabaseSaysFalseWithoutSoundBackupAndBackupKeepsLastSoundCopy()
        {
            var folder = PluginHost.NewFolder();
            var backup = new BackupAndRecovery(folder, "cache", "test", Log, new SQLiteDbMgrFactory(), new SystemThreadingTimerFactory());
            // A fresh folder has no backup, so there is nothing to recover.
            Assert.False(backup.RecoverDatabase());

            Directory.CreateDirectory(Path.Combine(folder, "Backup"));
            // 4096 bytes of 'x' are not an SQLite database, so a backup file that exists but is
            // unsound still gives false.
            File.WriteAllText(Path.Combine(folder, "Backup", "cache.sqlite"), new string('x', 4096));
            Assert.False(backup.RecoverDatabase());

            using (var db = new SQLiteConnection(Path.Combine(folder, "cache.sqlite")))
            {
                db.Execute("CREATE TABLE Rules (Id INTEGER)");
            }

            // The first InitBackup copies a sound cache; the second one runs on a junk cache, and
            // recovery still succeeding shows the sound copy was kept.
            backup.InitBackup();
            File.WriteAllText(Path.Combine(folder, "cache.sqlite"), new string('x', 4096));
            backup.InitBackup();
            Assert.True(backup.RecoverDatabase());
        }
    }
}
