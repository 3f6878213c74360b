/*
 * Builds the backup-selection explorer: a folder tree (folderView) and a detail list (filesView)
 * showing the children of the selected tree node. StartUpDirectoryChanged rebuilds the tree from
 * the shell start-up folder, then adds a root for each enabled plugin: Exchange or Exchange VSS,
 * SQL Server, system state and MAPI. The Display* methods and _FillListView choose columns through
 * UpdateListView or _BuildListViewHeaders, then add one row per child. Each row's check-box state
 * comes from the parent's state or from the scheduled resources, and is written back to the item's
 * CheckBoxState, where later refreshes read it. State images map 1 to unchecked, 2 to checked, 3
 * to partial, 4 to unchecked-disabled and 5 to checked-disabled. DisplayItemChilds and DoLoadLv
 * share the itemIconsLoaded event, so the list is not cleared while icons are still being
 * assigned.
 */
using System;
using System.IO;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.VisualBasic.CompilerServices;
using DalnoVan.Diagnostics;
using DalnoVan.Plugins.Common;
using DalnoVan.Plugins.MAPI;
using DalnoVan.Plugins.SQLServer;
using DalnoVan.Plugins.ExchangeVss;
using DalnoVan.Common;
using DalnoVan.Forms;
using DalnoVan.Resources;
using DalnoVan.Utils;
using DalnoVan.Utils.Common;
using DalnoVan.Utils.System;
using DalnoVan.WebService;
using DalnoVan.Known.Objects;
using System.Collections.Generic;
using DalnoVan.Plugins.ExchangeServer;

