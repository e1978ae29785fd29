using System;
using System.Threading;

namespace Torritix.Remediation.Agent.Common.Interfaces
{
    /// <summary>
    /// Backs a database up and recovers it from its backup.
    /// </summary>
    public interface IBackupAndRecovery
    {
        /// <summary>
        /// Backs the database up now and then periodically.
        /// </summary>
        void InitBackup();

        /// <summary>
        /// Copies a sound backup back over the database.
        /// </summary>
        /// <returns>true when the database was recovered, otherwise false.</returns>
        bool RecoverDatabase();
    }

    /// <summary>
    /// Makes timers.
    /// </summary>
    public interface ITimerFactory
    {
        /// <summary>
        /// Creates a timer that calls back after the due time and then every period.
        /// </summary>
        Timer CreateTimer(TimerCallback callback, object state, TimeSpan dueTime, TimeSpan period);
    }
}
