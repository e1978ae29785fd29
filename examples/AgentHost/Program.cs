/*
 * Runs a console host that builds an agent over a data folder, registers a skills plugin and a
 * telemetry rules plugin, and starts the rules plugin with a REST adapter for the server URL. It
 * then reads commands from standard input until "stop" or end of input. A "rules" command parses a
 * JSON file into a list of remediation rules and awaits the plugin's handling of it, and
 * "installkey" prints the result of ReinitializeDatabase. The plugin is stopped once the loop
 * ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Torritix.Client.Framework;
using Torritix.Client.Framework.Interfaces;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;
using Torritix.Remediation.Agent.Plugin.Skills;
using Torritix.Remediation.Agent.Plugin.TelemetryRules;

namespace AgentHost
{
    /// <summary>
    /// Does the agent host's part: loads the telemetry rules plugin, starts it and hands it typed commands.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Arguments: the agent's data folder (default ./AgentData) and the remediation server's
        /// base URL (default http://127.0.0.1:5080/). Commands: rules &lt;file.json&gt;, installkey, stop.
        /// </summary>
        public static async Task Main(string[] args)
        {
            // GetFullPath resolves a relative folder such as the default against the current
            // working directory.
            var agent = new Agent(Path.GetFullPath(args.Length > 0 ? args[0] : "AgentData"));
            var serverUrl = args.Length > 1 ? args[1] : "http://127.0.0.1:5080/";
            agent.Plugins.Add(new SkillsPlugin());
            var plugin = new TelemetryRulesPlugin(agent);
            agent.Plugins.Add(plugin);

            plugin.OnStartPlugin();
            // The REST adapter reaches the plugin only through these startup event args.
            plugin.OnStartupComplete(agent, new StartupCompletedEventArgs { RestAdapter = new RemediationRestAdapter(serverUrl) });
            Console.WriteLine("Commands: rules <file.json>, installkey, stop");

            string line;
            // End of input makes ReadLine return null, which ends the loop just as "stop" does; a
            // blank line trims to empty and is ignored.
            while ((line = Console.ReadLine()?.Trim()) != null && line != "stop")
            {
                if (line.StartsWith("rules "))
                {
                    // Substring(6) drops the "rules " prefix; a missing file or invalid JSON
                    // throws here and leaves the loop.
                    var rules = JsonConvert.DeserializeObject<List<RemediationRule>>(File.ReadAllText(line.Substring(6).Trim()));
                    await plugin.OnNewRulesReceived(rules);
                }
                else if (line == "installkey")
                {
                    Console.WriteLine($"ReinitializeDatabase: {plugin.ReinitializeDatabase()}");
                }
                else if (line.Length > 0)
                {
                    Console.WriteLine("Commands: rules <file.json>, installkey, stop");
                }
            }

            plugin.OnStopPlugin();
        }
    }
}
