namespace Torritix.Remediation.Agent.Plugin.TelemetryRules.Interfaces
{
  using Torritix.Client.Framework.Interfaces;
  using Torritix.Remediation.Agent.Common.DataModels;

  /// <summary>
  /// Rule expression evaluator interface
  /// </summary>
  public interface ITelemetryRuleExecution
  {
    /// <summary>
    /// Evaluates an expression.
    /// </summary>
    /// <param name="agent">agent object</param>
    /// <param name="ruleExpression">an expression.</param>
    /// <returns>the result of the evaluation.</returns>
    bool ExecuteTelemetryRule(IAgent agent, Expression ruleExpression);

  }
}
