// Plain stand-in for the MAPI (Exchange mailbox) backup plugin and its resource model
// (DalnoVan.Plugins.MAPI, DalnoVan.ResourceModel): there is no Exchange server or MAPI here, so the
// servers, stores, mailboxes, folders, messages and attachments come from the <mapi> section of the
// host's XML data file, read again at each load, one level at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using DalnoVan.Common;
using DalnoVan.Plugins.Common;

namespace DalnoVan.Plugins.MAPI
{
    /// <summary>Images of the MAPI image list, indexed through PluginConstants.MAPIImgIndexes.</summary>
    public enum PluginImages
    {
        Root, Server, MailboxStore, Mailbox, PublicFolderStore, PublicFolder, Folder, Message, Attachment, Dummy,
        Error_MessageClassGroup, Error_Discover
    }

    /// <summary>A scheduled mailbox resource: the node's ID and the path of IDs down to it.</summary>
    public class ELEMENT
    {
        public ELEMENT(string id, string idPath, string displayType)
        {
            ID = id;
            IDPath = idPath;
            DisplayType = displayType;
        }

        public string ID { get; private set; }
        public string IDPath { get; private set; }
        public string DisplayType { get; private set; }
    }

    /// <summary>The scheduled mailbox resources.</summary>
    public class MAPIArrayList : IEnumerable
    {
        private readonly List<ELEMENT> elements = new List<ELEMENT>();

        public int Count { get { return elements.Count; } }

        public ELEMENT this[int index] { get { return elements[index]; } }

        public void Add(ELEMENT element)
        {
            elements.Add(element);
        }

        public void Add(TreeNode node)
        {
            MAPIBaseNode item = (MAPIBaseNode)node.Tag;
            elements.Add(new ELEMENT(item.ID, item.FullIDPath, item.DisplayType));
        }

        public void Remove(TreeNode node)
        {
            elements.RemoveAll(element => element.ID == ((MAPIBaseNode)node.Tag).ID);
        }

        public bool Contains(TreeNode node)
        {
            return elements.Exists(element => element.ID == ((MAPIBaseNode)node.Tag).ID);
        }

        public void RemoveAt(int index)
        {
            elements.RemoveAt(index);
        }

        public void Clear()
        {
            elements.Clear();
        }

        /// <summary>True when the resource at index lies under the node.</summary>
        public bool StartsWith(int index, TreeNode node)
        {
            return elements[index].IDPath.StartsWith(((MAPIBaseNode)node.Tag).FullIDPath);
        }

        public IEnumerator GetEnumerator()
        {
            return elements.GetEnumerator();
        }
    }

    /// <summary>
    /// A node of the mailbox tree. Its ID is its FullIDPath, the names from the root down, each
    /// followed by "\". A mailbox keeps its folders in ChildCollection, outside the tree; every
    /// other node's ChildCollection stays empty.
    /// </summary>
    public class MAPIBaseNode : PluginBackupItem
    {
        private readonly ArrayList childCollection = new ArrayList();

        public bool IsContentsLoaded { get; set; }
        public int ImageIndex { get; internal set; }
        public TreeNode TreeParent { get; internal set; }
        public ArrayList ChildCollection { get { return childCollection; } }
        public string ID { get { return FullIDPath; } }
        public string FullIDPath { get; internal set; }
        public string DisplayType { get; internal set; }

        /// <summary>Back to one null entry: folders not loaded yet.</summary>
        public void ResetChildCollection()
        {
            childCollection.Clear();
            childCollection.Add(null);
        }

        internal void SetKind(PluginBackupItemType type, PluginImages image, string displayType)
        {
            Type = type;
            ImageIndex = (int)image;
            DisplayType = displayType;
        }
    }

    /// <summary>The placeholder child that gives a node not loaded yet its expand box.</summary>
    public class MAPIDummyNode : MAPIBaseNode
    {
        public MAPIDummyNode()
        {
            SetKind(PluginBackupItemType.MapiClosedMessage, PluginImages.Dummy, string.Empty);
        }

        public void AddNode(TreeNode parent, bool clearFirst)
        {
            if (clearFirst)
                parent.Nodes.Clear();
            TreeParent = parent;
            FullIDPath = ((MAPIBaseNode)parent.Tag).FullIDPath;
            parent.Nodes.Add(new TreeNode(string.Empty) { Tag = this });
        }
    }

    public class MAPIRootNode : MAPIBaseNode
    {
        public MAPIRootNode()
        {
            SetKind(PluginBackupItemType.MAPIRootNode, PluginImages.Root, "Mailboxes");
        }

        /// <summary>Why the mailboxes could not be read, or null.</summary>
        public Exception Error { get; internal set; }
    }

    public class MAPIServerNode : MAPIBaseNode
    {
        public MAPIServerNode()
        {
            SetKind(PluginBackupItemType.MAPIServerNode, PluginImages.Server, "Server");
        }

        public int StoresCount { get; internal set; }
    }

    public class MAPIMailboxStoreNode : MAPIBaseNode
    {
        public MAPIMailboxStoreNode()
        {
            SetKind(PluginBackupItemType.MAPIMailboxStoreNode, PluginImages.MailboxStore, "Mailbox Store");
        }

