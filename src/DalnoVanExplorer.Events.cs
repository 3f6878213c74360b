/*
 * Handles the explorer control's tree and list events for choosing backup resources.
 * explorer_BeforeCheck reads a tree node's Tag type to tell shell folders, ExchangeServer and
 * ExchStorageGroup nodes, SQLDbServer, SystemStateBackend, MAPI containers and ExchangeVssItem
 * apart. For each it adds the resource to the schedule or removes it, redraws the state icons and
 * refreshes the list when that node is shown, then cancels the native check. explorer_AfterSelect
 * fills filesView for the newly selected node and raises OnRefreshStatusUpdated and OnNodeChanged.
 * List clicks toggle check boxes or browse into folders and shortcuts, and column clicks resort
 * through ListViewCellValueComparer or the sortCriteria and sortDirection fields. SettingsAdapter
 * exposes settings by calling a delegate on each read.
 */
using System;
using System.IO;
using System.Drawing.Imaging;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;


using DalnoVan.Utils;
using DalnoVan.Utils.System;
using DalnoVan.Utils.Common;
using DalnoVan.Plugins;
using DalnoVan.Plugins.SystemState;
using DalnoVan.Plugins.ExchangeVss;
using DalnoVan.Plugins.SQLServer;
using DalnoVan.Diagnostics;
using DalnoVan.Known.Objects;
using DalnoVan.Known.Objects.Framework;
using DalnoVan.Resources;
using DalnoVan.Resources.Constants;
using BAConstants = DalnoVan.Resources.Constants;
using ResourceType = DalnoVan.Plugins.Common.PluginBackupItemType;
using Language = DalnoVan.Resources.Constants.Language;

namespace DalnoVan.Explorer
{
	public partial class DalnoVanExplorer : UserControl
	{
        #region "Sort Items"



        /// <summary>
        /// Column kinds for ListViewCellValueComparer; only STRING and NUMBER are ever assigned by
        /// InitializeClass, and Compare throws for the rest.
        /// </summary>
        internal enum COLUMN_TYPE : uint
        {
            STRING,
            NUMBER,
            BOOLEAN,
            DATE,
            TIME,
            DATE_TIME
        }

        private enum RELATION_TYPE : int
        {
            NONE,
            RESOURCE,
            PARENT,
            CHILD
        }

        /// <summary>
        /// Orders ListViewItem rows by the text of one subitem column, ascending or descending;
        /// filesView_ColumnClick uses it for the MAPI list view.
        /// </summary>
        internal class ListViewCellValueComparer : IComparer
        {
            bool _ascending;
            COLUMN_TYPE _columnType;
            int _columnIndex;

            /// <summary>
            /// The column type depends only on the index: columns 0 and 1 compare as text and every
            /// later column as a number, so column 3 holding "12" and "7" puts 7 first ascending,
            /// where text order would put "12" first.
            /// </summary>
            void InitializeClass(int columnIndex, bool ascending)
            {
                _ascending = ascending;
                _columnIndex = columnIndex;
                switch (_columnIndex)
                {
                    case 0:
                    case 1:
                        _columnType = COLUMN_TYPE.STRING;
                        break;
                    default:
                        _columnType = COLUMN_TYPE.NUMBER;
                        break;
                }
            }

            public ListViewCellValueComparer(int columnIndex)
            {
                InitializeClass(columnIndex, true);
            }
            /// <summary>
            /// Sorts on column 0, which compares as text.
            /// </summary>
            public ListViewCellValueComparer(bool ascending)
            {
                InitializeClass(0, ascending);
            }
            public ListViewCellValueComparer(int columnIndex, bool ascending)
            {
                InitializeClass(columnIndex, ascending);
            }

            public int Compare(Object item1, Object item2)
            {
                ListViewItem lhs = (ListViewItem)item1;
                ListViewItem rhs = (ListViewItem)item2;

                int ret;
                switch (_columnType)
                {
                    case COLUMN_TYPE.STRING:
                        // A row with fewer subitems than the column index compares as an empty
                        // string, which sorts before any non-empty text when ascending.
                        string lhsString = lhs.SubItems.Count > _columnIndex ? lhs.SubItems[_columnIndex].Text : "";
                        string rhsString = rhs.SubItems.Count > _columnIndex ? rhs.SubItems[_columnIndex].Text : "";
                        // Descending order swaps the operands rather than negating the result; the
                        // comparison is culture-sensitive.
                        ret = _ascending ? lhsString.CompareTo(rhsString) : rhsString.CompareTo(lhsString);
                        break;
                    case COLUMN_TYPE.NUMBER:
                        // A missing or empty cell sorts as the smallest number.
                        double lhsDouble = lhs.SubItems.Count > _columnIndex && lhs.SubItems[_columnIndex].Text.Length > 0 ? Convert.ToDouble(lhs.SubItems[_columnIndex].Text) : Double.MinValue;
                        double rhsDouble = rhs.SubItems.Count > _columnIndex && rhs.SubItems[_columnIndex].Text.Length > 0 ? Convert.ToDouble(rhs.SubItems[_columnIndex].Text) : Double.MinValue;
                        // With cells "10" and an empty one, ascending compares 10 with
                        // Double.MinValue and returns a positive value, so the empty row goes
                        // first.
                        ret = _ascending ? lhsDouble.CompareTo(rhsDouble) : rhsDouble.CompareTo(lhsDouble);
                        break;
                    case COLUMN_TYPE.BOOLEAN:
                    case COLUMN_TYPE.DATE:
                    case COLUMN_TYPE.TIME:
                    case COLUMN_TYPE.DATE_TIME:
                        // Unreachable while InitializeClass maps indices only to STRING or NUMBER.
                        throw new Exception(string.Format("Unexpected COLUMN_TYPE: {0}", _columnType));
                    default:
                        throw new Exception(string.Format("Unhandled COLUMN_TYPE: {0}", _columnType));
                }

                return ret;
            }
        }

