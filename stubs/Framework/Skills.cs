// Stand-in for the Torritix agent host: the skills plugin that runs skills on this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.Remediation.Agent.Plugin.Skills
{
    /// <summary>
    /// Runs skills: named checks of the device.
    /// </summary>
    public interface ISkillExecution
    {
        /// <summary>
        /// Runs the named skill with the given input.
        /// </summary>
        /// <returns>the skill's output values by name.</returns>
        Task<Dictionary<string, object>> ExecuteSkillAsync(string skillName, Dictionary<string, object> input, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Stand-in skills plugin, computing HddFreeSpace and BsodSkill from this machine.
    /// </summary>
    public sealed class SkillsPlugin : ISkillExecution
    {
        /// <inheritdoc />
        public Task<Dictionary<string, object>> ExecuteSkillAsync(string skillName, Dictionary<string, object> input, CancellationToken cancellationToken)
        {
            return Task.Run(() => ExecuteSkill(skillName, input), cancellationToken);
        }

        private static Dictionary<string, object> ExecuteSkill(string skillName, Dictionary<string, object> input)
        {
            switch (skillName.ToUpperInvariant())
            {
                case "HDDFREESPACE":
                    var freeSpacePercent = DriveInfo.GetDrives()
                        .Where(drive => drive.IsReady && drive.DriveType == DriveType.Fixed && drive.TotalSize > 0)
                        .Select(drive => drive.AvailableFreeSpace * 100 / drive.TotalSize)
                        .ToList();
                    return new Dictionary<string, object> { { "NodeStatus", "Success" }, { "FreeSpacePercent", freeSpacePercent } };
                case "BSODSKILL":
                    object folder = null;
                    input?.TryGetValue("Folder", out folder);
                    var dumpFolder = folder?.ToString();
                    var bsodCount = Directory.Exists(dumpFolder) ? Directory.GetFiles(dumpFolder, "*.dmp").Length : 0;
                    return new Dictionary<string, object> { { "BsodCount", bsodCount } };
                default:
                    throw new ArgumentException($"Unknown skill {skillName}");
            }
        }
    }
}
