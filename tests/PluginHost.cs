using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SQLite;
using Torritix.Client.Framework;
using Torritix.Client.Framework.Interfaces;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;
using Torritix.Remediation.Agent.Plugin.Skills;
using Torritix.Remediation.Agent.Plugin.TelemetryRules;
using Torritix.Remediation.Agent.Plugin.TelemetryRules.RestDataModel;
using Torritix.Remediation.Server;

namespace TelemetryRules.Tests
{
    /// <summary>
    /// The plugin joined as the agent host joins it, on a data folder, with the skills stand-in loaded
    /// (counting its calls) and reporting to the server stand-in on a free loopback port.
    /// </summary>
    internal sealed class PluginHost : ISkillExecution, IDisposable
    {
        private readonly SkillsPlugin Skills = new SkillsPlugin();

        public PluginHost(string dataFolder = null)
        {
            DataFolder = dataFolder ?? NewFolder();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var serverUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();
            Server = new RemediationServer(serverUrl);
            Server.Start();

            Agent = new Agent(DataFolder);
            // The host registers itself as a plugin so every skill call goes through
            // ExecuteSkillAsync and is counted.
            Agent.Plugins.Add(this);
            Plugin = new TelemetryRulesPlugin(Agent);
            Agent.Plugins.Add(Plugin);
            Plugin.OnStartPlugin();
            Plugin.OnStartupComplete(Agent, new StartupCompletedEventArgs { RestAdapter = new RemediationRestAdapter(serverUrl) });
        }

        public string DataFolder { get; }

        public string CacheFile => Path.Combine(DataFolder, "TelemetryProcess", "telemetryRules_cache.sqlite");

        public Agent Agent { get; }

        public TelemetryRulesPlugin Plugin { get; }

        public RemediationServer Server { get; }

        /// <summary>
        /// A field rather than a property, because Interlocked.Increment needs a ref to it.
        /// </summary>
        public int SkillCalls;

        /// <summary>
        /// Lets Dispose follow an explicit Stop without stopping the plugin twice.
        /// </summary>
        private bool Stopped;

        public static string NewFolder() => Path.Combine(Path.GetTempPath(), "TelemetryRulesTests", Guid.NewGuid().ToString());

        /// <summary>A condition that holds on any machine: free space below 101 percent.</summary>
        public static Condition Holds() => new Condition { Field = "HddFreeSpace", Type = "DECIMAL", Operator = "LESS_THAN", Value = "101" };

        /// <summary>A condition that never holds: crash dumps in a folder that does not exist.</summary>
        public static Condition Fails() => new Condition { Field = "BsodSkill", Input = new Dictionary<string, object> { { "Folder", NewFolder() } }, Type = "INT", Operator = "GREATER_THAN", Value = "0" };

        public static RemediationRule Rule(int id, Condition[] conditions, params string[] operators)
        {
            return new RemediationRule
            {
                RemediationRule_PrimaryKey = $"key-{id}",
                Rule = new Rule { Id = id, ProblemType = "Problem", Type = "Telemetry" },
                Expression = new Expression { Conditions = new List<Condition>(conditions), Operators = new List<string>(operators) },
            };
        }

        /// <summary>Hands the rules to the plugin as the remediation engine does.</summary>
        public void Receive(params RemediationRule[] rules)
        {
            // Blocks until the rules are saved, so a following read of the cache sees them.
            Plugin.OnNewRulesReceived(new List<RemediationRule>(rules)).Wait();
        }

        /// <summary>Hands the rules to the plugin and runs them at once.</summary>
        public void Run(params RemediationRule[] rules)
        {
            Receive(rules);
            // A delay of zero runs the rules now instead of after the usual minute.
            Plugin.DelayTelemetryRulesExecution(0);
        }

        public List<RemediationRuleDBO> Rows()
        {
            using (var db = new SQLiteConnection(CacheFile))
            {
                // Sorted by RuleId so tests can index rows in id order.
                return db.Table<RemediationRuleDBO>().OrderBy(row => row.RuleId).ToList();
            }
        }

        /// <summary>Polls until the condition holds, for at most 20 seconds.</summary>
        public static bool WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                Thread.Sleep(50);
            }

            // Checked once more after the loop, so the result is false only if the condition still
            // fails after about 20 seconds.
            return condition();
        }

        public Task<Dictionary<string, object>> ExecuteSkillAsync(string skillName, Dictionary<string, object> input, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref SkillCalls);
            return Skills.ExecuteSkillAsync(skillName, input, cancellationToken);
        }

        /// <summary>Stops the plugin as the host does, once.</summary>
        public void Stop()
        {
            if (!Stopped)
            {
                Stopped = true;
                Plugin.OnStopPlugin();
            }
        }

        public void Dispose()
        {
            Stop();
            Server.Stop();
        }
    }
}
