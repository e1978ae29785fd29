using System.Collections.Generic;
using Newtonsoft.Json;

namespace Torritix.Remediation.Agent.Common.DataModels
{
    /// <summary>
    /// Request to create a problem on the server for a failed rule.
    /// </summary>
    public class CreateProblemRequest
    {
        /// <summary>Primary key of the rule on the server.</summary>
        public string RemediationRule_PrimaryKey { get; set; }

        /// <summary>Rule id.</summary>
        public int RuleId { get; set; }

        /// <summary>In-process data, such as the logger; not sent to the server.</summary>
        [JsonIgnore]
        public Dictionary<string, object> Metadata { get; set; }

        /// <summary>Type of the problem.</summary>
        public string Type { get; set; }

        /// <summary>Type of the rule.</summary>
        public string RuleType { get; set; }

        /// <summary>Details of the rule execution.</summary>
        public RuleTriggerDetails Details { get; set; }
    }

    /// <summary>
    /// Server response to a create problem request.
    /// </summary>
    public class CreateProblemResponse
    {
        /// <summary>Id of the incident created, a number.</summary>
        public string IncidentId { get; set; }
    }
}
