// Stand-in for the Torritix agent host: the agent object handed to plugins, with its loaded plugins and console loggers.
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework
{
    /// <summary>
    /// The agent host: a data folder, the loaded plugins and console loggers.
    /// </summary>
    public sealed class Agent : IAgent, ILogFactory
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="agentDataDirectory">folder where the agent and its plugins keep their data</param>
        public Agent(string agentDataDirectory)
        {
            AgentDataDirectory = agentDataDirectory;
        }

        /// <inheritdoc />
        public string AgentDataDirectory { get; }

        /// <summary>
        /// The loaded plugins, in load order.
        /// </summary>
        public List<object> Plugins { get; } = new List<object>();

        /// <inheritdoc />
        public object FindPluginByType(Type type)
        {
            return Plugins.FirstOrDefault(type.IsInstanceOfType);
        }

        /// <inheritdoc />
        public ILog CreateLogger(string logId, Type type)
        {
            return new ConsoleLog(logId);
        }

        private sealed class ConsoleLog : ILog
        {
            private readonly string LogId;

            public ConsoleLog(string logId)
            {
                LogId = logId;
            }

            public void Trace(string message) => Write("TRACE", message);

            public void Trace(Exception exception) => Write("TRACE", exception.ToString());

            public void Debug(string message) => Write("DEBUG", message);

            public void Info(string message) => Write("INFO", message);

            public void Warning(string message) => Write("WARNING", message);

            public void Error(string message) => Write("ERROR", message);

            private void Write(string level, string message)
            {
                Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} [{LogId}] {message}");
            }
        }
    }
}