namespace DalnoVan.Explorer
{
	public partial class DalnoVanExplorer : UserControl
	{
		/// <summary>
		/// Rebuilds the entire tree. It does nothing until the control sits on a form.
		/// updateCursors stays false until the last step.
		/// </summary>
		private void StartUpDirectoryChanged()
		{
			if (ParentForm == null)
			{
				return;
			}
			updateCursors = false;
			
			// Cached here and passed to every later GetDirectories and GetItems call in these
			// methods, so the home-profile filtering matches the tree that was built.
			isHomeProfile = settings.UserProfile == DalnoVan.WebService.BAService.UserProfileTypes.Home;
			
			folderView.BeginUpdate();
			ClearTree();
			// The numeric start-up directory is converted with Val and cast to a shell
			// special-folder identifier; the resulting item becomes the tree's Root.
			CShItem cItem = CShItem.GetCShItem((ShellDll.CSIDL) Microsoft.VisualBasic.Conversion.Val(m_StartUpDirectory), isHomeProfile);
			Root = new TreeNode(cItem.DisplayName);
			Root.ImageIndex = SystemImageListManager.Instance.GetIconIndex(ref cItem, false, false, false);
			Root.SelectedImageIndex = Root.ImageIndex;
			Root.Tag = cItem;
			// Only directories that HideThisFolder does not reject become children of Root.
			ArrayList items = cItem.GetDirectories(m_forceResourcesRefresh, isHomeProfile);
			ArrayList newItems = new ArrayList();
			foreach (CShItem item in items)
			{
				if (!HideThisFolder(item))
				{
					newItems.Add(item);
				}
			}
			BuildTree(newItems, Root);
			
			// Special folders are added only when the start-up directory is CSIDL value 0, the
			// desktop.
			if (m_StartUpDirectory == 0) AddSpecialFolders(Root);
			
			folderView.Nodes.Add(Root);
			Root.Expand();
			SetTreeNodeState(Root, CheckBoxStates.None, true, m_forceResourcesRefresh);

			
			if (!isHomeProfile && settings.ActivateExchange)
			{
				// && binds tighter than ||, so this branch runs for Exchange 2000 on any OS, or
				// for Exchange 2003 only on Windows 2003. Every other case falls through to the
				// VSS backend when it exists.
				if (ExchangeServerBackend.InstalledExchangeVersion == ExchangeVersion.Exchange2000 || ExchangeServerBackend.InstalledExchangeVersion == ExchangeVersion.Exchange2003 && Win32.GetOSVersion() == OSVersion.Windows2003)
				{
					ExchangeServerBackend exchServBackend = PluginConstants.ExchServBackend;
					TreeNode exchRoot = exchServBackend.GetBackupItems();
					if (exchRoot != null)
					{
						folderView.Nodes.Add(exchRoot);
						SetExchangeImages(exchRoot);
						ExchangeRoot = exchRoot;
						ExchangeRoot.Expand();
						// The Exchange root is always disabled: CheckedDisabled if any store
						// resource is configured, UncheckedDisabled if m_ExchangeStoreResources is
						// empty.
						SetExchangeNodeState(ExchangeRoot, m_ExchangeStoreResources.Count == 0 ? CheckBoxStates.UncheckedDisabled : CheckBoxStates.CheckedDisabled, m_forceResourcesRefresh, true, false);
					}
				}
				else if (PluginConstants.ExchangeVssBackend != null)
				{
					ExchangeVssItem exchVssRoot = PluginConstants.ExchangeVssBackend.GetRoot();
					if (exchVssRoot != null)
					{
						TreeNode treeNode = new TreeNode(exchVssRoot.Text)
						{
							Tag = exchVssRoot
						};
						folderView.Nodes.Add(treeNode);
						// The empty child makes the VSS root show as expandable; no real children
						// are added to it here.
						TreeNode treeChildDummy = new TreeNode();
						treeNode.Nodes.Add(treeChildDummy);
						treeNode.ImageIndex = PluginConstants.ExchImgIndexes[0];
						// With VSS stores configured the root shows partial (image 3), otherwise
						// unchecked-disabled (image 4).
						if (ExchangeVssStores.Count > 0)
						{
							treeNode.StateImageIndex = 3;
							SetTreeNodeState(treeNode, CheckBoxStates.Partial, false);
						}
						else
						{
							treeNode.StateImageIndex = 4;
							SetTreeNodeState(treeNode, CheckBoxStates.UncheckedDisabled, false);
						}
						ExchangeVssRoot = treeNode;
					}
				}
			}
			
			if (!isHomeProfile)
			{
				Dictionary<string,SqlServerPlugin>.ValueCollection sqlServerPlugins = PluginConstants.SqlServerPluginList.Values;
				
				foreach (SqlServerPlugin sqlServPlugin in sqlServerPlugins)
				{
					if (sqlServPlugin.SqlServerConfig.Active == true)
					{
						SQLServerBackend sqlServerBackend = sqlServPlugin.SqlServerBackend;
						TreeNode sqlServerRoot = sqlServerBackend.GetBackupItems();
						if (sqlServerRoot != null)
						{
							folderView.Nodes.Add(sqlServerRoot);
							SetSQLImages(sqlServerRoot);
							// Roots are keyed by their node text. DisplaySQLItems uses the same
							// key to find a server's root again.
							SqlServerRootList.Add(sqlServerRoot.Text, sqlServerRoot);
							SqlServerRootList[sqlServerRoot.Text].Expand();
							SetSQLNodeState(SqlServerRootList[sqlServerRoot.Text], CheckBoxStates.None, m_forceResourcesRefresh);
						}
					}
				}
			}

			
			TreeNode systemStateRoot = null;
			
			OSVersion osversion = Win32.GetOSVersion();
			// On Windows 2008 and 2008 R2 the system-state backend is not queried. systemStateRoot
			// stays null, so the block below is skipped.
			if (osversion != OSVersion.Windows2008R2 && osversion != OSVersion.Windows2008)
			{
				systemStateRoot = PluginConstants.SystemStateBackend.GetBackupItems();
			}

			if (systemStateRoot != null)
			{
				folderView.Nodes.Add(systemStateRoot);
				SetSystemStateImage(systemStateRoot);
				SystemStateRoot = systemStateRoot;
				SetSystemStateNodeState(SystemStateRoot, CheckBoxStates.None, m_forceResourcesRefresh);
			}
			
			if (!isHomeProfile && settings.ActivateMAPI)
			{
				TreeNode mapiRoot = PluginConstants.MapiBackend.GetBackupItems();
				// The MAPI root is added even when loading it failed. The error is only logged,
				// and only if a listener is attached to OnLogEvent.
				Exception ex = ((MAPIRootNode) mapiRoot.Tag).Error;
				if (ex != null && OnLogEvent != null)
				{
					OnLogEvent.Invoke("GetBackupItems for MS Exchange folder level failed", ex, LogAction.ServerResourcesLoading, LogType.MSExchangeWarn, LogStep.EachResourcesLoading, LogResult.Failed);
				}
				folderView.Nodes.Add(mapiRoot);
				_SetMAPIImages(mapiRoot);
				MapiRoot = mapiRoot;
				MapiRoot.Expand();
				_SetMAPINodeState(MapiRoot, CheckBoxStates.Unchecked, false, true, false);
				_MapMAPIResourcesToNodes();
			}
			
			// The forced resource refresh applies to this one rebuild; later rebuilds use cached
			// resources until the flag is set again.
			m_forceResourcesRefresh = false;
			folderView.SelectedNode = Root;
			folderView.EndUpdate();
			updateCursors = true;
		}
		
