/*
 * Removes list entries from the backup selection, hit-tests mouse positions against the checkbox
 * icons of the folder tree and the file list, and fills tree levels on demand when a node expands.
 * The list view shows the children of folderView.SelectedNode, so removal and state updates work
 * against that node and its tree. Expansion relies on placeholder children: a file-system node
 * carries a " : " child, a MAPI node a MAPIDummyNode child, and an Exchange VSS node an empty
 * child, each replaced by real children when the node expands. Exchange VSS checkbox states are
 * derived from the ExchangeVssStores list and written back to it, with TaskModified set when that
 * list changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Collections;
using System.Diagnostics;
using System.Windows.Forms;
using System.Windows;
using System.IO;
using System.Runtime.InteropServices;

using Microsoft.VisualBasic;
using DalnoVan.Utils.Common;
using DalnoVan.Utils.Helpers.IO;

using DalnoVan.Common;
using DalnoVan.ExchangeVSS;
using DalnoVan.Plugins.ExchangeVss;
using DalnoVan.Utils;
using DalnoVan.Plugins.Common;
using DalnoVan.Plugins.MAPI;
using BAKnownObject = DalnoVan.Known.Objects;

namespace DalnoVan.Explorer
{
    public partial class DalnoVanExplorer : UserControl
    {
        /// <summary>
        /// Unchecks one list entry and drops the resource it stands for from the schedule. The
        /// branch is chosen by the type of lvi.Tag: a SQL Server database, an Exchange VSS item, a
        /// TreeNode wrapping a plugin item, or otherwise a CShItem for a file or folder. Each
        /// branch clears both the item's CheckBoxState and the list checkbox image, then refreshes
        /// the tree states that depend on it.
        /// </summary>
        private void RemoveListItemFromSchedule(ListViewItem lvi)
        {
            if (lvi.Tag is Plugins.SQLServer.SQLServerDatabase)
            {
                Plugins.SQLServer.SQLServerDatabase db = (Plugins.SQLServer.SQLServerDatabase) lvi.Tag;

                RemoveSQLResourceFromSchedule(folderView.SelectedNode, db.FullPath);
                db.CheckBoxState = CheckBoxStates.Unchecked;
                lvi.StateImageIndex = (int) CheckBoxStates.Unchecked;
                return;
            }
            
            // exchange vss item
            if (lvi.Tag is Plugins.ExchangeVss.ExchangeVssItem)
            {
                Plugins.ExchangeVss.ExchangeVssItem item = lvi.Tag as Plugins.ExchangeVss.ExchangeVssItem;

                this.filesView.BeginUpdate();
                item.CheckBoxState = CheckBoxStates.Unchecked;
                lvi.StateImageIndex = (int)CheckBoxStates.Unchecked;
                this.filesView.EndUpdate();

                // Passing null makes the update start at the selected tree node, whose state is
                // then recomputed from its children, including the item just unchecked.
                UpdateExchangeVssTreeNode(null);
                return;
            }
            
            //exchange item explorer
            if (lvi.Tag is TreeNode) //TreeNode has this type
            {
                TreeNode pluginNode = (TreeNode)lvi.Tag;
                // The tag's full type name is upper-cased and searched, so any type whose name
                // contains "SQL" takes the first branch even if it also contains "EXCH".
                string strTagType = pluginNode.Tag.GetType().ToString().ToUpper(); //TreeNode.Tag has this type 
                //SQL
                if (strTagType.IndexOf("SQL") >= 0)
                {
                    RemoveSQLResourceFromSchedule(this.folderView.SelectedNode, ((Plugins.Common.PluginBackupItem)pluginNode.Tag).FullPath);
                    ((Plugins.SQLServer.SQLServerDatabase)pluginNode.Tag).CheckBoxState = CheckBoxStates.Unchecked;
                    lvi.StateImageIndex = (int)CheckBoxStates.Unchecked;

                    return;
                }
                //Exchange
                else if (strTagType.IndexOf("EXCH") >= 0)
                {
                    RemoveExchangeResourceFromSchedule(this.folderView.SelectedNode, 
                        ((Plugins.Common.PluginBackupItem)pluginNode.Tag).FullPath);

                    this.filesView.BeginUpdate();
                    ((Plugins.Common.PluginBackupItem)pluginNode.Tag).CheckBoxState = CheckBoxStates.Unchecked;
                    lvi.StateImageIndex = (int)CheckBoxStates.Unchecked;
                    this.filesView.EndUpdate();

                    // After the list entry changes, the selected tree node and its ancestors are
                    // re-evaluated from their children.
                    this.SetExchangeParentTreeNodeStateRecursively(this.folderView.SelectedNode);
                    return;
                }
                else if (pluginNode.Tag.GetType().BaseType == typeof(Plugins.MAPI.MAPIBaseNode))
                {
                    bool isFolderNode = (pluginNode.Tag is Plugins.MAPI.MAPIFolderNode);
                    this._RemoveMAPIResourceFromSchedule(pluginNode, isFolderNode, this.folderView.SelectedNode);
                    CheckBoxStates state = CheckBoxStates.Unchecked;

                    this.filesView.BeginUpdate();
                    this._SetMAPIListViewItemState(lvi, state);
                    this.filesView.EndUpdate();

                    // The tree node is updated after the list entry, so both views end up showing
                    // Unchecked.
                    this._SetMAPINodeState(pluginNode, state);
                    return;
                }
            }
            else            //file and folder
            {
                // Any tag not matched above is cast to CShItem; a tag of another type would throw
                // here.
                CShItem item = (CShItem)lvi.Tag;
                string filename = item.Path;

                // file is selected
                if (File.Exists(filename))
                {
                    RemoveResourceFromSchedule(this.folderView.SelectedNode, null, filename, true, true);

                    this.filesView.BeginUpdate();
                    item.CheckBoxState = CheckBoxStates.Unchecked;
                    lvi.StateImageIndex = (int) CheckBoxStates.Unchecked;
                    this.filesView.EndUpdate();

                    this.folderView.BeginUpdate();
                    // When the selected node is a root, the file's state is also cleared in the
                    // branch under the My Computer node.
                    if (folderView.SelectedNode.Parent == null)
                        UpdateTreeNodeState(GetMyComputerNode(), filename, false, false);

                    SetParentTreeNodeStateRecursively(this.folderView.SelectedNode, true);
                    this.folderView.EndUpdate();
                    return;
                }

                // folder is selected
                if (DirectoryHelper.Exists(filename))
                {
                    // A fully checked folder is removed with true as the fourth argument and a
                    // partly checked one with false; any other state removes nothing, but the
                    // checkbox is still cleared below.
                    switch (item.CheckBoxState)
                    {
                        case CheckBoxStates.Checked:
                            RemoveResourceFromSchedule(this.folderView.SelectedNode, null, filename, true, true);
                            break;
                        
                        case CheckBoxStates.ChildrenModified:
                            RemoveResourceFromSchedule(this.folderView.SelectedNode, null, filename, false, true);
                            break;
                    }

                    this.filesView.BeginUpdate();
                    lvi.StateImageIndex = (int) CheckBoxStates.Unchecked;
                    this.filesView.EndUpdate();

                    this.folderView.BeginUpdate();
                    // The matching tree child is found by tag equality with the list entry; only
                    // the first match is unchecked along with its subtree, and the ancestors are
                    // recomputed afterwards.
                    TreeNodeCollection childNodes = this.folderView.SelectedNode.Nodes;
                    int childNodesCount = childNodes.Count;
                    for (int i=0; i < childNodesCount; i++)
                        if (childNodes[i].Tag.Equals (lvi.Tag) )
                        {
                            SetTreeNodeAndChildrenStateRecursively(item, childNodes[i],
                                CheckBoxStates.Unchecked);
                            break;
                        }
                    SetParentTreeNodeStateRecursively(this.folderView.SelectedNode, true);
                    this.folderView.EndUpdate();
                }
            }
        }

        /// <summary>
        /// A click on an unchecked entry adds it, a checked entry or one with state image 3 is
        /// removed, and any other state image is ignored.
        /// </summary>
        private void ProcessListItemClick(ListViewItem lvi)
        {
            switch (lvi.StateImageIndex)
            {
                case (int) CheckBoxStates.Unchecked:
                    AddListItemToSchedule(lvi);
                    break;
                case (int) CheckBoxStates.Checked:
                case 3:
                    RemoveListItemFromSchedule(lvi);
                    break;
            }
        }

        /// <summary>
        /// Screen coordinates, such as Control.MousePosition, are converted to folderView client
        /// coordinates before the hit test.
        /// </summary>
        private TreeNode GetTreeNodeHitAtCheckBoxByScreenPosition(int iXScreenPos, int iYScreenPos)
        {
            // Translate screen position to client position
            Point ptClicked = folderView.PointToClient(new Point(iXScreenPos, iYScreenPos));

            // Find node
            return GetTreeNodeHitAtCheckBoxByClientPosition(ptClicked.X, ptClicked.Y);
        }

        /// <summary>
        /// Sends the tree view a TVM_HITTEST message, whose result is the handle of the node under
        /// the point, or zero if there is none. A node is returned only when the flags say the
        /// point lies on the state icon, where the checkbox image is drawn, so clicks on the label
        /// or the expand button give null.
        /// </summary>
        private TreeNode GetTreeNodeHitAtCheckBoxByClientPosition(int iXClientPos, int iYClientPos)
        {
            const uint TVM_HITTEST = 4369;
            const uint TVHT_ONITEMSTATEICON = 64;
            TreeNode tnHit = null;

            // Get node at click location
            int iResult = 0;
            TVHitTestInfo hitTest = new TVHitTestInfo();
            hitTest.pt.x = iXClientPos;
            hitTest.pt.y = iYClientPos;
            hitTest.flags = 0;
            hitTest.hItem = IntPtr.Zero;

            iResult = ShellDll.SendMessage(folderView.Handle, TVM_HITTEST, 0, ref hitTest);
            if (iResult != 0 && (hitTest.flags & TVHT_ONITEMSTATEICON) != 0)
            {
                tnHit = TreeNode.FromHandle(folderView, new IntPtr(iResult));
            }

            return tnHit;
        }

        /// <summary>
        /// Converts screen coordinates to filesView client coordinates before the hit test.
        /// </summary>
        private ListViewItem GetListViewItemHitAtCheckBoxByScreenPosition(int iXScreenPos, int iYScreenPos)
        {
            // Translate screen position to client position
            Point ptClicked = filesView.PointToClient(new Point(iXScreenPos, iYScreenPos));

            // Find node
            return  GetListViewItemHitAtCheckBoxByClientPosition(ptClicked.X, ptClicked.Y);
        }

        /// <summary>
        /// LVM_HITTEST returns the index of the item under the point, or -1 if there is none. A
        /// non-negative index together with the state-icon flag selects filesView.Items at that
        /// index; anything else gives null.
        /// </summary>
        private ListViewItem GetListViewItemHitAtCheckBoxByClientPosition(int iXClientPos, int iYClientPos)
        {
            const int LVM_HITTEST = 4114;
            const int LVHT_ONITEMSTATEICON = 8;
            ListViewItem lviHit = null;

            // Get node at click location
            int iResult = 0;
            LVHitTestInfo hitTest = new LVHitTestInfo();
            hitTest.pt.x = iXClientPos;
            hitTest.pt.y = iYClientPos;
            hitTest.flags = 0;
            hitTest.hItem = IntPtr.Zero;
            hitTest.hSubItem = IntPtr.Zero;

            iResult = ShellDll.SendMessage(filesView.Handle, LVM_HITTEST, 0, ref hitTest);
            if (iResult >= 0 && (hitTest.flags & LVHT_ONITEMSTATEICON) != 0)
            {
                lviHit = filesView.Items[iResult];
            }

            return lviHit;
        }

        //try to load the vss items, if parente state is used to cascade down.
        private void LoadExchangeVssItems(TreeNode parent, bool setParentState)
        {
            // Only an ExchangeVssItem that is not yet loaded asks the backend for its children;
            // other tags and already loaded items are left as they are.
            ExchangeVssItem item = parent.Tag as ExchangeVssItem;

            if (item != null && !item.Loaded)
            {
                PluginConstants.ExchangeVssBackend.LoadNodes(item);

                // Node and database-node children get the state handler attached and are recorded
                // in observedVssItems, so ClearObserveList can later detach the handler from each
                // of them.
                foreach (ExchangeVssItem child in item.Children)
                {
                    if (child.Type == Plugins.Common.PluginBackupItemType.ExchangeVssNode ||
                        child.Type == Plugins.Common.PluginBackupItemType.ExchangeVssDBNode)
                    {
                        child.CheckBoxStateChanged += this.ExchangeVssItemCheckBoxStateChanged;
                        IncludeVssItemToObserveList(child);
                    }

                    //when add mapping the state to the child.
                    if (setParentState)
                    {
                        // With setParentState, every loaded child takes the parent's state; for
                        // example, a Checked parent makes each newly loaded child Checked.
                        child.CheckBoxState = item.CheckBoxState;
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes an Exchange VSS node's state from its children, shows it, then propagates
        /// through ancestors and displayed descendants. A null argument means
        /// folderView.SelectedNode, and a node without children is left unchanged.
        /// </summary>
        private void UpdateExchangeVssTreeNode(TreeNode selectedNode)
        {
            if( selectedNode == null )
                selectedNode = folderView.SelectedNode;
            
            ExchangeVssItem item = selectedNode.Tag as ExchangeVssItem;

            if (item != null && item.Children.Count > 0)
            {
                CheckBoxStates state = GetExchangeVssParentState(item.Children);
                item.CheckBoxState = state;
                this.SetTreeNodeState(selectedNode, state, false);

                //set parent's state
                UpdateExchangeVssTreeNodes(selectedNode);
            }
        }

        /// <summary>
        /// Ancestors are updated before descendants, and each pass reads the states stored on the
        /// items rather than those on the tree nodes.
        /// </summary>
        private void UpdateExchangeVssTreeNodes(TreeNode selectedNode)
        {
            //update parent node
            UpdateParentExchangeVssTreeNode(selectedNode);

            //update children node
            UpdateChildrenExchangeVssTreeNode(selectedNode);
        }

        /// <summary>
        /// Walks up one level at a time, recomputing each parent from all of its children. The walk
        /// stops at the tree root, or at the first node whose own tag or whose parent's tag is not
        /// an ExchangeVssItem.
        /// </summary>
        private void UpdateParentExchangeVssTreeNode(TreeNode selectedNode)
        {
            if (selectedNode != null && selectedNode.Parent != null)
            {
                ExchangeVssItem selectedItem = selectedNode.Tag as ExchangeVssItem;
                ExchangeVssItem parentItem = selectedNode.Parent.Tag as ExchangeVssItem;
                if (selectedItem != null && parentItem != null)
                {
                    parentItem.CheckBoxState = GetExchangeVssParentState(parentItem.Children);
                    this.SetTreeNodeState(selectedNode.Parent, parentItem.CheckBoxState, false);

                    //set parent
                    this.UpdateParentExchangeVssTreeNode(selectedNode.Parent);
                }
            }
        }

        /// <summary>
        /// The state a parent takes from all of its children: Checked when all are, Unchecked when
        /// none is ticked (each Unchecked or None), otherwise partial. A partial child therefore
        /// makes the parent partial; for example, 2 of 3 checked gives ChildrenModified.
        /// </summary>
        private static CheckBoxStates GetExchangeVssParentState(List<ExchangeVssItem> children)
        {
            // An empty list passes TrueForAll, so a parent with no children gives Checked.
            if (children.TrueForAll(child => child.CheckBoxState == CheckBoxStates.Checked))
                return CheckBoxStates.Checked;
            if (children.TrueForAll(child => child.CheckBoxState == CheckBoxStates.Unchecked || child.CheckBoxState == CheckBoxStates.None))
                return CheckBoxStates.Unchecked;
            return CheckBoxStates.ChildrenModified;
        }

        /// <summary>
        /// Copies each item's stored state onto its tree node, depth first through every descendant
        /// whose tag is an ExchangeVssItem. A subtree below a node with another kind of tag is not
        /// visited.
        /// </summary>
        private void UpdateChildrenExchangeVssTreeNode(TreeNode selectedNode)
        {
            if (selectedNode != null)
            {
                foreach (TreeNode n in selectedNode.Nodes)
                {
                    ExchangeVssItem item = n.Tag as ExchangeVssItem;
                    if (item != null)
                    {
                        this.SetTreeNodeState(n, item.CheckBoxState, false);

                        //set children node
                        this.UpdateChildrenExchangeVssTreeNode(n);
                    }
                }
            }
        }

        //display vss exchange nodes
        private void DisplayExchangeVssNodes(TreeNode parent)
        {
            // Children are loaded without copying the parent's state, because each new node's
            // state is taken from ExchangeVssStores further down.
            this.LoadExchangeVssItems(parent, false);

            ExchangeVssItem vssItem = parent.Tag as ExchangeVssItem;
            if (vssItem != null && vssItem.Loaded)
            {
                // Clears the placeholder or any earlier children, so expanding again rebuilds the
                // level instead of duplicating it.
                parent.Nodes.Clear();

                TreeNode newNode = null;
                foreach (ExchangeVssItem item in vssItem.Children)
                {
                    //if metadata is not null, it's an exchange databse that should be displayed when either 
                    //of the Database Store or Log Files is selected
                    if (item.Metadata == null)
                    {
                        newNode = new TreeNode(item.Text);
                        parent.Nodes.Add(newNode);
                        newNode.Tag = item;
                        newNode.StateImageIndex = 4;
                        // The empty child gives each new node an expand button, so expanding it
                        // raises BeforeExpand, which loads the real children.
                        newNode.Nodes.Add(new TreeNode());
                    
                        this.SetExchangeImage(newNode);
                        this.SetExchangeVssTreeNodeState(newNode, item);
                    }
                }
            }
        }

        /// <summary>
        /// The node's state is derived from the stored stores, not from item.CheckBoxState.
        /// </summary>
        private void SetExchangeVssTreeNodeState(TreeNode newNode, ExchangeVssItem item)
        {
            CheckBoxStates state = this.GetExchangeCheckBoxState(item);
            this.SetTreeNodeState(newNode, state, false);
        }

        /// <summary>
        /// Decides a path's state from the stored stores, and the first store whose full path
        /// starts with fullPath decides. A store's full path is LogicalPath plus a backslash and
        /// Name, unless LogicalPath already ends with Name. Example: LogicalPath "A\B" and Name "S"
        /// give "A\B\S". A fullPath of "A\B" is a prefix, so the result is ChildrenModified. A
        /// fullPath of "A\B\S" is equal, so the result is Checked. With no match the result stays
        /// Unchecked.
        /// </summary>
        private CheckBoxStates GetExchangeCheckBoxState(string fullPath)
        {
            CheckBoxStates state = CheckBoxStates.Unchecked;

            foreach (ExchangeStoreMetadata metadata in this.ExchangeVssStores)
            {
                string storePath = metadata.LogicalPath.EndsWith(metadata.Name)
                    ? metadata.LogicalPath
                    : metadata.LogicalPath + "\\" + metadata.Name;

                if (storePath.StartsWith(fullPath))
                {
                    state = CheckBoxStates.ChildrenModified;
                    if (storePath == fullPath)
                        state = CheckBoxStates.Checked;
                    break;
                }
            }

            return state;
        }

        /// <summary>
        /// A store whose LogicalPath starts with item.FullPath makes the item ChildrenModified. It
        /// becomes Checked only when the paths are equal and the item's own metadata carries the
        /// store's Name. A null FullPath or an empty store list gives Unchecked. Only the first
        /// matching store is examined, so a later store that would give Checked is not seen.
        /// </summary>
        private CheckBoxStates GetExchangeCheckBoxState(ExchangeVssItem item)
        {
            CheckBoxStates state = CheckBoxStates.Unchecked;

            foreach (ExchangeStoreMetadata metadata in this.ExchangeVssStores)
            {
                if (item.FullPath != null && metadata.LogicalPath.StartsWith(item.FullPath))
                {
                    state = CheckBoxStates.ChildrenModified;
                    if (metadata.LogicalPath == item.FullPath &&
                        item.Metadata != null &&
                        metadata.Name == item.Metadata.Name)
                        state = CheckBoxStates.Checked;
                    break;
                }
            }

            return state;
        }

        //Display vss exchange items at the current level
        private void DisplayExchangeVssItems()
        {
            // Switches the list view to the Exchange layout before filling it.
            this.UpdateListView(ListViews.Exchange);

            this.filesView.BeginUpdate();
            this.filesView.Items.Clear();
            
            // Loading with setParentState true copies the selected node's state onto children
            // loaded for the first time. The finally block runs EndUpdate even when loading
            // throws, so the list is not left suspended.
            try
            {
                //load/display the child nodes
                this.LoadExchangeVssItems(folderView.SelectedNode, true);
                ExchangeVssItem vssItem = folderView.SelectedNode.Tag as ExchangeVssItem;
                if (vssItem != null)
                {
                    // Unlike the tree, the list shows every child, including the database entries
                    // that carry metadata.
                    foreach (ExchangeVssItem item in vssItem.Children)
                    {
                        ListViewItem lvi = new System.Windows.Forms.ListViewItem(item.Text, this.folderView.ImageIndex);

                        lvi.Tag = item;
                        this.filesView.Items.Add(lvi);
                        this.SetVssExchangeLvItemState(lvi, item);
                    }
                }
            }
            finally
            {
                this.filesView.EndUpdate();
            }
        }

        /// <summary>
        /// Keeps ExchangeVssStores in step with an observed item's checkbox, and only items with
        /// metadata count. Checked adds the item's store and Unchecked removes it, while
        /// ChildrenModified or any other state leaves the list alone.
        /// </summary>
        private void ExchangeVssItemCheckBoxStateChanged(ExchangeVssItem item)
        {
            if (item != null && item.Metadata != null)
            {
                if (item.CheckBoxState == CheckBoxStates.Checked)
                    this.AddExchangeVssItemToResources(item.Metadata);
                else if (item.CheckBoxState == CheckBoxStates.Unchecked)
                    this.RemoveExchangeVssItemFromResources(item.Metadata);
            }
        }

        /// <summary>
        /// Walks a tag down its Children and hands each child's metadata on, or the item's own
        /// metadata when it has no children list. A tag that is not an ExchangeVssItem adds
        /// nothing.
        /// </summary>
        private void AddExchangeVssItemToResources(object tag)
        {
            ExchangeVssItem item = tag as ExchangeVssItem;
            if (item != null)
            {
                if (item.Children != null)
                {
                    foreach (ExchangeVssItem child in item.Children)
                    {
                        this.AddExchangeVssItemToResources(child.Metadata);
                    }
                }
                else
                {
                    this.AddExchangeVssItemToResources(item.Metadata);
                }
            }
        }

        private void AddExchangeVssItemToResources(ExchangeStoreMetadata metadata)
        {
            // Null metadata is ignored.
            if (metadata != null)
            {
                // Stores match by logical path and name, so a store given beforehand counts as
                // present.
                List<ExchangeStoreMetadata> items = this.ExchangeVssStores.FindAll((item) 
                    => item.LogicalPath == metadata.LogicalPath && item.Name == metadata.Name);
                // TaskModified is set only when a store is actually added, so adding one that is
                // already present leaves the task unmodified.
                if (items == null ||
                    items.Count == 0)
                {
                    this.ExchangeVssStores.Add(metadata);
                    
                    this.TaskModified = true;
                }
            }
        }

        /// <summary>
        /// Follows the same walk as the add, but removes stores instead of adding them.
        /// </summary>
        private void RemoveExchangeVssItemFromResources(object tag)
        {
            ExchangeVssItem item = tag as ExchangeVssItem;
            if (item != null)
            {
                if (item.Children != null)
                {
                    foreach (ExchangeVssItem child in item.Children)
                    {
                        this.RemoveExchangeVssItemFromResources(child.Metadata);
                    }
                }
                else
                {
                    this.RemoveExchangeVssItemFromResources(item.Metadata);
                }
            }
        }

        private void RemoveExchangeVssItemFromResources(ExchangeStoreMetadata metadata)
        {
            // RemoveAll drops every entry with the same LogicalPath and Name, duplicates included.
            int count = this.ExchangeVssStores.RemoveAll((item) => item.LogicalPath == metadata.LogicalPath && item.Name == metadata.Name);
            // TaskModified is never cleared here; it turns true only when at least one entry was
            // removed.
            this.TaskModified = this.TaskModified || count > 0;
        }

        /// <summary>
        /// Keeps each item at most once, so ClearObserveList detaches the handler once per item.
        /// </summary>
        private void IncludeVssItemToObserveList(ExchangeVssItem item)
        {
            if (!this.observedVssItems.Contains(item))
                this.observedVssItems.Add(item);
        }

        private void ExcludeVssItemFromObserveList(ExchangeVssItem item)
        {
            if (this.observedVssItems.Contains(item))
                this.observedVssItems.Remove(item);
        }

        /// <summary>
        /// Detaches the handler from every observed item before emptying the list, so items dropped
        /// from the list no longer update ExchangeVssStores.
        /// </summary>
        private void ClearObserveList()
        {
            this.observedVssItems.ForEach((item)
                => item.CheckBoxStateChanged -= this.ExchangeVssItemCheckBoxStateChanged);
            this.observedVssItems.Clear();
        }

        /// <summary>
        /// Loads a MAPI node's children on first expand. Any exception, including the shape checks
        /// below and an unknown node type, is caught here, logged, and shown as an error image
        /// instead of escaping the expand handler.
        /// </summary>
        private void _LoadContents(TreeNode node)
        {
            try
            {
                MAPIBaseNode baseNode = (MAPIBaseNode)node.Tag;
                switch (baseNode.Type)
                {
                    case PluginBackupItemType.MAPI_Root:
                        // The root loads only while it is unloaded and still holds its single
                        // MAPIDummyNode placeholder. After the backend fills it, images are set
                        // and every node from MapiRoot is reset to Unchecked. Then the stored
                        // resources are mapped back onto the nodes, so saved selections override
                        // the reset.
                        if (!baseNode.IsContentsLoaded && node.Nodes.Count == 1 &&
                            (node.Nodes[0].Tag != null && node.Nodes[0].Tag.GetType() == typeof(MAPIDummyNode)))
                        {
                            PluginConstants.MapiBackend.GetBackupItems(ref node);
                            this._SetMAPIImages(node);
                            this._SetMAPINodeState(this.MapiRoot, CheckBoxStates.Unchecked, false, true);
                            this._MapMAPIResourcesToNodes();
                        }
                        break;

                    case PluginBackupItemType.MAPI_Store:
                    case PluginBackupItemType.MAPI_Mailbox:
                    case PluginBackupItemType.MAPI_MailboxFolder:
                    case PluginBackupItemType.MAPI_PublicFolder:
                    case PluginBackupItemType.MAPI_PublicFolderFolder:
                    case PluginBackupItemType.MAPI_MailFolder:
                        // A container that is already loaded keeps its children, and expanding it
                        // again does nothing.
                        if (baseNode.IsContentsLoaded == true)
                        {
                            break;
                        }

                        DateTime[] interval = new DateTime[2];
                        interval[0] = DateTime.Now;

                        // Before anything is cleared, the placeholder shape is verified. A mailbox
                        // must hold exactly one null entry in ChildCollection, and any other
                        // container exactly one tree child tagged MAPIDummyNode. Any other shape
                        // throws and is reported as a failed expand.
                        if (baseNode.Type == PluginBackupItemType.MAPI_Mailbox)
                        {
                            if (baseNode.ChildCollection.Count != 1)
                            {
                                //diag
                                throw new Exception(string.Format("Node '{0}' containts {1} child node(s); expected exactly 1",
                                    node.Text, baseNode.ChildCollection.Count));
                            }
                            if (baseNode.ChildCollection[0] != null)
                            {
                                //diag
                                throw new Exception(string.Format("Node '{0}' containts 1 child which is not null; expected null child",
                                    node.Text));
                            }
                        }
                        else
                        {
                            if (node.Nodes.Count != 1)
                            {
                                //diag
                                throw new Exception(string.Format("Node '{0}' containts {1} child node(s); expected exactly 1",
                                    node.Text, node.Nodes.Count));
                            }
                            if (node.Nodes[0].Tag.GetType() != typeof(MAPIDummyNode))
                            {
                                //diag
                                throw new Exception(string.Format("Node '{0}' containts 1 child node of type '{1}'; expected '{2}'",
                                    node.Text, node.Nodes[0].Tag.GetType().Name, typeof(MAPIDummyNode).Name));
                            }
                        }

                        // The placeholder is removed only after the checks pass, and the backend
                        // then adds the real children for this type.
                        node.Nodes.Clear();

                        switch (baseNode.Type)
                        {
                            case PluginBackupItemType.MAPI_Store:
                                PluginConstants.MapiBackend.Nodes_AddStoreNodes(node);
                                break;
                            case PluginBackupItemType.MAPI_Mailbox:
                                PluginConstants.MapiBackend.Nodes_AddMailboxNodes(node);
                                break;
                            case PluginBackupItemType.MAPI_MailboxFolder:
                                PluginConstants.MapiBackend.Nodes_AddMailboxFolderNodes(node);
                                break;
                            case PluginBackupItemType.MAPI_PublicFolder:
                                PluginConstants.MapiBackend.Nodes_AddPublicFolderNodes(node);
                                break;
                            case PluginBackupItemType.MAPI_PublicFolderFolder:
                            case PluginBackupItemType.MAPI_MailFolder:
                                PluginConstants.MapiBackend.Nodes_AddFolderNodes(node);
                                break;
                            default:
                                return;
                        }

                        // Mailbox children are read from ChildCollection, other containers from
                        // node.Nodes. Each child gets its image; a child that no stored resource
                        // maps to is set Unchecked, while one that maps keeps the state the
                        // mapping gave it.
                        if (baseNode.Type == PluginBackupItemType.MAPI_Mailbox)
                        {
                            foreach (TreeNode child in baseNode.ChildCollection)
                            {
                                this._SetMAPIImages(child);

                                if (!this._MapMAPIResourcesToNodes(child, false))    //don't overwrite node's checkbox state
                                {
                                    this._SetMAPINodeState(child, CheckBoxStates.Unchecked, false, false);
                                }
                            }
                        }
                        else
                        {
                            foreach (TreeNode child in node.Nodes)
                            {
                                this._SetMAPIImages(child);

                                if (!this._MapMAPIResourcesToNodes(child, false))    //don't overwrite node's checkbox state
                                {
                                    this._SetMAPINodeState(child, CheckBoxStates.Unchecked, false, false);
                                }
                            }
                        }

                        // The time taken by the load is written to the trace output, together with
                        // the node's text and child count.
                        interval[1] = DateTime.Now;
                        string diff = DalnoVan.Utils.Common.Helper.GetTimeInterval(interval[0], interval[1]);
                        string message = string.Format("_explorer_MAPIBeforeExpand; node.Text='{0}'; node.Nodes.Count={1}; diff='{2}'",
                            node.Text, node.Nodes.Count, diff);
                        Trace.WriteLine(message);

                        // The loaded flag is set only after the children are in place, so an
                        // exception above leaves it false.
                        baseNode.IsContentsLoaded = true; //set the flag to "TRUE";
                        break;

                    case PluginBackupItemType.MAPI_MessageClassGroup:
                        // A message class group loads without a backend call; see
                        // FillMessageClassGroup.
                        FillMessageClassGroup(node);

                        //set the flag to "TRUE"
                        baseNode.IsContentsLoaded = true;
                        break;

                    default:
                        // An unknown type throws into the catch below, so it ends as an error
                        // image rather than an unhandled exception.
                        throw new Exception(string.Format("Unhandled MAPIBaseNode.Type: {0}", baseNode.Type));
                }
            }
            catch (Exception ee)
            {
                this._SetMAPITreeNodeToError(
                    string.Format("_LoadContents failed when expanding '{0}' node", node.Text),
                    node, ee);
            }
        }

        /// <summary>
        /// Loads a message's level. Its attachments are kept in ChildNodes, outside the tree, and
        /// listed when the message is selected, so only the placeholder child goes and the
        /// attachments get their images.
        /// </summary>
        private void FillMessageClassGroup(TreeNode node)
        {
            node.Nodes.Clear();
            foreach (TreeNode child in ((MAPIMessageNode)node.Tag).ChildNodes)
            {
                this._SetMAPIImages(child);
            }
        }

        /// <summary>
        /// Reports a failed load through OnLogEvent when a handler is attached, then marks the node
        /// with an error image. The root node gets one image and every other node another.
        /// SelectedImageIndex is set to the same value, so the error image stays when the node is
        /// selected.
        /// </summary>
        private void _SetMAPITreeNodeToError(string message, TreeNode node, Exception e)
        {
            //write to log file and GUI
            if (this.OnLogEvent != null)
            {
                this.OnLogEvent(message, e, BAKnownObject.LogAction.Backup, BAKnownObject.LogType.Warning,
                    BAKnownObject.LogStep.Startup, BAKnownObject.LogResult.Error);
            }

            node.TreeView.BeginUpdate();
            if (node.Tag.GetType() == typeof(MAPIRootNode))
                node.ImageIndex = PluginConstants.MAPIImgIndexes[(int)PluginImages.Error_MessageClassGroup];
            else
                node.ImageIndex = PluginConstants.MAPIImgIndexes[(int)PluginImages.Error_Discover];
            node.SelectedImageIndex = node.ImageIndex;
            node.TreeView.EndUpdate();
        }

        private void explorer_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            // Handle node expanding. This occurs when:
            // 1) user expands a node by clicking '+'. In this case we do not want
            //    to expand since we already did that node when user clicked the
            //    checkbox above.
            // 2) user expands a node by double clicking its label. In this scenario
            //    we allow the expand to occur and we then expand and check
            //    all the child nodes.
            if (GetTreeNodeHitAtCheckBoxByScreenPosition(Control.MousePosition.X, Control.MousePosition.Y) != null)
            {
                e.Cancel = true;
                return;
            }

            if (e.Node == null) return;

            // The current cursor is saved and swapped for the wait cursor only when updateCursors
            // is set, and restored under the same condition at the end.
            Cursor currCursor = this.Cursor;
            if (updateCursors)
                this.Cursor = Cursors.WaitCursor;

            // Only direct subclasses of MAPIBaseNode go to the MAPI loader.
            if (e.Node.Tag.GetType().BaseType == typeof(MAPIBaseNode))
            {
                this._LoadContents(e.Node);
            }
            // if the folder is empty, a dummy node will be present
            else if (e.Node.Nodes.Count == 1 && e.Node.Nodes[0].Text.Equals(" : "))
            {
                // Clears the " : " placeholder; if the folder has no subdirectories, the node ends
                // up with no children.
                e.Node.Nodes.Clear();

                CShItem item = (CShItem)e.Node.Tag;
                ArrayList childDirList = item.GetDirectories(false, this.isHomeProfile);
                if (childDirList.Count > 0)
                {
                    // A Checked or Unchecked folder passes its own state down to the new children,
                    // and any other state passes NoChildren instead.
                    BuildTree(childDirList, e.Node);
                    // Expanding the desktop node also adds the special folders under Root.
                    if ((item.Path == ((CShItem)GetDesktopNode().Tag).Path))
                        AddSpecialFolders(Root);

                    if (item.CheckBoxState == CheckBoxStates.Checked ||
                        item.CheckBoxState == CheckBoxStates.Unchecked)
                        SetTreeNodeState(e.Node, item.CheckBoxState, true, false);
                    else
                        SetTreeNodeState(e.Node, CheckBoxStates.NoChildren, true, false);
                }
            }
            else if (e.Node.Tag.GetType() == typeof(Plugins.ExchangeVss.ExchangeVssItem))
            {
                // Exchange VSS tags match only by exact type.
                DisplayExchangeVssNodes(e.Node);
            }

            if (updateCursors)
                this.Cursor = currCursor;
        }

        /// <summary>
        /// Applies the same checkbox test as BeforeExpand: a collapse raised while the mouse is
        /// over a node's checkbox is cancelled.
        /// </summary>
        private void explorer_BeforeCollapse(object sender, TreeViewCancelEventArgs e)
        {
            // Handle node collapsing. This occurs when:
            // 1) user collapses a node by clicking '-'. In this case we do not want
            //    to collapse since we already did that node when user clicked the
            //    checkbox above.
            // 2) user collapses a node by double clicking its label. In this scenario
            //    we allow the collapse to occur.
            if (GetTreeNodeHitAtCheckBoxByScreenPosition(Control.MousePosition.X, Control.MousePosition.Y) != null)
            {
                e.Cancel = true;
            }
        }
    }
}
