/*
 * Keeps tri-state check marks in the folder tree consistent for three kinds of node tags: mailbox
 * folders (MAPIBaseNode), plugin items (PluginBackupItem) and shell folders (CShItem). Each toggle
 * method reads the tag's current state, picks the next one and applies it inside
 * folderView.BeginUpdate/EndUpdate followed by Refresh. For mailbox folders, _SetMAPINodeState
 * adjusts the requested state to the node's IsBackupable flag and then spreads changes to
 * siblings, the parent chain and children, which call back into it. For shell folders, a node and
 * its descendants are set first, and each ancestor is then recomputed from its children's states.
 * Saved mail resources are matched to tree nodes by comparing IDs and ID-path prefixes, which
 * checks or partly checks the matching branches.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Security;

using DalnoVan.Known.Objects;
using DalnoVan.Plugins.Common;
using DalnoVan.Plugins.MAPI;
using DalnoVan.ResourceModel;
using DalnoVan.Utils.Common;
using System.IO;

namespace DalnoVan.Explorer
{
    public partial class DalnoVanExplorer : UserControl
    {
        /// <summary>
        /// Adjusts the requested state to the node's IsBackupable flag, applies it, and then
        /// propagates it. For example, Checked requested on a non-backupable folder is stored as
        /// GreyChecked, and GreyUnchecked requested on a backupable folder is stored as Unchecked.
        /// Sibling and parent updates run only when the stored state actually changes. Child
        /// updates run whenever includeChildren is set.
        /// </summary>
        void _SetMAPINodeState(TreeNode node, CheckBoxStates state, bool includeParent, bool includeChildren, bool includeSiblings)
        {
            MAPIBaseNode mbn = (MAPIBaseNode)node.Tag;
            TreeNode parent;

            // A non-backupable folder can only hold a grey state, so plain states are mapped to
            // their grey form. ChildrenUnchecked has no case here and falls to the exception.
            if (!mbn.IsBackupable)
            {
                switch (state)
                {
                    case CheckBoxStates.MAPIContainerGreyUnchecked:
                    case CheckBoxStates.MAPIContainerGreyChecked:
                        break;
                    case CheckBoxStates.MAPIContainerChecked:
                    case CheckBoxStates.MAPIContainerIndeterminate:
                        state = CheckBoxStates.MAPIContainerGreyChecked;
                        break;
                    case CheckBoxStates.MAPIContainerUnchecked:
                        state = CheckBoxStates.MAPIContainerGreyUnchecked;
                        break;
                    default:
                        // This should never happen, because there are a fixed number of states.
                        throw new Exception(string.Format("Unhandled PluginBackupItem.CheckBoxState: {0}", state));
                }
            }
            else //IsBackupable
            {
                // A backupable folder takes the plain state, so grey requests are mapped back;
                // plain states pass through unchanged.
                switch (state)
                {
                    case CheckBoxStates.MAPIContainerGreyChecked:
                        state = CheckBoxStates.MAPIContainerChecked;
                        break;
                    case CheckBoxStates.MAPIContainerGreyUnchecked:
                        state = CheckBoxStates.MAPIContainerUnchecked;
                        break;

                    case CheckBoxStates.MAPIContainerUnchecked:
                        break;
                    case CheckBoxStates.MAPIContainerChecked:
                        break;
                    case CheckBoxStates.MAPIContainerIndeterminate:
                        break;
                    case CheckBoxStates.MAPIContainerChildrenUnchecked:
                        break;
                    default:
                        // This should never happen, because there are a fixed number of states.
                        throw new Exception(string.Format("Unhandled PluginBackupItem.CheckBoxState: {0}", state));
                }
            }

            // Skipping unchanged nodes is what lets the mutual parent/sibling recursion settle
            // once every state stops moving.
            if (mbn.CheckBoxState != state)
            {
                SetTreeNodeState(node, state, false);
                mbn.CheckBoxState = state;

                if (includeSiblings)
                    _UpdateSiblingMAPINodes(node);

                if (includeParent)
                    _UpdateParentMAPINode(node);
            }

            // Children are refreshed even when this node's state did not change, so a repeat
            // request still pushes the state down the subtree.
            if (includeChildren)
                _UpdateChildMAPINodes(node);


            // If the changed folder's tree parent is the folder currently selected, the list view
            // items are refreshed through _UpdateMAPIListViewItemsState.
            if (folderView.SelectedNode != null)
            {
                parent = mbn.TreeParent;
                if (parent == folderView.SelectedNode)
                    _UpdateMAPIListViewItemsState();
            }
        }


        /// <summary>
        /// Unchecked becomes Checked, and Checked or Indeterminate becomes Unchecked. Any other
        /// state leaves the node as it is, but the tree is still redrawn.
        /// </summary>
        void ToggleSQLServerTreeNodeState(TreeNode objTreeNode)
        {
            PluginBackupItem mbn = (PluginBackupItem)objTreeNode.Tag;
            CheckBoxStates state = mbn.CheckBoxState;

            folderView.BeginUpdate();
            switch (state)
            {
                case CheckBoxStates.MAPIMailboxItemUnchecked:
                    SetSQLNodeState(objTreeNode, CheckBoxStates.MAPIMailboxItemChecked, false);
                    break;
                case CheckBoxStates.MAPIMailboxItemChecked:
                case CheckBoxStates.MAPIMailboxItemIndeterminate:
                    SetSQLNodeState(objTreeNode, CheckBoxStates.MAPIMailboxItemUnchecked, false);
                    break;
            }
            folderView.EndUpdate();
            folderView.Refresh();
        }

        /// <summary>
        /// Same transitions as the SQL toggle, but the change goes through SetExchangeNodeState
        /// with its two extra flags set to true.
        /// </summary>
        void ToggleExchangeTreeNodeState(TreeNode objTreeNode)
        {
            PluginBackupItem mbn = (PluginBackupItem)objTreeNode.Tag;
            CheckBoxStates state = mbn.CheckBoxState;

            folderView.BeginUpdate();
            switch (state)
            {
                case CheckBoxStates.MAPIMailboxItemUnchecked:
                    SetExchangeNodeState(objTreeNode, CheckBoxStates.MAPIMailboxItemChecked, false, true, true);
                    break;
                case CheckBoxStates.MAPIMailboxItemChecked:
                case CheckBoxStates.MAPIMailboxItemIndeterminate:
                    SetExchangeNodeState(objTreeNode, CheckBoxStates.MAPIMailboxItemUnchecked, false, true, true);
                    break;
            }
            folderView.EndUpdate();
            folderView.Refresh();
        }

        /// <summary>
        /// Unchecked or ChildrenUnchecked becomes Checked; Checked, GreyChecked or Indeterminate
        /// becomes Unchecked; GreyUnchecked throws. The result is then spread to parent, children
        /// and siblings.
        /// </summary>
        void _ToggleMAPITreeNodeState(TreeNode node)
        {
            folderView.BeginUpdate();
            MAPIBaseNode mbn = (MAPIBaseNode)node.Tag;
            CheckBoxStates state; 

            switch (mbn.CheckBoxState)
            {
                case CheckBoxStates.MAPIContainerUnchecked:
                case CheckBoxStates.MAPIContainerChildrenUnchecked:
                    state = CheckBoxStates.MAPIContainerChecked;
                    break;
                case CheckBoxStates.MAPIContainerChecked:
                case CheckBoxStates.MAPIContainerGreyChecked:
                case CheckBoxStates.MAPIContainerIndeterminate:
                    state = CheckBoxStates.MAPIContainerUnchecked;
                    break;
                default:
                    throw new Exception(string.Format("Unhandled PluginBackupItem.CheckBoxState: {0}", mbn.CheckBoxState));
            }

            _SetMAPINodeState(node, state, true, true, true);

            folderView.EndUpdate();
            folderView.Refresh();
        }


        /// <summary>
        /// Returns true when any other folder under the same parent is not in its cleared state. A
        /// cleared state is GreyUnchecked for a non-backupable sibling and Unchecked for a
        /// backupable one. For example, siblings Unchecked and GreyUnchecked give false, while a
        /// single Checked sibling gives true and stops the scan.
        /// </summary>
        bool _HasDirtySiblings(TreeNode node)
        {
            bool hasDirty = false;
            try
            {
                MAPIBaseNode sibling;
                TreeNode parent = ((MAPIBaseNode)node.Tag).TreeParent;
                IEnumerable siblingCollection;

                // A mailbox parent lists its folders through ChildCollection; other parents use
                // the tree's own Nodes collection.
                if (parent.Tag.GetType() == typeof(MAPIMailboxNode))
                {
                    siblingCollection = ((MAPIBaseNode)parent.Tag).ChildCollection;
                }
                else
                {
                    siblingCollection = parent.Nodes;
                }
                foreach (TreeNode siblingNode in siblingCollection)
                {
                    sibling = (MAPIBaseNode)siblingNode.Tag;

                    // The handle comparison that excludes the node itself is made only for
                    // siblings attached to a TreeView; detached siblings are always counted.
                    if (siblingNode.TreeView == null || siblingNode.Handle != node.Handle)
                    {
                        if (!sibling.IsBackupable)
                        {
                            if (sibling.CheckBoxState == CheckBoxStates.MAPIContainerGreyUnchecked)
                            {
                                continue;
                            }
                            else
                            {
                                hasDirty = true;
                                break;
                            }
                        }
                        else
                        {
                            if (sibling.CheckBoxState != CheckBoxStates.MAPIContainerUnchecked)
                            {
                                hasDirty = true;
                                break;
                            }
                        }
                    }
                }


            }
            catch (Exception e)
            {
                throw e;
            }
            return hasDirty;
        }


        /// <summary>
        /// Acts only when the node has just become Checked or Indeterminate. In that case every
        /// backupable sibling in ChildrenUnchecked is reset to Unchecked, with parent propagation
        /// but without children or further siblings.
        /// </summary>
        void _UpdateSiblingMAPINodes(TreeNode node)
        {
            // When toggling code that effects the state of mailbox folders
            // (i.e. changing a checkbox state), updates its sibling folders.

            CheckBoxStates state;

            try
            {
                TreeNode parent = ((MAPIBaseNode)node.Tag).TreeParent;

                // Nothing to do for a top-level folder, or for a folder that is the only child in
                // both the tree and the parent's ChildCollection.
                if (parent == null)
                    return;
                else if (parent.Nodes.Count == 1 && ((MAPIBaseNode)parent.Tag).ChildCollection.Count <= 1)
                    return;

                MAPIBaseNode mbn = (MAPIBaseNode)node.Tag;

                // Next, the sibling nodes state is flexed accordingly.
                switch (mbn.CheckBoxState)
                {
                    // These states trigger the sibling reset, and the reset target is plain
                    // Unchecked.
                    case CheckBoxStates.MAPIContainerChecked:
                    case CheckBoxStates.MAPIContainerIndeterminate:
                        state = CheckBoxStates.MAPIContainerUnchecked;
                        break;
                    case CheckBoxStates.MAPIContainerUnchecked:
                    case CheckBoxStates.MAPIContainerGreyUnchecked:
                    case CheckBoxStates.MAPIContainerGreyChecked:
                    case CheckBoxStates.MAPIContainerChildrenUnchecked:
                        return;
                    default:
                        throw new Exception(string.Format("Unhandled PluginBackupItem.CheckBoxState: {0}", mbn.CheckBoxState));
                }

                IEnumerable siblingCollection;

                if (parent.Tag.GetType() == typeof(MAPIMailboxNode))
                {
                    siblingCollection = ((MAPIBaseNode)parent.Tag).ChildCollection;
                }
                else
                {
                    siblingCollection = parent.Nodes;
                }
                // The siblings are chosen in the same way as in _HasDirtySiblings: the
                // ChildCollection for a mailbox parent, the tree Nodes otherwise. The node itself
                // is excluded by its handle.
                foreach (TreeNode siblingNode in siblingCollection)
                {
                    MAPIBaseNode sibling = (MAPIBaseNode)siblingNode.Tag;

                    if (siblingNode.TreeView == null || siblingNode.Handle != node.Handle)
                    {
                        if (sibling.IsBackupable)
                        {
                            if (sibling.CheckBoxState == CheckBoxStates.MAPIContainerChildrenUnchecked)
                                _SetMAPINodeState(siblingNode, state, true, false, false);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                throw e;
            }
        }


        /// <summary>
        /// Each child receives the parent's stored state through _SetMAPINodeState, so the
        /// IsBackupable adjustment is applied per child. For example, a Checked folder with a
        /// non-backupable child makes that child GreyChecked. The call recurses into grandchildren
        /// but not into parents or siblings.
        /// </summary>
        void _UpdateChildMAPINodes(TreeNode node)
        {
            // When toggling code that effects the state of mailbox folders (i.e.
            // changing a checkbox state), children folders are also toggled. The
            // logic applied in this method is to merely mirror the automatically
            // toggled node's state for all of the named node's children.

            try
            {
                // A folder with no children in either the tree or its ChildCollection ends the
                // descent.
                if (node.Nodes.Count == 0 && ((MAPIBaseNode)node.Tag).ChildCollection.Count == 0)
                    return;

                MAPIBaseNode mbn = (MAPIBaseNode)node.Tag;
                CheckBoxStates state = mbn.CheckBoxState;
                IEnumerable childCollection;
                if (node.Tag.GetType() == typeof(MAPIMailboxNode))
                {
                    childCollection = mbn.ChildCollection;
                }
                else
                {
                    childCollection = node.Nodes;
                }

                foreach (TreeNode child in childCollection)
                {
                    // Null entries and MAPIDummyNode placeholders are skipped; only real folder
                    // nodes take the state.
                    if (child != null && child.Tag.GetType() != typeof(MAPIDummyNode))
                    {
                        _SetMAPINodeState(child, state, false, true, false);
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        void _UpdateParentMAPINode(TreeNode node)
        {
            // When toggling code that effects the state of mailbox folders (i.e. changing
            // a checkbox state), parent folders are expected to either be toggled or have
            // an indeterminate state. The logic applied in this method is to behave in one
            // of two ways depending on if the code previously toggled updated a given
            // folders state to the "backupable" state or "unbackupable" state.
            //
            // Update to "backupable" state:
            //      The parent folder will also be updated to "backupable" state and propogated
            //      recursively to the root parent.
            //
            // Update to "unbackupable" state:
            //      The parent folders state will be updated to "grey" (unbackupable) state only
            //      if all children conform with unbackupable state.

            // UPDATE: What was stated above took place when Remote Exchange Support was limited,
            //      as recently called by the Exchange Plugin. Issue BAU-197 notes that this change
            //      is undesirable when unbackupable items are children to items with another state.
            //      What the change in BAU-197 does, then, is set the state of the parent to "indeterminate"
            //      when the child's new state is "unbackupable".

            try
            {
                // Recursion upward stops at a folder whose TreeParent is null.
                MAPIBaseNode mbn = (MAPIBaseNode)node.Tag;

                if (mbn.TreeParent == null)
                    return;

                MAPIBaseNode parent = (MAPIBaseNode)mbn.TreeParent.Tag;

                switch (mbn.CheckBoxState)
                {
                    case CheckBoxStates.MAPIContainerChecked:
                    case CheckBoxStates.MAPIContainerGreyChecked:
                    case CheckBoxStates.MAPIContainerIndeterminate:
                        // Any checked or partial child makes the parent partial: Indeterminate if
                        // the parent is backupable, GreyChecked if it is not.
                        CheckBoxStates state = Helper.IIf<CheckBoxStates>(parent.IsBackupable,
                            CheckBoxStates.MAPIContainerIndeterminate, CheckBoxStates.MAPIContainerGreyChecked);

                        if (parent.CheckBoxState != state)
                        {
                            // A parent that was fully Checked is removed through
                            // MAPIResources.Remove before it drops to the partial state.
                            if (parent.CheckBoxState == CheckBoxStates.MAPIContainerChecked)
                                MAPIResources.Remove(mbn.TreeParent);

                            // The flag is passed as includeSiblings, so an Indeterminate parent
                            // also resets its ChildrenUnchecked siblings. Because includeParent is
                            // true, the partial state climbs to the root.
                            bool recursive = state == CheckBoxStates.MAPIContainerIndeterminate; // if state is Indeterminate, then we want to recursively set siblings as well
                            _SetMAPINodeState(mbn.TreeParent, state, true, false, recursive);
                        }
                        break;
                    case CheckBoxStates.MAPIContainerUnchecked:
                    case CheckBoxStates.MAPIContainerGreyUnchecked:
                        // The parent is cleared only when every other child is also cleared.
                        // Unchecked is requested, and _SetMAPINodeState turns it into
                        // GreyUnchecked for a non-backupable parent.
                        if (!_HasDirtySiblings(node))
                            _SetMAPINodeState(mbn.TreeParent, CheckBoxStates.MAPIContainerUnchecked, true, false, false);
                        break;
                    default:
                        //This should never happen, because there are a fixed number of states.
                        throw new Exception(string.Format("Unhandled PluginBackupItem.CheckBoxState: {0}", mbn.CheckBoxState));

                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Unchecked becomes Checked, and Checked or Indeterminate becomes Unchecked, through
        /// SetSystemStateNodeState. Other states are left as they are.
        /// </summary>
        void ToggleSystemStateTreeNodeState(TreeNode objTreeNode)
        {
            PluginBackupItem item = (PluginBackupItem)objTreeNode.Tag;
            CheckBoxStates state = item.CheckBoxState;

            folderView.BeginUpdate();

            switch (state)
            {
                case CheckBoxStates.MAPIMailboxItemUnchecked:
                    SetSystemStateNodeState(objTreeNode, CheckBoxStates.MAPIMailboxItemChecked, false);
                    break;
                case CheckBoxStates.MAPIMailboxItemChecked:
                case CheckBoxStates.MAPIMailboxItemIndeterminate:
                    SetSystemStateNodeState(objTreeNode, CheckBoxStates.MAPIMailboxItemUnchecked, false);
                    break;
            }

            folderView.EndUpdate();
            folderView.Refresh();
        }

        /// <summary>
        /// Finds the top-level node whose CShItem path equals the desktop path, or returns null. A
        /// tag that is not a CShItem makes the cast throw, and that node is skipped.
        /// </summary>
        TreeNode GetDesktopNode()
        {
            string desktopPath = CShItem.GetDeskTop().Path;
            int nodeCount = folderView.Nodes.Count;

            for (int i = 0; i < nodeCount; i++)
            {
                CShItem item = null;

                try
                {
                    item = (CShItem)folderView.Nodes[i].Tag;
                }
                catch
                {

                }

                if (item != null && item.Path == desktopPath)
                {
                    return folderView.Nodes[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Searches the desktop node's direct children for the one whose DisplayName equals
        /// CShItem.strMyComputer. It needs a desktop node to exist, because reading Nodes on a null
        /// node fails.
        /// </summary>
        TreeNode GetMyComputerNode()
        {
            TreeNode desktopNode = GetDesktopNode();
            int desktopChildCount = desktopNode.Nodes.Count;

            for (int i = 0; i < desktopChildCount; i++)
            {
                CShItem item = null;

                try
                {
                    item = (CShItem)desktopNode.Nodes[i].Tag;
                }
                catch
                {

                }

                if (item != null && item.DisplayName == CShItem.strMyComputer)
                {
                    return desktopNode.Nodes[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Collects desktop children whose path neither starts with ":" nor equals
        /// CShItem.strMyComputer. If no desktop node is found, the list is empty.
        /// </summary>
        private ArrayList GetAllShortcutNodes()
        {
            ArrayList nodes = new ArrayList();
            TreeNode desktopNode = GetDesktopNode();

            if (desktopNode != null)
            {
                int desktopChildCount = desktopNode.Nodes.Count;

                for (int i = 0; i < desktopChildCount; i++)
                {
                    // This cast is not guarded as in the lookups above, so every desktop child
                    // must carry a CShItem tag.
                    CShItem item = (CShItem)desktopNode.Nodes[i].Tag;

                    if (!item.Path.StartsWith(":") && item.Path != CShItem.strMyComputer)
                    {
                        nodes.Add(desktopNode.Nodes[i]);
                    }
                }
            }

            return nodes;
        }

        /// <summary>
        /// Both paths get a trailing separator before they are compared. A shortcut matches when it
        /// equals, contains or lies inside the resource. For example, resource C:\Data becomes
        /// "C:\Data\" and is a prefix of shortcut "C:\Data\Docs\", so that shortcut matches, while
        /// "C:\Database\" does not.
        /// </summary>
        private ArrayList GetResourceShortcutNodes(string resource)
        {
            ArrayList shortcutNodes = new ArrayList();

            // A null or empty resource matches nothing and returns an empty list.
            if (string.IsNullOrEmpty(resource))
            {
                return shortcutNodes;
            }

            string normalizedResourcePath = resource;

            if (!normalizedResourcePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                normalizedResourcePath += Path.DirectorySeparatorChar;
            }

            ArrayList allShortcutNodes = GetAllShortcutNodes();
            int allShortcutCount = allShortcutNodes.Count;

            for (int i = 0; i < allShortcutCount; i++)
            {
                CShItem item = null;

                // A node whose tag is not a CShItem leaves item null and is skipped.
                try
                {
                    item = (CShItem)((TreeNode)allShortcutNodes[i]).Tag;
                }
                catch
                {

                }

                if (item != null)
                {
                    string normalizedShortcutPath = item.Path;

                    if (!normalizedShortcutPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        normalizedShortcutPath += Path.DirectorySeparatorChar;
                    }

                    // The second test matches a shortcut that contains the resource. For example,
                    // shortcut "C:\" is a prefix of resource "C:\Data\", so that shortcut is
                    // added.
                    if ((normalizedResourcePath == normalizedShortcutPath) ||
                        (normalizedResourcePath.StartsWith(normalizedShortcutPath)) ||
                        (normalizedShortcutPath.StartsWith(normalizedResourcePath)))
                    {
                        shortcutNodes.Add(allShortcutNodes[i]);
                    }
                }
            }

            return shortcutNodes;
        }

        /// <summary>
        /// Walks up the tree until it reaches a direct child of the desktop, so any folder inside a
        /// desktop shortcut also counts as a shortcut node. Null, ":"-prefixed paths and the
        /// desktop itself give false. A non-desktop node must have a parent with a CShItem tag.
        /// </summary>
        bool IsShortcutNode(TreeNode objTreeNode)
        {
            if (objTreeNode == null)
            {
                return false;
            }

            CShItem item = (CShItem)objTreeNode.Tag;
            string path = item.Path;

            if (path.StartsWith(":"))
            {
                return false;
            }

            string desktopPath = CShItem.GetDeskTop().Path;

            if (path == desktopPath)
            {
                return false;
            }

            if (((CShItem)objTreeNode.Parent.Tag).Path != desktopPath)
            {
                return IsShortcutNode(objTreeNode.Parent);
            }

            // Split returns at least one element, so a direct desktop child that passed the checks
            // above gives true.
            return path.Split('\\').Length > 0;
        }

        /// <summary>
        /// Unchecked becomes Checked, and Checked or Indeterminate becomes Unchecked, for the node
        /// and all its descendants. Ancestors are then recomputed with the My Computer exception
        /// enabled. Other states only refresh the tree.
        /// </summary>
        void ToggleTreeNodeState(TreeNode objTreeNode)
        {
            CShItem item = (CShItem)objTreeNode.Tag;
            CheckBoxStates state = item.CheckBoxState;

            folderView.BeginUpdate();

            switch (state)
            {
                case CheckBoxStates.Unchecked:
                    SetTreeNodeAndChildrenStateRecursively(item, objTreeNode, CheckBoxStates.Checked);
                    SetParentTreeNodeStateRecursively(objTreeNode.Parent, true);
                    break;
                case CheckBoxStates.Checked:
                    SetTreeNodeAndChildrenStateRecursively(item, objTreeNode, CheckBoxStates.Unchecked);
                    SetParentTreeNodeStateRecursively(objTreeNode.Parent, true);
                    break;
                case CheckBoxStates.Indeterminate:
                    SetTreeNodeAndChildrenStateRecursively(item, objTreeNode, CheckBoxStates.Unchecked);
                    SetParentTreeNodeStateRecursively(objTreeNode.Parent, true);
                    break;
            }

            folderView.EndUpdate();
            folderView.Refresh();
        }

        /// <summary>
        /// Sets the node and, depth first, every child tree node except those whose text is " : ".
        /// It then writes the state directly onto the entries from item.GetItems, which have no
        /// tree nodes.
        /// </summary>
        void SetTreeNodeAndChildrenStateRecursively(CShItem item, TreeNode objTreeNode, CheckBoxStates eCheckBoxState)
        {

            if (objTreeNode != null)
            {
                SetTreeNodeState(objTreeNode, eCheckBoxState, false, false);

                foreach (TreeNode childItem in objTreeNode.Nodes)
                {
                    if (childItem.Text != " : ")
                    {
                        SetTreeNodeAndChildrenStateRecursively((CShItem)childItem.Tag, childItem, eCheckBoxState);
                    }
                }

                ArrayList items = item.GetItems(false, isHomeProfile);
                for (int i = 0; i < items.Count; i++)
                {
                    ((CShItem)items[i]).CheckBoxState = eCheckBoxState;
                }


                CShItem selectedItem = null;

                try
                {
                    // With no selection, SelectedNode is null and the resulting exception is
                    // swallowed, so selectedItem stays null.
                    selectedItem = (CShItem)folderView.SelectedNode.Tag;
                }
                catch { }

                // The list view is refreshed only when this node's item is the one selected; paths
                // are compared rather than references.
                if (selectedItem != null && selectedItem.Path == item.Path)
                {

                    UpdateChildItemsState();
                }
            }
        }

        /// <summary>
        /// True when the item's path equals one of the six folder UID constants.
        /// </summary>
        bool IsIgnoredFolder(CShItem item)
        {
            return (item.Path == NETWORK_UID || item.Path == CONTROL_PANEL_UID || item.Path == CONTROL_PANEL_ALTERNATE_UID
                || item.Path == LIBRARIES_UID || item.Path == RECYCLE_BIN_ALTERNATE_UID || item.Path == RECYCLE_BIN_UID);
        }

        /// <summary>
        /// Recomputes each ancestor from its visible child folders and items, from the given node
        /// up to the root. All Checked gives Checked, all Unchecked or DisabledUnChecked gives
        /// Unchecked, and anything else gives Partial. When no child is counted, both flags stay
        /// true and the node becomes Checked.
        /// </summary>
        void SetParentTreeNodeStateRecursively(TreeNode objParentTreeNode, bool checkForMyComputer)
        {
            if (objParentTreeNode == null)
            {
                return;
            }

            CShItem objCShItem = (CShItem)objParentTreeNode.Tag;
            bool bAllChildrenSelected = true;
            bool bAllChildrenUnSelected = true;

            if (objCShItem == null)
            {
                return;
            }

            ArrayList childItems = new ArrayList();
            childItems.AddRange(objCShItem.GetDirectories(false, isHomeProfile));
            childItems.AddRange(objCShItem.GetItems(false, isHomeProfile));
            // Requires the My Computer node to exist; its tag's path is used to let that entry be
            // counted even when disabled.
            CShItem myComputerItem = (CShItem)GetMyComputerNode().Tag;
            int childItemCount = childItems.Count;
            for (int i = 0; i < childItemCount; i++)
            {
                if (!HideThisItem((CShItem)childItems[i]))
                {
                    CheckBoxStates checkBoxState = ((CShItem)childItems[i]).CheckBoxState;

                    // An item with no stored state gets one computed by GetCheckBoxState before it
                    // is counted.
                    if (checkBoxState == CheckBoxStates.None)
                    {
                        checkBoxState = GetCheckBoxState((CShItem)childItems[i]);
                    }

                    // Because && binds tighter than ||, disabled children are ignored unless
                    // checkForMyComputer is set and the child is My Computer. For example, a
                    // DisabledUnChecked My Computer child counts as unselected.
                    if (checkBoxState != CheckBoxStates.Disabled && checkBoxState != CheckBoxStates.DisabledUnChecked ||
                        checkForMyComputer && ((CShItem)childItems[i]).Path == myComputerItem.Path)
                    {
                        bAllChildrenSelected = (bAllChildrenSelected && (checkBoxState == CheckBoxStates.Checked));
                        bAllChildrenUnSelected = (bAllChildrenUnSelected && (checkBoxState == CheckBoxStates.Unchecked || checkBoxState == CheckBoxStates.DisabledUnChecked));

                        // Once both flags are false, the result is Partial and no further
                        // children can change it.
                        if (!bAllChildrenSelected && !bAllChildrenUnSelected)
                        {
                            break;
                        }
                    }
                }
            }

            if (bAllChildrenSelected)
            {
                SetTreeNodeState(objParentTreeNode, CheckBoxStates.Checked, false, false);
            }
            else if (bAllChildrenUnSelected)
            {
                SetTreeNodeState(objParentTreeNode, CheckBoxStates.Unchecked, false, false);
            }
            else
            {
                SetTreeNodeState(objParentTreeNode, CheckBoxStates.Partial, false, false);
            }

            // Each level is written before its own parent is evaluated, since the parent reads
            // this node's stored state as one of its children.
            if (objParentTreeNode.Parent != null)
            {
                SetParentTreeNodeStateRecursively(objParentTreeNode.Parent, checkForMyComputer);
            }

            CShItem selectedItem = null;

            try
            {
                // A null SelectedNode throws here and is swallowed, which leaves selectedItem
                // null.
                selectedItem = (CShItem)folderView.SelectedNode.Tag;
            }
            catch { }

            //if type CShItem
            if (selectedItem != null && selectedItem.Path == objCShItem.Path)
            {
                UpdateChildItemsState();
            }

        }

        #region resource mapping methods

        /// <summary>
        /// A resource belongs to a node only when their IDs are equal; the path is not considered.
        /// </summary>
        bool _IsResourceNode(MAPIBaseNode mbn, ELEMENT element)
        {
            return element.ID == mbn.ID;
        }

        void _MapMAPIResourcesToNodes()
        {
            // Maps from the mailbox root and logs a warning for each resource that finds no node.
            _MapMAPIResourcesToNodes(MapiRoot, true);
        }

        /// <summary>
        /// Walks every saved mail resource against the tree from the given node and returns true if
        /// at least one was placed. Nothing happens when the list is empty or the root reports an
        /// Error. A warning is logged for each unmatched resource only when addWarning is set and
        /// OnLogEvent has a handler.
        /// </summary>
        bool _MapMAPIResourcesToNodes(TreeNode node, bool addWarning)
        {
            bool nodeMapped = false;

            if (m_MAPIResources.Count != 0 && ((MAPIRootNode)MapiRoot.Tag).Error == null)
            {
                foreach (ELEMENT element in m_MAPIResources)
                {
                    // Each resource is walked independently from the same start node, so a failed
                    // match does not stop the others.
                    if (!_MapMAPIResourcePathToNode(node, element))
                    {
                        if (addWarning && OnLogEvent != null)
                        {
                            // The element is wrapped only to get DisplayType and DisplayPath for
                            // the warning text.
                            ClientMAPIResource resource = new ClientMAPIResource(element);
                            OnLogEvent(string.Format("Resource could not be found " +
                                "type: '{0}'; path: '{1}'; ",
                                resource.DisplayType,
                                resource.DisplayPath),
                                null,
                                LogAction.ResourceVerificationResult,
                                LogType.Warning,
                                LogStep.ResourceVerification,
                                LogResult.Failure);
                        }
                    }
                    else
                    {
                        nodeMapped = true;
                    }
                }
            }

            return nodeMapped;
        }

        /// <summary>
        /// Tests are checked in order, so an ID match wins over the prefix tests. PARENT means the
        /// resource's IDPath starts with the node's FullIDPath. CHILD means the node's FullIDPath
        /// starts with the resource's IDPath. For example, a node whose FullIDPath is a leading
        /// part of the resource's IDPath is its ancestor.
        /// </summary>
        RELATION_TYPE _GetRelationType(MAPIBaseNode mbn, ELEMENT element)
        {
            RELATION_TYPE relationType = RELATION_TYPE.NONE;

            //resource is at this node
            if (element.ID == mbn.ID)
            {
                relationType = RELATION_TYPE.RESOURCE;
            }
            else if (element.IDPath.IndexOf(mbn.FullIDPath) == 0) //node is a parent of the resource
            {
                relationType = RELATION_TYPE.PARENT;
            }
            else if (mbn.FullIDPath.IndexOf(element.IDPath) == 0) //node is a child of the resource
            {
                relationType = RELATION_TYPE.CHILD;
            }

            return relationType;

        }

        /// <summary>
        /// Applies one resource to the node and its subtree. An exact match becomes Checked with
        /// parent propagation. An ancestor becomes Indeterminate with parent propagation. A
        /// descendant becomes Checked without touching parents. Unrelated nodes stop the descent.
        /// Returns true when this node was related.
        /// </summary>
        bool _MapMAPIResourcePathToNode(TreeNode node, ELEMENT element)
        {
            bool nodeMapped = false;
            MAPIBaseNode mbn;
            CheckBoxStates targetState = CheckBoxStates.None;

            //find the node that is associated the the path ID
            if (node != null && node.Tag.GetType() != typeof(MAPIDummyNode))
            {

                mbn = (MAPIBaseNode)node.Tag;

                RELATION_TYPE relationType = _GetRelationType(mbn, element);

                //resource is at this node
                switch (relationType)
                {
                    case RELATION_TYPE.RESOURCE:
                        //set node state to checked => true and recurse through parent nodes
                        targetState = CheckBoxStates.MAPIContainerChecked;
                        break;
                    case RELATION_TYPE.PARENT:
                        //set node state to checked => parent and recurse through parent nodes
                        targetState = CheckBoxStates.MAPIContainerIndeterminate;
                        break;
                    case RELATION_TYPE.CHILD:
                        //set node state to checked => true and do not recurse through parent nodes
                        targetState = CheckBoxStates.MAPIContainerChecked;
                        break;
                    default:
                        throw new Exception(string.Format("Unhandled RELATION_TYPE: {0}", relationType));
                    case RELATION_TYPE.NONE:
                        break; //do nothing since this node is not directly associated with the resource path
                }

                if (relationType != RELATION_TYPE.NONE)
                {
                    // Only descendants skip parent updates, since the exact match and its
                    // ancestors already set the chain above them.
                    bool includeParent = Helper.IIf<bool>(relationType == RELATION_TYPE.CHILD, false, true);
                    // Children are not passed down here; the loop below visits them itself so that
                    // each child gets its own relation to the resource.
                    _SetMAPINodeState(node, targetState, includeParent, false, true);

                    IEnumerable childCollection = null;
                    if (node.Tag.GetType() == typeof(MAPIMailboxNode))
                    {
                        childCollection = mbn.ChildCollection;
                    }
                    else
                    {
                        childCollection = node.Nodes;
                    }

                    // For example, the root is an ancestor and becomes Indeterminate. The walk
                    // then reaches the resource folder, which becomes Checked, and every folder
                    // beneath it is a child and becomes Checked. Branches off the path return at
                    // NONE.
                    foreach (TreeNode childNode in childCollection)
                    {
                        _MapMAPIResourcePathToNode(childNode, element);
                    }

                    nodeMapped = true;
                }
            }
            return nodeMapped;
        }
        #endregion
    }
}