		/// <summary>
		/// Replaces each row's image with its system icon, skipping rows whose shell item has no
		/// Parent. It then sets itemIconsLoaded, which releases the next DisplayItemChilds waiting
		/// on it.
		/// </summary>
		private void DoLoadLv()
		{
			for (int i = 0; i < filesView.Items.Count; i++)
			{
				ListViewItem lvItem = filesView.Items[i];
				if (lvItem != null)
				{
					CShItem item = (CShItem) lvItem.Tag;
					if (item != null && item.Parent != null)
					{
						lvItem.ImageIndex = SystemImageListManager.Instance.GetIconIndex(ref item, false, false, false);
					}
				}
			}
			itemIconsLoaded.Set();
		}
		
		/// <summary>
		/// Returns only Checked, Partial or Unchecked. A file-system item is Checked if its own
		/// path is scheduled, and Partial if something beneath it is. A virtual item is never
		/// Checked. It is Partial if any file-system subfolder, or any file-system grandchild under
		/// a non-file-system subfolder, has scheduled children. For example, a virtual folder
		/// containing a virtual folder containing a drive with a scheduled subfolder yields
		/// Partial.
		/// </summary>
		private CheckBoxStates GetCheckBoxState(CShItem cItem)
		{
			CheckBoxStates checkBoxState = CheckBoxStates.Unchecked;
			string path = cItem.Path;
			// Paths beginning with ':' are never looked up as scheduled resources, so such items
			// cannot become Checked here.
			if (cItem.IsFileSystem && !path.StartsWith(":") && IsResourceScheduled(path))
			{
				checkBoxState = CheckBoxStates.Checked;
			}
			if (checkBoxState == CheckBoxStates.Unchecked)
			{
				if (cItem.IsFileSystem)
				{
					if (IsResourceChildScheduled(path))
					{
						checkBoxState = CheckBoxStates.Partial;
					}
				}
				else
				{
					foreach (CShItem item in cItem.GetDirectories(false, isHomeProfile))
					{
						if (item.IsFileSystem)
						{
							if (IsResourceChildScheduled(item.Path))
							{
								checkBoxState = CheckBoxStates.Partial;
								break;
							}
						}
						else
						{
							// Subfolders under the network place, and those HideThisItem rejects,
							// are not searched for scheduled grandchildren.
							if (!item.clsPidl.StartsWith(networkPlace.clsPidl) && !HideThisItem(item))
							{
								foreach (CShItem subItem in item.GetDirectories(false, isHomeProfile))
								{
									if (subItem.IsFileSystem && IsResourceChildScheduled(subItem.Path))
									{
										checkBoxState = CheckBoxStates.Partial;
										// This break leaves only the inner loop. The outer loop
										// keeps scanning, but the result stays Partial.
										break;
									}
								}
							}
						}
					}
				}
			}
			return checkBoxState;
		}
		
		/// <summary>
		/// A Checked or Unchecked tree state is passed straight to the row; any other parent state
		/// is recomputed per item through GetCheckBoxState. Items that are not processible turn
		/// disabled. For example, parent Partial with a scheduled child gives image 3 if
		/// processible, or image 5 with CheckedDisabled if not.
		/// </summary>
		private void SetListViewItemState(CheckBoxStates treeItemState, ListViewItem listItem)
		{
			CShItem cItem = (CShItem) listItem.Tag;
			CheckBoxStates checkBoxState;
			if (!(treeItemState == CheckBoxStates.Checked | treeItemState == CheckBoxStates.Unchecked))
			{
				checkBoxState = GetCheckBoxState(cItem);
			}
			else
			{
				checkBoxState = treeItemState;
			}
			bool resourceProcessible = IsResourceProcessible(cItem);
			int imageIndex = 0;
			if (checkBoxState != CheckBoxStates.Unchecked)
			{
				if (checkBoxState != CheckBoxStates.Checked)
				{
					if (checkBoxState == CheckBoxStates.Partial)
					{
						if (resourceProcessible)
						{
							imageIndex = 3;
						}
						else
						{
							imageIndex = 5;
							checkBoxState = CheckBoxStates.CheckedDisabled;
						}
					}
				}
				else
				{
					if (resourceProcessible)
					{
						imageIndex = 2;
					}
					else
					{
						imageIndex = 5;
						checkBoxState = CheckBoxStates.CheckedDisabled;
					}
				}
			}
			else
			{
				if (resourceProcessible)
				{
					imageIndex = 1;
				}
				else
				{
					imageIndex = 4;
					checkBoxState = CheckBoxStates.UncheckedDisabled;
				}
			}
			// Written back so that this item's state is the parent state for its own children when
			// it is later selected.
			cItem.CheckBoxState = checkBoxState;
			listItem.StateImageIndex = imageIndex;
		}
		
