using System;

namespace Torritix.Remediation.Agent.Common.Exceptions
{
    /// <summary>
    /// Thrown by a work unit that must not be tried again.
    /// </summary>
    public sealed class AbortWorkUnitException : Exception
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="message">why the work unit is aborted</param>
        public AbortWorkUnitException(string message) : base(message)
        {
        }
    }
}
