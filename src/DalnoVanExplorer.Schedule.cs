/*
 * Keeps the backup schedule's resource lists in step with tick-box changes in the folder tree
 * (folderView) and the item list (filesView), and sets the tick images that show that state. Files
 * and folders live in m_Resources, SQL Server entries in m_SqlServerResources, Exchange paths in
 * m_ExchangeStoreResources, MAPI tree nodes in m_MAPIResources and system state in
 * m_SystemStateResources. Adding an item checks whether all its siblings are now ticked; if so,
 * their entries are replaced by the parent, and the same test repeats one level up. Removing an
 * item that is covered only by a stored ancestor splits that ancestor into explicit entries for
 * the siblings that remain. Changes to the lists set TaskModified, and tree nodes for the same
 * path, such as shortcut copies, are re-ticked afterwards.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;

using DalnoVan.Utils;
using DalnoVan.Utils.System;
using DalnoVan.Forms;

using DalnoVan.Common;
using DalnoVan.Common.Scheduler;

using DalnoVan.WebService;

using DalnoVan.Plugins;
using DalnoVan.Plugins.MAPI;
using DalnoVan.Plugins.Common;
using DalnoVan.Plugins.SQLServer;
using DalnoVan.Plugins.ExchangeVss;
using DalnoVan.Utils.Common;

using DalnoVan.Utils.Helpers;
using DalnoVan.Utils.Helpers.IO;
using DalnoVan.Diagnostics;
using System.IO.Compression;
using System.ComponentModel;

namespace DalnoVan.Explorer
{
    public partial class DalnoVanExplorer : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Adds a list row for a database and stores its tick state on the database object. A
        /// backupable database takes the parent's state when that is Checked or CheckedByUserOnly.
        /// Otherwise it is Checked only if the schedule already holds its full path. For example, a
        /// parent state of CheckedByUserAndServer with the database scheduled gives Checked and
        /// state image 2.
        /// </summary>
        private void AddSQLListViewItem(SQLServerDatabase db, CheckBoxStates parentState)
        {
            ListViewItem lvi = new ListViewItem(db.Name);
            lvi.SubItems.Add(Format.GetHumanSize(db.Size));
            lvi.ImageIndex = PluginConstants.SQLServerImgIndexes[1];
            lvi.Tag = db;
            filesView.Items.Add(lvi);

            // Every branch below overwrites this value, so the stored state is never left
            // Unchecked.
            CheckBoxStates state = CheckBoxStates.Unchecked;

            if (db.IsBackupable)
            {
                if (parentState == CheckBoxStates.Checked || parentState == CheckBoxStates.CheckedByUserOnly)
                {
                    state = parentState;
                }
                else
                {
                    if (this.IsSQLResourceScheduled(db.FullPath))
                        state = CheckBoxStates.Checked;
                    else
                        state = CheckBoxStates.CheckedByUserOnly;
                }

                // Image 2 shows a ticked row and image 1 an unticked one; a database that cannot
                // be backed up gets image 4 instead.
                if (state == CheckBoxStates.Checked)
                {
                    lvi.StateImageIndex = 2;
                }
                else
                {
                    lvi.StateImageIndex = 1;
                }
            }
            else
            {
                state = CheckBoxStates.CheckedByUserOnly;

                lvi.StateImageIndex = 4;
            }

            db.CheckBoxState = state;
        }

        /// <summary>
        /// Rebuilds the list with the fixed system-state parts, all sharing one state image: 5 when
        /// isChecked is true, 4 otherwise.
        /// </summary>
        private void DisplaySystemStateItems(bool isChecked)
        {
            UpdateListView(ListViews.SystemState);

            int stateIndex = -1;

            if (isChecked == true)
            {
                stateIndex = 5;
            }
            else
            {
                stateIndex = 4;
            }

            // EndUpdate sits in finally so the list redraws again even if adding a row throws.
            filesView.BeginUpdate();
            try
            {
                filesView.Items.Clear();

                ListViewItem lvi = null;

                // Domain controllers get Active directory as the first row and SYSVOL as the last;
                // other machines show only the three rows in between.
                if (settings.IsDomainController)
                {
                    lvi = new ListViewItem("Active directory");
                    lvi.ImageIndex = PluginConstants.SysStateImgIndexes[4];
                    lvi.StateImageIndex = stateIndex;
                    filesView.Items.Add(lvi);
                }

                lvi = new ListViewItem("Boot Files");
                lvi.ImageIndex = PluginConstants.SysStateImgIndexes[1];
                lvi.StateImageIndex = stateIndex;
                filesView.Items.Add(lvi);
                
                lvi = new ListViewItem("COM+ Class Registration Database");
                lvi.ImageIndex = PluginConstants.SysStateImgIndexes[2];
                lvi.StateImageIndex = stateIndex;
                filesView.Items.Add(lvi);
                
                lvi = new ListViewItem("Registry");
                lvi.ImageIndex = PluginConstants.SysStateImgIndexes[3];
                lvi.StateImageIndex = stateIndex;
                filesView.Items.Add(lvi);


                if (settings.IsDomainController)
                {
                    lvi = new ListViewItem("SYSVOL");
                    lvi.ImageIndex = PluginConstants.SysStateImgIndexes[5];
                    lvi.StateImageIndex = stateIndex;
                    filesView.Items.Add(lvi);
                }
            }
            finally
            {
                filesView.EndUpdate();
            }
        }

        /// <summary>
        /// Removes every m_Resources entry for which Win32.IsSubPath(entry name, resource) holds,
        /// and returns true if any was removed. The walk runs from the end so that RemoveAt does
        /// not shift entries that are still to be visited.
        /// </summary>
        private bool DirectRemoveFromResources(string resource)
        {
            bool immediateRemove = false;
            int originalResourcesCount = m_Resources.Count;
            for (var i = originalResourcesCount - 1; i > -1; i--)
            {
                if (Win32.IsSubPath(m_Resources[i].Name, resource))
                {
                    m_Resources.RemoveAt(i);
                    TaskModified = true;
                    immediateRemove = true;
                }
            }
            return immediateRemove;
        }

        /// <summary>
        /// Returns true as soon as any stored name occurs anywhere inside resource, and false for
        /// an empty list. This is a plain substring test with no check on path boundaries, so
        /// "C:\Data" also matches "C:\Data2\x".
        /// </summary>
        private bool IsResourceChildOfSomeTopLevelResource(string resource)
        {
            bool isResourceChildOfTopLevelResource = false;

            foreach (var topLevelResource in m_Resources)
            {
                isResourceChildOfTopLevelResource = resource.IndexOf(topLevelResource.Name) >= 0;
                if (isResourceChildOfTopLevelResource)
                    break;
            }

            return isResourceChildOfTopLevelResource;
        }

        /// <summary>
        /// Confirms a substring match segment by segment. Both paths are split on either slash,
        /// empty parts are dropped, and only the lengths of the candidate's segments are compared
        /// against the resource's segments in the same positions. For example, "C:\Data" against
        /// "C:\Data2\x" compares "Data" (4) with "Data2" (5) and returns false.
        /// </summary>
        private bool IsRealParent(string parentCandidate, string resource)
        {
            bool isRealParent = false;
            if (resource.IndexOf(parentCandidate) >= 0)
            {
                var directoryDivider = new[] { '\\', '/' };
                var parentCandidateDirectories = parentCandidate.Split(directoryDivider, StringSplitOptions.RemoveEmptyEntries);
                var resourceDirectories = resource.Split(directoryDivider, StringSplitOptions.RemoveEmptyEntries);
                var isDirectoryNotEqual = false;
                for (var i = 0; i < parentCandidateDirectories.Length; i++)
                {
                    if (parentCandidateDirectories[i].Length != resourceDirectories[i].Length)
                    {   
                        isDirectoryNotEqual = true;
                        break;
                    }
                }

                isRealParent = !isDirectoryNotEqual;
            }

            return isRealParent;
        }

        /// <summary>
        /// Among stored entries that contain the resource and pass IsRealParent, returns the
        /// shortest name, which is the topmost ancestor. The strict "&lt;" keeps the first entry
        /// found when two have equal length. Returns an empty string when no entry matches.
        /// </summary>
        private string GetParentResourceForCurrentResource(string resource)
        {
            var parentResource = string.Empty;
            var parentResourceLength = int.MaxValue;
            foreach (var resourceItem in m_Resources)
            {
                if (resource.IndexOf(resourceItem.Name) >= 0 && resourceItem.Name.Length < parentResourceLength && IsRealParent(resourceItem.Name, resource))
                {
                    parentResource = resourceItem.Name;
                    parentResourceLength = resourceItem.Name.Length;
                }
            }
            return parentResource;
        }

        /// <summary>
        /// Strips root's length from the front of path after both are normalized, leaving the
        /// relative remainder. The caller must pass a path that begins with root; if root is
        /// longer, String.Remove throws ArgumentOutOfRangeException.
        /// </summary>
        private string GetAddons(string root, string path)
        {
            root = DirectoryHelper.Normalize(root);
            path = DirectoryHelper.Normalize(path);

            return path.Remove(0, root.Length);
        }

        /// <summary>
        /// Breaks a stored ancestor folder apart down to itemToDelete. For example, with "C:\Data"
        /// stored and "C:\Data\A\f.txt" removed, the parts are "A" and "f.txt". The first pass
        /// drops "C:\Data", adds its children and moves to "C:\Data\A". The next pass drops that
        /// folder, adds its children and moves to the file, and the last call drops the file.
        /// Siblings at every level stay scheduled as separate entries.
        /// </summary>
        private void RecursivelyDeleteWithAddingChildElements(string parentFolder, string itemToDelete)
        {
            var addedFolder = DirectoryHelper.Normalize(parentFolder);
            var addons = GetAddons(parentFolder, itemToDelete);
            var directories = addons.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < directories.Length; i++)
            {
                // At each level the folder's own entry is dropped before its children are added,
                // and the next pass then drops the one child that lies on the path.
                DirectRemoveFromResources(addedFolder);
                AddChildsToResources(addedFolder);
                addedFolder = Path.Combine(addedFolder, directories[i]);
            }
            DirectRemoveFromResources(addedFolder);
        }

        /// <summary>
        /// Reads the folder's current contents from disk and adds one entry per subfolder, then one
        /// per file. DirectoryInfo.GetDirectories throws if the folder no longer exists.
        /// </summary>
        private void AddChildsToResources(string folderPath)
        {
            var directoryInfo = new DirectoryInfo(folderPath);
            var childDirectories = directoryInfo.GetDirectories();
            foreach (var childDirectory in childDirectories)
            {
                m_Resources.Add(new ResourceItem(childDirectory.FullName, ResourceType.Directory));
            }
            var childFiles = directoryInfo.GetFiles();
            foreach (var childFile in childFiles)
            {
                m_Resources.Add(new ResourceItem(childFile.FullName, ResourceType.File));
            }
        }

        /// <summary>
        /// A null parent ends the call without any change. Direct removal is tried first. Only if
        /// nothing was removed and the resource lies under a stored entry is the topmost such
        /// ancestor split into its children. When checkForDuplicate is set, the tree's tick images
        /// for this path are refreshed afterwards.
        /// </summary>
        private void RemoveResourceFromSchedule(TreeNode parentNode, TreeNode objTreeNode, string resource, bool resourceItself, bool checkForDuplicate)
        {
            if (parentNode == null) return;

            bool immediateRemove = DirectRemoveFromResources(resource);

            if (!immediateRemove && IsResourceChildOfSomeTopLevelResource(resource))
            {
                var parentResource = GetParentResourceForCurrentResource(resource);
                RecursivelyDeleteWithAddingChildElements(parentResource, resource);
                TaskModified = true;
            }

            if (checkForDuplicate)
            {
                ArrayList duplicateNodes = GetResourceShortcutNodes(resource);

                if (duplicateNodes.Count > 0)
                {
                    // When a desktop child node is set, the My Computer branch is refreshed
                    // directly, and shortcut nodes with the same text as that desktop node are
                    // left out so they are not updated twice.
                    if (duplicateNodes.Count > 1)
                    {
                        if (desktopChildNode != null)
                        {
                            UpdateTreeNodeState(GetMyComputerNode(), resource, false, false);

                            int itemsCount = duplicateNodes.Count;

                            ArrayList updateNodes = new ArrayList();

                            for (int i = 0; i < itemsCount; i++)
                            {
                                if (desktopChildNode.Text != ((TreeNode)duplicateNodes[i]).Text)
                                    updateNodes.Add(duplicateNodes[i]);
                            }

                            UpdateShortcutNodes(updateNodes, resource, false);
                        }
                        else
                        {
                            UpdateShortcutNodes(duplicateNodes, resource, false);
                        }
                    }
                    else if (duplicateNodes.Count == 1 && objTreeNode != null && !IsShortcutNode(objTreeNode) || objTreeNode == null && !IsShortcutNode(folderView.SelectedNode) && !folderView.SelectedNode.Equals(GetDesktopNode()))
                    {
                        UpdateShortcutNodes(duplicateNodes, resource, false);
                    }
                    else
                    {
                        UpdateTreeNodeState(GetMyComputerNode(), resource, false, false);
                    }
                }
            }


        }

        /// <summary>
        /// Adds an Exchange path, rolling it up into parent nodes where possible. Children of a
        /// storage group come from its ChildNodes collection and not from the tree node's Nodes.
        /// </summary>
        private void AddExchangeResourceToSchedule(TreeNode parentNode, string resource)
        {
            if (parentNode == null) return;

            bool allChildsChecked = true;
            Type parentNodeType = parentNode.Tag.GetType();
            TreeNodeCollection children = null;
            ExchStorageGroup exchSGParentNode;
            if (parentNodeType.Equals(typeof(ExchStorageGroup)))
            {
                exchSGParentNode = (ExchStorageGroup)parentNode.Tag;
                children = exchSGParentNode.ChildNodes;
            }
            else
            {
                children = parentNode.Nodes;
            }
            int childrenCount = children.Count;

            for (int i = 0; i < childrenCount; i++)
            {
                PluginBackupItem tag = (PluginBackupItem)children[i].Tag;
                if (tag.FullPath != resource)
                {
                    // A sibling counts as done when it is ticked or cannot be backed up. The item
                    // being added is skipped, since its own state is only set by the caller.
                    allChildsChecked = allChildsChecked && (!tag.IsBackupable || tag.CheckBoxState == CheckBoxStates.Checked);
                    if (!allChildsChecked) break;
                }
            }

            if (allChildsChecked)
            {
                childrenCount = m_ExchangeStoreResources.Count;
                string nodePath = ((PluginBackupItem)parentNode.Tag).FullPath;
                // When every sibling is checked, all entries under the parent path are replaced by
                // the parent itself, and the same test then runs one level higher. This stops at
                // the root, which cannot be ticked: the entries of its other children stay, and the
                // child is stored as a single entry.
                for (int i = childrenCount - 1; i > -1; i--)
                {
                    if (parentNode.Parent != null && (((string)m_ExchangeStoreResources[i]).StartsWith(nodePath + "\\") || (string)m_ExchangeStoreResources[i] == nodePath))
                    {
                        m_ExchangeStoreResources.RemoveAt(i);
                        TaskModified = true;
                    }
                }

                if (parentNode.Parent != null)
                {
                    // Passing nodePath as the resource makes the next level skip this parent in
                    // its sibling test, because it is the one being ticked now.
                    AddExchangeResourceToSchedule(parentNode.Parent, nodePath);
                }
                else
                {
                    m_ExchangeStoreResources.Add(resource);
                    TaskModified = true;
                }
            }
            else
            {
                m_ExchangeStoreResources.Add(resource);
                TaskModified = true;
            }
        }

        /// <summary>
        /// Looks up the parent through the node's MAPIBaseNode.TreeParent and defers to the
        /// two-argument overload.
        /// </summary>
        private void _AddMAPIResourceToSchedule(TreeNode selectedNode)
        {
            TreeNode parentNode = ((MAPIBaseNode)selectedNode.Tag).TreeParent;
            this._AddMAPIResourceToSchedule(parentNode, selectedNode);
        }

        /// <summary>
        /// MAPI entries are stored as tree nodes, not as paths. Ticking a node with no parent (the
        /// root) clears every entry first, so the root is then the only entry.
        /// </summary>
        private void _AddMAPIResourceToSchedule(TreeNode parentNode, TreeNode selectedNode)
        {
            if (parentNode == null)
            {
                this.m_MAPIResources.Clear();
            }
            this.m_MAPIResources.Add(selectedNode);
            this.TaskModified = true;
        }

        /// <summary>
        /// A null parent means the resource is a server, which is stored as it is. Otherwise the
        /// other databases on the server are checked, and the loop stops once the result is known
        /// to be mixed. Databases that cannot be backed up count as both ticked and unticked. For
        /// example, with databases A, B and C where A and B are Checked, ticking C removes the
        /// entries for A and B and stores the server path, and the server node shows Checked.
        /// </summary>
        private void AddSQLResourceToSchedule(TreeNode parentNode, string resource)
        {
            if (parentNode == null)
            {
                m_SqlServerResources.Add(resource);
                TaskModified = true;
                return;
            }

            bool allChildsChecked = true;
            bool allChildsUnchecked = true;

            ArrayList dbList = ((SQLDbServer)parentNode.Tag).DbServer.Databases;

            for (int i = dbList.Count, j = 0; j < i; j++)
            {
                SQLServerDatabase database = (SQLServerDatabase)dbList[j];

                if (database.FullPath != resource)
                {
                    allChildsChecked = allChildsChecked && (!database.IsBackupable || database.CheckBoxState == CheckBoxStates.Checked);
                    allChildsUnchecked = allChildsUnchecked && (!database.IsBackupable || database.CheckBoxState == CheckBoxStates.CheckedByUserOnly);

                    if (!allChildsChecked && !allChildsUnchecked)
                        break;
                }
            }

            // When the other databases are all ticked, or there are no other backupable databases,
            // this branch wins. All entries under the server are replaced by the server path.
            if (allChildsChecked)
            {
                DeleteAllSqlResourcesRelatedToSqlServer(resource);

                SQLDbServer dbServer = (SQLDbServer)parentNode.Tag;

                m_SqlServerResources.Add(dbServer.FullPath);
                TaskModified = true;

                folderView.BeginUpdate();
                SetSQLNodeState(parentNode, CheckBoxStates.Checked, false);
                folderView.EndUpdate();
            }
            else if (allChildsUnchecked)
            {
                m_SqlServerResources.Add(resource);
                TaskModified = true;

                folderView.BeginUpdate();
                SetSQLNodeState(parentNode, CheckBoxStates.CheckedByUserAndServer, false);
                folderView.EndUpdate();
            }
            else
            {
                m_SqlServerResources.Add(resource);
                TaskModified = true;
            }
        }

        /// <summary>
        /// System state holds at most one entry, so adding an entry replaces any earlier one.
        /// </summary>
        private void AddSystemStateResourceToSchedule(string resource)
        {
            m_SystemStateResources.Clear();
            m_SystemStateResources.Add(resource);
            TaskModified = true;
        }

        private void RemoveSystemStateResourceFromSchedule()
        {
            m_SystemStateResources.Clear();
            TaskModified = true;
        }

        /// <summary>
        /// Removes the resource and every stored path below it. If none is stored, the resource is
        /// covered by an ancestor entry. The recursive call then removes the parent's entry,
        /// splitting further up if needed, and the parent's other children are added back one by
        /// one. For example, with "SG1" stored, unticking "SG1\DB2" removes "SG1" and adds
        /// "SG1\DB1" and "SG1\DB3".
        /// </summary>
        private void RemoveExchangeResourceFromSchedule(TreeNode parentNode, string resource)
        {
            if (parentNode == null) return;

            // Matches are gathered first and removed afterwards, so the scanned list is never
            // changed during its own loop.
            ArrayList resourcesToDelete = new ArrayList();
            for (int i = 0; i < m_ExchangeStoreResources.Count; i++)
            {
                if (((string)m_ExchangeStoreResources[i]).StartsWith(resource + "\\") || (string)m_ExchangeStoreResources[i] == resource)
                {
                    resourcesToDelete.Add(m_ExchangeStoreResources[i]);
                }
            }

            if (resourcesToDelete.Count > 0)
            {
                for (int j = 0; j < resourcesToDelete.Count; j++)
                {
                    m_ExchangeStoreResources.Remove(resourcesToDelete[j]);
                }
                TaskModified = true;
            }
            else
            {
                RemoveExchangeResourceFromSchedule(parentNode.Parent, ((PluginBackupItem)parentNode.Tag).FullPath);

                Type parentNodeType = parentNode.Tag.GetType();
                TreeNodeCollection children = null;

                if (parentNodeType.Equals(typeof(ExchStorageGroup)))
                {
                    ExchStorageGroup currentSGnode = (ExchStorageGroup)parentNode.Tag;
                    children = currentSGnode.ChildNodes;
                }
                else
                {
                    children = parentNode.Nodes;
                }

                int childrenCount = children.Count;

                for (int i = childrenCount, k = 0; k < i; k++)
                {
                    string tagPath = ((PluginBackupItem)children[k].Tag).FullPath;

                    if (tagPath != resource)
                    {
                        m_ExchangeStoreResources.Add(tagPath);
                    }
                }

                TaskModified = true;
            }
        }

        /// <summary>
        /// If the node itself is stored, removing it is enough. Otherwise the entries that
        /// m_MAPIResources.StartsWith reports for this node are removed from the end, so that
        /// RemoveAt does not skip items.
        /// </summary>
        private void _RemoveMAPIResourceFromSchedule(TreeNode node, bool removeFolderItemFromList, TreeNode parentNode)
        {
            if (m_MAPIResources.Contains(node))
            {
                m_MAPIResources.Remove(node);
                TaskModified = true;
                return;
            }
            else
            {
                for (int i = m_MAPIResources.Count - 1; i >= 0; i--)
                {
                    if (m_MAPIResources.StartsWith(i, node))
                    {
                        m_MAPIResources.RemoveAt(i);
                        TaskModified = true;
                    }
                }
            }
            // Removes the first stored entry, searching from the end, whose IDPath is a prefix of
            // this node's FullIDPath, which is an ancestor entry. The other ticked rows in the
            // list are then re-added as single entries, and the parent's tick becomes partial or
            // clear depending on whether any were left.
            if (removeFolderItemFromList)
            {
                bool removeFolderItem = false;
                for (int i = m_MAPIResources.Count - 1; i >= 0; i--)
                {
                    MAPIBaseNode baseNode = (MAPIBaseNode)node.Tag;
                    if (baseNode.FullIDPath.StartsWith(this.m_MAPIResources[i].IDPath))
                    {
                        m_MAPIResources.RemoveAt(i);
                        TaskModified = true;
                        removeFolderItem = true;
                        break;
                    }
                }
                if (removeFolderItem)
                {
                    bool atLeastOneItemLeftToBackup = false;
                    // Every list row's Tag is cast to a TreeNode that holds a MAPIBaseNode, so
                    // this step relies on the list showing MAPI items only.
                    foreach (ListViewItem lvi in this.filesView.Items)
                    {
                        TreeNode currentNode = (TreeNode)lvi.Tag;
                        MAPIBaseNode currentBaseNode = (MAPIBaseNode)currentNode.Tag;
                        if (!node.Equals(currentNode))
                        {
                            if (currentBaseNode.CheckBoxState == CheckBoxStates.Checked)
                            {
                                atLeastOneItemLeftToBackup = true;
                                this._AddMAPIResourceToSchedule(currentNode);
                            }
                        }
                    }
                    if (atLeastOneItemLeftToBackup)
                    {
                        this._SetMAPINodeState(parentNode, CheckBoxStates.CheckedByUserAndServer, false, false, false);
                    }
                    else
                    {
                        this._SetMAPINodeState(parentNode, CheckBoxStates.CheckedByUserOnly, false, false, false);
                    }
                }
            }
        }

        /// <summary>
        /// A null parent means the server itself is being unticked, so every entry under it goes.
        /// Otherwise the other databases are checked the same way as when adding.
        /// </summary>
        private void RemoveSQLResourceFromSchedule(TreeNode parentNode, string resource)
        {
            if (parentNode == null)
            {
                DeleteAllSqlResourcesRelatedToSqlServer(resource);
                TaskModified = true;
                return;
            }

            bool allChildsChecked = true;
            bool allChildsUnchecked = true;

            ArrayList dbList = ((SQLDbServer)parentNode.Tag).DbServer.Databases;

            for (int i = dbList.Count, j = 0; j < i; j++)
            {
                SQLServerDatabase database = (SQLServerDatabase)dbList[j];

                if (database.FullPath != resource)
                {
                    allChildsChecked = allChildsChecked && (!database.IsBackupable || database.CheckBoxState == CheckBoxStates.Checked);
                    allChildsUnchecked = allChildsUnchecked && (!database.IsBackupable || database.CheckBoxState == CheckBoxStates.CheckedByUserOnly);

                    if (!allChildsChecked && !allChildsUnchecked)
                        break;
                }
            }

            // The other databases were all ticked, so the server may be stored as one entry. It is
            // replaced by explicit entries for each other backupable database, and the server node
            // becomes partial.
            if (allChildsChecked)
            {
                DeleteAllSqlResourcesRelatedToSqlServer(resource);

                foreach (SQLServerDatabase database in dbList)
                {
                    if (database.IsBackupable && database.FullPath != resource)
                    {
                        m_SqlServerResources.Add(database.FullPath);
                    }
                }

                TaskModified = true;

                folderView.BeginUpdate();
                SetSQLNodeState(parentNode, CheckBoxStates.CheckedByUserAndServer, false);
                folderView.EndUpdate();
            }
            else if (allChildsUnchecked)
            {
                DeleteAllSqlResourcesRelatedToSqlServer(resource);
                TaskModified = true;

                folderView.BeginUpdate();
                SetSQLNodeState(parentNode, CheckBoxStates.CheckedByUserOnly, false);
                folderView.EndUpdate();
            }
            else
            {
                // In the mixed case only this database's own entry is removed; ArrayList.Remove
                // drops its first occurrence.
                m_SqlServerResources.Remove(resource);
                TaskModified = true;
            }
        }

        /// <summary>
        /// Treats the first three backslash-separated parts of the resource as the server key. For
        /// example, "a\b\c\d" gives "a\b\c", and entries equal to that key or starting with
        /// "a\b\c\" are removed. The resource needs at least three parts, or the indexing throws
        /// IndexOutOfRangeException.
        /// </summary>
        private void DeleteAllSqlResourcesRelatedToSqlServer(string resource)
        {
            string[] pathParts = resource.Split('\\');
            string pathToDelete = pathParts[0] + "\\" + pathParts[1] + "\\" + pathParts[2];

            for (int i = m_SqlServerResources.Count - 1; i >= 0; i--)
            {
                if (m_SqlServerResources[i].ToString().StartsWith(pathToDelete + "\\") || m_SqlServerResources[i].ToString() == pathToDelete)
                {
                    m_SqlServerResources.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Adds a file or folder. If every other child of the parent, folders and items alike, is
        /// already ticked, the parent replaces them and the same test repeats one level up. Parent
        /// paths that start with ":", such as the "::{" shell form, are never rolled up. Tick
        /// images of shortcut copies are refreshed at every level of the recursion.
        /// </summary>
        private void AddResourceToSchedule(TreeNode parentNode, TreeNode objTreeNode, string resource)
        {
            CShItem parentObj = (CShItem)parentNode.Tag;

            bool allChildsChecked = true;

            ArrayList allItems = new ArrayList();
            allItems.AddRange(parentObj.GetDirectories(false, isHomeProfile));
            allItems.AddRange(parentObj.GetItems(false, isHomeProfile));

            int childrenCount = allItems.Count;

            for (int j = 0; j < childrenCount; j++)
            {
                if (((CShItem)allItems[j]).Path != resource && ((CShItem)allItems[j]).CheckBoxState != CheckBoxStates.Checked)
                {
                    allChildsChecked = false;
                    break;
                }
            }
            if (allChildsChecked && !parentObj.Path.StartsWith(":"))
            {
                // The trailing separator keeps the prefix test on path boundaries, so "C:\Data\"
                // does not match "C:\Data2".
                string strItem = parentObj.Path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

                childrenCount = m_Resources.Count;
                for (int i = childrenCount - 1; i > -1; i--)
                {
                    if (m_Resources[i].Name.StartsWith(strItem))
                    {
                        m_Resources.RemoveAt(i);
                        TaskModified = true;
                    }
                }

                AddResourceToSchedule(parentNode.Parent, parentNode, parentObj.Path);
            }
            else
            {
                // Entries are typed as File only if a file exists at that path; anything else,
                // including a path that no longer exists, is stored as a Directory.
                var type = File.Exists(resource) ? ResourceType.File : ResourceType.Directory;
                m_Resources.Add(new ResourceItem(resource, type));
                TaskModified = true;
            }

            // Same shortcut handling as for removal, but with addResource true. When there is a
            // single shortcut node and a desktop child node is set, only the My Computer branch is
            // refreshed.
            ArrayList duplicateNodes = GetResourceShortcutNodes(resource);
            if (duplicateNodes.Count > 0)
            {
                if (duplicateNodes.Count > 1)
                {
                    if (desktopChildNode != null)
                    {
                        UpdateTreeNodeState(GetMyComputerNode(), resource, true, false);

                        int itemsCount = duplicateNodes.Count;

                        ArrayList updateNodes = new ArrayList();

                        for (int i = 0; i < itemsCount; i++)
                        {
                            if (desktopChildNode.Text != ((TreeNode)duplicateNodes[i]).Text)
                                updateNodes.Add(duplicateNodes[i]);
                        }

                        UpdateShortcutNodes(updateNodes, resource, true);
                    }
                    else
                    {
                        UpdateShortcutNodes(duplicateNodes, resource, true);
                    }

                }
                else
                {
                    if (desktopChildNode != null)
                    {
                        UpdateTreeNodeState(GetMyComputerNode(), resource, true, false);
                    }
                    else
                    {
                        if ((duplicateNodes.Count == 1 && objTreeNode != null && !IsShortcutNode(objTreeNode))
                            || (objTreeNode == null && !IsShortcutNode(folderView.SelectedNode) && !folderView.SelectedNode.Equals(GetDesktopNode())))
                        {
                            UpdateShortcutNodes(duplicateNodes, resource, true);
                        }
                        else
                        {
                            UpdateTreeNodeState(GetMyComputerNode(), resource, true, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes each given node in shortcut mode, in which a node whose own path is scheduled
        /// is also ticked.
        /// </summary>
        private void UpdateShortcutNodes(ArrayList shortcutNodes, string resource, bool addResource)
        {
            int nodesCount = shortcutNodes.Count;

            for (int i = 0; i < nodesCount; i++)
                UpdateTreeNodeState((TreeNode)shortcutNodes[i], resource, addResource, true);
        }

        /// <summary>
        /// Both paths get a trailing separator before they are compared. An exact match, or a
        /// shortcut node whose path is scheduled, ticks the whole subtree on add; on remove, only
        /// an exact match clears it. Any other node gets a state image and the call descends into
        /// the one child whose path is a prefix of the resource. For example, "C:\Data\A" goes from
        /// My Computer to "C:\", then "C:\Data", then "C:\Data\A".
        /// </summary>
        private void UpdateTreeNodeState(TreeNode treeNode, string resource, bool addResource, bool isShortcut)
        {
            string path = resource;
            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                path += Path.DirectorySeparatorChar;
            }

            CShItem nodeTag = (CShItem)treeNode.Tag;
            string nodeTagPath = nodeTag.Path;

            if (!nodeTagPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                nodeTagPath += Path.DirectorySeparatorChar;
            }

            if (path == nodeTagPath || (isShortcut && IsResourceScheduled(nodeTagPath)))
            {
                if (addResource)
                    SetTreeNodeAndChildrenStateRecursively(nodeTag, treeNode, CheckBoxStates.Checked);
                else
                {
                    if (path == nodeTagPath)
                        SetTreeNodeAndChildrenStateRecursively(nodeTag, treeNode, CheckBoxStates.CheckedByUserOnly);
                }
            }
            else
            {
                // My Computer directly under the desktop node shows partial while any file or
                // folder is scheduled, and clear when none is.
                if (nodeTag.DisplayName == CShItem.strMyComputer && treeNode.Parent != null
                    && ((CShItem)treeNode.Parent.Tag).Path == "::{" + ShellDll.DesktopGUID + "}")
                {
                    bool noResourceIsScheduled = (m_Resources.Count <= 0);

                    if (!noResourceIsScheduled)
                        SetTreeNodeState(treeNode, CheckBoxStates.CheckedByUserAndServer, false, true);
                    else
                        SetTreeNodeState(treeNode, CheckBoxStates.CheckedByUserOnly, false, true);
                }
                else if (addResource)
                {
                    if (IsResourceChildScheduled(nodeTagPath))
                        SetTreeNodeState(treeNode, CheckBoxStates.CheckedByUserAndServer, false, true);
                }
                else
                {
                    if (IsResourceChildScheduled(nodeTag.Path))
                        SetTreeNodeState(treeNode, CheckBoxStates.CheckedByUserAndServer, false, true);
                    else
                        SetTreeNodeAndChildrenStateRecursively(nodeTag, treeNode, CheckBoxStates.CheckedByUserOnly);
                }

                TreeNodeCollection nodes = treeNode.Nodes;
                int nodesCount = nodes.Count;

                for (int i = 0; i < nodesCount; i++)
                {
                    // Nodes with the text " : " are skipped, so their tags are never cast to
                    // CShItem.
                    if (nodes[i].Text != " : ")
                    {
                        string childPath = ((CShItem)nodes[i].Tag).Path;
                        if (!childPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            childPath += Path.DirectorySeparatorChar;
                        }
                        if (path.StartsWith(childPath))
                        {
                            UpdateTreeNodeState(nodes[i], resource, addResource, isShortcut);
                            break;
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Chooses the schedule list by the type of the row's Tag, updates it, then sets the stored
        /// state and the row's tick. Database rows and TreeNode rows whose inner type name contains
        /// "SQL" go to the SQL list. Inner type names containing "EXCH" go to the Exchange list,
        /// direct MAPIBaseNode subclasses to the MAPI list, and all other rows are treated as
        /// CShItem files or folders.
        /// </summary>
        private void AddListItemToSchedule(ListViewItem lvi)
        {

            if (lvi.Tag is SQLServerDatabase)
            {
                SQLServerDatabase dbTag = (SQLServerDatabase)lvi.Tag;
                AddSQLResourceToSchedule(folderView.SelectedNode, dbTag.FullPath);

                filesView.BeginUpdate();

                dbTag.CheckBoxState = CheckBoxStates.Checked;
                lvi.StateImageIndex = (int)CheckBoxStates.Checked;

                filesView.EndUpdate();
            }
            else if (lvi.Tag is ExchangeVssItem)
            {
                // For Exchange VSS rows only the item's state and tick change here; the tree is
                // refreshed by UpdateExchangeVssTreeNode.
                ExchangeVssItem tag = lvi.Tag as ExchangeVssItem;
                filesView.BeginUpdate();

                tag.CheckBoxState = CheckBoxStates.Checked;
                lvi.StateImageIndex = (int)CheckBoxStates.Checked;

                filesView.EndUpdate();

                UpdateExchangeVssTreeNode(null);
            }
            else if (lvi.Tag is TreeNode)
            {
                TreeNode tag = (TreeNode)lvi.Tag;
                // The match runs on the upper-cased full type name, and "EXCH" is tried only after
                // "SQL" fails.
                string tagTypeUpCased = tag.Tag.GetType().ToString().ToUpper();
                if (tagTypeUpCased.IndexOf("SQL") >= 0)
                {

                    AddSQLResourceToSchedule(folderView.SelectedNode, ((PluginBackupItem)tag.Tag).FullPath);

                    filesView.BeginUpdate();

                    ((SQLServerDatabase)tag.Tag).CheckBoxState = CheckBoxStates.Checked;
                    lvi.StateImageIndex = (int)CheckBoxStates.Checked;

                    filesView.EndUpdate();
                }
                else if (tagTypeUpCased.IndexOf("EXCH") >= 0)
                {
                    AddExchangeResourceToSchedule(folderView.SelectedNode, ((PluginBackupItem)tag.Tag).FullPath);

                    filesView.BeginUpdate();

                    ((PluginBackupItem)tag.Tag).CheckBoxState = CheckBoxStates.Checked;
                    lvi.StateImageIndex = (int)CheckBoxStates.Checked;

                    filesView.EndUpdate();

                    SetExchangeParentTreeNodeStateRecursively(folderView.SelectedNode);
                }
                else if (tag.Tag.GetType().BaseType == typeof(MAPIBaseNode))
                {
                    _AddMAPIResourceToSchedule(folderView.SelectedNode, tag);
                    CheckBoxStates state = CheckBoxStates.Checked;

                    filesView.BeginUpdate();
                    this._SetMAPIListViewItemState(lvi, state);
                    filesView.EndUpdate();
                    this._SetMAPINodeState(tag, state);
                }
            }
            else
            {
                // Any other tag must be a CShItem, or the cast throws. A path that is neither an
                // existing file nor an existing directory changes nothing.
                CShItem tag = (CShItem)lvi.Tag;
                string path = tag.Path;
                if (File.Exists(path))
                {
                    AddResourceToSchedule(folderView.SelectedNode, null, path);

                    filesView.BeginUpdate();

                    tag.CheckBoxState = CheckBoxStates.Checked;
                    lvi.StateImageIndex = (int)CheckBoxStates.Checked;

                    filesView.EndUpdate();

                    folderView.BeginUpdate();

                    this.SetParentTreeNodeStateRecursively(folderView.SelectedNode, true);

                    // When the selected node is a root, parent propagation cannot reach My
                    // Computer, so that branch is refreshed explicitly.
                    if (folderView.SelectedNode.Parent == null)
                        UpdateTreeNodeState(GetMyComputerNode(), path, true, false);

                    folderView.EndUpdate();
                }
                else if (DirectoryHelper.Exists(path))
                {
                    AddResourceToSchedule(folderView.SelectedNode, null, path);

                    folderView.BeginUpdate();

                    TreeNodeCollection nodes = this.folderView.SelectedNode.Nodes;
                    int nodesCount = nodes.Count;

                    // Finds the tree child that holds this same item and ticks its subtree; the
                    // loop stops at the first match.
                    for (int i = 0; i < nodesCount; i++)
                        if (nodes[i].Tag.Equals(tag))
                        {
                            SetTreeNodeAndChildrenStateRecursively(tag, nodes[i], CheckBoxStates.Checked);
                            break;
                        }

                    SetParentTreeNodeStateRecursively(folderView.SelectedNode, true);
                    folderView.EndUpdate();
                }
            }
        }


    }
}