		/// <summary>
		/// Re-applies the selected tree node's current state to every row already listed, for
		/// example after its check box changes.
		/// </summary>
		private void UpdateChildItemsState()
		{
			if (folderView.SelectedNode == null)
			{
				return;
			}
			filesView.BeginUpdate();
			try
			{
				int count = filesView.Items.Count;
				CheckBoxStates state = ((CShItem) folderView.SelectedNode.Tag).CheckBoxState;
				for (int i = 0; i < count; i++)
				{
					SetListViewItemState(state, filesView.Items[i]);
				}
			}
			finally
			{
				filesView.EndUpdate();
			}
		}
		
		/// <summary>
		/// Shows files first, then folders, filtered and sorted. Details view uses the user's sort
		/// column and direction; other views always sort by name ascending. Every row is then
		/// filtered again through HideThisItem before it is added.
		/// </summary>
		private void DisplayItemChilds(CShItem item)
		{
			UpdateListView(ListViews.Explorer);
			if (item == null)
			{
				return;
			}
			filesView.BeginUpdate();
			try
			{
				ArrayList items = new ArrayList();
				foreach (CShItem file in item.GetItems(false, isHomeProfile))
				{
					if (!HideThisItem(file))
					{
						items.Add(file);
					}
				}
				foreach (CShItem subItem in item.GetDirectories(false, isHomeProfile))
				{
					if (!HideThisFolder(subItem))
					{
						items.Add(subItem);
					}
				}
				if (filesView.View == View.Details)
				{
					items.Sort(new ItemSorter(sortCriteria, sortDirection));
				}
				else
				{
					items.Sort(new ItemSorter(ItemSorter.SortCriteria.Name, ItemSorter.SortDirection.Ascending));
				}
				// Blocks until the previous DoLoadLv has signalled itemIconsLoaded, so the list is
				// not cleared while icons are still being assigned to its items. DoLoadLv at the
				// end of this method sets it again for the next call.
				itemIconsLoaded.WaitOne();
				filesView.Items.Clear();
				foreach (CShItem cItem in items)
				{
					if (!HideThisItem(cItem))
					{
						ListViewItem lvItem = new ListViewItem(cItem.DisplayName);
						if (cItem.IsFolder)
						{
							lvItem.SubItems.Add("");
						}
						else
						{
							// Sizes above 1024 bytes are shown in KB: 1,536,000 gives "1,500 KB"
							// and 1025 gives "1 KB", while exactly 1024 stays "1024 Bytes".
							if (cItem.Length > 1024)
							{
								lvItem.SubItems.Add(Microsoft.VisualBasic.Strings.Format(cItem.Length / 1024, "#,### KB"));
							}
							else
							{
								lvItem.SubItems.Add(Microsoft.VisualBasic.Strings.Format(cItem.Length, "##0 Bytes"));
							}
						}
						lvItem.SubItems.Add(cItem.TypeName);
						// Disks get empty creation and modification columns.
						if (cItem.IsDisk)
						{
							lvItem.SubItems.Add("");
						}
						else
						{
							lvItem.SubItems.Add(cItem.CreationTime.ToString());
						}
						if (cItem.IsDisk)
						{
							lvItem.SubItems.Add("");
						}
						else
						{
							lvItem.SubItems.Add(cItem.LastWriteTime.ToString());
						}
						lvItem.Tag = cItem;
						// The parent's state (item) is passed, not the row's own, so rows inherit
						// or recompute as SetListViewItemState decides.
						SetListViewItemState(item.CheckBoxState, lvItem);
						filesView.Items.Add(lvItem);
					}
				}
				// Icons are assigned after all rows exist, which also sets itemIconsLoaded for the
				// next call.
				DoLoadLv();
			}
			finally
			{
				filesView.EndUpdate();
			}
		}
		
		/// <summary>
		/// The row's Tag is the tree node, not the backup item. If the node's Tag is not a
		/// PluginBackupItem, item is null and the row shows unchecked-disabled.
		/// </summary>
		private void AddExchangeListViewItem(TreeNode node, CheckBoxStates parentState)
		{
			ListViewItem lvItem = new ListViewItem(node.Text);
			lvItem.ImageIndex = node.ImageIndex;
			lvItem.Tag = node;
			filesView.Items.Add(lvItem);
			if (node != null)
			{
				PluginBackupItem item = node.Tag as PluginBackupItem;
				SetExchangeLvItemState(lvItem, item, parentState);
			}
		}

