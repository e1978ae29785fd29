using System.Collections.Generic;
using System.Threading.Tasks;
using Torritix.Remediation.Agent.Common.DataModels;

namespace Torritix.Remediation.Agent.Common.Interfaces
{
    /// <summary>
    /// A plugin that the remediation engine hands rules to.
    /// </summary>
    public interface IProcessRemediationRules
    {
        /// <summary>
        /// Receives new rules from the remediation engine.
        /// </summary>
        Task OnNewRulesReceived(List<RemediationRule> remediationRules);
    }

    /// <summary>
    /// Validates JSON against a schema.
    /// </summary>
    public interface IJSONSchemaValidator
    {
    }
}
