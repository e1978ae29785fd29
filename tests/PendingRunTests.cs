using System.Threading;
using Xunit;
using static TelemetryRules.Tests.PluginHost;

namespace TelemetryRules.Tests
{
    // Rules run a minute after they are received: each test waits past that minute, in a class
    // of its own so that the two waits run side by side.
    public sealed class InstallKeyTests
    {
        [Fact]
        public void NewInstallKeyEmptiesCacheAndCancelsPendingRun()
        {
            using (var host = new PluginHost())
            {
                host.Receive(Rule(1, new[] { Holds() }));

                // The cache must be empty straight after reinitialising, before the minute is up.
                Assert.True(host.Plugin.ReinitializeDatabase());
                Assert.Empty(host.Rows());
                // 65 seconds outlasts the one-minute delay with a margin, so a run still pending
                // would have called a skill by now.
                Thread.Sleep(65000);
                Assert.Equal(0, host.SkillCalls);
                Assert.Empty(host.Server.Problems);
            }
        }
    }

    public sealed class StopTests
    {
        [Fact]
        public void StopCancelsPendingRun()
        {
            using (var host = new PluginHost())
            {
                host.Receive(Rule(1, new[] { Holds() }));

                // Stopping inside the minute must drop the queued run.
                host.Stop();
                Thread.Sleep(65000);
                Assert.Equal(0, host.SkillCalls);
            }
        }
    }
}
