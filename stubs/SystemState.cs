// Plain stand-in for the System State backup plugin, which backs up through NTBackup: Windows'
// system state is not here, so whether it is offered and where ntbackup.exe lies come from the
// <systemstate> section of the XML data file named by SystemStateBackend.DataFile.
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml.Linq;
using DalnoVan.Plugins.Common;

namespace DalnoVan.Plugins.SystemState
{
    public class SystemStateBackend : PluginBackupItem
    {
        public SystemStateBackend()
        {
            FullPath = "SystemState";
        }

        /// <summary>The data file every instance reads; the host sets it.</summary>
        public static string DataFile { get; set; }

        /// <summary>True when ntbackup.exe is in the folder the data names (environment variables expanded).</summary>
        public bool IsNTBackupPresent()
        {
            XElement systemState = PluginData.Section(DataFile, "systemstate");
            string folder = systemState == null ? null : (string)systemState.Attribute("ntbackup");
            return folder != null && File.Exists(Path.Combine(Environment.ExpandEnvironmentVariables(folder), "ntbackup.exe"));
        }

        /// <summary>The System State node, or null when the data does not offer it.</summary>
        public TreeNode GetBackupItems()
        {
            if (PluginData.Section(DataFile, "systemstate") == null)
                return null;
            return new TreeNode("System State") { Tag = this };
        }
    }
}
