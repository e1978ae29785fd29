/*
 * Queues work units and runs them one at a time on a thread-pool task that starts on demand and
 * exits when the queue drains. Enqueue and the worker share the queue and the running flag under a
 * lock on the queue, so at most one worker runs at once. A unit that returns false goes back to
 * the end of the queue with its try count, so units already waiting run before its retry. An
 * exception drops the unit after logging.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Remediation.Agent.Common.Exceptions;
using Torritix.Remediation.Agent.Common.Interfaces;

namespace Torritix.Remediation.Agent.Common
{
    /// <summary>
    /// Runs queued work units in order on one background worker. A unit that returns false
    /// is queued again, three tries in all; one that throws is dropped.
    /// </summary>
    public sealed class WorkUnitProcessor : IWorkUnitProcessor
    {
        /// <summary>
        /// With 3, a unit that keeps returning false runs on tries 1, 2 and 3, and the third
        /// failure drops it.
        /// </summary>
        private const int MaxTries = 3;

        private readonly ILog Log;
        private readonly string Name;
        /// <summary>
        /// Each entry carries how many times the unit has already run, and new units start at 0.
        /// </summary>
        private readonly Queue<(IWorkUnit WorkUnit, int Tries)> Queue = new Queue<(IWorkUnit WorkUnit, int Tries)>();
        /// <summary>
        /// Guarded by the lock on Queue; it is true from the moment a worker is scheduled until
        /// that worker finds the queue empty.
        /// </summary>
        private bool WorkerRunning;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="log">ILog instance for logging</param>
        /// <param name="name">name of the processor, for the log</param>
        public WorkUnitProcessor(ILog log, string name)
        {
            Log = log;
            Name = name;
        }

        /// <inheritdoc />
        public void AddWorkUnitToQueue(IWorkUnit workUnit)
        {
            Enqueue(workUnit, 0);
        }

        /// <inheritdoc />
        public void ClearQueue()
        {
            lock (Queue)
            {
                // Only waiting units are dropped, and a unit the worker has already dequeued still
                // runs to its end.
                Log.Trace($"[{Name}] {nameof(ClearQueue)} - {Queue.Count} work units dropped");
                Queue.Clear();
            }
        }

        private void Enqueue(IWorkUnit workUnit, int tries)
        {
            lock (Queue)
            {
                Queue.Enqueue((workUnit, tries));
                if (!WorkerRunning)
                {
                    WorkerRunning = true;
                    Task.Run(ProcessQueue);
                }
            }
        }

        private void ProcessQueue()
        {
            while (true)
            {
                (IWorkUnit WorkUnit, int Tries) item;
                lock (Queue)
                {
                    if (Queue.Count == 0)
                    {
                        // The flag is cleared inside the same lock as the empty check, so a unit
                        // enqueued right afterwards sees false and starts a new worker instead of
                        // being left waiting.
                        WorkerRunning = false;
                        return;
                    }

                    item = Queue.Dequeue();
                }

                // Tries counts this run, so a fresh unit with 0 becomes 1 here.
                var tries = item.Tries + 1;
                try
                {
                    if (item.WorkUnit.PerformProcessing())
                    {
                        continue;
                    }

                    if (tries < MaxTries)
                    {
                        Log.Warning($"[{Name}] {item.WorkUnit.GetType().Name} failed on try {tries}, it will be tried again");
                        // WorkerRunning is still true when the worker re-enters Enqueue, so no
                        // second worker is started.
                        Enqueue(item.WorkUnit, tries);
                    }
                    else
                    {
                        Log.Error($"[{Name}] {item.WorkUnit.GetType().Name} failed {tries} times and is dropped");
                    }
                }
                catch (AbortWorkUnitException ex)
                {
                    Log.Error($"[{Name}] {item.WorkUnit.GetType().Name} aborted: {ex.Message}");
                }
                catch (Exception ex)
                {
                    Log.Error($"[{Name}] {item.WorkUnit.GetType().Name} threw and is dropped: {ex.Message}");
                    Log.Trace(ex);
                }
            }
        }
    }
}