		/// <summary>
		/// The state comes only from the schedule, looked up by the item's full path. A VSS item
		/// without FullPath uses its metadata's LogicalPath + "\" + Name, so item must be an
		/// ExchangeVssItem in that case. A non-backupable item shows image 5 or 4, but keeps the
		/// state that was looked up rather than a disabled one.
		/// </summary>
		private void SetVssExchangeLvItemState(ListViewItem lvItem, PluginBackupItem item)
		{
			CheckBoxStates state;
			if(item != null)
			{
				string resourceFullPath = item.FullPath;
				if(item.FullPath == null)
				{
					ExchangeVssItem eItem = (ExchangeVssItem)item;
					resourceFullPath = eItem.Metadata.LogicalPath + "\\" + eItem.Metadata.Name;
				}
				
				state = GetExchangeCheckBoxState(resourceFullPath);

				if(item.IsBackupable)
				{
					switch(state)
					{
						case CheckBoxStates.Checked:
							lvItem.StateImageIndex = 2;
							break;
						case CheckBoxStates.Partial:
							lvItem.StateImageIndex = 3;
							break;
						default:
							lvItem.StateImageIndex = 1;
							break;
					}
				}
				else
				{
					if(state == CheckBoxStates.Checked || state == CheckBoxStates.Partial)
					{
						lvItem.StateImageIndex = 5;
					}
					else
					{
						lvItem.StateImageIndex = 4;
					}
				}
			}
			else
			{
				state = CheckBoxStates.Unchecked;
				lvItem.StateImageIndex = 4;
			}
			
			if (item != null)
			{
				item.CheckBoxState = state;
			}
		}
		
		/// <summary>
		/// Items that are null or not backupable always end as Unchecked with image 4.
		/// </summary>
		private void SetExchangeLvItemState(ListViewItem lvItem, PluginBackupItem item, CheckBoxStates parentState)
		{
			
			CheckBoxStates state = CheckBoxStates.Unchecked;
			
			if (item != null)
			{
				if (item.IsBackupable)
				{
					// A fully Checked or Unchecked parent passes its state straight down.
					// Otherwise the item's state comes from the schedule: Checked if the item
					// itself is scheduled, ChildChecked if something beneath it is.
					if (parentState == CheckBoxStates.Checked || parentState == CheckBoxStates.Unchecked)
					{
						state = parentState;
					}
					else
					{
						if (IsExchangeResourceScheduled(item.FullPath))
						{
							state = CheckBoxStates.Checked;
						}
						else
						{
							if (IsExchangeResourceChildScheduled(item.FullPath))
							{
								state = CheckBoxStates.ChildChecked;
							}
						}
					}
					switch (state)
					{
						case CheckBoxStates.Checked:
							lvItem.StateImageIndex = 2;
							break;
						case CheckBoxStates.Unchecked:
							lvItem.StateImageIndex = 1;
							break;
						case CheckBoxStates.ChildChecked:
							lvItem.StateImageIndex = 3;
							break;
						default:
							lvItem.StateImageIndex = -1;
							break;
					}
					item.CheckBoxState = state;
					return;
				}
			}
			
			state = CheckBoxStates.Unchecked;
			lvItem.StateImageIndex = 4;
			if (item != null)
			{
				item.CheckBoxState = state;
			}
		}
		
		/// <summary>
		/// Builds a row array two longer than props, leaving slots 0 and 1 for the caller's name
		/// and type. props fill from slot 2 on, and a null prop leaves an empty cell, keeping later
		/// values under their columns. Example: (size, null, 5) gives [null, null, size, null,
		/// "5"].
		/// </summary>
		private string[] _MakeListViewItemStringArray(params object[] props)
		{
			int sub = 2;
			string[] subItems = new string[2 + props.Length];
			for (int i = 0; i < props.Length; i++)
			{
				object prop = props[i];
				if (prop != null)
				{
					subItems[sub] = prop.ToString();
				}
				sub++;
			}
			return subItems;
		}
		