        #endregion
        #region "Sort Items"

        /// <summary>
        /// Static, so every instance of the control shares one event; it starts signaled, so a wait
        /// on it returns at once until something resets it.
        /// </summary>
        private static System.Threading.ManualResetEvent itemIconsLoaded = new System.Threading.ManualResetEvent(true);

        #endregion

        #region Event Raise Area
        /// <summary>
        /// Handles a check-box click on a tree node by changing the schedule and the node's state
        /// icons. On every path that returns normally it sets e.Cancel, so the TreeView never flips
        /// its own check flag; the marks come from the state image list set in
        /// explorer_VisibleChanged. An exception thrown in a branch leaves the handler after the
        /// finally block has restored the cursor.
        /// </summary>
        private void explorer_BeforeCheck(object sender, TreeViewCancelEventArgs e)
        {
            // Cleared on every check so it refers only to a desktop child checked by this call.
            desktopChildNode = null;

            // The cursor is saved unconditionally but swapped and restored only when updateCursors
            // is set.
            Cursor cur = this.Cursor;
            if (this.updateCursors)
            {
                this.Cursor = Cursors.WaitCursor;
            }
            try
            {
                // Shell items are recognised by their full type name; within them only folders are
                // processed, and a check on a file node is simply cancelled.
                if (e.Node.Tag.GetType().ToString() == "DalnoVan.Explorer.CShItem")
                {
                    CShItem Item = (CShItem)e.Node.Tag;
                    if (Item.IsFolder)
                    {
                        // if MS Outlook is selected:
                        if (Item.Path == DalnoVan.Utils.System.Win32.GetMSOutlookFolder() 
                            && Item.CheckBoxState == CheckBoxStates.Unchecked)
                        {
                            // verify if folder has at least one mail archive (*.PST or *.OST)
                            string[] resultPst = System.IO.Directory.GetFiles(DalnoVan.Utils.System.Win32.GetMSOutlookFolder(), "*.pst");
                            // The second pattern is searched only when the first finds nothing;
                            // GetFiles with a pattern looks in the top directory only.
                            if (resultPst.Length == 0)
                            {
                                string[] resultOst = System.IO.Directory.GetFiles(DalnoVan.Utils.System.Win32.GetMSOutlookFolder(), "*.ost");
                                if (resultOst.Length == 0)
                                {
                                    // show warning about it
                                    MessageDialogs.ShowInformationMessage(Language.ResourceStrings.GetString("MESSAGE_NOOUTLOOKFILE"), true);
                                }
                            }
                        }

                        // if MS Outlook Express is selected:
                        if (Item.Path == DalnoVan.Utils.System.Win32.GetMSOutlookExpressFolder() 
                            && Item.CheckBoxState == CheckBoxStates.Unchecked)
                        {
                            // verify if folder has at least one mail data (*.DBX or *.IDX)
                            string[] resultDbx = System.IO.Directory.GetFiles(DalnoVan.Utils.System.Win32.GetMSOutlookExpressFolder(), "*.dbx");
                            if (resultDbx.Length == 0)
                            {
                                string[] resultIdx = System.IO.Directory.GetFiles(DalnoVan.Utils.System.Win32.GetMSOutlookExpressFolder(), "*.idx");
                                if (resultIdx.Length == 0)
                                {
                                    // show warning about it
                                    MessageDialogs.ShowInformationMessage(Language.ResourceStrings.GetString("MESSAGE_NOOUTLOOKEXPRESSFILE"), true);
                                }
                            }
                        }

                        // keep reference of 'Desktop' child so we can at later point determine if we should change folder check-box state icon
                        if (e.Node.Parent != null && e.Node.Parent.Tag != null)
                        {
                            // Assumes the parent node's Tag is a CShItem; the comparison with the
                            // desktop path marks nodes that sit directly under the desktop.
                            CShItem parentItem = (CShItem)e.Node.Parent.Tag;
                            if (parentItem.Path == CShItem.GetDeskTop().Path)
                            {
                                desktopChildNode = e.Node;
                            }
                        }

                        // Checked removes the path with both flags true, ChildChecked removes it
                        // with the first flag false, and Unchecked adds it; any other state leaves
                        // the schedule unchanged.
                        switch (Item.CheckBoxState)
                        {
                            case CheckBoxStates.Checked:
                                this.RemoveResourceFromSchedule(e.Node.Parent, e.Node, Item.Path, true, true);
                                break;
                            case CheckBoxStates.ChildChecked:
                                this.RemoveResourceFromSchedule(e.Node.Parent, e.Node, Item.Path, false, true);
                                break;
                            case CheckBoxStates.Unchecked:
                                this.AddResourceToSchedule(e.Node.Parent, e.Node, Item.Path);
                                break;
                            default:
                                break;
                        }
                        // The tree icons are toggled only when IsResourceProcessible accepts the
                        // item.
                        if (this.IsResourceProcessible(Item))
                        {
                            this.ToggleTreeNodeState(e.Node);
                        }
                    }
                }
                else if (e.Node.Tag.GetType().ToString().StartsWith("DalnoVan.Plugins.ExchangeServer") || e.Node.Tag.GetType().ToString().EndsWith("ExchStorageGroup"))
                {
                    // A node without a parent is the plugin's root and cannot be checked; the
                    // check is cancelled here.
                    if (e.Node.Parent == null)
                    {
                        e.Cancel = true;
                        return;
                    }

                    // Checked and ChildChecked both remove the resource by its FullPath; Unchecked
                    // adds it; any other state changes nothing before the toggle.
                    switch (((DalnoVan.Plugins.Common.PluginBackupItem)e.Node.Tag).CheckBoxState)
                    {
                        case CheckBoxStates.Checked:
                            this.RemoveExchangeResourceFromSchedule(e.Node.Parent, ((DalnoVan.Plugins.Common.PluginBackupItem)e.Node.Tag).FullPath);
                            break;
                        case CheckBoxStates.ChildChecked:
                            this.RemoveExchangeResourceFromSchedule(e.Node.Parent, ((DalnoVan.Plugins.Common.PluginBackupItem)e.Node.Tag).FullPath);
                            break;
                        case CheckBoxStates.Unchecked:
                            this.AddExchangeResourceToSchedule(e.Node.Parent, ((DalnoVan.Plugins.Common.PluginBackupItem)e.Node.Tag).FullPath);
                            break;
                        default:
                            break;
                    }

                    this.ToggleExchangeTreeNodeState(e.Node);

                    // update Exchange nodes
                    if (e.Node == this.folderView.SelectedNode)
                    {
                        this.DisplayExchangeItems();
                    }
                }
                else if (e.Node.Tag.GetType().ToString().EndsWith("SQLDbServer"))
                {
                    switch (((DalnoVan.Plugins.Common.PluginBackupItem)e.Node.Tag).CheckBoxState)
                    {
                        case CheckBoxStates.Checked:
                            this.RemoveSQLResourceFromSchedule(e.Node.Parent, ((DalnoVan.Plugins.Common.PluginBackupItem)e.Node.Tag).FullPath);
                            break;
                        case CheckBoxStates.ChildChecked:
                            this.RemoveSQLResourceFromSchedule(e.Node.Parent, ((DalnoVan.Plugins.Common.PluginBackupItem)e.Node.Tag).FullPath);
                            break;
                        case CheckBoxStates.Unchecked:
                            this.AddSQLResourceToSchedule(e.Node.Parent, ((DalnoVan.Plugins.Common.PluginBackupItem)e.Node.Tag).FullPath);
                            break;
                        default:
                            break;
                    }

                    this.ToggleSQLServerTreeNodeState(e.Node);

                    // update SQL items
                    if (e.Node == this.folderView.SelectedNode)
                    {
                        this.DisplaySQLItems(e.Node.Text);
                    }
                }
                else if (e.Node.Tag.GetType().ToString().EndsWith("SystemStateBackend"))
                {
                    // A new backend object is created on each click only to probe for NTBackup;
                    // when it is absent a message is shown and the check is cancelled.
                    SystemStateBackend systemStateBackend = new SystemStateBackend();
                    if (!systemStateBackend.IsNTBackupPresent())
                    {
                        MessageDialogs.ShowInformationMessage(Language.ResourceStrings.GetString("NTBACKUP_NOTEXIST"), true);
                        e.Cancel = true;
                        return;
                    }

                    // The system state has a single schedule entry, so removal takes no path while
                    // adding takes the node's FullPath.
                    switch (((DalnoVan.Plugins.Common.PluginBackupItem)e.Node.Tag).CheckBoxState)
                    {
                        case CheckBoxStates.Unchecked:
                            this.AddSystemStateResourceToSchedule(((DalnoVan.Plugins.Common.PluginBackupItem)e.Node.Tag).FullPath);
                            break;
                        case CheckBoxStates.Checked:
                            this.RemoveSystemStateResourceFromSchedule();
                            break;
                        case CheckBoxStates.ChildChecked:
                            this.RemoveSystemStateResourceFromSchedule();
                            break;
                        default:
                            break;
                    }

                    this.ToggleSystemStateTreeNodeState(e.Node);
                    if (e.Node == this.folderView.SelectedNode)
                    {
                        // Reads CheckBoxState after the toggle, so the list reflects the new
                        // state.
                        this.DisplaySystemStateItems(((DalnoVan.Plugins.Common.PluginBackupItem)e.Node.Tag).CheckBoxState == CheckBoxStates.Checked);
                    }
                }
                else if (e.Node.Tag.GetType().BaseType == typeof(DalnoVan.Plugins.MAPI.MAPIBaseNode))
                {
                    /* Under BAW-882 and BAW-1514 terms, a non-backupable
                     * parent who is Indeterminate must not be toggled ;
                     * therefore we escape upfront in that case.
                     */
                    DalnoVan.Plugins.MAPI.MAPIBaseNode mapiItem = (DalnoVan.Plugins.MAPI.MAPIBaseNode)e.Node.Tag;
                    /* Check Indeterminate case */
                    if (!mapiItem.IsBackupable
                        && CheckBoxStates.Indeterminate == mapiItem.CheckBoxState)
                    {
                        e.Cancel = true;
                        return;
                    }

                    // Only container types can be checked; a MAPIMessage or unknown type throws.
                    switch (mapiItem.Type)
                    {
                        case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIMailboxContainer:
                        case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIEmailContainer:
                        case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIContactContainer:
                        case DalnoVan.Plugins.Common.PluginBackupItemType.MAPITaskContainer:
                        case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIAppointmentContainer:
                        case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIJournalContainer:
                        case DalnoVan.Plugins.Common.PluginBackupItemType.MAPINoteContainer:
                        case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIUnknownContainer:
                            // Partial counts as checked and is removed, and
                            // PartialUncheckedWithCheckedChild counts as unchecked and is added.
                            // An Indeterminate state reaches this switch only for backupable items
                            // and, like None, falls to the default and throws.
                            switch (mapiItem.CheckBoxState)
                            {
                                case CheckBoxStates.Checked:
                                case CheckBoxStates.ChildChecked:
                                case CheckBoxStates.Partial:
                                    _RemoveMAPIResourceFromSchedule(e.Node, false, e.Node.Parent);
                                    break;
                                case CheckBoxStates.Unchecked:
                                case CheckBoxStates.PartialUncheckedWithCheckedChild:
                                    _AddMAPIResourceToSchedule(e.Node);
                                    break;
                                default:
                                    throw new Exception(string.Format("Unhandled PluginBackupItem.CheckBoxState: {0}",
                                                                      mapiItem.CheckBoxState));
                            }
                            _ToggleMAPITreeNodeState(e.Node);
                            break;
                        case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIMessage:
                            throw new Exception(string.Format("Unsupported MAPIBaseNode.Type: {0}", mapiItem.Type));
                        default:
                            throw new Exception(string.Format("Unhandled MAPIBaseNode.Type: {0}", mapiItem.Type));
                    }

                    // A selected node gets a full refill. When its parent is the selected node,
                    // the node is one of the listed rows, so only the row icons are refreshed.
                    if (e.Node == this.folderView.SelectedNode)
                    {
                        _FillListView();
                    }
                    else if (e.Node.Parent == this.folderView.SelectedNode)
                    {
                        // update displayed items state
                        _UpdateMAPIListViewItemsState();
                    }
                }
                else if (e.Node.Tag.GetType() == typeof(DalnoVan.Plugins.ExchangeVss.ExchangeVssItem))
                {
                    ExchangeVssItem info = e.Node.Tag as ExchangeVssItem;

                    // A non-backupable VSS item is left unchanged; the check is still cancelled at
                    // the end.
                    if (info.IsBackupable)
                    {
                        // None and Unchecked become Checked; every other state, including Checked,
                        // ChildChecked and Partial, becomes Unchecked.
                        bool setIt = (info.CheckBoxState == CheckBoxStates.None || info.CheckBoxState == CheckBoxStates.Unchecked);
                        info.CheckBoxState = setIt ? CheckBoxStates.Checked : CheckBoxStates.Unchecked;

                        // set the Node to this state
                        this.SetTreeNodeState(e.Node, info.CheckBoxState, false);
                        // Runs after the node's own state has been set, so the related VSS nodes
                        // can be updated from it.
                        this.UpdateExchangeVssTreeNodes(e.Node);

                        // Selecting the node raises AfterSelect, which lists its children. Children
                        // loaded before take their state from the stores there, so the node's new
                        // state is passed to the listed items by hand.
                        if (!e.Node.IsSelected)
                        {
                            e.Node.TreeView.SelectedNode = e.Node;
                        }
                        // Rows whose Tag is not a PluginBackupItem are skipped.
                        foreach (ListViewItem listItem in this.filesView.Items)
                        {
                            DalnoVan.Plugins.Common.PluginBackupItem lvInfo = listItem.Tag as DalnoVan.Plugins.Common.PluginBackupItem;
                            if (lvInfo != null)
                            {
                                this.SetExchangeLvItemState(listItem, lvInfo, info.CheckBoxState);
                            }
                        }
                    }
                }
            }
            finally
            {
                if (this.updateCursors)
                {
                    this.Cursor = cur;
                }
            }
            e.Cancel = true;
        }

