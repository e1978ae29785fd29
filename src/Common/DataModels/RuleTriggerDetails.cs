namespace Torritix.Remediation.Agent.Common.DataModels
{
    /// <summary>
    /// Details of one execution of a rule.
    /// </summary>
    public class RuleTriggerDetails
    {
        /// <summary>Rule id.</summary>
        public string RuleId { get; set; }

        /// <summary>Id of this execution.</summary>
        public string TriggerId { get; set; }

        /// <summary>Service tag of the device.</summary>
        public string AssetId { get; set; }

        /// <summary>Local time of the execution.</summary>
        public string TriggerTimeInLocal { get; set; }

        /// <summary>UTC time of the execution.</summary>
        public string TriggerTimeInUTC { get; set; }

        /// <summary>Result of the execution.</summary>
        public ScriptExecutionStatus Status { get; set; }

        /// <summary>Id of the incident created for a failed rule.</summary>
        public string IncidentId { get; set; }
    }

    /// <summary>
    /// Result of a rule execution.
    /// </summary>
    public enum ScriptExecutionStatus
    {
        /// <summary>The rule failed.</summary>
        Failed,

        /// <summary>The rule passed.</summary>
        CompletedSuccessfully
    }
}