		/// <summary>
		/// Adds one row for a MAPI child node. The values must line up with the columns
		/// _BuildListViewHeaders made for the parent's type. For instance, under a server, a
		/// mounted mailbox store's count lands in the mailboxes column after two empty cells.
		/// Unmounted stores and non-backupable mailboxes show only name and type. The root type and
		/// unknown types throw.
		/// </summary>
		private void _AddMAPIListViewItem(TreeNode node, CheckBoxStates state)
		{
			string[] subItems;
			MAPIBaseNode mailBaseItem = (MAPIBaseNode)node.Tag;
			switch(mailBaseItem.Type)
			{
				case PluginBackupItemType.MAPIRootNode:
					throw new Exception(string.Format("Unexpected MAPIBaseNode.Type: {0}", mailBaseItem.Type));

				case PluginBackupItemType.MAPIServerNode:
					MAPIServerNode serverNode = (MAPIServerNode)mailBaseItem;
					subItems = this._MakeListViewItemStringArray(new object[]
					{
						serverNode.StoresCount
					});
					break;

				case PluginBackupItemType.MAPIMailboxStoreNode:
				{
					MAPIMailboxStoreNode pstNode = (MAPIMailboxStoreNode)mailBaseItem;
					if(pstNode.IsMounted)
					{
						subItems = this._MakeListViewItemStringArray(new object[]
						{
							null,
							null,
							pstNode.MailboxesCount
						});
					}
					else
					{
						subItems = this._MakeListViewItemStringArray(new object[]
						{
						});
					}
					break;
				}
				
				case PluginBackupItemType.MAPIMailboxNode:
					MAPIMailboxNode mailboxNode = (MAPIMailboxNode)mailBaseItem;
					if(mailboxNode.IsBackupable)
					{
						subItems = this._MakeListViewItemStringArray(new object[]
						{
							mailboxNode.FormattedSize,
							mailboxNode.TotalItemsCount,
							mailboxNode.FoldersCount,
							mailboxNode.MessagesCount
						});
					}
					else
					{
						subItems = this._MakeListViewItemStringArray(new object[]
						{
						});
					}
					break;
				
				case PluginBackupItemType.MAPIPublicFolderStoreNode:
					MAPIPublicFolderStoreNode pfNode = (MAPIPublicFolderStoreNode)mailBaseItem;
					if(pfNode.IsMounted)
					{
						subItems = this._MakeListViewItemStringArray(new object[]
						{
							pfNode.FormattedSize,
							pfNode.TotalItemsCount,
							null,
							pfNode.PublicFoldersCount,
							pfNode.MessagesCount
						});
					}
					else
					{
						subItems = this._MakeListViewItemStringArray(new object[]
						{
						});
					}
					break;

				case PluginBackupItemType.MAPIPublicFolderNode:
					MAPIPublicFolderNode publicFolderNode = (MAPIPublicFolderNode)mailBaseItem;
					subItems = this._MakeListViewItemStringArray(new object[]
					{
						publicFolderNode.FormattedSize,
						publicFolderNode.TotalItemsCount,
						publicFolderNode.SubfoldersCount,
						publicFolderNode.MessagesCount
					});
					break;

				case PluginBackupItemType.MAPIFolderNode:
					MAPIFolderNode folderNode = (MAPIFolderNode)mailBaseItem;
					subItems = this._MakeListViewItemStringArray(new object[]
					{
						folderNode.FormattedSize,
						folderNode.TotalItemsCount,
						folderNode.SubfoldersCount,
						folderNode.MessagesCount
					});
					break;

				case PluginBackupItemType.MAPIMessageNode:
				{
					MAPIMessageNode messageNode = (MAPIMessageNode)mailBaseItem;
					subItems = this._MakeListViewItemStringArray(new object[]
					{
						messageNode.FormattedSize,
						null,
						null,
						null,
						messageNode.AttachmentsCount
					});
					break;
				}

				case PluginBackupItemType.MAPIAttachmentNode:
					MAPIAttachmentNode attachmentNode = (MAPIAttachmentNode)mailBaseItem;
					subItems = this._MakeListViewItemStringArray(new object[]
					{
						attachmentNode.FormattedSize
					});
					break;

				default:
					throw new Exception(string.Format("Unhandled MAPIBaseNode.Type: {0}", mailBaseItem.Type));
			}
			subItems[0] = node.Text;
			subItems[1] = mailBaseItem.DisplayType;
			ListViewItem lvItem = new ListViewItem(subItems);
			// Without this, the ForeColor set on the name cell below would be ignored in favour of
			// the row's style.
			lvItem.UseItemStyleForSubItems = false;
			lvItem.ImageIndex = node.ImageIndex;
			lvItem.Tag = node;
			this.filesView.Items.Add(lvItem);
			lvItem.SubItems[0].ForeColor = node.ForeColor;
			this._SetMAPIListViewItemState(lvItem, state);
			// The state is stored on the node's item, where _FillListView reads it back the next
			// time this node is listed as a child.
			mailBaseItem.CheckBoxState = state;
		}
		