        public bool IsMounted { get; internal set; }
        public int MailboxesCount { get; internal set; }
    }

    public class MAPIMailboxNode : MAPIBaseNode
    {
        public MAPIMailboxNode()
        {
            SetKind(PluginBackupItemType.MAPIMailboxNode, PluginImages.Mailbox, "Mailbox");
        }

        public string FormattedSize { get; internal set; }
        public int TotalItemsCount { get; internal set; }
        public int FoldersCount { get; internal set; }
        public int MessagesCount { get; internal set; }
        public bool IsErrorNode { get; internal set; }
    }

    public class MAPIPublicFolderStoreNode : MAPIBaseNode
    {
        public MAPIPublicFolderStoreNode()
        {
            SetKind(PluginBackupItemType.MAPIPublicFolderStoreNode, PluginImages.PublicFolderStore, "Public Folder Store");
        }

        public bool IsMounted { get; internal set; }
        public string FormattedSize { get; internal set; }
        public int TotalItemsCount { get; internal set; }
        public int PublicFoldersCount { get; internal set; }
        public int MessagesCount { get; internal set; }
    }

    public class MAPIPublicFolderNode : MAPIBaseNode
    {
        public MAPIPublicFolderNode()
        {
            SetKind(PluginBackupItemType.MAPIPublicFolderNode, PluginImages.PublicFolder, "Public Folder");
        }

        public string FormattedSize { get; internal set; }
        public int TotalItemsCount { get; internal set; }
        public int SubfoldersCount { get; internal set; }
        public int MessagesCount { get; internal set; }
    }

    public class MAPIFolderNode : MAPIBaseNode
    {
        public MAPIFolderNode()
        {
            SetKind(PluginBackupItemType.MAPIFolderNode, PluginImages.Folder, "Folder");
        }

        public string FormattedSize { get; internal set; }
        public int TotalItemsCount { get; internal set; }
        public int SubfoldersCount { get; internal set; }
        public int MessagesCount { get; internal set; }
    }

    /// <summary>A message; its attachments are kept in ChildNodes, outside the tree.</summary>
    public class MAPIMessageNode : MAPIBaseNode
    {
        private readonly TreeNode attachments = new TreeNode();

        public MAPIMessageNode()
        {
            SetKind(PluginBackupItemType.MAPIMessageNode, PluginImages.Message, "Message");
        }

        public string FormattedSize { get; internal set; }
        public int AttachmentsCount { get { return attachments.Nodes.Count; } }
        public TreeNodeCollection ChildNodes { get { return attachments.Nodes; } }
    }

    public class MAPIAttachmentNode : MAPIBaseNode
    {
        public MAPIAttachmentNode()
        {
            SetKind(PluginBackupItemType.MAPIAttachmentNode, PluginImages.Attachment, "Attachment");
        }

        public string FormattedSize { get; internal set; }
    }

    /// <summary>Reads the mailboxes from the data file, one level per call.</summary>
    public class MAPIBackend
    {
        private readonly string dataFile;

        public MAPIBackend(string dataFile)
        {
            this.dataFile = dataFile;
        }

        /// <summary>The root with a placeholder child; a failure to read is kept in its Error.</summary>
        public TreeNode GetBackupItems()
        {
            MAPIRootNode root = new MAPIRootNode();
            TreeNode node = new TreeNode("Microsoft Exchange Mailboxes") { Tag = root };
            try
            {
                XElement mapi = PluginData.Section(dataFile, "mapi");
                if (mapi == null)
                    throw new InvalidDataException("The data holds no mailboxes.");
                node.Text = PluginData.Name(mapi);
                root.FullIDPath = "\\" + node.Text + "\\";
                root.IsBackupable = PluginData.Backupable(mapi);
                CheckError(mapi);
            }
            catch (Exception e)
            {
                root.Error = e;
            }
            if (PluginConstants.MAPIImgIndexes != null)
                node.ImageIndex = PluginConstants.MAPIImgIndexes[(int)PluginImages.Root];
            new MAPIDummyNode().AddNode(node, false);
            return node;
        }

        /// <summary>Replaces the root's placeholder with its servers.</summary>
        public void GetBackupItems(ref TreeNode node)
        {
            node.Nodes.Clear();
            AddChildNodes(node);
        }

        public void Nodes_AddStoreNodes(TreeNode node)
        {
            AddChildNodes(node);
        }

        /// <summary>Puts the mailbox's folders into its ChildCollection.</summary>
        public void Nodes_AddMailboxNodes(TreeNode node)
        {
            AddChildNodes(node);
        }

        public void Nodes_AddMailboxFolderNodes(TreeNode node)
        {
            AddChildNodes(node);
        }

        public void Nodes_AddPublicFolderNodes(TreeNode node)
        {
            AddChildNodes(node);
        }

        public void Nodes_AddFolderNodes(TreeNode node)
        {
            AddChildNodes(node);
        }

        private static void CheckError(XElement element)
        {
            string error = (string)element.Attribute("error");
            if (error != null)
                throw new IOException(error);
        }

