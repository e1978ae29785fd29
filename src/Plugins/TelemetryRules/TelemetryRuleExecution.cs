/*
 * Evaluates a rule expression by running one skill per condition concurrently through the agent's
 * ISkillExecution plugin and reducing each skill's output to a single value. It then builds a LINQ
 * expression tree from the conditions and their joining operators, compiles it and invokes it with
 * those values. Position i in the condition list ties together the task, the argument slot and the
 * lambda parameter, so all three must stay in condition order. Each stage of ExecuteTelemetryRule
 * logs and rethrows its exception. Only a null expression or an empty condition list returns false
 * without evaluating. One CancellationTokenSource per instance is shared by every skill call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

using Torritix.Client.Framework.Common;

using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Plugin.Skills;
using Torritix.Remediation.Agent.Plugin.TelemetryRules.Interfaces;

using Expression = System.Linq.Expressions.Expression;

namespace Torritix.Remediation.Agent.Plugin.TelemetryRules
{
    public sealed class TelemetryRuleExecution : ITelemetryRuleExecution
    {
        private readonly ILog Log;
        private readonly Torritix.Client.Framework.Interfaces.IAgent Agent;
        /// <summary>
        /// Created once per instance; its token is passed to every ExecuteSkillAsync call this
        /// object makes.
        /// </summary>
        private readonly CancellationTokenSource _tokenSource;

        public TelemetryRuleExecution(Torritix.Client.Framework.Interfaces.IAgent agent, ILog log)
        {
            this.Agent = agent;
            this.Log = log;
            this._tokenSource = new CancellationTokenSource();
        }
        /// <summary>
        /// Executes the expression.
        /// </summary>
        /// <param name="ruleExpression"></param>
        public bool ExecuteTelemetryRule(Torritix.Client.Framework.Interfaces.IAgent agent, Common.DataModels.Expression ruleExpression)
        {
            // Guards the empty case so that later array sizes and GenerateLambdaExpression never
            // deal with zero conditions.
            if (ruleExpression == null || ruleExpression.Conditions.Count < 1)
            {
                return false;
            }

            // Both arrays are sized to the condition count so slot i always belongs to condition
            // i.
            object[] arguments = new object[ruleExpression.Conditions.Count];
            Task<object>[] conditionTasks = new Task<object>[ruleExpression.Conditions.Count];
            LambdaExpression lambdaExpression;
            Delegate processor;

            try
            {
                int index = 0;
                bool is_any_exception = false;
                foreach (Condition condition in ruleExpression.Conditions)
                {
                    try
                    {
                        // Each InvokeSkill call returns a task that is already running, so all
                        // skills execute concurrently and are only awaited later by WaitAll.
                        conditionTasks[index] = InvokeSkill(agent, condition.Field, condition.Input);
                    }
                    catch (Exception e)
                    {
                        Log.Error("ExecuteTelemetryRule : Exception occurred during InvokeSkill on " + condition.Field);
                        Log.Trace(e.Message);
                        is_any_exception = true;
                    }
                    index++;
                }
                // The flag lets every condition be attempted before failing; the throw is then
                // logged by the outer catch and rethrown.
                if (is_any_exception)
                {
                    throw new Exception("ExecuteTelemetryRule : One or more exceptions occurred while invoking skills");
                }
                
            }
            catch (Exception e)
            {
                Log.Error("ExecuteTelemetryRule : Exception occurred while generating tasks for conditions");
                Log.Trace(e.Message);
                throw;
            }

            try
            {
                // WaitAll rethrows a faulted or canceled skill task wrapped in an
                // AggregateException.
                Task.WaitAll(conditionTasks);
            }
            catch (Exception e)
            {
                Log.Error("ExecuteTelemetryRule : Exception occurred while waiting for condition tasks to complete");
                Log.Trace(e.Message);
                throw;
            }

            try
            {
                int index = 0;
                foreach(Task<Object> condition in conditionTasks)
                {
                    // Every task has completed by now, so reading Result does not block; values
                    // are stored in condition order.
                    arguments[index] = condition.Result;
                    index++;
                }
            }
            catch (Exception e)
            {
                Log.Error("ExecuteTelemetryRule : Exception occurred while generating arguments for the delegate");
                Log.Trace(e.Message);
                throw;
            }

            try
            {
                // The lambda declares one parameter per condition in the same order as the
                // arguments array.
                lambdaExpression = GenerateLambdaExpression(ruleExpression);
            }
            catch (Exception e)
            {
                Log.Error("ExecuteTelemetryRule : Exception occurred while generating lambda expression");
                Log.Trace(e.Message);
                throw;
            }

            try
            {
                processor = lambdaExpression.Compile();
            }
            catch (Exception e)
            {
                Log.Error("ExecuteTelemetryRule : Exception occurred while compiling the lambda into a delegate");
                Log.Trace(e.Message);
                throw;
            }

            try
            {
                // DynamicInvoke binds arguments to parameters by position, so each value must
                // already have its condition's declared type (a boxed Int32 for "int", Decimal for
                // "decimal"). The cast requires the combined expression to be boolean.
                return (bool)processor.DynamicInvoke(arguments);
            }
            catch(Exception e)
            {
                Log.Error("ExecuteTelemetryRule : Exception occurred while invoking the delegate");
                Log.Trace(e.Message);
                throw;
            }
            

        }

        /// <summary>
        /// Invokes skill, waits for its completion and analyzes its output.
        /// </summary>
        /// <param name="skillName"></param>
        /// <returns></returns>
        private async Task<object> InvokeSkill(Torritix.Client.Framework.Interfaces.IAgent agent, string skillName, Dictionary<string, object> input)
        {
            Dictionary<string, object> skillOutput = null;
            try
            {
                // If the token is already canceled, the exception is logged and swallowed here,
                // and execution still continues to the skill call below.
                _tokenSource.Token.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException e) when (e.CancellationToken == _tokenSource.Token)
            {

                Log.Error("InvokeSkill : Canceled skill execution.");
            }

            try
            {
                // The skill runner is resolved from the agent's plugins by interface type on each
                // call.
                skillOutput = await ((ISkillExecution)agent.FindPluginByType(typeof(ISkillExecution))).ExecuteSkillAsync(skillName, input, _tokenSource.Token);
            }
            catch (Exception)
            {
                Log.Error("ExecuteTelemetryRule: Canceled skill execution.");
                throw;
            }

            try
            {
                // Reduces the skill's dictionary output to the single value used as this
                // condition's lambda argument.
                return AnalyzeSkillOutput(skillName, skillOutput);
            }
            catch (Exception e)
            {
                Log.Warning("InvokeSkill : Exception occurred while analyzing skill output");
                Log.Trace(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Generates Lambda expression from the expression rules.
        /// </summary>
        /// <returns></returns>
        private LambdaExpression GenerateLambdaExpression(Common.DataModels.Expression ruleExpression)
        {
            // Not reached from ExecuteTelemetryRule, which already returns false for an empty
            // condition list.
            if (ruleExpression.Conditions.Count == 0)
            {
                return null;
            }

            Expression finalExpression = null;

            int index = 0;
            List<ParameterExpression> parameterExpressions = new List<ParameterExpression>();

            foreach (Condition condition in ruleExpression.Conditions)
            {
                // The parameter takes its CLR type from the condition's Type string and its name
                // from the lowercased field.
                ParameterExpression inputVariable = Expression.Parameter(GetType(condition.Type), condition.Field.ToLower());

                // The condition's Value is converted to the parameter's type so that both
                // comparison operands match. For example, a Value of "5" with Type "int" becomes
                // the Int32 constant 5.
                ConstantExpression constant = Expression.Constant(Convert.ChangeType(condition.Value, GetType(condition.Type)));
                parameterExpressions.Add(inputVariable);
                Expression expression = ApplyOperator(condition.Operator, inputVariable, constant);

                if (index == 0)
                {
                    finalExpression = expression;
                }
                else
                {
                    // Folds left with no precedence: for conditions A, B, C and Operators [AND,
                    // OR], the result is (A AND B) OR C. Operators must therefore hold at least
                    // count minus one entries.
                    finalExpression = ApplyOperator(ruleExpression.Operators[index - 1], finalExpression, expression);
                }
                index++;
            }

            // Parameters are passed in the order they were created, which is the order
            // ExecuteTelemetryRule fills its arguments.
            return Expression.Lambda(finalExpression, parameterExpressions);
        }

        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private Type GetType(string type)
        {
            // Matching ignores case. Any other name returns null, and Expression.Parameter then
            // throws for that condition.
            switch (type.ToUpper())
            {
                case "DECIMAL":
                    return Type.GetType("System.Decimal");
                case "INT":
                    return Type.GetType("System.Int32");
                default:
                    return null;
            }
        }

        /// <summary>
        /// Gets the result of the expression.
        /// </summary>
        /// <param name="opr"></param>
        /// <param name="left"></param>
        /// <param name="right"></param>
        /// <returns></returns>
        private Expression ApplyOperator(string opr, Expression left, Expression right)
        {
            Expression expression = null;
            // An unmatched operator name leaves the result null. With boolean operands, And and Or
            // evaluate both sides and do not short-circuit.
            switch (opr)
            {
                case "EQUAL":
                    expression = Expression.Equal(left, right);
                    break;
                case "LESS_THAN":
                    expression = Expression.LessThan(left, right);
                    break;
                case "GREATER_THAN":
                    expression = Expression.GreaterThan(left, right);
                    break;
                case "GREATER_THAN_OR_EQUAL":
                    expression = Expression.GreaterThanOrEqual(left, right);
                    break;
                case "LESS_THAN_OR_EQUAL":
                    expression = Expression.LessThanOrEqual(left, right);
                    break;
                case "NOT_EQUAL":
                    expression = Expression.NotEqual(left, right);
                    break;
                case "AND":
                    expression = Expression.And(left, right);
                    break;
                case "OR":
                    expression = Expression.Or(left, right);
                    break;
            }

            return expression;
        }


        /// <summary>
        /// Analyzes skill output to determine the result.
        /// </summary>
        /// <param name="skillName"></param>
        /// <param name="skillOutput"></param>
        /// <returns></returns>
        private object AnalyzeSkillOutput(string skillName, Dictionary<string, object> skillOutput)
        {
            // Stays a plain object for skills not handled below, and DynamicInvoke cannot bind
            // such a value to an Int32 or Decimal parameter.
            object result = new object();
            switch (skillName.ToUpper())
            {
                case "BSODSKILL":
                    // If the key is missing, TryGetValue overwrites result with null. If
                    // skillOutput is null, result keeps the plain object.
                    skillOutput?.TryGetValue("BsodCount", out result);
                    break;
                case "HDDFREESPACE":
                    object nodeStatus = null;
                    skillOutput?.TryGetValue("NodeStatus", out nodeStatus);
                    // Only the exact string "Success" counts; any other status, or a missing one,
                    // yields zero free space.
                    if (nodeStatus?.ToString() == "Success")
                    {
                        skillOutput?.TryGetValue("FreeSpacePercent", out nodeStatus);
                        // The list of longs is averaged as a double and converted to Decimal. For
                        // example, [40, 60] averages to 50.0 and returns 50m.
                        return Convert.ToDecimal((nodeStatus as List<Int64>).Average());
                    }
                    else { return Decimal.Zero; }
            }

            return result;
        }
    }
}