        /// <summary>
        /// Maps a check state to an index in the list view's state image list: Unchecked 1, Checked
        /// 2, ChildChecked 3, Indeterminate 4, Partial 5, PartialUncheckedWithCheckedChild 6. Index
        /// 0 is never used, and None or any other state throws. The indices must follow the order
        /// of the images in that list.
        /// </summary>
        private void _SetMAPIListViewItemState(ListViewItem lvi, CheckBoxStates state)
        {
            switch (state)
            {
                case CheckBoxStates.Checked:
                    lvi.StateImageIndex = 2;
                    break;
                case CheckBoxStates.Unchecked:
                    lvi.StateImageIndex = 1;
                    break;
                case CheckBoxStates.ChildChecked:
                    lvi.StateImageIndex = 3;
                    break;
                case CheckBoxStates.PartialUncheckedWithCheckedChild:
                    lvi.StateImageIndex = 6;
                    break;
                case CheckBoxStates.Indeterminate:
                    lvi.StateImageIndex = 4;
                    break;
                case CheckBoxStates.Partial:
                    lvi.StateImageIndex = 5;
                    break;
                default:
                    throw new Exception(string.Format("Unhandled PluginBackupItem.CheckBoxState: {0}",
                                                      state));
            }
        }

        /// <summary>
        /// Assumes the MAPI layout, where each row's Tag is a TreeNode whose Tag is a MAPIBaseNode;
        /// any other row makes the casts throw, so this is called only from the MAPI branch of
        /// explorer_BeforeCheck.
        /// </summary>
        private void _UpdateMAPIListViewItemsState()
        {
            foreach (ListViewItem lvi in this.filesView.Items)
            {
                TreeNode tn = (TreeNode)lvi.Tag;
                DalnoVan.Plugins.MAPI.MAPIBaseNode mapiItem = (DalnoVan.Plugins.MAPI.MAPIBaseNode)tn.Tag;
                _SetMAPIListViewItemState(lvi, mapiItem.CheckBoxState);
            }
        }

