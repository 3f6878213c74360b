// Plain stand-in for the SQL Server backup plugin: SQL Server is not here, so each server's
// databases come from its <sqlserver> section of the host's XML data file.
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using DalnoVan.Plugins.Common;

namespace DalnoVan.Plugins.SQLServer
{
    public class SQLServerDatabase : PluginBackupItem
    {
        public string Name { get; internal set; }
        public long Size { get; internal set; }
    }

    /// <summary>
    /// One SQL Server instance, named "HOST\INSTANCE" (a bare host is the default instance
    /// MSSQLSERVER). Its FullPath is SQLServer\HOST\INSTANCE, and a database's adds \NAME.
    /// </summary>
    public class SQLServerBackend : PluginBackupItem
    {
        private readonly string dataFile;
        private readonly string serverName;
        private readonly ArrayList databases = new ArrayList();
        private bool loaded;

        public SQLServerBackend(string dataFile, string serverName)
        {
            this.dataFile = dataFile;
            this.serverName = serverName;
            Type = PluginBackupItemType.SQLNode;
            FullPath = "SQLServer\\" + (serverName.Contains("\\") ? serverName : serverName + "\\MSSQLSERVER");
        }

        public ArrayList Databases { get { return databases; } }

        /// <summary>Reads the databases when asked to refresh or when not read yet.</summary>
        public void GetDatabases(bool refresh)
        {
            if (loaded && !refresh)
                return;
            databases.Clear();
            XElement server = Server();
            if (server != null)
            {
                foreach (XElement element in server.Elements("database"))
                {
                    databases.Add(new SQLServerDatabase
                    {
                        Type = PluginBackupItemType.SQLDatabase,
                        Name = PluginData.Name(element),
                        Size = (long?)element.Attribute("size") ?? 0,
                        FullPath = FullPath + "\\" + PluginData.Name(element),
                        IsBackupable = PluginData.Backupable(element)
                    });
                }
            }
            loaded = true;
        }

        /// <summary>The server node with a child node for each database, or null when the data lacks the server.</summary>
        public TreeNode GetBackupItems()
        {
            if (Server() == null)
                return null;
            GetDatabases(true);
            TreeNode node = new TreeNode(serverName) { Tag = this };
            foreach (SQLServerDatabase database in databases)
                node.Nodes.Add(new TreeNode(database.Name) { Tag = database });
            return node;
        }

        private XElement Server()
        {
            return XDocument.Load(dataFile).Root.Elements("sqlserver").FirstOrDefault(s => PluginData.Name(s) == serverName);
        }
    }
}
