/*
 * Creates System.Threading.Timer instances behind ITimerFactory, so callers receive timers through
 * an interface.
 */
using System;
using System.Threading;
using Torritix.Remediation.Agent.Common.Interfaces;

namespace Torritix.Remediation.Agent.Common.Utilities
{
    /// <summary>
    /// Makes System.Threading timers.
    /// </summary>
    public sealed class SystemThreadingTimerFactory : ITimerFactory
    {
        /// <inheritdoc />
        public Timer CreateTimer(TimerCallback callback, object state, TimeSpan dueTime, TimeSpan period)
        {
            // The timer begins counting as soon as it is constructed, and a period of
            // Timeout.InfiniteTimeSpan makes it fire only once.
            return new Timer(callback, state, dueTime, period);
        }
    }
}