        /// <summary>
        /// The wait cursor set here is reset to the default at the end of explorer_AfterSelect, not
        /// restored to its earlier value.
        /// </summary>
        private void explorer_BeforeSelect(object sender, TreeViewCancelEventArgs e)
        {
            if (this.updateCursors)
            {
                this.Cursor = Cursors.WaitCursor;
            }

            // MAPI containers load their contents before selection completes, so _FillListView in
            // explorer_AfterSelect has the children to list; message nodes are not loaded.
            if (e.Node.Tag.GetType().BaseType == typeof(DalnoVan.Plugins.MAPI.MAPIBaseNode)
                && e.Node.Tag.GetType() != typeof(DalnoVan.Plugins.MAPI.MAPIMessageNode))
            {
                _LoadContents(e.Node);
            }
        }

        /// <summary>
        /// Fills filesView for the node that was just selected, according to its Tag type, then
        /// raises OnRefreshStatusUpdated (except for ExchangeVssItem nodes) and always raises
        /// OnNodeChanged. A Tag that matches no branch still resets the cursor and raises
        /// OnNodeChanged.
        /// </summary>
        private void explorer_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (e.Node.Tag.GetType().ToString() == "DalnoVan.Explorer.CShItem")
            {
                CShItem Item = (CShItem)e.Node.Tag;
                // Setting CurrentPath notifies OnCurrentPathChanged at once.
                this.CurrentPath = Item.Path;
                // A lone child with the text " : " is a placeholder for folders not loaded yet.
                // The first selection replaces it with the real subfolders; when there are none,
                // the placeholder is removed and no children are added.
                if ((e.Node.Nodes.Count == 1) && (e.Node.Nodes[0].Text.Equals(" : ")))
                {
                    e.Node.Nodes.Clear();
                    ArrayList childFolders = Item.GetDirectories(false, isHomeProfile);

                    if (childFolders.Count > 0)
                    {
                        this.BuildTree(childFolders, e.Node);
                        // Expanding the desktop node also appends the special folders under Root.
                        if (this.GetDesktopNode() != null && Item.Path == ((CShItem)this.GetDesktopNode().Tag).Path)
                        {
                            this.AddSpecialFolders(Root);
                        }
                        // New children inherit the folder's state only when it is plainly Checked
                        // or Unchecked; a mixed state such as ChildChecked passes None instead.
                        if (Item.CheckBoxState == CheckBoxStates.Checked || Item.CheckBoxState == CheckBoxStates.Unchecked)
                        {
                            this.SetTreeNodeState(e.Node, Item.CheckBoxState, true, false);
                        }
                        else
                        {
                            this.SetTreeNodeState(e.Node, CheckBoxStates.None, true, false);
                        }
                    }
                }
                // The file list is rebuilt on every selection, whether or not the children were
                // just loaded.
                this.DisplayItemChilds(Item);
                // A path starting with ":" clears the address text and is not recorded in the
                // history.
                if (Item.Path.StartsWith(":"))
                {
                    if (URL != null) URL.Text = "";
                }
                else
                {
                    if (URL != null)
                        this.AddPathToHistory(Item.Path);
                }

                // The boolean passed to OnRefreshStatusUpdated is true for folder and SQL views and
                // false for the Exchange, system state and MAPI views.
                if (OnRefreshStatusUpdated != null)
                    OnRefreshStatusUpdated(this, true);
            }
            else if (e.Node.Tag.GetType().ToString().StartsWith("DalnoVan.Plugins.ExchangeServer") || e.Node.Tag.GetType().ToString().EndsWith("ExchStorageGroup"))
            {
                this.DisplayExchangeItems();
                if (OnRefreshStatusUpdated != null)
                    OnRefreshStatusUpdated(this, false);
            }
            else if (e.Node.Tag.GetType().ToString().EndsWith("SQLDbServer"))
            {
                this.DisplaySQLItems(e.Node.Text);
                if (OnRefreshStatusUpdated != null)
                    OnRefreshStatusUpdated(this, true);
            }
            else if (e.Node.Tag.GetType().ToString().EndsWith("SystemStateBackend"))
            {
                this.DisplaySystemStateItems(((DalnoVan.Plugins.Common.PluginBackupItem)e.Node.Tag).CheckBoxState == CheckBoxStates.Checked);
                if (OnRefreshStatusUpdated != null)
                    OnRefreshStatusUpdated(this, false);
            }
            else if (e.Node.Tag.GetType().ToString() == typeof(DalnoVan.Plugins.ExchangeVss.ExchangeVssItem).ToString())
            {
                this.DisplayExchangeVssItems();
            }
            else if (e.Node.Tag.GetType().BaseType == typeof(DalnoVan.Plugins.MAPI.MAPIBaseNode))
            {
                this._FillListView();
                if (OnRefreshStatusUpdated != null)
                {
                    OnRefreshStatusUpdated(this, false);
                }
            }