        /// <summary>The node's element, found again in a fresh read of the data by its path of names.</summary>
        private XElement Find(MAPIBaseNode item)
        {
            XElement element = PluginData.Section(dataFile, "mapi");
            string[] names = item.FullIDPath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 1; i < names.Length && element != null; i++)
                element = element.Elements().FirstOrDefault(child => PluginData.Name(child) == names[i]);
            if (element == null)
                throw new InvalidDataException(string.Format("'{0}' is no longer in the data.", item.FullIDPath));
            return element;
        }

        private void AddChildNodes(TreeNode parent)
        {
            MAPIBaseNode parentItem = (MAPIBaseNode)parent.Tag;
            XElement element = Find(parentItem);
            CheckError(element);
            bool intoChildCollection = parentItem is MAPIMailboxNode;
            if (intoChildCollection)
                parentItem.ChildCollection.Clear();
            foreach (XElement childElement in element.Elements())
            {
                TreeNode child = CreateNode(childElement, parent);
                if (intoChildCollection)
                    parentItem.ChildCollection.Add(child);
                else
                    parent.Nodes.Add(child);
            }
        }

        private static TreeNode CreateNode(XElement element, TreeNode parent)
        {
            MAPIBaseNode item;
            IEnumerable<XElement> messages = element.Descendants("message");
            string size = messages.Sum(each => (long?)each.Attribute("size") ?? 0).ToString("N0");
            switch (element.Name.LocalName)
            {
                case "server":
                    item = new MAPIServerNode { StoresCount = element.Elements().Count() };
                    break;
                case "mailboxstore":
                    item = new MAPIMailboxStoreNode
                    {
                        IsMounted = (bool?)element.Attribute("mounted") ?? true,
                        MailboxesCount = element.Elements("mailbox").Count()
                    };
                    break;
                case "mailbox":
                    item = new MAPIMailboxNode
                    {
                        FormattedSize = size,
                        TotalItemsCount = messages.Count(),
                        FoldersCount = element.Elements("folder").Count(),
                        MessagesCount = element.Elements("message").Count(),
                        IsErrorNode = element.Attribute("error") != null
                    };
                    break;
                case "publicfolderstore":
                    item = new MAPIPublicFolderStoreNode
                    {
                        IsMounted = (bool?)element.Attribute("mounted") ?? true,
                        FormattedSize = size,
                        TotalItemsCount = messages.Count(),
                        PublicFoldersCount = element.Elements("publicfolder").Count(),
                        MessagesCount = element.Elements("message").Count()
                    };
                    break;
                case "publicfolder":
                    item = new MAPIPublicFolderNode
                    {
                        FormattedSize = size,
                        TotalItemsCount = messages.Count(),
                        SubfoldersCount = element.Elements("publicfolder").Count(),
                        MessagesCount = element.Elements("message").Count()
                    };
                    break;
                case "folder":
                    item = new MAPIFolderNode
                    {
                        FormattedSize = size,
                        TotalItemsCount = messages.Count(),
                        SubfoldersCount = element.Elements("folder").Count(),
                        MessagesCount = element.Elements("message").Count()
                    };
                    break;
                case "message":
                    item = new MAPIMessageNode { FormattedSize = ((long?)element.Attribute("size") ?? 0).ToString("N0") };
                    break;
                case "attachment":
                    item = new MAPIAttachmentNode { FormattedSize = ((long?)element.Attribute("size") ?? 0).ToString("N0") };
                    break;
                default:
                    throw new InvalidDataException(string.Format("Unknown mailbox item '{0}'.", element.Name));
            }
            string name = PluginData.Name(element);
            item.FullIDPath = ((MAPIBaseNode)parent.Tag).FullIDPath + name + "\\";
            item.TreeParent = parent;
            // A mailbox that cannot be opened cannot be backed up either (the explorer lists it disabled).
            item.IsBackupable = PluginData.Backupable(element) && element.Attribute("error") == null;
            TreeNode node = new TreeNode(name) { Tag = item };

            // A placeholder child gives the node its expand box until its level is loaded; a
            // mailbox waits with one null entry in ChildCollection instead.
            MAPIMessageNode message = item as MAPIMessageNode;
            if (item is MAPIMailboxNode)
                item.ResetChildCollection();
            else if (message != null)
            {
                foreach (XElement attachment in element.Elements("attachment"))
                    message.ChildNodes.Add(CreateNode(attachment, node));
                if (message.AttachmentsCount > 0)
                    new MAPIDummyNode().AddNode(node, false);
            }
            else if (!(item is MAPIAttachmentNode))
                new MAPIDummyNode().AddNode(node, false);
            return node;
        }
    }
}

namespace DalnoVan.ResourceModel
{
    /// <summary>A scheduled mailbox resource as the client shows it.</summary>
    public class ClientMAPIResource
    {
        public ClientMAPIResource(DalnoVan.Plugins.MAPI.ELEMENT element)
        {
            DisplayType = element.DisplayType;
            DisplayPath = element.IDPath.Trim('\\');
        }

        public string DisplayType { get; private set; }
        public string DisplayPath { get; private set; }
    }
}
