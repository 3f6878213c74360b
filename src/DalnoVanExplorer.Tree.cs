using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DalnoVan.Common;
using DalnoVan.Common.Entities.Settings;
using DalnoVan.Common.Manager;
using DalnoVan.Common.Scheduler;
using DalnoVan.Forms;
using DalnoVan.Known.Objects;
using DalnoVan.Known.Objects.Framework;
using DalnoVan.Plugins.Common;
using DalnoVan.Plugins.ExchangeServer;
using DalnoVan.Plugins.ExchangeVss;
using DalnoVan.Plugins.MAPI;
using DalnoVan.Plugins.SQLServer;
using DalnoVan.Utils.Common;
using DalnoVan.Utils.Helpers;
using DalnoVan.Utils.Helpers.IO;
using DalnoVan.Utils.System;
using Image = System.Drawing.Image;

namespace DalnoVan.Explorer
{
	/// <summary>
	/// Summary description for DalnoVanExplorer.
	/// </summary>
	/// 
	#region Class DalnoVanExplorer
	public partial class DalnoVanExplorer : System.Windows.Forms.UserControl
	{
		#region Private and protected methods

		//===========================================================================
		/// <summary>
		/// Drills down to the specified folder, expanding the folder tree nodes to get there.
		/// </summary>
		/// <param name="folderPath">The fully qualified path to the node to drill down to.</param>
		private void DrillToFolder(string folderPath)
		{
			Controller.BeginUpdate();

			bool isFolderFound = false;

			try
			{
				//This is a special case where a specific folder node needs to be selected from the console
				m_ProcessingDrillToFolder = true;

				// Disable redrawing of treeview & list view till we load the folders & it's cild items
				// This is to reduce the screen reponse of drilling to the folder and file folder
				folderView.BeginUpdate();
				filesView.BeginUpdate();

				if (updateCursors)
					// Set the cursor to an hourglass to let the user know that we are drilling
					// down to the selected folder
					Controller.MainForm.Cursor = Cursors.WaitCursor;

				try
				{
					// A trailing backslash is removed so the path matches tree item paths, but a
					// drive root such as "C:\" (length 3) keeps it.
					if ((folderPath.Length > 3) && (folderPath.LastIndexOf("\\") == folderPath.Length - 1))
					{
						folderPath = folderPath.Substring(0, folderPath.Length - 1);
					}

					// Paths are compared in upper case, so the match ignores case.
					DrillTree(Root.Nodes, folderPath.ToUpper(), ref isFolderFound);
				}

				finally
				{
					// Restore redrawing
					folderView.EndUpdate();
					filesView.EndUpdate();

					if (updateCursors)
						Controller.MainForm.Cursor = Cursors.Default;
				}

				// If no node matches, selection falls back to the root so the tree never stays on
				// a half-drilled branch.
				if (!isFolderFound)
					folderView.SelectedNode = Root;
			}
			finally
			{
				// The flag is cleared in finally so a failed drill does not leave selection
				// handling in the special drill mode.
				m_ProcessingDrillToFolder = false;
				Controller.EndUpdate();

				folderView.Focus();
			}
		}