            // Resets the cursor to the default, whatever it was before explorer_BeforeSelect
            // changed it.
            if (this.updateCursors)
            {
                this.Cursor = Cursors.Default;
            }

            if (this.OnNodeChanged != null)
            {
                this.OnNodeChanged();
            }
        }

        /// <summary>
        /// Each time the tree becomes visible, it reinstalls the system image list and sends
        /// TVM_SETIMAGELIST with TVSIL_STATE, which sets the check-box state images straight on the
        /// native control.
        /// </summary>
        private void explorer_VisibleChanged(object sender, EventArgs e)
        {
            if (this.folderView.Visible)
            {
                this.folderView.ImageList = SystemImageListManager.Instance.imageList;
                m_StateImageList = BAResources.Instance.GetViewImageList("View.LocalView.CheckBox");
                ShellDll.SendMessage(this.folderView.Handle, ShellDll.TVM_SETIMAGELIST, ShellDll.TVSIL_STATE, m_StateImageList.Handle);

                // When no node is selected, Root is selected, which runs the select handlers and
                // lists Root's contents.
                if (this.Root != null)
                {
                    this.Root.Expand();
                    if (this.folderView.SelectedNode != null)
                    {
                        this.folderView.SelectedNode.Expand();
                    }
                    else
                    {
                        this.folderView.SelectedNode = this.Root;
                    }
                }
            }
        }

