using System.Collections.Generic;

namespace Torritix.Remediation.Agent.Common.DataModels
{
    /// <summary>
    /// A remediation rule pushed down from the server.
    /// </summary>
    public class RemediationRule
    {
        /// <summary>
        /// Primary key of the rule on the server.
        /// </summary>
        public string RemediationRule_PrimaryKey { get; set; }

        /// <summary>
        /// Identity of the rule.
        /// </summary>
        public Rule Rule { get; set; }

        /// <summary>
        /// Expression evaluated against the device.
        /// </summary>
        public Expression Expression { get; set; }
    }

    /// <summary>
    /// Identity of a remediation rule.
    /// </summary>
    public class Rule
    {
        /// <summary>
        /// Rule id.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Type of the problem created when the rule fails.
        /// </summary>
        public string ProblemType { get; set; }

        /// <summary>
        /// Type of the rule.
        /// </summary>
        public string Type { get; set; }
    }

    /// <summary>
    /// Conditions joined by operators.
    /// </summary>
    public class Expression
    {
        /// <summary>
        /// The conditions, in order.
        /// </summary>
        public List<Condition> Conditions { get; set; }

        /// <summary>
        /// The operators (AND, OR) between one condition and the next.
        /// </summary>
        public List<string> Operators { get; set; }
    }

    /// <summary>
    /// A comparison of a skill's result with a value.
    /// </summary>
    public class Condition
    {
        /// <summary>
        /// Name of the skill.
        /// </summary>
        public string Field { get; set; }

        /// <summary>
        /// Input of the skill.
        /// </summary>
        public Dictionary<string, object> Input { get; set; }

        /// <summary>
        /// Type of the compared values: INT or DECIMAL.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Comparison operator, such as LESS_THAN.
        /// </summary>
        public string Operator { get; set; }

        /// <summary>
        /// Value the skill's result is compared with.
        /// </summary>
        public string Value { get; set; }
    }
}
