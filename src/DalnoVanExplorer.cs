/*
 * A Windows Forms explorer control that pairs a checkbox tree of backup sources on the left with a
 * detail list on the right. Tree nodes carry shell items, Exchange, SQL Server, MAPI or system
 * state objects in their Tag. The constructor builds the layout, merges each plugin's image list
 * into a shared system image list and installs a checkbox state image list on the tree. Assigning
 * a different resource list from outside raises a force-refresh flag, which is passed on to node
 * state updates. Navigation selects tree nodes and lets the AfterSelect handler load content,
 * while AddPathToHistory keeps a newest-first history of up to 20 paths in step with the address
 * combo box.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using DalnoVan.Common;
using DalnoVan.Common.Scheduler;
using DalnoVan.Diagnostics.Interfaces;
using DalnoVan.ExchangeVSS;
using DalnoVan.Forms;
using DalnoVan.Known.Objects;
using DalnoVan.Known.Objects.Framework;
using DalnoVan.Plugins;
using DalnoVan.Plugins.Common;
using DalnoVan.Plugins.ExchangeVss;
using DalnoVan.Resources.Constants.Language;
using DalnoVan.Utils;
using DalnoVan.Utils.Common;
using DalnoVan.Utils.Helpers.IO;
using DalnoVan.Utils.System;
using DalnoVan.Utils.Text;
using MAPI = DalnoVan.Plugins.MAPI;
using SystemState = DalnoVan.Plugins.SystemState;
using ExchangeServer = DalnoVan.Plugins.ExchangeServer;

#endregion

namespace DalnoVan.Explorer
{
    public partial class DalnoVanExplorer : UserControl
    {
        /// <summary>
        /// Shell namespace names in the "::{GUID}" form, the same form that GoToFolder treats as a
        /// shell name rather than a file system path.
        /// </summary>
        private const string NETWORK_UID = "::{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}";
        private const string CONTROL_PANEL_UID = "::{26EE0668-A00A-44D7-9371-BEB064C98683}";
        private const string CONTROL_PANEL_ALTERNATE_UID = "::{5399E694-6CE5-4D6C-8FCE-1D8870FDCBA0}";
        private const string LIBRARIES_UID = "::{031E4825-7B94-4DC3-B131-E946B44C8DD5}";
        private const string RECYCLE_BIN_ALTERNATE_UID = "::{B7534046-3ECB-4C18-BE4E-64CD4CB7D6AC}";
        private const string RECYCLE_BIN_UID = "::{645FF040-5081-101B-9F08-00AA002F954E}";
        
        Container components;
        private Splitter splitter;
        private Panel pnlLeft;
        private Panel pnlRight;

        public event RefreshStatusUpdatedHandler OnRefreshStatusUpdated;

        internal RestrictedTreeView folderView;
        private ListView filesView;
        internal ColumnHeader ColumnHeaderName;
        internal ColumnHeader ColumnHeaderSize;
        internal ColumnHeader ColumnHeaderType;
        internal ColumnHeader ColumnHeaderModifyDate;
        internal ColumnHeader ColumnHeaderCreationDate;
        private ColumnHeader columnItemsTotalCount;
        private ColumnHeader columnStoresCount;
        private ColumnHeader columnMailboxesCount;
        private ColumnHeader columnPublicFoldersCount;
        private ColumnHeader columnFoldersCount;
        private ColumnHeader columnSubfoldersCount;
        private ColumnHeader columnMessagesCount;
        private ColumnHeader columnAttachmentsCount;

        private bool m_ShowContextMenu = true;

        private List<ResourceItem> m_Resources = new List<ResourceItem>();
        private ArrayList m_ExchangeStoreResources = new ArrayList();
        private MAPI.MAPIArrayList m_MAPIResources = new MAPI.MAPIArrayList();
        private ArrayList m_SqlServerResources = new ArrayList();
        private ArrayList m_SystemStateResources = new ArrayList();

        private PluginBackupItemType _prevNodeType;
        private Label lblFolders;
        /// <summary>
        /// Holds shell paths of folders to leave out of the tree, with each path used as both key
        /// and value.
        /// </summary>
        private SortedList foldersToHide = new SortedList();
        private ContextMenu ListViewContextPopup;
        private ContextMenu TreeViewContextPopup;
        private ContextMenu parentViewMenu;

        private ISettings settings;

        private TreeNode Root;
        private TreeNode ExchangeRoot;
        private Dictionary<string, TreeNode> SqlServerRootList;
        private TreeNode SystemStateRoot;
        private TreeNode ExchangeVssRoot;
        public TreeNode MapiRoot;

        private StartDir m_StartUpDirectory;
        private bool m_ShowHiddenFolders;
        private bool m_TaskModified;

        private Button m_ApplyButton;
        private Button m_UndoButton;
        /// <summary>
        /// Set whenever a resource list property receives a different list instance;
        /// RefreshSelected passes it on to SetExchangeNodeState.
        /// </summary>
        private bool m_forceResourcesRefresh;
        private ComboBox url;
        private bool updateCursors = true;
        private bool m_ProcessingDrillToFolder;
        private string currentPath = string.Empty;
        private bool m_UpdatePreviousPath;
        private CShItem networkPlace;
        private ImageList m_StateImageList;
        private ItemSorter.SortCriteria sortCriteria;
        private ItemSorter.SortDirection sortDirection;
        private ListViews currentListView;
        private TreeNode desktopChildNode;
        private List<ExchangeVssItem> observedVssItems = new List<ExchangeVssItem>();
        private PathChangedDelegate onCurrentPathChanged;
        private bool isHomeProfile = false;

        /// <summary>
        /// The newest path is at index 0, and BrowseHistoryIndex counts back from it, so a larger
        /// index is an older entry.
        /// </summary>
        private List<String> browseHistory;
        /// <summary>
        /// True only while GoToFolder(int) replays a history entry, so that navigation does not
        /// push a new entry.
        /// </summary>
        private bool browsingThroughHistory = false;

        public event Known.Objects.Framework.Action OnNodeChanged;

        public event Known.Objects.Framework.Action OnHistoryChanged;

        public event Known.Objects.Framework.Action<String, Exception, LogAction, LogType, LogStep, LogResult> OnLogEvent;

        private int _browseHistoryIndex;

        /// <summary>
        /// Every set raises OnHistoryChanged, even when the value is unchanged, so listeners can
        /// re-read CanGoBack and CanGoForward.
        /// </summary>
        public int BrowseHistoryIndex
        {
            get { return _browseHistoryIndex; }
            set
            {
                _browseHistoryIndex = value;
                if (OnHistoryChanged != null)
                    OnHistoryChanged();
            }
        }

        /// <summary>
        /// Forward means toward newer entries, which sit at lower indexes; at index 0 the newest
        /// entry is current and nothing lies ahead.
        /// </summary>
        public bool CanGoForward
        {
            get { return BrowseHistoryIndex > 0; }
        }

        /// <summary>
        /// Back is possible while an older entry exists above the index; for example, with 3
        /// entries the index can rise to 2.
        /// </summary>
        public bool CanGoBack
        {
            get { return BrowseHistoryIndex < (browseHistory.Count - 1); }
        }

        /// <summary>
        /// Selecting the parent lets the tree's selection handlers load it; on a top node Parent is
        /// null, which clears the selection, and CanGoUp reports whether a parent exists.
        /// </summary>
        public void GoUp()
        {
            this.folderView.SelectedNode = folderView.SelectedNode.Parent;
        }

        /// <summary>
        /// Discards the selected node's cached children and list items, rebuilds them per node
        /// type, and then reselects the node so the normal selection handling reloads the view.
        /// </summary>
        public void RefreshSelected()
        {
            Controller.MainForm.Cursor = Cursors.WaitCursor;
            try
            {
                // This early return still runs the finally block, so the wait cursor is reset.
                if (folderView.SelectedNode == null)
                    return;

                object node = folderView.SelectedNode.Tag;
                Type nodeType = node.GetType();

                // System state nodes are never refreshed here.
                if (nodeType.Equals(typeof (SystemState.SystemStateBackend)))
                    return;

                //refresh mapi node
                if (nodeType.Equals(typeof (MAPI.MAPIBaseNode)) ||
                    nodeType.BaseType.Equals(typeof (MAPI.MAPIBaseNode)))
                {
                    ((MAPI.MAPIBaseNode) node).IsContentsLoaded = false;
                }
                else if (nodeType.Equals(typeof (ExchangeServer.ESEBackupNodeTree)) ||
                         nodeType.Equals(typeof (ExchStorageGroup)))
                {
                    // Exchange server and storage group nodes refresh from the Exchange root; the
                    // selection moves there, so the clear and rebuild below act on the whole
                    // Exchange subtree.
                    folderView.SelectedNode = ExchangeRoot;
                }
                else if (nodeType.Equals(typeof (SQLDbServer)))
                {
                    SQLDbServer nodeServer = ((SQLDbServer) node);
                    nodeServer.DbServer.GetDatabases(true);
                }
                else if (nodeType.Equals(typeof (CShItem)))
                {
                    CShItem nodeFile = ((CShItem) node);
                    nodeFile.GetDirectories(true, this.isHomeProfile);
                    nodeFile.GetItems(true, this.isHomeProfile);
                }

                // The expansion state is read before the children are cleared, so it can be
                // restored after the rebuild.
                bool nodeIsExpanded = folderView.SelectedNode.IsExpanded;
                folderView.BeginUpdate();
                // All children are removed; each branch below puts back either real items or a
                // placeholder, and SQL server nodes get nothing.
                folderView.SelectedNode.Nodes.Clear();

                if (nodeType.Equals(typeof (ExchangeServer.ESEBackupNodeTree)) ||
                    nodeType.Equals(typeof (ExchStorageGroup))) 
                {
                    // The children are rebuilt only if the backend refresh succeeds; otherwise the
                    // Exchange root stays empty.
                    if (PluginConstants.ExchServBackend.Refresh())
                    {
                        PluginConstants.ExchServBackend.GetBackupItems(ref ExchangeRoot);
                        SetExchangeImages(ExchangeRoot);

                        // With no Exchange stores selected the rebuilt tree starts unchecked, and
                        // otherwise checked.
                        if (m_ExchangeStoreResources.Count == 0)
                            SetExchangeNodeState(ExchangeRoot, CheckBoxStates.Unchecked, m_forceResourcesRefresh,
                                                 true, false);
                        else
                            SetExchangeNodeState(ExchangeRoot, CheckBoxStates.Checked, m_forceResourcesRefresh,
                                                 true, false);
                    }
                }
                else if (nodeType.Equals(typeof (MAPI.MAPIBaseNode)) ||
                         nodeType.BaseType.Equals(typeof (MAPI.MAPIBaseNode)))
                {
                    // Mailbox nodes reset their child collection instead of receiving a dummy
                    // child.
                    if (nodeType.Equals(typeof (MAPI.MAPIMailboxNode)))
                    {
                        ((MAPI.MAPIBaseNode) node).ResetChildCollection();
                    }
                    else
                    {
                        // A dummy child stands in for the MAPI contents, which were marked as not
                        // loaded above.
                        MAPI.MAPIDummyNode mapiDummyNode = new MAPI.MAPIDummyNode();
                        mapiDummyNode.AddNode(folderView.SelectedNode, true);
                    }
                }
                else if (nodeType.Equals(typeof (SQLDbServer)))
                {
                }
                else
                {
                    // A placeholder child keeps the expand sign on the node, so its real children
                    // can be loaded again later.
                    folderView.SelectedNode.Nodes.Add(new TreeNode(" : "));
                }

                folderView.EndUpdate();

                filesView.BeginUpdate();
                filesView.Items.Clear();
                filesView.EndUpdate();

                // Setting SelectedNode to the node that is already selected raises no selection
                // events, so the selection is cleared first; reselecting then runs the AfterSelect
                // handling that refills the list view.
                TreeNode selectedNode = folderView.SelectedNode;
                folderView.SelectedNode = null;
                folderView.SelectedNode = selectedNode;
                if (nodeIsExpanded)
                {
                    folderView.SelectedNode.Expand();
                }
            }
            finally
            {
                // Runs on every exit path, including the early returns.
                Controller.MainForm.Cursor = Cursors.Default;
            }
        }

        [Browsable(false)]
        public bool ForceResourcesRefresh
        {
            get { return m_forceResourcesRefresh; }
            set { m_forceResourcesRefresh = value; }
        }

        /// <summary>
        /// Null is ignored. Equals on List and ArrayList compares references, so any new list
        /// instance, even one with equal contents, replaces the old one and sets the force-refresh
        /// flag.
        /// </summary>
        [Browsable(false)]
        public List<ResourceItem> Resources
        {
            get { return m_Resources; }
            set
            {
                if (value != null)
                {
                    if (!m_Resources.Equals(value))
                    {
                        m_forceResourcesRefresh = true;
                        m_Resources = value;
                    }
                }
            }
        }

        [Browsable(false)]
        public ArrayList ExchangeStoreResources
        {
            get { return m_ExchangeStoreResources; }
            set
            {
                if (value != null)
                {
                    if (!m_ExchangeStoreResources.Equals(value))
                    {
                        m_forceResourcesRefresh = true;
                        m_ExchangeStoreResources = value;
                    }
                }
            }
        }

        /// <summary>
        /// Same rule as the other resource lists, with Equals as defined by MAPIArrayList.
        /// </summary>
        [Browsable(false)]
        public MAPI.MAPIArrayList MAPIResources
        {
            get { return m_MAPIResources; }
            set
            {
                if (value != null)
                {
                    if (!m_MAPIResources.Equals(value))
                    {
                        m_MAPIResources = value;
                        m_forceResourcesRefresh = true;
                    }
                }
            }
        }

        public List<ExchangeStoreMetadata> ExchangeVssStores { get; set; }

        [Browsable(false)]
        public ArrayList SqlServerResources
        {
            get { return m_SqlServerResources; }
            set
            {
                if (value != null)
                {
                    if (!m_SqlServerResources.Equals(value))
                    {
                        m_forceResourcesRefresh = true;
                        m_SqlServerResources = value;
                    }
                }
            }
        }

        [Browsable(false)]
        public ArrayList SystemStateResources
        {
            get { return m_SystemStateResources; }
            set
            {
                if (value != null)
                {
                    if (!m_SystemStateResources.Equals(value))
                    {
                        m_forceResourcesRefresh = true;
                        m_SystemStateResources = value;
                    }
                }
            }
        }

        [Browsable(false)]
        public Button ApplyButton
        {
            get { return m_ApplyButton; }
            set { m_ApplyButton = value; }
        }

        [Browsable(false)]
        public Button UndoButton
        {
            get { return m_UndoButton; }
            set { m_UndoButton = value; }
        }

        /// <summary>
        /// Apply and Undo, when attached, are enabled exactly while the task is marked modified.
        /// </summary>
        [Browsable(false)]
        public bool TaskModified
        {
            get { return m_TaskModified; }
            set
            {
                m_TaskModified = value;
                if (m_ApplyButton != null)
                    m_ApplyButton.Enabled = m_TaskModified;

                if (m_UndoButton != null)
                    m_UndoButton.Enabled = m_TaskModified;
            }
        }

        [Browsable(false)]
        public bool ShowHiddenFolders
        {
            get { return m_ShowHiddenFolders; }
            set { m_ShowHiddenFolders = value; }
        }

        [Browsable(false)]
        public StartDir StartUpDirectory
        {
            get { return m_StartUpDirectory; }
            set
            {
                // Enum.GetValues lists only defined members, so a value cast from an undefined
                // integer is rejected with an exception and StartUpDirectoryChanged is not called.
                if (Array.IndexOf(Enum.GetValues(typeof (StartDir)), value) >= 0)
                {
                    m_StartUpDirectory = value;
                    StartUpDirectoryChanged();
                }
                else
                    throw new ApplicationException("Invalid Initial StartUpDirectory");
            }
        }

        [Browsable(false)]
        public ComboBox URL
        {
            get { return url; }
            set { url = value; }
        }

        [Browsable(false)]
        public ContextMenu ParentViewMenu
        {
            get { return parentViewMenu; }
            set { parentViewMenu = value; }
        }

        public bool ShowContextMenu
        {
            get { return m_ShowContextMenu; }
            set
            {
                m_ShowContextMenu = value;

                // show the default context menu
                if (m_ShowContextMenu)
                {
                    // The default popups are put back only where no menu is set, so a menu
                    // assigned elsewhere survives.
                    if (folderView.ContextMenu == null)
                        folderView.ContextMenu = TreeViewContextPopup;

                    if (filesView.ContextMenu == null)
                        filesView.ContextMenu = ListViewContextPopup;
                }

                    // don't show any contect menu
                else
                {
                    // Turning the option off removes any menu, including custom ones.
                    folderView.ContextMenu = null;
                    filesView.ContextMenu = null;
                }
            }
        }

        /// <summary>
        /// Builds the two-pane layout: a 200 pixel left panel with a Folders label over the
        /// checkbox tree, a 4 pixel splitter, and a right panel filling the rest with the details
        /// list; the tree and list events are wired to their handlers here.
        /// </summary>
        private void InitializeComponent()
        {
            splitter = new Splitter();
            pnlLeft = new Panel();
            folderView = new RestrictedTreeView();
            TreeViewContextPopup = new ContextMenu();
            lblFolders = new Label();
            pnlRight = new Panel();
            filesView = new ListView();
            ColumnHeaderName = new ColumnHeader();
            ColumnHeaderSize = new ColumnHeader();
            ColumnHeaderType = new ColumnHeader();
            ColumnHeaderCreationDate = new ColumnHeader();
            ColumnHeaderModifyDate = new ColumnHeader();
            ListViewContextPopup = new ContextMenu();
            pnlLeft.SuspendLayout();
            pnlRight.SuspendLayout();
            SuspendLayout();
            splitter.BackColor = Color.White;
            splitter.ImeMode = ImeMode.NoControl;
            splitter.Location = new Point(200, 0);
            splitter.Name = "splitter";
            splitter.Size = new Size(4, 464);
            splitter.TabIndex = 1;
            splitter.TabStop = false;
            pnlLeft.BorderStyle = BorderStyle.FixedSingle;
            pnlLeft.Controls.Add(folderView);
            pnlLeft.Controls.Add(lblFolders);
            pnlLeft.Dock = DockStyle.Left;
            pnlLeft.Location = new Point(0, 0);
            pnlLeft.Name = "pnlLeft";
            pnlLeft.Size = new Size(200, 464);
            pnlLeft.TabIndex = 4;
            folderView.BackColor = SystemColors.Window;
            folderView.BorderStyle = BorderStyle.None;
            folderView.CheckBoxes = true;
            folderView.ContextMenu = TreeViewContextPopup;
            folderView.Dock = DockStyle.Fill;
            folderView.ForeColor = SystemColors.WindowText;
            folderView.HideSelection = false;
            folderView.ImageIndex = -1;
            folderView.Indent = 19;
            folderView.ItemHeight = 16;
            folderView.Location = new Point(0, 16);
            folderView.Name = "explorer";
            folderView.SelectedImageIndex = -1;
            folderView.Size = new Size(198, 446);
            folderView.TabIndex = 1;
            folderView.VisibleChanged += new EventHandler(explorer_VisibleChanged);
            folderView.AfterSelect += new TreeViewEventHandler(explorer_AfterSelect);
            folderView.BeforeSelect += new TreeViewCancelEventHandler(explorer_BeforeSelect);
            folderView.BeforeCollapse += new TreeViewCancelEventHandler(explorer_BeforeCollapse);
            folderView.BeforeCheck += new TreeViewCancelEventHandler(explorer_BeforeCheck);
            folderView.BeforeExpand += new TreeViewCancelEventHandler(explorer_BeforeExpand);
            TreeViewContextPopup.RightToLeft = RightToLeft.No;
            lblFolders.BackColor = SystemColors.Control;
            lblFolders.Dock = DockStyle.Top;
            lblFolders.ImeMode = ImeMode.NoControl;
            lblFolders.Location = new Point(0, 0);
            lblFolders.Name = "lblFolders";
            lblFolders.Size = new Size(198, 16);
            lblFolders.TabIndex = 4;
            lblFolders.Text = " Folders";
            lblFolders.TextAlign = ContentAlignment.MiddleLeft;
            pnlRight.BorderStyle = BorderStyle.FixedSingle;
            pnlRight.Controls.Add(filesView);
            pnlRight.Dock = DockStyle.Fill;
            pnlRight.Location = new Point(204, 0);
            pnlRight.Name = "pnlRight";
            pnlRight.Size = new Size(620, 464);
            pnlRight.TabIndex = 5;
            filesView.BorderStyle = BorderStyle.None;
            filesView.Columns.AddRange(new[]
                                           {
                                               ColumnHeaderName, ColumnHeaderSize, ColumnHeaderType,
                                               ColumnHeaderCreationDate,
                                               ColumnHeaderModifyDate
                                           });
            filesView.ContextMenu = ListViewContextPopup;
            filesView.Dock = DockStyle.Fill;
            filesView.Location = new Point(0, 0);
            filesView.MultiSelect = false;
            filesView.Name = "childList";
            filesView.Size = new Size(618, 462);
            filesView.TabIndex = 3;
            filesView.View = View.Details;
            filesView.Click += new EventHandler(filesView_Click);
            filesView.DoubleClick += new EventHandler(filesView_DoubleClick);
            filesView.ColumnClick += new ColumnClickEventHandler(filesView_ColumnClick);
            ColumnHeaderName.Width = 190;
            ColumnHeaderSize.Width = 80;
            ColumnHeaderType.Width = 100;
            ColumnHeaderCreationDate.Width = 140;
            ColumnHeaderModifyDate.Width = 140;
            Controls.Add(pnlRight);
            Controls.Add(splitter);
            Controls.Add(pnlLeft);
            Name = "DalnoVanExplorer";
            Size = new Size(824, 464);
            pnlLeft.ResumeLayout(false);
            pnlRight.ResumeLayout(false);
            ResumeLayout(false);
        }

        public DalnoVanExplorer(ISettings settings)
        {
            this.settings = settings;
            // InitializeComponent must run first, because Localize and the image list setup below
            // write into the controls it creates.
            InitializeComponent();
            this.browseHistory = new List<string>();
            this.BrowseHistoryIndex = 0;

            // These count columns get their size and alignment here but are not added to filesView
            // in this constructor.
            columnItemsTotalCount = new ColumnHeader();
            columnItemsTotalCount.TextAlign = HorizontalAlignment.Left;
            columnItemsTotalCount.Width = 100;

            columnStoresCount = new ColumnHeader();
            columnStoresCount.TextAlign = HorizontalAlignment.Left;
            columnStoresCount.Width = 100;

            columnMailboxesCount = new ColumnHeader();
            columnMailboxesCount.TextAlign = HorizontalAlignment.Left;
            columnMailboxesCount.Width = 100;

            columnPublicFoldersCount = new ColumnHeader();
            columnPublicFoldersCount.TextAlign = HorizontalAlignment.Left;
            columnPublicFoldersCount.Width = 100;

            columnFoldersCount = new ColumnHeader();
            columnFoldersCount.TextAlign = HorizontalAlignment.Left;
            columnFoldersCount.Width = 100;

            columnSubfoldersCount = new ColumnHeader();
            columnSubfoldersCount.TextAlign = HorizontalAlignment.Left;
            columnSubfoldersCount.Width = 100;

            columnMessagesCount = new ColumnHeader();
            columnMessagesCount.TextAlign = HorizontalAlignment.Left;
            columnMessagesCount.Width = 100;

            columnAttachmentsCount = new ColumnHeader();
            columnAttachmentsCount.TextAlign = HorizontalAlignment.Left;
            columnAttachmentsCount.Width = 100;

            // Runs only after both the designer headers and the count headers exist, since it sets
            // the text of all of them.
            Localize();

            // Each plugin image list is merged into the shared system image list, and the result
            // is stored in PluginConstants for later icon lookups on plugin nodes.
            PluginConstants.ExchImgIndexes =
                SystemImageListManager.Instance.AddImageList(
                    DalnoVan.Resources.BAResources.Instance.GetViewImageList("View.LocalView.Exchange"));
            PluginConstants.SQLServerImgIndexes =
                SystemImageListManager.Instance.AddImageList(
                    DalnoVan.Resources.BAResources.Instance.GetViewImageList("View.LocalView.SQLServer"));
            PluginConstants.SysStateImgIndexes =
                SystemImageListManager.Instance.AddImageList(
                    DalnoVan.Resources.BAResources.Instance.GetViewImageList("View.LocalView.SystemState"));
            PluginConstants.OutlookImgIndexes =
                SystemImageListManager.Instance.AddImageList(
                    DalnoVan.Resources.BAResources.Instance.GetViewImageList("View.LocalView.Outlook"));
            PluginConstants.MAPIImgIndexes =
                SystemImageListManager.Instance.AddImageList(
                    DalnoVan.Resources.BAResources.Instance.GetViewImageList("View.LocalView.MAPI"));

            // The tree uses the shared list for icons; the checkbox images are then installed on
            // the native tree as its state image list with TVM_SETIMAGELIST and TVSIL_STATE, and
            // reading Handle creates the handle if needed.
            folderView.ImageList = SystemImageListManager.Instance.imageList;
            //Initialize the image list for CheckBoxes
            m_StateImageList =
                DalnoVan.Resources.BAResources.Instance.GetViewImageList("View.LocalView.CheckBox");

            // Set the check box image list as the tree view's state image list
            ShellDll.SendMessage(folderView.Handle, ShellDll.TVM_SETIMAGELIST, ShellDll.TVSIL_STATE, m_StateImageList.Handle);

            // Existing ListView State ImageList Code
            filesView.StateImageList = m_StateImageList;

            // The list draws from the same shared lists as the tree, so an icon index means the
            // same image in both views.
            filesView.LargeImageList = SystemImageListManager.Instance.imageLargeList;
            filesView.SmallImageList = SystemImageListManager.Instance.imageList;

            ExchangeVssStores = new List<ExchangeStoreMetadata>();
        }

        /// <summary>
        /// Disposes the designer container only on explicit disposal; ClearObserveList is called on
        /// both the explicit and the finalizer path, after the base control is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                if (components != null)
                    components.Dispose();
            base.Dispose(disposing);

            // clean up any observer objects
            ClearObserveList();
        }

        // This will add the foder specified by the folder param to the list of 
        // folders not to be displayed on the treeview window
        public void AddFolderToHide(ShellDll.CSIDL folder)
        {
            // The shell item is needed only for its resolved path and is disposed right after.
            // SortedList.Add throws ArgumentException if the same path is added twice.
            CShItem item = new CShItem(folder);
            foldersToHide.Add(item.Path, item.Path);
            item.Dispose();
        }

        public void AddNetworkPlace(ShellDll.CSIDL folder)
        {
            // Keeps the shell item for the given special folder; a later call replaces it.
            networkPlace = new CShItem(folder);
        }

        // Returns the path that is currently selected in the list view
        public string GetSelectedPath()
        {
            // Returns empty when nothing is selected or when the selected item holds no shell
            // item; MultiSelect is off, so index 0 is the only selection.
            string selectedPath = string.Empty;
            if (filesView.SelectedItems.Count > 0)
            {
                if (filesView.SelectedItems[0].Tag is CShItem)
                    selectedPath = ((CShItem) filesView.SelectedItems[0].Tag).Path;
            }
            return selectedPath;
        }

        // returns if the current folder has a parent
        public bool CanGoUp
        {
            get
            {
                return (folderView.SelectedNode != null) &&
                       (folderView.SelectedNode.Parent != null);
            }
        }

        public void GoToFolder(string path)
        {
            // Paths starting with ":" are shell namespace names, such as the "::{...}" constants
            // above. They are looked up only among the children of the selected node that hold a
            // shell item.
            if (path.StartsWith(":"))
            {
                // Only the direct children of the selected node are searched, by exact path
                // comparison; with no match the selection stays as it is.
                TreeNodeCollection nodes = folderView.SelectedNode.Nodes;
                int nodesCount = nodes.Count;
                for (int i = 0; i < nodesCount; i++)
                {
                    if (nodes[i].Tag is CShItem && ((CShItem) nodes[i].Tag).Path == path)
                    {
                        folderView.SelectedNode = nodes[i];
                        break;
                    }
                }
                return;
            }

            // An empty path selects the tree root.
            if (string.IsNullOrEmpty(path))
                folderView.SelectedNode = Root;
            else
            {
                // Existing paths are handed to DrillToFolder; any other path only shows the
                // PATH_NOT_EXIST message with the path filled in.
                if (DirectoryHelper.Exists(path))
                    DrillToFolder(path);
                else
                {
                    MessageDialogs.ShowInformationMessage(
                        MessageFormat.DoFormat(ResourceStrings.GetString("PATH_NOT_EXIST"),
                                                path));
                }
            }
        }

        /// <summary>
        /// Replays a history entry with browsingThroughHistory set, so the navigation adds no new
        /// entry. An index out of range does nothing, and any exception is reported as diagnostic
        /// information instead of propagating. The entry is read through BrowseHistoryIndex, which
        /// GoBack and GoForward set to the same value they pass in.
        /// </summary>
        private void GoToFolder(int historyIndex)
        {
            try
            {
                browsingThroughHistory = true;
                if (historyIndex < this.browseHistory.Count && historyIndex >= 0)
                {
                    this.GoToFolder(this.browseHistory[this.BrowseHistoryIndex]);
                }
            }
            catch (Exception exc)
            {
                DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Information,
                                                                                         new object[0], exc);
            }
            finally
            {
                // Cleared in finally, so a failing navigation does not leave later navigation
                // unrecorded.
                browsingThroughHistory = false;
            }
        }

        public void GoBack()
        {
            // Moves one entry older; for example, history [C, B, A] at index 0 goes to index 1 and
            // shows B.
            this.GoToFolder(++BrowseHistoryIndex);
        }

        public void GoForward()
        {
            // Moves one entry newer, toward index 0.
            this.GoToFolder(--BrowseHistoryIndex);
        }

        public void ClearHistory()
        {
            // Replaces the list rather than clearing it; resetting the index raises
            // OnHistoryChanged.
            this.browseHistory = new List<string>();
            BrowseHistoryIndex = 0;
        }

        protected void Localize()
        {
            // The designer labels and headers take localized strings, while the count column
            // headers get fixed text.
            lblFolders.Text = ResourceStrings.GetString("LBLFOLDERS");
            ColumnHeaderName.Text = ResourceStrings.GetString("FILEVIEW_NAME_COLUMN");
            ColumnHeaderSize.Text = ResourceStrings.GetString("FILEVIEW_SIZE_COLUMN");
            ColumnHeaderType.Text = ResourceStrings.GetString("FILEVIEW_TYPE_COLUMN");
            ColumnHeaderModifyDate.Text = ResourceStrings.GetString("FILEVIEW_MODIFICATION_DATE_COLUMN");
            ColumnHeaderCreationDate.Text = ResourceStrings.GetString("FILEVIEW_CREATION_DATE_COLUMN");
            columnItemsTotalCount.Text = "Total Items";
            columnStoresCount.Text = "Stores";
            columnMailboxesCount.Text = "Mailboxes";
            columnPublicFoldersCount.Text = "Public Folders";
            columnFoldersCount.Text = "Folders";
            columnSubfoldersCount.Text = "Subfolders";
            columnMessagesCount.Text = "Messages";
            columnAttachmentsCount.Text = "Attachmtens";
        }

        /// <summary>
        /// Selects the first list item whose text equals the name exactly, scrolls it into view and
        /// stops; the list gets focus even when nothing matched.
        /// </summary>
        private void GoToFile(string fileName)
        {
            filesView.BeginUpdate();
            for (int i = 0; i < filesView.Items.Count; i++)
            {
                ListViewItem item = filesView.Items[i];
                if (item.Text == fileName)
                {
                    item.EnsureVisible();
                    item.Selected = true;
                    break;
                }
            }
            filesView.Focus();
            filesView.EndUpdate();
        }

        private void AddPathToHistory(string folderPath)
        {
            // An empty path records nothing; the address box shows the list view's selected path
            // instead, which is empty when no shell item is selected.
            if (string.IsNullOrEmpty(folderPath))
            {
                this.URL.Text = this.GetSelectedPath();
                return;
            }

            // An entry that names the same path, as Win32.IsSamePath judges it, is removed so the
            // path moves to the top instead of appearing twice; the loop stops at once because
            // removing during foreach would break the enumeration.
            ComboBox.ObjectCollection items = this.URL.Items;
            foreach (object item in items)
            {
                if (Win32.IsSamePath(item.ToString(), folderPath))
                {
                    this.URL.Items.Remove(item);
                    break;
                }
            }

            // Replayed history navigation leaves the history as it is; a new path goes in front
            // and resets the index. Only 20 entries are kept: a 21st insertion drops the entry at
            // index 20, the oldest.
            if (!browsingThroughHistory)
            {
                this.browseHistory.Insert(0, folderPath);
                this.BrowseHistoryIndex = 0;
                if (browseHistory.Count > 20)
                {
                    this.browseHistory.RemoveAt(20);
                }
            }

            // The combo box list has no cap here; the path becomes its first item, its selection
            // and its text.
            this.URL.Items.Insert(0, folderPath);
            this.URL.SelectedIndex = 0;
            this.URL.Text = folderPath;
        }
    }
}