        #endregion

        #region Delegates

        public delegate void RefreshStatusUpdatedHandler(object sender, bool status);

        /// <summary>
        /// Define a simple delegate for current path did changed event
        /// </summary>
        public delegate void PathChangedDelegate(string newPath);
        #endregion

        #region COSMETIC

        #region Properties
        public PathChangedDelegate OnCurrentPathChanged
        {
            get
            {
                return (onCurrentPathChanged);
            }
            set
            {
                onCurrentPathChanged = value;
            }
        }

         public string CurrentPath
        {
            get { return (currentPath); }
            // Every assignment notifies the observer, even when the value does not change.
            set
            {
                currentPath = value;
                // notify the observer
                if (onCurrentPathChanged != null)
                {
                    onCurrentPathChanged(currentPath);
                }
            }
        }
        #endregion

        #region Event raise area
        /// <summary>
        /// First toggles a check box when the mouse, in screen coordinates, is over a row's check
        /// box, then points CurrentPath at the first selected item when it is a shell item. The
        /// wait cursor is used whatever updateCursors holds.
        /// </summary>
        private void filesView_Click(object sender, System.EventArgs e)
        {
            Cursor cur = this.Cursor;
            this.Cursor = Cursors.WaitCursor;

            try
            {
                // Handle checkbox clicking
                ListViewItem lvi = this.GetListViewItemHitAtCheckBoxByScreenPosition(System.Windows.Forms.Control.MousePosition.X, System.Windows.Forms.Control.MousePosition.Y);

                if (lvi != null)
                {
                    this.ProcessListItemClick(lvi);
                }

                // change path according to selected item
                if (this.filesView.SelectedItems.Count > 0)
                {
                    CShItem csh = this.filesView.SelectedItems[0].Tag as CShItem;
                    if (csh != null)
                    {
                        this.CurrentPath = csh.Path;
                    }
                }

            }
            finally
            {
                this.Cursor = cur;
            }
        }

