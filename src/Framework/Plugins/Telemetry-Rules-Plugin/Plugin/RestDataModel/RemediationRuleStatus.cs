namespace Torritix.Remediation.Agent.Plugin.TelemetryRules.RestDataModel
{
  /// <summary>
  /// This is used to keep track of current state of rule execution
  /// at each stage where some error has occured, the corresponding
  /// enum can be used to notify to server.
  /// </summary>
  public enum RemediationRuleStatus
  {
    /// <summary>
    /// Default
    /// </summary>
    Unknown,

    /// <summary>
    /// This status to be used when rule is just received from the server
    /// </summary>
    RuleNotRun,

    /// <summary>
    /// Rule is executed and it failed, create a case
    /// </summary>
    RuleFailedIncidentNotCreated,
    /// <summary>
    /// Case Created 
    /// </summary>
    RuleFailedIncidentCreated,
    /// <summary>
    /// Rule Passed 
    /// </summary>
    RulePassed,
    /// <summary>
    /// Rule result notified to the server
    /// </summary>
    RuleNotifiedToServer
  }

}
