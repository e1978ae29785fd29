using System;
using System.IO;
using SQLite;
using Torritix.Client.Framework;
using Torritix.Remediation.Agent.Plugin.TelemetryRules;
using Xunit;

namespace TelemetryRules.Tests
{
    public sealed class StartTests
    {
        [Fact]
        public void StartMakesCacheDatabaseTableAndBackup()
        {
            var dataFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var plugin = new TelemetryRulesPlugin(new Agent(dataFolder));

            plugin.OnStartPlugin();
            plugin.OnStopPlugin();

            var cacheFolder = Path.Combine(dataFolder, "TelemetryProcess");
            Assert.True(File.Exists(Path.Combine(cacheFolder, "Backup", "telemetryRules_cache.sqlite")));
            using (var db = new SQLiteConnection(Path.Combine(cacheFolder, "telemetryRules_cache.sqlite")))
            {
                Assert.Contains(db.GetTableInfo("RemediationRuleDBO"), column => column.Name == "RuleStatus");
            }
        }
    }
}