        /// <summary>
        /// The row's Tag is a tree node whose Tag is a PluginBackupItem. Double-clicking the row
        /// either toggles it (for ExchStorageGroup) or selects and expands that node in the tree.
        /// </summary>
        private void Browse(ListViewItem browseMe)
        {
            var resourceNode = (TreeNode)browseMe.Tag;
            ResourceType nodeResourceType = ((DalnoVan.Plugins.Common.PluginBackupItem)resourceNode.Tag).Type;
            if (nodeResourceType == ResourceType.ExchStorageGroup)
            {
                /* Handle checkbox clicking for `ExchStorageGroup' the same
                 * way as a click on its check box.
                 */
                ProcessListItemClick(browseMe);
                return;
            }

            // Expand and select the Tag.
            folderView.SelectedNode = resourceNode;
            resourceNode.Expand();
        }

        /// <summary>
        /// Folders are opened in place and shortcuts are followed to their target; any other file
        /// has its check box toggled instead. For example, a shortcut to C:\Docs\a.txt opens
        /// C:\Docs and then selects a.txt.
        /// </summary>
        private void Browse(ListViewItem clickedItem, CShItem browseMe)
        {
            if (browseMe.IsFolder)
            {
                this.GoToFolder(browseMe.Path);
            }
            else if (browseMe.IsLink)
            {
                ShellShortcut link = new ShellShortcut(browseMe.Path);
                string linkPath = link.GetLinkPath();
                // The COM object is released once the target path has been read.
                link.Dispose();
                // If the link could not be loaded, GetLinkPath returns an empty string and the
                // shortcut is not followed.
                if (linkPath.Length > 0)
                {
                    FileInfo fi = new FileInfo(linkPath);
                    this.GoToFolder(fi.Directory.FullName);
                    this.GoToFile(fi.Name);
                }
            }
            else
            {
                this.ProcessListItemClick(clickedItem);
            }
        }

        private void filesView_DoubleClick(object sender, System.EventArgs e)
        {
            Cursor cur = this.Cursor;
            this.Cursor = Cursors.WaitCursor;

            try
            {
                // The Tag type decides the action: a TreeNode browses to the node, a
                // SQLServerDatabase toggles its check box, and a CShItem opens or follows the
                // item.
                if (this.filesView.SelectedItems.Count > 0
                    && this.filesView.SelectedItems[0] != null
                    && this.filesView.SelectedItems[0].Tag != null)
                {
                    ListViewItem clickedItem = this.filesView.SelectedItems[0];
                    if (clickedItem.Tag is TreeNode)
                    {
                        /* clickedItem.Tag holds a backuppable resource
                         * ; browse to it in the tree view pane. */
                        Browse(clickedItem);
                    }
                    if (clickedItem.Tag is SQLServerDatabase)
                    {
                        this.ProcessListItemClick(clickedItem);
                    }
                    if (clickedItem.Tag is DalnoVan.Explorer.CShItem)
                    {
                        Browse(clickedItem, clickedItem.Tag as DalnoVan.Explorer.CShItem);
                    }
                }
            }
            finally
            {
                this.Cursor = cur;
            }
        }

        /// <summary>
        /// The MAPI view sorts on the clicked column directly. The folder view keeps sortCriteria
        /// and sortDirection and rebuilds the list; other views ignore the click.
        /// </summary>
        private void filesView_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            CShItem Item = null;
            try
            {
                // Any failure here, such as a Tag that is not a CShItem or no selected node, is
                // swallowed and leaves Item null.
                Item = (CShItem)this.folderView.SelectedNode.Tag;
            }
            catch
            { }

