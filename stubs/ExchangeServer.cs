// Plain stand-in for the Exchange Server 2000/2003 (ESE) backup plugin: the Exchange server is not
// here, so the node trees, storage groups and store databases come from the <exchange> section of
// the host's XML data file.
using System;
using System.Windows.Forms;
using System.Xml.Linq;
using DalnoVan.Plugins.Common;

namespace DalnoVan.Plugins.ExchangeServer
{
    public enum ExchangeVersion { None, Exchange2000, Exchange2003, Exchange2007 }

    /// <summary>A node tree; Child is its first child item, null for a leaf.</summary>
    public class ESEBackupNodeTree : PluginBackupItem
    {
        public object Child { get; internal set; }
    }

    /// <summary>A storage group.</summary>
    public class ESEBackupInfo : PluginBackupItem
    {
    }

    /// <summary>A store database; IconIndex 2 marks a public folder store.</summary>
    public class ESEDatabaseBackupInfo : PluginBackupItem
    {
        public int IconIndex { get; internal set; }
    }

    public class ExchangeServerBackend
    {
        private readonly string dataFile;
        private XElement exchange;

        public ExchangeServerBackend(string dataFile)
        {
            this.dataFile = dataFile;
            Refresh();
        }

        public static ExchangeVersion InstalledExchangeVersion { get; private set; }

        /// <summary>Reads the data again; false when it holds no Exchange server.</summary>
        public bool Refresh()
        {
            exchange = PluginData.Section(dataFile, "exchange");
            InstalledExchangeVersion = exchange == null
                ? ExchangeVersion.None
                : (ExchangeVersion)Enum.Parse(typeof(ExchangeVersion), (string)exchange.Attribute("version"));
            return exchange != null;
        }

        /// <summary>The Exchange root node, or null when there is no Exchange server.</summary>
        public TreeNode GetBackupItems()
        {
            if (exchange == null)
                return null;
            TreeNode root = new TreeNode();
            GetBackupItems(ref root);
            return root;
        }

        /// <summary>Fills the given root again from the data.</summary>
        public void GetBackupItems(ref TreeNode root)
        {
            root.Nodes.Clear();
            Fill(root, exchange, null);
        }

        private static void Fill(TreeNode node, XElement element, string parentPath)
        {
            string name = PluginData.Name(element);
            PluginBackupItem item;
            switch (element.Name.LocalName)
            {
                case "storagegroup":
                    item = new ESEBackupInfo { Type = PluginBackupItemType.StorageGroup };
                    break;
                case "store":
                    item = new ESEDatabaseBackupInfo
                    {
                        Type = PluginBackupItemType.StoreDatabase,
                        IconIndex = (bool?)element.Attribute("public") == true ? 2 : 1
                    };
                    break;
                default:
                    item = new ESEBackupNodeTree { Type = PluginBackupItemType.NodeTree };
                    break;
            }
            item.FullPath = parentPath == null ? name : parentPath + "\\" + name;
            item.IsBackupable = PluginData.Backupable(element);
            node.Text = name;
            node.Tag = item;
            foreach (XElement childElement in element.Elements())
            {
                TreeNode child = new TreeNode();
                Fill(child, childElement, item.FullPath);
                node.Nodes.Add(child);
            }
            ESEBackupNodeTree tree = item as ESEBackupNodeTree;
            if (tree != null && node.Nodes.Count > 0)
                tree.Child = node.Nodes[0].Tag;
        }
    }
}
