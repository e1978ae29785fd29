namespace Torritix.Remediation.Agent.Plugin.TelemetryRules
{
    /// <summary>
    /// Strings of the telemetry rules plugin.
    /// </summary>
    public static class Resources
    {
        /// <summary>Description of the plugin.</summary>
        public const string TelemetryRulesPluginDescription = "Evaluates telemetry rules on the device and reports failed rules to the remediation server.";

        /// <summary>Server resource that creates a problem.</summary>
        public const string CreateProblemPath = "api/v1/problems";

        /// <summary>Server resource that receives rule trigger details.</summary>
        public const string RuleTriggerPath = "api/v1/ruletriggers";
    }
}
