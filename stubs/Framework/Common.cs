// Stand-in for the Torritix agent host: its logging interface, device store and plugin attribute.
using System;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// A logger.
    /// </summary>
    public interface ILog
    {
        /// <summary>Logs a trace message.</summary>
        void Trace(string message);

        /// <summary>Logs an exception at trace level.</summary>
        void Trace(Exception exception);

        /// <summary>Logs a debug message.</summary>
        void Debug(string message);

        /// <summary>Logs an information message.</summary>
        void Info(string message);

        /// <summary>Logs a warning.</summary>
        void Warning(string message);

        /// <summary>Logs an error.</summary>
        void Error(string message);
    }

    /// <summary>
    /// Store of the device's identity.
    /// </summary>
    public interface IDcfStore
    {
        /// <summary>Returns the device's service tag.</summary>
        string GetServiceTag(IAgent agent, ILog log);
    }

    /// <summary>
    /// Stand-in device store: the service tag is the machine's name.
    /// </summary>
    public sealed class DcfStore : IDcfStore
    {
        /// <inheritdoc />
        public string GetServiceTag(IAgent agent, ILog log)
        {
            return Environment.MachineName;
        }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    /// <summary>
    /// Marks a class as an agent plugin.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="guid">plugin id</param>
        /// <param name="name">plugin name</param>
        public PluginAttribute(string guid, string name)
        {
            Guid = guid;
            Name = name;
        }

        /// <summary>Plugin id.</summary>
        public string Guid { get; }

        /// <summary>Plugin name.</summary>
        public string Name { get; }

        /// <summary>Plugin version.</summary>
        public string Version { get; set; }
    }
}

namespace Torritix.Client.Framework.Helper
{
    /// <summary>
    /// Argument checks.
    /// </summary>
    public static class ValidationUtils
    {
        /// <summary>Throws ArgumentNullException when the argument is null.</summary>
        public static void ThrowIfArgumentNull(object argument, string argumentName)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }
    }
}
