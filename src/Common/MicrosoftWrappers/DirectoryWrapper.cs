using System.IO;

namespace Torritix.Remediation.Agent.Common.MicrosoftWrappers
{
    /// <summary>
    /// Directory operations.
    /// </summary>
    public interface IDirectoryWrapper
    {
        /// <summary>Says whether the folder exists.</summary>
        bool Exists(string path);

        /// <summary>Creates the folder and its parents.</summary>
        void CreateDirectory(string path);
    }

    /// <summary>
    /// Directory operations over System.IO.Directory.
    /// </summary>
    public sealed class DirectoryWrapper : IDirectoryWrapper
    {
        /// <inheritdoc />
        public bool Exists(string path)
        {
            return Directory.Exists(path);
        }

        /// <inheritdoc />
        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }
    }
}
