namespace Torritix.Remediation.Agent.Common.Interfaces
{
    /// <summary>
    /// A unit of work run by a work unit processor.
    /// </summary>
    public interface IWorkUnit
    {
        /// <summary>
        /// Performs the work.
        /// </summary>
        /// <returns>true when done, false when it should be tried again.</returns>
        bool PerformProcessing();
    }

    /// <summary>
    /// Runs queued work units in order on a background worker.
    /// </summary>
    public interface IWorkUnitProcessor
    {
        /// <summary>
        /// Queues a work unit.
        /// </summary>
        void AddWorkUnitToQueue(IWorkUnit workUnit);

        /// <summary>
        /// Drops the work units that wait.
        /// </summary>
        void ClearQueue();
    }
}
