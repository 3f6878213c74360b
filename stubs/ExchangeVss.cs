// Plain stand-in for the Exchange VSS backup plugin (DalnoVan.Plugins.ExchangeVss and
// DalnoVan.ExchangeVSS): the Exchange writer is not here, so its storage groups and databases come
// from the <exchangevss> section of the host's XML data file.
using System.Collections.Generic;
using System.Xml.Linq;
using DalnoVan.ExchangeVSS;
using DalnoVan.Plugins.Common;
using DalnoVan.Utils.Common;

namespace DalnoVan.ExchangeVSS
{
    /// <summary>The writer's metadata of one Exchange store.</summary>
    public class ExchangeStoreMetadata
    {
        public ExchangeStoreMetadata(string logicalPath, string name)
        {
            LogicalPath = logicalPath;
            Name = name;
        }

        public string LogicalPath { get; private set; }
        public string Name { get; private set; }
    }
}

namespace DalnoVan.Plugins.ExchangeVss
{
    /// <summary>
    /// A node of the Exchange writer: the writer itself, a storage group, or a database (which has
    /// Metadata and FullPath LogicalPath\Name).
    /// </summary>
    public class ExchangeVssItem : PluginBackupItem
    {
        private readonly List<ExchangeVssItem> children = new List<ExchangeVssItem>();
        private CheckBoxStates checkBoxState;
        internal XElement Element;

        public ExchangeStoreMetadata Metadata { get; internal set; }
        public string Text { get; internal set; }
        public bool Loaded { get; internal set; }
        public List<ExchangeVssItem> Children { get { return children; } }

        public event System.Action<ExchangeVssItem> CheckBoxStateChanged;

        /// <summary>Raises CheckBoxStateChanged when the state really changes.</summary>
        public override CheckBoxStates CheckBoxState
        {
            get { return checkBoxState; }
            set
            {
                if (checkBoxState == value)
                    return;
                checkBoxState = value;
                if (CheckBoxStateChanged != null)
                    CheckBoxStateChanged(this);
            }
        }
    }

    public class ExchangeVssBackend
    {
        private readonly string dataFile;

        public ExchangeVssBackend(string dataFile)
        {
            this.dataFile = dataFile;
        }

        /// <summary>The writer's root item, or null when the data holds no Exchange writer.</summary>
        public ExchangeVssItem GetRoot()
        {
            XElement writer = PluginData.Section(dataFile, "exchangevss");
            if (writer == null)
                return null;
            string name = PluginData.Name(writer);
            return new ExchangeVssItem
            {
                Type = PluginBackupItemType.ExchangeVssNode,
                Text = name,
                FullPath = name,
                IsBackupable = PluginData.Backupable(writer),
                Element = writer
            };
        }

        /// <summary>Fills the item's Children from its storage groups and databases.</summary>
        public void LoadNodes(ExchangeVssItem item)
        {
            item.Children.Clear();
            foreach (XElement element in item.Element.Elements())
            {
                string name = PluginData.Name(element);
                ExchangeVssItem child = new ExchangeVssItem
                {
                    Text = name,
                    FullPath = item.FullPath + "\\" + name,
                    IsBackupable = PluginData.Backupable(element),
                    Element = element
                };
                if (element.Name.LocalName == "database")
                {
                    child.Type = PluginBackupItemType.ExchangeVssDBNode;
                    child.Metadata = new ExchangeStoreMetadata(item.FullPath, name);
                }
                else
                    child.Type = PluginBackupItemType.ExchangeVssNode;
                item.Children.Add(child);
            }
            item.Loaded = true;
        }
    }
}