		//===========================================================================
		/// <summary>
		/// Recursively search for and drill onto the specified node
		/// </summary>
		/// <param name="tnc">Node tree collection to search</param>
		/// <param name="path">Path to the node that we want to drill to, even down to the last</param>
		/// <param name="folderFound">Whether the folder searched in tnc has child folder to the specified path or not</param>
		private void DrillTree(TreeNodeCollection tnc, string path, ref bool folderFound)
		{
			string treeFolder;

			foreach (TreeNode childNode in tnc)
			{
				if (!folderFound)
				{
					CShItem childItem = (CShItem)childNode.Tag;
					treeFolder = childItem.Path.ToUpper();

					//Drill to end, exit recursion
					if (path == treeFolder)
					{
						folderView.SelectedNode = childNode;

						childNode.EnsureVisible();

						// Set flag to true to stop processing
						folderFound = true;
						break;
					}
					// The exact-match test above uses the raw path. Only the ancestor test uses
					// the normalized form, ending with a separator so that C:\A does not take C:\AB.
					treeFolder = DirectoryHelper.Normalize(treeFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

					//If specified folder is a child of the currently selected folder,
					//then we need to walk through the child nodes.
					if (path.StartsWith(treeFolder) || treeFolder.StartsWith(":"))
					{
						childNode.Expand();
						DrillTree(childNode.Nodes, path, ref folderFound);
						break;
					}
				}
			}
		}

		//===========================================================================
		/// <summary>
		/// Clear all existing nodes
		/// </summary>
		private void ClearTree()
		{
			folderView.Nodes.Clear();
			Root = null;
			ExchangeRoot = null;
			SqlServerRootList = new Dictionary<string, TreeNode>();
			SystemStateRoot = null;
			MapiRoot = null;
			ExchangeVssRoot = null;
			ClearObserveList();
		}

		//===========================================================================
		/// <summary>
		/// Build the content of the Node tree. This will then be displayed in the
		/// windows folder browser.
		/// </summary>
		/// <param name="items"></param>
		/// <param name="baseNode"></param>
		private void BuildTree(ArrayList items, TreeNode baseNode)
		{
			// Sorting before adding keeps siblings in CShItem order.
			items.Sort();

			foreach (CShItem myCSI in items)
			{
				if (!myCSI.IsHidden || m_ShowHiddenFolders)
				{
					if (!HideThisFolder(myCSI))
					{
						TreeNode node = MakeNode(myCSI);

						baseNode.Nodes.Add(node);

						// Only the My Computer shell item is filled in eagerly, so drives show
						// without expanding it. Its placeholder child is removed first.
						if (myCSI.DisplayName == CShItem.strMyComputer)
						{
							if (myCSI.Path.StartsWith(":"))
							{
								node.Nodes.Clear();
								BuildTree(myCSI.GetDirectories(false, isHomeProfile), node);
							}
						}
					}
				}
			}
		}

		//===========================================================================
		private bool HideThisItem(CShItem CSI)
		{
			return (CSI.IsFolder && HideThisFolder(CSI)) ||
					(!CSI.IsFolder && CSI.IsHidden && !Singleton<ClientSettingsEngine>.Instance.Settings.ShowHiddenFiles);
		}

		//===========================================================================
		private bool HideThisFolder(CShItem CSI)
		{
			bool result = false;
			// Folders are hidden when listed by path, when they are hidden and hidden folders are
			// not shown, or when they are ignored.
			if (foldersToHide.Count > 0)
				// check if it is in the list of folders to hide
				if (foldersToHide.IndexOfKey(CSI.Path) != -1)
					result = true;

			// check if we are hiding hidden system folders
			if (!m_ShowHiddenFolders && !result)
				// check if it is a hidden system folder
				result = CSI.IsHidden;


			if (!result)
				result = IsIgnoredFolder(CSI);
			return result;
		}

		//===========================================================================
		private TreeNode MakeNode(CShItem item)
		{
			TreeNode node = new TreeNode();

			node.Text = item.DisplayName;
			node.Tag = item;
			node.ImageIndex = SystemImageListManager.Instance.GetIconIndex(ref item, false, false, false);
			node.SelectedImageIndex = SystemImageListManager.Instance.GetIconIndex(ref item, true, false, false);

			// The dummy child makes the expand box show, so children can be loaded only when the
			// node is expanded.
			node.Nodes.Add(new TreeNode(" : "));
			return node;
		}

		//===========================================================================
		private void AddSpecialFolders(TreeNode baseNode)
		{
			string strPath = Win32.GetFavorites();
			if (DirectoryHelper.Exists(strPath))
				AddSpecialFolder(baseNode, strPath, string.Empty);

			//Outlook Email File
			if (Win32.MSOutlookExist())
			{
				strPath = Win32.GetMSOutlookFolder();

				if (DirectoryHelper.Exists(strPath))
					AddSpecialFolder(baseNode, PluginConstants.OutlookImgIndexes[0], strPath, "Microsoft Outlook");
			}

			// Windows 7 offers Windows Mail in place of Outlook Express. Both share the second
			// Outlook image.
			if (Win32.GetOSVersion() == OSVersion.Windows7)
			{
				if (Win32.MSWindowsMailExist())
				{
					strPath = Win32.GetMSWindowsMailFolder();

					if (DirectoryHelper.Exists(strPath))
						AddSpecialFolder(baseNode, PluginConstants.OutlookImgIndexes[1], strPath, "Windows Mail");
				}
			}
			else
			{
				if (Win32.MSOutlookExpressExist())
				{
					strPath = Win32.GetMSOutlookExpressFolder();

					if (DirectoryHelper.Exists(strPath))
						AddSpecialFolder(baseNode, PluginConstants.OutlookImgIndexes[1], strPath, "Outlook Express");
				}
			}
		}

		//===========================================================================
		private void AddSpecialFolder(TreeNode baseNode, string path, string displayName)
		{
			CShItem item = new CShItem(path);
			TreeNode node = MakeNode(item);
			if (!string.IsNullOrEmpty(displayName))
				node.Text = displayName;
			baseNode.Nodes.Add(node);
		}

		//===========================================================================
		private void AddSpecialFolder(TreeNode baseNode, int iconIndex, string path, string displayName)
		{
			CShItem item = new CShItem(path);
			TreeNode node = MakeNode(item);
			node.Text = displayName;
			// An icon index of -1 or less keeps the shell icon from MakeNode.
			if (iconIndex > -1)
			{
				node.ImageIndex = iconIndex;
				node.SelectedImageIndex = iconIndex;
			}
			baseNode.Nodes.Add(node);
		}

		//===========================================================================
		private bool IsResourceScheduled(string resource)
		{
			string tmpResource = resource;
			// Walks up from the resource through each parent directory, so an item counts as
			// scheduled when it or any ancestor is in the schedule. The loop ends when
			// GetDirectoryName returns null or empty at a root.
			while (!string.IsNullOrEmpty(tmpResource))
			{
				foreach (ResourceItem scheduleItem in m_Resources)
				{
					if (tmpResource == scheduleItem.Name)
					{
						return true;
					}
				}

				try
				{
					tmpResource = Path.GetDirectoryName(tmpResource);
				}
				catch (Exception)
				{
					// the path has an invalid character
					return false;
				}
			}

			return false;
		}

		//===========================================================================
		private bool IsResourceChildScheduled(string resource)
		{
			// try looking if any of the child path are scheduled
			// append a slash so that the child folder don't mix up with the same parent name.
			// e.g. searching :\node would returns true since its name is the same as
			//      :\node aa and :\nodeParent
			if (!resource.EndsWith("/") && !resource.EndsWith("\\"))
				resource += Path.DirectorySeparatorChar;

			// Uses a prefix match on the name with a trailing separator, so only real descendants
			// match.
			foreach (ResourceItem scheduleItem in m_Resources)
			{
				if (scheduleItem.Name.StartsWith(resource))
				{
					return true;
				}
			}
			return false;
		}

		//===========================================================================
		private bool IsExchangeResourceScheduled(string fullPath)
		{
			return this.FindScheduledExchangeItem(fullPath, false) >= 0;
		}

		//===========================================================================
		private bool IsExchangeResourceChildScheduled(string fullPath)
		{
			return FindScheduledExchangeItem(fullPath, true) >= 0;
		}

		//===========================================================================
		private int FindScheduledExchangeItem(string fullPath, bool findChild)
		{
			for (int i = 0; i < m_ExchangeStoreResources.Count; i++)
			{
				if (!findChild)
				{
					if (m_ExchangeStoreResources[i].ToString() == fullPath)
					{
						return i;
					}
				}
				else
				{
					// Unlike the file check, no separator is added, so any scheduled path that
					// starts with fullPath counts as a child, including the item itself.
					if (m_ExchangeStoreResources[i].ToString().StartsWith(fullPath))
					{
						return i;
					}
				}
			}
			return -1;
		}

		//===========================================================================
		private bool IsVssExchangeResourceScheduled(string fullPath)
		{
			CheckBoxStates state = GetExchangeCheckBoxState(fullPath);
			// For VSS Exchange items the scheduled state is read from the stored checkbox state,
			// not from the schedule list.
			return state == CheckBoxStates.CheckboxCheckeState;
		}

		//===========================================================================
		private bool IsVssExchangeResourceChildScheduled(string fullPath)
		{
			CheckBoxStates state = GetExchangeCheckBoxState(fullPath);
			return state == CheckBoxStates.CheckedStateMixChild;
		}

		//===========================================================================
		private bool IsSQLResourceScheduled(string fullPath)
		{
			return this.FindScheduledSQLItem(fullPath, false) >= 0;
		}

		//===========================================================================
		private bool IsSQLResourceChildScheduled(string fullPath)
		{
			return FindScheduledSQLItem(fullPath, true) >= 0;
		}

		//===========================================================================
		private int FindScheduledSQLItem(string fullPath, bool findChild)
		{
			for (int i = 0; i < m_SqlServerResources.Count; i++)
			{
				if (!findChild)
				{
					if (m_SqlServerResources[i].ToString() == fullPath)
					{
						return i;
					}
				}
				else
				{
					if (m_SqlServerResources[i].ToString().StartsWith(fullPath))
					{
						return i;
					}
				}
			}
			return -1;
		}

		//===========================================================================
		private bool IsSystemStateResourceScheduled(string fullPath)
		{
			for (int i = 0; i < m_SystemStateResources.Count; i++)
			{
				if (m_SystemStateResources[i].ToString() == fullPath)
				{
					return true;
				}
			}
			return false;
		}

		//===========================================================================

		#region Check resource processible
		/// <summary>
		/// Checks if a resource is processible or not.
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		private bool IsResourceProcessible(CShItem item)
		{
			string strPath = item.Path;
			bool retVal = false;
			try
			{
				if (!string.IsNullOrEmpty(strPath))
				{
					if ((strPath.IndexOf(":\\") > -1) || (strPath.IndexOf("\\\\") > -1) || strPath.StartsWith("/"))
					{
						// Only existing drive-letter, UNC or "/"-rooted paths can be backed up. Shell
						// namespace paths starting with ":" are excluded, and any exception counts
						// as not processible.
						retVal = (!strPath.StartsWith(":") &&
									((File.Exists(strPath)) || (DirectoryHelper.Exists(strPath))));
					}
				}
			}
			catch
			{
			}

			return retVal;
		}
		#endregion //Check resource processible

		#region Exchange Backup/Restore Node set
		private void SetExchangeImages(TreeNode baseExchNode)
		{
			//base node
			SetExchangeImage(baseExchNode);

			foreach (TreeNode child in baseExchNode.Nodes)
			{
				SetExchangeImages(child);
			}
		}

		//===========================================================================
		private void SetExchangeImage(TreeNode exchNode)
		{
			string org;
			TreeNode tempNode;
			ESEDatabaseBackupInfo database;
			PluginBackupItemType nodeType = ((PluginBackupItem)exchNode.Tag).Type;
			switch (nodeType)
			{
				case PluginBackupItemType.NodeTree:
					ESEBackupNodeTree item = (ESEBackupNodeTree)exchNode.Tag;
					if (item.Child == null)
						exchNode.ImageIndex = PluginConstants.ExchImgIndexes[1];
					else
						exchNode.ImageIndex = PluginConstants.ExchImgIndexes[0];
					break;

				case PluginBackupItemType.StorageGroup:

					exchNode.ImageIndex = PluginConstants.ExchImgIndexes[2];

					//ExchangeBackupInfoEx.BackupItem: complex data structure
					//should hide this data from 1 levels up for better understanding
					org = ((PluginBackupItem)exchNode.Tag).FullPath;

					// The children of the clone get their images set, then move into the storage
					// group tag, and the visible child nodes are removed. Later state rollups read
					// the children from ExchStorageGroup.ChildNodes instead of Nodes.
					tempNode = (TreeNode)exchNode.Clone();
					foreach (TreeNode childNode in tempNode.Nodes)
					{
						SetExchangeImage(childNode);
					}

					exchNode.Tag = new ExchStorageGroup(tempNode.Nodes, org);
					exchNode.Nodes.Clear();

					break;

				case PluginBackupItemType.StoreDatabase:

					database = (ESEDatabaseBackupInfo)exchNode.Tag;
					if (database.IconIndex == 2)
					{
						exchNode.ImageIndex = PluginConstants.ExchImgIndexes[4];
					}
					else
					{
						exchNode.ImageIndex = PluginConstants.ExchImgIndexes[3];
					}

					break;

				// ResourceTreeId //==================================================
				case PluginBackupItemType.ResourceTreeId:

					exchNode.ImageIndex = PluginConstants.ExchImgIndexes[0];
					break;

				// ResourceTreeNode //================================================
				case PluginBackupItemType.ResourceTreeNode:

					exchNode.ImageIndex = PluginConstants.ExchImgIndexes[2];
					break;

				// ResourceDatabase //================================================
				case PluginBackupItemType.ResourceDatabase:

					exchNode.ImageIndex = PluginConstants.ExchImgIndexes[1];
					break;

				case PluginBackupItemType.ResourceMailbox:
					exchNode.ImageIndex = PluginConstants.ExchImgIndexes[4];
					break;

				case PluginBackupItemType.ResourcePublicDatabase:
					exchNode.ImageIndex = PluginConstants.ExchImgIndexes[3];
					break;
			}

			exchNode.SelectedImageIndex = exchNode.ImageIndex;
		}

		//===========================================================================
		private void _SetMAPIImages(TreeNode node)
		{
			_SetMAPINodeImage(node);

			foreach (TreeNode child in node.Nodes)
			{
				_SetMAPIImages(child);
			}
		}

		//===========================================================================
		private void _SetMAPINodeImage(TreeNode node)
		{
			MAPIBaseNode mapiNode = (MAPIBaseNode)node.Tag;
			switch (mapiNode.Type)
			{
				case PluginBackupItemType.MapiProfile:
				case PluginBackupItemType.MapiDataStore:
				case PluginBackupItemType.MapiFolder:
				case PluginBackupItemType.MapiMessage:
				case PluginBackupItemType.MapiClosedMessage:
				case PluginBackupItemType.MapiAttachment:
				case PluginBackupItemType.MapiAddressBook:
				case PluginBackupItemType.MapiAddressBookContainer:
				case PluginBackupItemType.MapiMailUser:
					// The item's own ImageIndex is an offset into the MAPI image table, not a
					// final image list index.
					node.ImageIndex = PluginConstants.MAPIImgIndexes[mapiNode.ImageIndex];
					node.SelectedImageIndex = node.ImageIndex;
					break;
				case PluginBackupItemType.Mapi:
					node.SelectedImageIndex = node.ImageIndex;
					break;
				// Any MAPI type not listed here throws, so new plugin item types must be added to
				// this switch.
				default:
					throw new Exception(String.Format("Unhandled MAPIBaseNode.Type: {0}", mapiNode.Type));

			}
		}
		#endregion //Exchange Backup/Restore Node set

		#region SQL Backup/Restore Node set
		private void SetSQLImages(TreeNode baseSQLNode)
		{
			//base node
			SetSQLImage(baseSQLNode);

			foreach (TreeNode child in baseSQLNode.Nodes)
			{
				SetSQLImages(child);
			}
		}

		//===========================================================================
		private void SetSQLImage(TreeNode sqlNode)
		{
			PluginBackupItem sqlBackupItem = sqlNode.Tag as PluginBackupItem;
			PluginBackupItemType nodeType = sqlBackupItem.Type;

			switch (nodeType)
			{
				case PluginBackupItemType.SQLNode:
					sqlNode.ImageIndex = PluginConstants.SQLServerImgIndexes[0];

					string org = sqlBackupItem.FullPath;
					SQLServerBackend backend = (SQLServerBackend)sqlNode.Tag;

					// As with Exchange storage groups, the database children are kept in the
					// SQLDbServer tag and removed from the visible tree.
					TreeNode tempNode = (TreeNode)sqlNode.Clone();
					foreach (TreeNode childNode in tempNode.Nodes)
					{
						SetSQLImage(childNode);
					}

					sqlNode.Tag = new SQLDbServer(backend, org);
					sqlNode.Nodes.Clear();

					break;
				case PluginBackupItemType.SQLDatabase:
					sqlNode.ImageIndex = PluginConstants.SQLServerImgIndexes[1];
					break;
			}
			sqlNode.SelectedImageIndex = sqlNode.ImageIndex;
		}
		#endregion //SQL Backup/Restore Node set

		#region System State Node set
		private void SetSystemStateImage(TreeNode baseSystemStateNode)
		{
			baseSystemStateNode.ImageIndex = PluginConstants.SysStateImgIndexes[0];
			baseSystemStateNode.SelectedImageIndex = baseSystemStateNode.ImageIndex;
		}
		#endregion //System State Node set

		#region Set Check box state
		//===========================================================================
		// Set TreeNode Recursively 
		//===========================================================================
		private void SetTreeNodeState(TreeNode objTreeNode, CheckBoxStates eCheckBoxState, bool recursive, bool forceUpdate)
		{
			if (objTreeNode == null || objTreeNode.Tag == null) return;

			CShItem objCShItem = (CShItem)objTreeNode.Tag;

			CheckBoxStates iNewState = CheckBoxStates.Checked;

			if (eCheckBoxState != CheckBoxStates.Indeterminate)
			{
				iNewState = eCheckBoxState;
			}
			else
			{
				// Indeterminate means "work it out". A state that was already worked out is kept
				// unless forceUpdate is set, which avoids a new schedule lookup for every node on
				// every refresh.
				if (objCShItem.CheckBoxState == CheckBoxStates.Indeterminate || forceUpdate)
				{
					iNewState = GetCheckBoxState(objCShItem);
				}
				else
				{
					iNewState = objCShItem.CheckBoxState;
				}
			}

			this.SetTreeNodeState(objTreeNode, iNewState, forceUpdate);

			if (recursive)
			{
				foreach (TreeNode objChildNode in objTreeNode.Nodes)
				{
					// A checked or fully scheduled parent passes its state straight down. Any
					// other parent makes each child work out its own state again from the
					// schedule.
					if (iNewState == CheckBoxStates.Checked || iNewState == CheckBoxStates.CheckboxCheckeState)
					{
						SetTreeNodeState(objChildNode, iNewState, true, forceUpdate);
					}
					else
					{
						SetTreeNodeState(objChildNode, CheckBoxStates.Indeterminate, true, forceUpdate);
					}
				}
			}
		}

		/// <summary>
		/// Function to select the Checkbox State eg to select to checked or unchecked
		///  Changed for dalnovan 4.
		///  Modified so that the check box state is not set again if it is already
		///  set.
		/// </summary>
		//===========================================================================
		private void SetTreeNodeState(TreeNode objTreeNode, CheckBoxStates eCheckBoxState, bool forceUpdate)
		{
			if (objTreeNode == null || objTreeNode.Tag == null) return;

			bool backupable = true;

			string objType = objTreeNode.Tag.GetType().ToString();
			// Placeholder nodes can carry a bare object tag, and they take no check image.
			if (objType == "System.Object") return;

			CShItem objCShItem = null;

			if (objType == "DalnoVan.Explorer.CShItem")
			{
				objCShItem = (CShItem)objTreeNode.Tag;

				// Without forceUpdate an unchanged state returns early, so the native image is
				// only resent when the state really changes.
				if (!forceUpdate && objCShItem.CheckBoxState == eCheckBoxState) return;

				// A path that cannot be backed up, such as a shell namespace item or a path that
				// does not exist, gets the non-interactive variant of each state.
				backupable = this.IsResourceProcessible(objCShItem);
			}
			else if (objType == "DalnoVan.Plugins.ExchangeServer.ESEBackupNodeTree")
			{
				//exchange doesn't really need to be backed up
				//as regular resource, but we check it as
				//we need to keep track of what's checked
				ESEBackupNodeTree node = (ESEBackupNodeTree)objTreeNode.Tag;
				// Only leaf node trees count as items that can be scheduled. A node tree with
				// children is still tracked but shown with the non-interactive image.
				if (node.Child != null)
				{
					//even tho we still have to keep track of this, 
					//it should not be treated as regular scheduled item
					backupable = false;
				}
			}
			else if (objTreeNode.Tag is ExchangeVssItem)
			{
				backupable = (objTreeNode.Tag as ExchangeVssItem).IsBackupable;
			}

			int imgIndex = -1;
			switch (eCheckBoxState)
			{
				case CheckBoxStates.CheckedStateMixChild:
					if (backupable)
					{
						if (objCShItem != null)
							objCShItem.CheckBoxState = CheckBoxStates.CheckedStateMixChild;
						imgIndex = (int)TreeViewChecks.ExpCheckChild;
					}
					else
					{
						if (objCShItem != null)
							objCShItem.CheckBoxState = CheckBoxStates.NinteractivePartiallyChild;
						imgIndex = (int)TreeViewChecks.CanNotBackup_PartiallyFull;
					}
					break;
				case CheckBoxStates.Checked:
					if (backupable)
					{
						if (objCShItem != null)
							objCShItem.CheckBoxState = CheckBoxStates.Checked;
						imgIndex = (int)TreeViewChecks.ExpBackup;
					}
					else
					{
						if (objCShItem != null)
							objCShItem.CheckBoxState = CheckBoxStates.NoninteractivePartiallyChecked;
						imgIndex = (int)TreeViewChecks.CanNotBackup_PartiallyChecked;
					}
					break;
				case CheckBoxStates.CheckboxCheckeState:
					if (backupable)
					{
						if (objCShItem != null)
							objCShItem.CheckBoxState = CheckBoxStates.CheckboxCheckeState;
						imgIndex = (int)TreeViewChecks.ExpCheckAll;
					}
					else
					{
						if (objCShItem != null)
							objCShItem.CheckBoxState = CheckBoxStates.NinteractivePartiallyChild;
						imgIndex = (int)TreeViewChecks.CanNotBackup_PartiallyFull;
					}
					break;
				case CheckBoxStates.NoninteractivePartiallyChecked:
					if (objCShItem != null)
						objCShItem.CheckBoxState = CheckBoxStates.NoninteractivePartiallyChecked;
					imgIndex = (int)TreeViewChecks.CanNotBackup_PartiallyChecked;
					break;
				case CheckBoxStates.NinteractivePartiallyChild:
					if (objCShItem != null)
						objCShItem.CheckBoxState = CheckBoxStates.NinteractivePartiallyChild;
					imgIndex = (int)TreeViewChecks.CanNotBackup_PartiallyFull;
					break;
				case CheckBoxStates.Indeterminate:
					if (objCShItem != null)
						objCShItem.CheckBoxState = CheckBoxStates.Indeterminate;
					imgIndex = (int)TreeViewChecks.ExpIndeterminate;
					break;
				case CheckBoxStates.CheckedHardLink:
					if (objCShItem != null)
						objCShItem.CheckBoxState = CheckBoxStates.CheckedHardLink;
					imgIndex = (int)TreeViewChecks.ExpHardLink;
					break;
			}
			SetTVIItem(objTreeNode, imgIndex);
		}

		//===========================================================================
		private void SetTVIItem(TreeNode treeNode, int imageIndex)
		{
			TVItem tvi = new TVItem();
			// A node that has not been added to a tree view has no native item yet, so it is
			// skipped and only the stored state changes.
			if (treeNode.TreeView != null)
			{
				// The state image index goes in bits 12 to 15 of the item state, so the index
				// shifts left by 12 and the mask limits the write to those four bits. An index of
				// 3 becomes 0x3000. Indexes above 15 do not fit.
				tvi.mask = 0x18;          // TVIF_STATE | TVIF_HANDLE
				tvi.hItem = treeNode.Handle;
				tvi.stateMask = 0xF000;   // TVIS_STATEIMAGEMASK
				tvi.state = imageIndex << 12;
				ShellDll.SendMessage(folderView.Handle, 0x110D, 0, ref tvi);   // TVM_SETITEMA
			}
		}

		//===========================================================================
		// set a Exchange node TreeNode and All its Child Recursively to a certain State
		//===========================================================================
		private void SetExchangeNodeState(TreeNode node, CheckBoxStates eCheckBoxState, bool forceUpdate, bool recursively, bool updateParent)
		{
			CheckBoxStates iState = CheckBoxStates.Unchecked;

			if (eCheckBoxState != CheckBoxStates.Indeterminate)
			{
				iState = eCheckBoxState;
			}
			else
			{
				if (((PluginBackupItem)node.Tag).IsBackupable)
				{
					string fullPath = ((PluginBackupItem)node.Tag).FullPath;
					if (IsExchangeResourceScheduled(fullPath))
					{
						iState = CheckBoxStates.Checked;
					}
					else if (IsExchangeResourceChildScheduled(fullPath))
					{
						iState = CheckBoxStates.ChildChecked;
					}
				}
			}

			// The visible image is set first, then the plugin item stores the same state so parent
			// rollups can read it without going back to the schedule.
			SetTreeNodeState(node, iState, forceUpdate);
			((PluginBackupItem)node.Tag).CheckBoxState = iState;

			if (recursively)
			{
				foreach (TreeNode child in node.Nodes)
				{
					// Children under a checked or fully scheduled node inherit that state.
					// Otherwise each child's state is worked out again when it is indeterminate or
					// when forceUpdate is set.
					if (iState == CheckBoxStates.CheckboxCheckeState || iState == CheckBoxStates.Checked)
					{
						SetExchangeNodeState(child, iState, forceUpdate, true, false);
					}
					else
					{
						CheckBoxStates state = ((PluginBackupItem)(child.Tag)).CheckBoxState;
						if (state == CheckBoxStates.Indeterminate || forceUpdate)
						{
							string fullPath = ((PluginBackupItem)(child.Tag)).FullPath;
							if (IsExchangeResourceScheduled(fullPath))
							{
								state = CheckBoxStates.Checked;
							}
							else if (IsExchangeResourceChildScheduled(fullPath))
							{
								state = CheckBoxStates.ChildChecked;
							}
							else
							{
								state = CheckBoxStates.Unchecked;
							}
							((PluginBackupItem)(child.Tag)).CheckBoxState = state;
						}
						SetExchangeNodeState(child, state, forceUpdate, true, false);
					}
					// The list view mirrors the selected node, so it is redrawn when a child it
					// shows has changed.
					if (folderView.SelectedNode == child)
					{
						this.DisplayExchangeItems();
					}
				}
			}
			if (updateParent)
			{
				// relaculate its parent
				this.SetExchangeParentTreeNodeStateRecursively(node.Parent);
			}
		}

		//===========================================================================
		// set a Exchange node TreeNode and All its Parent Recursively to a certain State
		//===========================================================================
		private void SetExchangeParentTreeNodeStateRecursively(TreeNode objParentTreeNode)
		{
			if (objParentTreeNode == null) return;

			PluginBackupItem plugin = (PluginBackupItem)(objParentTreeNode.Tag);
			bool allResourceIsScheduled = true;
			bool allResourceIsUnScheduled = true;
			if (plugin == null) return;

			TreeNodeCollection childNodes = null;
			if (objParentTreeNode.Tag.GetType().Equals(typeof(ExchStorageGroup)))
			{
				ExchStorageGroup storageGroup = (ExchStorageGroup)objParentTreeNode.Tag;
				childNodes = storageGroup.ChildNodes;
			}
			else
			{
				childNodes = objParentTreeNode.Nodes;
			}

			// A parent is fully scheduled only if every child is Checked, and
			// unscheduled only if every child is Unchecked. The loop ends early once neither can
			// hold. A parent with no children counts as fully scheduled.
			int count = childNodes.Count;
			for (int i = 0; i < count; i++)
			{
				CheckBoxStates state = ((PluginBackupItem)(childNodes[i].Tag)).CheckBoxState;
				allResourceIsScheduled = allResourceIsScheduled && (state == CheckBoxStates.Checked);
				allResourceIsUnScheduled = allResourceIsUnScheduled && (state == CheckBoxStates.Unchecked);
				if (!allResourceIsScheduled && !allResourceIsUnScheduled)
				{
					break;
				}
			}
			if (allResourceIsScheduled)
			{
				// updateParent is true, so this call already walks up to the grandparent. The
				// explicit call below walks the same chain a second time.
				SetExchangeNodeState(objParentTreeNode, CheckBoxStates.Checked, false, false, true);
			}
			else if (allResourceIsUnScheduled)
			{
				SetExchangeNodeState(objParentTreeNode, CheckBoxStates.Unchecked, false, false, true);
			}
			else
			{
				SetExchangeNodeState(objParentTreeNode, CheckBoxStates.ChildChecked, false, false, true);
			}

			if (objParentTreeNode.Parent != null)
			{
				this.SetExchangeParentTreeNodeStateRecursively(objParentTreeNode.Parent);
			}

			// if the list view items belong to the plugins, refresh it by selecting the folder node
			PluginBackupItem selectedItem = null;
			// The selected node or its tag can be null or of another type. In that case the list
			// refresh is skipped.
			try
			{
				selectedItem = (PluginBackupItem)(this.folderView.SelectedNode.Tag);
			}
			catch { }
			if (selectedItem != null && selectedItem.FullPath == plugin.FullPath)
				this.DisplayExchangeItems();
		}

		//===========================================================================
		private void SetSQLNodeState(TreeNode node, CheckBoxStates eCheckBoxState, bool forceUpdate)
		{
			CheckBoxStates iState = CheckBoxStates.Unchecked;

			if (eCheckBoxState != CheckBoxStates.Indeterminate)
			{
				iState = eCheckBoxState;
			}
			else
			{
				if (((PluginBackupItem)node.Tag).IsBackupable)
				{
					string fullPath = ((PluginBackupItem)node.Tag).FullPath;
					if (IsSQLResourceScheduled(fullPath))
					{
						iState = CheckBoxStates.Checked;
					}
					else if (IsSQLResourceChildScheduled(fullPath))
					{
						iState = CheckBoxStates.ChildChecked;
					}
				}
			}

			SetTreeNodeState(node, iState, forceUpdate);
			((PluginBackupItem)node.Tag).CheckBoxState = iState;
		}

		//===========================================================================
		private void SetSystemStateNodeState(TreeNode node, CheckBoxStates eCheckBoxState, bool forceUpdate)
		{
			CheckBoxStates iState = CheckBoxStates.Unchecked;

			if (eCheckBoxState != CheckBoxStates.Indeterminate)
			{
				iState = eCheckBoxState;
			}
			else
			{
				// System state has no partial state, so an item is either fully scheduled or left
				// Unchecked.
				if (((PluginBackupItem)node.Tag).IsBackupable)
				{
					string fullPath = ((PluginBackupItem)node.Tag).FullPath;
					if (IsSystemStateResourceScheduled(fullPath))
					{
						iState = CheckBoxStates.Checked;
					}
				}
			}

			SetTreeNodeState(node, iState, forceUpdate);
			((PluginBackupItem)node.Tag).CheckBoxState = iState;
		}

		//===========================================================================
		private void _SetMAPINodeState(TreeNode node, CheckBoxStates state)
		{
			_SetMAPINodeState(node, state, true, true, true);
		}

		//===========================================================================
		private void _SetMAPINodeState(TreeNode node, CheckBoxStates state, bool includeParent, bool includeChildren)
		{
			_SetMAPINodeState(node, state, includeParent, includeChildren, true);
		}
		#endregion Set Check box state
		#endregion Private and protected methods

	}
	#endregion Class DalnoVanExplorer
}