		/// <summary>
		/// Does nothing when the requested view is already shown. Otherwise it clears rows, any
		/// sorter and every column except the first, which is always kept as the name column. The
		/// Exchange view adds no further columns.
		/// </summary>
		private void UpdateListView(ListViews newView)
		{
			if (currentListView == newView)
			{
				return;
			}
			currentListView = newView;
			// A sorter left by a click on a mailbox column would sort the new view's rows as well.
			filesView.ListViewItemSorter = null;
			filesView.Sorting = SortOrder.None;
			filesView.Items.Clear();
			for (int i = filesView.Columns.Count - 1; i >= 1; i--)
			{
				filesView.Columns.RemoveAt(i);
			}
			switch (newView)
			{
				case ListViews.Explorer:
					filesView.Columns.Add(ColumnHeaderSize);
					filesView.Columns.Add(ColumnHeaderType);
					filesView.Columns.Add(ColumnHeaderCreationDate);
					filesView.Columns.Add(ColumnHeaderModifyDate);
					break;
				case ListViews.SQLServer:
					filesView.Columns.Add(ColumnHeaderSize);
					break;
			}
		}
		
		/// <summary>
		/// For an ExchStorageGroup, matched by exact type, children come from its ChildNodes list.
		/// For any other node they come from the tree node's children, and its Tag must be a
		/// PluginBackupItem.
		/// </summary>
		private void DisplayExchangeItems()
		{
			UpdateListView(ListViews.Exchange);
			filesView.BeginUpdate();
			filesView.Items.Clear();
			try
			{
				Type objectType = folderView.SelectedNode.Tag.GetType();
				if(objectType.Equals(typeof(ExchStorageGroup)))
				{
					ExchStorageGroup storageGroup = (ExchStorageGroup)folderView.SelectedNode.Tag;
					foreach (TreeNode childNode in storageGroup.ChildNodes)
					{
						AddExchangeListViewItem(childNode, storageGroup.CheckBoxState);
					}
				}
				else
				{
					foreach (TreeNode childNode in folderView.SelectedNode.Nodes)
					{
						AddExchangeListViewItem(childNode, ((PluginBackupItem)folderView.SelectedNode.Tag).CheckBoxState);
					}
				}
			}
			finally
			{
				filesView.EndUpdate();
			}
		}
		
		private void _AddHeaderColumn(ColumnHeader column)
		{
			filesView.Columns.Add(column);
		}
		
		/// <summary>
		/// Columns describe the children of the selected node's type. They are rebuilt only when
		/// entering the MAPI view or when the type differs from the previous call; _prevNodeType is
		/// only compared while the MAPI view is current. A selected attachment throws, since
		/// attachments have no children.
		/// </summary>
		private void _BuildListViewHeaders(TreeNode node)
		{
			MAPIBaseNode mailBaseItem = (MAPIBaseNode)node.Tag;
			if (currentListView == ListViews.MAPI)
			{
				if (_prevNodeType == mailBaseItem.Type)
				{
					return;
				}
			}
			else
			{
				currentListView = ListViews.MAPI;
			}
			filesView.FullRowSelect = true;
			filesView.Items.Clear();
			// Remove previously added column headers
			for (int i = filesView.Columns.Count - 1; i >= 1; i--)
			{
				filesView.Columns.RemoveAt(i);
			}
			_AddHeaderColumn(ColumnHeaderType);
			switch (mailBaseItem.Type)
			{
				case PluginBackupItemType.MAPIAttachmentNode:
					throw new Exception(string.Format("Unexpected MAPIBaseNode.Type: {0}", mailBaseItem.Type));
				case PluginBackupItemType.MAPIRootNode:
					_AddHeaderColumn(columnStoresCount);
					break;
				case PluginBackupItemType.MAPIServerNode:
					_AddHeaderColumn(ColumnHeaderSize);
					_AddHeaderColumn(columnItemsTotalCount);
					_AddHeaderColumn(columnMailboxesCount);
					_AddHeaderColumn(columnPublicFoldersCount);
					_AddHeaderColumn(columnMessagesCount);
					break;
				case PluginBackupItemType.MAPIMailboxStoreNode:
					_AddHeaderColumn(ColumnHeaderSize);
					_AddHeaderColumn(columnItemsTotalCount);
					_AddHeaderColumn(columnFoldersCount);
					_AddHeaderColumn(columnMessagesCount);
					break;
				case PluginBackupItemType.MAPIPublicFolderStoreNode:
				case PluginBackupItemType.MAPIMailboxNode:
				case PluginBackupItemType.MAPIPublicFolderNode:
					_AddHeaderColumn(ColumnHeaderSize);
					_AddHeaderColumn(columnItemsTotalCount);
					_AddHeaderColumn(columnSubfoldersCount);
					_AddHeaderColumn(columnMessagesCount);
					break;
				case PluginBackupItemType.MAPIFolderNode:
					_AddHeaderColumn(ColumnHeaderSize);
					_AddHeaderColumn(columnItemsTotalCount);
					_AddHeaderColumn(columnSubfoldersCount);
					_AddHeaderColumn(columnMessagesCount);
					_AddHeaderColumn(columnAttachmentsCount);
					break;
				case PluginBackupItemType.MAPIMessageNode:
					_AddHeaderColumn(ColumnHeaderSize);
					break;
				default:
					throw new Exception(string.Format("Unhandled MAPIBaseNode.Type: {0}", mailBaseItem.Type));
			}
			_prevNodeType = mailBaseItem.Type;
		}
		
