using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using SQLite;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Plugin.TelemetryRules.RestDataModel;
using Xunit;
using static TelemetryRules.Tests.PluginHost;

namespace TelemetryRules.Tests
{
    public sealed class PluginJobTests
    {
        [Fact]
        public void StartMakesCacheDatabaseTableAndBackup()
        {
            using (var host = new PluginHost())
            {
                // The files are checked after the plugin stops, so they show what start-up left
                // behind.
                host.Stop();

                Assert.True(File.Exists(Path.Combine(host.DataFolder, "TelemetryProcess", "Backup", "telemetryRules_cache.sqlite")));
                using (var db = new SQLiteConnection(host.CacheFile))
                {
                    Assert.Contains(db.GetTableInfo(nameof(RemediationRuleDBO)), column => column.Name == "RuleStatus");
                }
            }
        }

        [Fact]
        public void StartOnCorruptedCacheRecoversBackupOrMakesNewDatabase()
        {
            var dataFolder = NewFolder();
            using (var host = new PluginHost(dataFolder))
            {
                // This first host only saves rule 1 in the cache; the later starts on the same
                // folder work on that cache.
                host.Receive(Rule(1, new[] { Holds() }));
            }

            // this start backs up the cache that holds the rule
            new PluginHost(dataFolder).Dispose();
            // Overwrites the cache with bytes that are not an SQLite database.
            File.WriteAllText(Path.Combine(dataFolder, "TelemetryProcess", "telemetryRules_cache.sqlite"), new string('x', 4096));
            using (var host = new PluginHost(dataFolder))
            {
                // The start restores the backup, so rule 1 is back as the only row.
                Assert.Equal(1, host.Rows().Single().RuleId);
            }

            File.WriteAllText(Path.Combine(dataFolder, "TelemetryProcess", "telemetryRules_cache.sqlite"), new string('x', 4096));
            // With the cache corrupted and no backup to recover, the next start makes a new empty
            // database, and rule 2 is then saved in it as usual.
            Directory.Delete(Path.Combine(dataFolder, "TelemetryProcess", "Backup"), true);
            using (var host = new PluginHost(dataFolder))
            {
                Assert.Empty(host.Rows());
                host.Receive(Rule(2, new[] { Holds() }));
                Assert.Equal(2, host.Rows().Single().RuleId);
            }
        }

        [Fact]
        public void ReceivedRulesAreSavedOnceEachAsNotRun()
        {
            using (var host = new PluginHost())
            {
                // A null list and an empty list both save nothing.
                host.Plugin.OnNewRulesReceived(null).Wait();
                host.Plugin.OnNewRulesReceived(new List<RemediationRule>()).Wait();
                Assert.Empty(host.Rows());

                host.Receive(Rule(1, new[] { Holds() }), Rule(2, new[] { Fails() }));
                // Rule 1 comes again with a different condition: it keeps a single row, but that
                // row's serialized rule becomes the newer one, so the field read below is
                // BsodSkill.
                host.Receive(Rule(1, new[] { Fails() }));

                var rows = host.Rows();
                Assert.Equal(new[] { 1, 2 }, rows.Select(row => row.RuleId));
                Assert.All(rows, row => Assert.Equal(RemediationRuleStatus.RuleNotRun, row.RuleStatus));
                Assert.Equal("BsodSkill", JsonConvert.DeserializeObject<RemediationRule>(rows[0].SerializedRule).Expression.Conditions[0].Field);
            }
        }

        [Fact]
        public void ConditionsJoinByAndOrAndUnknownSkillOrTypeIsSkipped()
        {
            using (var host = new PluginHost())
            {
                // One rule names a field that is not a known skill and another uses the type TEXT;
                // neither one sends anything to the server.
                var unknownSkill = Holds();
                unknownSkill.Field = "NoSuchSkill";
                var unknownType = Holds();
                unknownType.Type = "TEXT";
                host.Run(
                    Rule(1, new[] { unknownSkill }),
                    Rule(2, new[] { unknownType }),
                    Rule(3, new[] { Holds(), Fails() }, "AND"),
                    Rule(4, new[] { Fails(), Holds() }, "OR"));

                // Only rules 3 and 4 report. Rule 3 is holds AND fails, which is false, so it
                // passes with CompletedSuccessfully. Rule 4 is fails OR holds, which is true, so
                // it fails and is the only rule that opens a problem.
                Assert.True(WaitFor(() => host.Server.RuleTriggers.Count == 2));
                Assert.Equal(new[] { "3", "4" }, host.Server.RuleTriggers.Select(details => details.RuleId).OrderBy(id => id));
                Assert.Equal(ScriptExecutionStatus.CompletedSuccessfully, host.Server.RuleTriggers.Single(details => details.RuleId == "3").Status);
                Assert.Equal(4, host.Server.Problems.Single().RuleId);
                // Rows 0 and 1 are rules 1 and 2, which were skipped and keep RuleNotRun.
                Assert.Equal(RemediationRuleStatus.RuleNotRun, host.Rows()[0].RuleStatus);
                Assert.Equal(RemediationRuleStatus.RuleNotRun, host.Rows()[1].RuleStatus);
            }
        }

        [Fact]
        public void FailedRuleCreatesIncidentThenSendsItsDetails()
        {
            using (var host = new PluginHost())
            {
                // A rule whose condition holds counts as failed, so it creates an incident.
                host.Run(Rule(7, new[] { Holds() }));

                Assert.True(WaitFor(() => host.Server.RuleTriggers.Count == 1));
                var problem = host.Server.Problems.Single();
                var details = host.Server.RuleTriggers.Single();
                var row = host.Rows().Single();
                Assert.Equal(7, problem.RuleId);
                Assert.Equal("key-7", problem.RemediationRule_PrimaryKey);
                // The server numbers incidents from 1, so this first problem gets "1". The trigger
                // details carry that number, which shows the problem was created before the
                // details were sent.
                Assert.Equal(("7", ScriptExecutionStatus.Failed, "1"), (details.RuleId, details.Status, details.IncidentId));
                Assert.Equal((RemediationRuleStatus.RuleFailedIncidentCreated, "1"), (row.RuleStatus, row.IncidentId));
            }
        }

        [Fact]
        public void PassedRuleSendsItsDetails()
        {
            using (var host = new PluginHost())
            {
                // a rule whose row is missing from the cache is skipped, and the next one still runs
                host.Receive(Rule(9, new[] { Fails() }), Rule(8, new[] { Fails() }));
                using (var db = new SQLiteConnection(host.CacheFile))
                {
                    // Deletes rule 9's row after it was received, so the run finds that rule
                    // without a row.
                    db.Table<RemediationRuleDBO>().Delete(row => row.RuleId == 9);
                }

                host.Plugin.DelayTelemetryRulesExecution(0);

                // Waits for the row status as well, because the call to the server and the update
                // of the row can finish at different moments.
                Assert.True(WaitFor(() => host.Server.RuleTriggers.Count == 1 && host.Rows().Single().RuleStatus == RemediationRuleStatus.RuleNotifiedToServer));
                var details = host.Server.RuleTriggers.Single();
                // A passed rule sends its details with no incident number and creates no problem.
                Assert.Equal(("8", ScriptExecutionStatus.CompletedSuccessfully, null), (details.RuleId, details.Status, details.IncidentId));
                Assert.Empty(host.Server.Problems);
            }
        }
    }
}