            if (currentListView == ListViews.MAPI)
            {
                // The direction flips on every click in this view, even when a different column is
                // clicked than before.
                filesView.Sorting = (filesView.Sorting == SortOrder.Ascending) ? SortOrder.Descending : SortOrder.Ascending;
                filesView.ListViewItemSorter = new ListViewCellValueComparer(e.Column, filesView.Sorting == SortOrder.Ascending);
                filesView.Sort();

                return;
            }

            // Reached only for non-MAPI views; nodes without a shell item, such as plugin nodes,
            // are not sorted.
            if (Item == null)
            {
                return;
            }
            // Clicking the current column again reverses the direction; a new column starts
            // ascending. The column index casts straight to SortCriteria, so 0 is Name, 1 Size, 2
            // Type, 3 CreationDate and 4 ModifiedDate.
            if (e.Column == ((int)sortCriteria))
            {
                if (sortDirection == ItemSorter.SortDirection.Ascending)
                {
                    sortDirection = ItemSorter.SortDirection.Descending;
                }
                else
                {
                    sortDirection = ItemSorter.SortDirection.Ascending;
                }
            }
            else
            {
                sortDirection = ItemSorter.SortDirection.Ascending;
                sortCriteria = ((ItemSorter.SortCriteria)e.Column);
            }
            // Rebuilds the list from the selected folder after the sort fields have changed.
            this.DisplayItemChilds(Item);
        }
        #endregion

        #endregion

        #region NEW

        #region ExchStorageGroup Class
        /// <summary>
        /// Custom ExchStorageGroup holding the child nodes of an Exchange storage group.
        /// </summary>
        private class ExchStorageGroup : DalnoVan.Plugins.Common.PluginBackupItem
        {
            /// <summary>
            /// The tree nodes under the storage group, kept with the Tag.
            /// </summary>
            public TreeNodeCollection ChildNodes;

            public ExchStorageGroup(TreeNodeCollection childNodes, string fullPath)
            {
                // Type is set to None, so the Type == ExchStorageGroup test in Browse does not
                // match this class.
                this.Type = ResourceType.None;
                this.FullPath = fullPath;
                this.ChildNodes = childNodes;
            }

            /// <summary>
            /// Always reports backupable, so the group itself can be checked.
            /// </summary>
            public override bool IsBackupable
            {
                get
                {
                    return true;
                }
            }
        }
        #endregion

        #region SQLDbServer Class
        /// <summary>
        /// Custom SQLDbServer holding the SQL SERVER backend whose databases are listed.
        /// </summary>
        private class SQLDbServer : DalnoVan.Plugins.Common.PluginBackupItem
        {
            /// <summary>
            /// The backend for the server node; explorer_BeforeCheck and explorer_AfterSelect match
            /// this class by the type-name suffix "SQLDbServer".
            /// </summary>
            public SQLServerBackend DbServer;

            public SQLDbServer(SQLServerBackend dbServer, string fullPath)
            {
                this.Type = ResourceType.None;
                this.FullPath = fullPath;
                this.DbServer = dbServer;
            }

            public override bool IsBackupable
            {
                get
                {
                    return true;
                }
            }
        }
        #endregion

        #endregion
    }

    #region Settings Utilities
    /// <summary>
    /// This is an example of an Adapter which shows you how to retrieve setting's values from DalnoVanService instance.
    /// </summary>
    public class SettingsAdapter : ISettings
    {
        public delegate DalnoVan.WebService.BAService.UserProfileTypes UserProfileTypesHandler();
        /// <summary>
        /// Each property calls its delegate on every read, so the value is never cached. A null
        /// delegate passed to the constructor causes a NullReferenceException when the property is
        /// read, not when the adapter is built.
        /// </summary>
        private UserProfileTypesHandler userProfile;
        public DalnoVan.WebService.BAService.UserProfileTypes UserProfile { get { return this.userProfile(); } }

        public delegate bool BooleanHandler();
        private BooleanHandler activateExchange;
        public bool ActivateExchange { get { return this.activateExchange(); } }

        private BooleanHandler activateMAPI;
        public bool ActivateMAPI { get { return this.activateMAPI(); } }

        private BooleanHandler isDomainController;
        public bool IsDomainController { get { return this.isDomainController(); } }

        /// <summary>
        /// Stores the four callbacks as given, without checks.
        /// </summary>
        public SettingsAdapter(UserProfileTypesHandler userProfile, BooleanHandler activateExchange, BooleanHandler activateMAPI, BooleanHandler isDomainController)
        {
            this.userProfile = userProfile;
            this.activateExchange = activateExchange;
            this.activateMAPI = activateMAPI;
            this.isDomainController = isDomainController;
        }
    }
    #endregion
}