		/// <summary>
		/// Builds the MAPI headers, then adds the selected node's children. Attachments under a
		/// message are always disabled: CheckedDisabled when the message is Checked or
		/// PartialDisabled, UncheckedDisabled when it is Unchecked, and any other message state
		/// throws.
		/// </summary>
		private void _FillListView()
		{
			filesView.BeginUpdate();
			try
			{
				TreeNode selectedNode = folderView.SelectedNode;
				_BuildListViewHeaders(selectedNode);
				filesView.Items.Clear();
				CheckBoxStates state;
				if (selectedNode.Tag.GetType() == typeof(MAPIMessageNode))
				{
					MAPIMessageNode msgNode = (MAPIMessageNode)selectedNode.Tag;
					foreach (TreeNode child in msgNode.ChildNodes)
					{
						_SetMAPINodeImage(child);
						switch(msgNode.CheckBoxState)
						{
							case CheckBoxStates.Checked:
							case CheckBoxStates.PartialDisabled:
								state = CheckBoxStates.CheckedDisabled;
								break;
							case CheckBoxStates.Unchecked:
								state = CheckBoxStates.UncheckedDisabled;
								break;
							default:
								throw new Exception(string.Format("Unhandled PluginBackupItem.CheckBoxState: {0}", msgNode.CheckBoxState));
						}
						_AddMAPIListViewItem(child, state);
					}
				}
				else if (selectedNode.Tag.GetType() == typeof(MAPIMailboxNode))
				{
					ArrayList childCollection = ((MAPIMailboxNode)selectedNode.Tag).ChildCollection;
					// Only a list holding exactly one null entry is skipped; an empty list simply
					// adds no rows.
					if (childCollection.Count != 1 || childCollection[0] != null)
					{
						foreach (TreeNode child in childCollection)
						{
							_AddMAPIListViewItem(child, ((MAPIBaseNode)child.Tag).CheckBoxState);
						}
					}
				}
				else
				{
					foreach (TreeNode child in selectedNode.Nodes)
					{
						// Error mailbox nodes always appear as unchecked-disabled, whatever state
						// is stored on them.
						if (child.Tag.GetType() == typeof(MAPIMailboxNode) && ((MAPIMailboxNode)child.Tag).IsErrorNode)
						{
							_AddMAPIListViewItem(child, CheckBoxStates.UncheckedDisabled);
						}
						else
						{
							_AddMAPIListViewItem(child, ((MAPIBaseNode)child.Tag).CheckBoxState);
						}
					}
				}
			}
			finally
			{
				filesView.EndUpdate();
			}
		}
		
		/// <summary>
		/// serverName must be a key added to SqlServerRootList by StartUpDirectoryChanged. Every
		/// database of that server is listed with the server's state as the parent state.
		/// </summary>
		private void DisplaySQLItems(string serverName)
		{
			UpdateListView(ListViews.SQLServer);
			filesView.BeginUpdate();
			filesView.Items.Clear();
			try
			{
				SQLDbServer sqlDbServer = (SQLDbServer)SqlServerRootList[serverName].Tag;
				foreach (SQLServerDatabase database in sqlDbServer.DbServer.Databases)
				{
					AddSQLListViewItem(database, sqlDbServer.CheckBoxState);
				}
			}
			finally
			{
				filesView.EndUpdate();
			}
		}
	}
}
