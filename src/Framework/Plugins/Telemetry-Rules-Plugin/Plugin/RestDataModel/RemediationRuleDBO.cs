namespace Torritix.Remediation.Agent.Plugin.TelemetryRules.RestDataModel
{
  using System;
  using SQLite;

  /// <summary>
  /// POCO class to model the remediation rule to execute.
  /// </summary>
  public class RemediationRuleDBO
  {
    /// <summary>
    /// primary key, which is the same as the rule id pushed down from the server
    /// </summary>
    [PrimaryKey]
    public int RuleId
    {
      // One row per rule id, and saving new rules updates the row that has the same id instead of
      // adding a second one.
      get;
      set;
    }

    /// <summary>
    /// Id of the incident created on the server for a failed rule
    /// </summary>

    public string IncidentId
    {
      // Empty until the server returns an incident for a failed rule; re-saving the rule does not
      // clear it.
      get;
      set;
    }

    /// <summary>
    /// serialized remediation rule
    /// </summary>
    public string SerializedRule
    {
      get;
      set;
    }

    /// <summary>
    /// serialized remediation rule trigger details
    /// </summary>
    public string SerializedRuleTriggerDetails
    {
      // Replaced on every run with the latest trigger details, so only the most recent run is
      // kept.
      get;
      set;
    }

    /// <summary>
    /// indicates the status of rule execution:
    /// rule not run, 
    /// rule failed incident not created, 
    /// rule failed incident created, 
    /// rule passed, 
    /// rule notified to server
    /// </summary>
    public RemediationRuleStatus RuleStatus
    {
      // sqlite-net stores enums by their numeric value by default, so reordering or inserting
      // members would change the meaning of existing rows.
      get;
      set;
    }

    /// <summary>
    /// datetime of when the rule was created
    /// </summary>
    public DateTime CreatedOn
    {
      get;
      set;
    }

    /// <summary>
    /// datetime of when the rule was updated
    /// </summary>
    public DateTime UpdatedOn
    {
      get;
      set;
    }

    /// <summary>
    /// datetime of when the rule was last executed
    /// </summary>
    public DateTime LastExecuted
    {
      // Holds default(DateTime) until the rule has run once.
      get;
      set;
    }



  }


}
