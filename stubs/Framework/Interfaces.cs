// Stand-in for the Torritix agent host: the framework interfaces that the host's plugins implement and call.
using System;
using Torritix.Client.Framework.Common;

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// The agent host, as its plugins see it.
    /// </summary>
    public interface IAgent
    {
        /// <summary>
        /// Folder where the agent and its plugins keep their data.
        /// </summary>
        string AgentDataDirectory { get; }

        /// <summary>
        /// Returns the first loaded plugin that is of the given type, or null.
        /// </summary>
        object FindPluginByType(Type type);
    }

    /// <summary>
    /// Makes loggers.
    /// </summary>
    public interface ILogFactory
    {
        /// <summary>
        /// Creates a logger that tags its lines with the given id.
        /// </summary>
        ILog CreateLogger(string logId, Type type);
    }

    /// <summary>
    /// A plugin that the agent host loads, starts and stops.
    /// </summary>
    public interface IAgentPlugin
    {
        /// <summary>Returns metadata about the plugin.</summary>
        AgentPluginInfo GetAgentPluginInfo();

        /// <summary>Called when the host starts the plugin.</summary>
        void OnStartPlugin();

        /// <summary>Called when the host stops the plugin.</summary>
        void OnStopPlugin();
    }

    /// <summary>
    /// A plugin that is told when the host has completed its startup.
    /// </summary>
    public interface IAwaitStartup
    {
        /// <summary>Called when the host has completed its startup.</summary>
        void OnStartupComplete(object sender, StartupCompletedEventArgs e);
    }

    /// <summary>
    /// A plugin that is told when the host receives a new install key.
    /// </summary>
    public interface INotifyInstallKeyChange
    {
        /// <summary>Called when a new install key arrives.</summary>
        bool ReinitializeDatabase();
    }

    /// <summary>
    /// Metadata about a plugin.
    /// </summary>
    public sealed class AgentPluginInfo
    {
        /// <summary>Plugin id.</summary>
        public Guid PluginGuid { get; set; }

        /// <summary>Plugin name.</summary>
        public string PluginName { get; set; }

        /// <summary>Plugin description.</summary>
        public string PluginDescription { get; set; }

        /// <summary>Plugin version.</summary>
        public string PluginVersion { get; set; }
    }

    /// <summary>
    /// Data of the startup completed notification.
    /// </summary>
    public sealed class StartupCompletedEventArgs : EventArgs
    {
        /// <summary>The REST adapter that plugins use to reach the remediation server.</summary>
        public object RestAdapter { get; set; }
    }
}
