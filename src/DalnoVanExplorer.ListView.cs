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
	public partial class DalnoVanExplorer : System.Windows.Forms.UserControl
	{
		private void StartUpDirectoryChanged()
		{
			DalnoVan.Plugins.SQLServer.SQLServerBackend sqlServerBackend;
			System.Windows.Forms.TreeNode sqlServerRoot;
			if (ParentForm == null)
			{
				return;
			}
			// Cursor updates are off while the tree is rebuilt and are turned back on at the end.
			updateCursors = false;
			
			isHomeProfile = settings.UserProfile == DalnoVan.WebService.BAService.UserProfileTypes.Home;
			
			folderView.BeginUpdate();
			ClearTree();
			// Val parses the leading number of m_StartUpDirectory as a shell folder id, and 0
			// selects the top shell folder. Special folders are added only in that case.
			CShItem cItem = CShItem.GetCShItem((ShellDll.CSIDL) Microsoft.VisualBasic.Conversion.Val(m_StartUpDirectory), isHomeProfile);
			Root = new System.Windows.Forms.TreeNode(cItem.DisplayName);
			Root.ImageIndex = SystemImageListManager.Instance.GetIconIndex(ref cItem, false, false, false);
			Root.SelectedImageIndex = Root.ImageIndex;
			Root.Tag = cItem;
			System.Collections.ArrayList items = cItem.GetDirectories(m_forceResourcesRefresh, isHomeProfile);
			System.Collections.ArrayList newItems = new System.Collections.ArrayList();
			foreach (CShItem item in items)
			{
				if (!HideThisFolder(item))
				{
					newItems.Add(item);
				}
			}
			BuildTree(newItems, Root);
			
			if (m_StartUpDirectory == 0) AddSpecialFolders(Root);
			
			folderView.Nodes.Add(Root);
			Root.Expand();
			SetTreeNodeState(Root, DalnoVan.Utils.Common.CheckBoxStates.None, true, m_forceResourcesRefresh);

			
			if (!isHomeProfile && settings.ActivateExchange)
			{
				// && binds tighter than ||, so this branch takes Exchange 2000 on any OS but
				// Exchange 2003 only on Windows 2003. Every other case falls through to the VSS
				// backend.
				if (DalnoVan.Plugins.ExchangeServer.ExchangeServerBackend.InstalledExchangeVersion == DalnoVan.Plugins.ExchangeServer.ExchangeVersion.Exchange2000 || DalnoVan.Plugins.ExchangeServer.ExchangeServerBackend.InstalledExchangeVersion == DalnoVan.Plugins.ExchangeServer.ExchangeVersion.Exchange2003 && DalnoVan.Utils.System.Win32.GetOSVersion() == OSVersion.Windows2003)
				{
					DalnoVan.Plugins.ExchangeServer.ExchangeServerBackend exchServBackend = DalnoVan.Common.PluginConstants.ExchServBackend;
					System.Windows.Forms.TreeNode exchRoot = exchServBackend.GetBackupItems();
					if (exchRoot != null)
					{
						folderView.Nodes.Add(exchRoot);
						SetExchangeImages(exchRoot);
						ExchangeRoot = exchRoot;
						ExchangeRoot.Expand();
						// The Exchange root is disabled either way. It shows checked when any
						// store resource is scheduled, otherwise unchecked.
						SetExchangeNodeState(ExchangeRoot, m_ExchangeStoreResources.Count == 0 ? DalnoVan.Utils.Common.CheckBoxStates.UncheckedDisabled : DalnoVan.Utils.Common.CheckBoxStates.CheckedDisabled, m_forceResourcesRefresh, true, false);
					}
				}
				else if (DalnoVan.Common.PluginConstants.ExchangeVssBackend != null)
				{
					DalnoVan.Plugins.ExchangeVss.ExchangeVssItem exchVssRoot = DalnoVan.Common.PluginConstants.ExchangeVssBackend.GetRoot();
					if (exchVssRoot != null)
					{
						System.Windows.Forms.TreeNode treeNode = new System.Windows.Forms.TreeNode(exchVssRoot.Text)
						{
							Tag = exchVssRoot
						};
						folderView.Nodes.Add(treeNode);
						// The placeholder child gives the node an expand glyph before its stores
						// are loaded.
						TreeNode treeChildDummy = new TreeNode();
						treeNode.Nodes.Add(treeChildDummy);
						treeNode.ImageIndex = DalnoVan.Common.PluginConstants.ExchImgIndexes[0];
						// The VSS root shows Partial when any store is selected, and
						// unchecked-disabled when none is.
						if (ExchangeVssStores.Count > 0)
						{
							treeNode.StateImageIndex = 3;
							SetTreeNodeState(treeNode, DalnoVan.Utils.Common.CheckBoxStates.Partial, false);
						}
						else
						{
							treeNode.StateImageIndex = 4;
							SetTreeNodeState(treeNode, DalnoVan.Utils.Common.CheckBoxStates.UncheckedDisabled, false);
						}
						ExchangeVssRoot = treeNode;
					}
				}
			}
			
			if (!isHomeProfile)
			{
				System.Collections.Generic.Dictionary<string,DalnoVan.Common.SqlServerPlugin>.ValueCollection sqlServerPlugins = DalnoVan.Common.PluginConstants.SqlServerPluginList.Values;
				
				foreach (DalnoVan.Common.SqlServerPlugin sqlServPlugin in sqlServerPlugins)
				{
					if (sqlServPlugin.SqlServerConfig.Active == true)
					{
						sqlServerBackend = sqlServPlugin.SqlServerBackend;
						sqlServerRoot = sqlServerBackend.GetBackupItems();
						if (sqlServerRoot != null)
						{
							folderView.Nodes.Add(sqlServerRoot);
							SetSQLImages(sqlServerRoot);
							// Roots are keyed by display text; a second server with the same text
							// makes Add throw.
							SqlServerRootList.Add(sqlServerRoot.Text, sqlServerRoot);
							SqlServerRootList[sqlServerRoot.Text].Expand();
							SetSQLNodeState(SqlServerRootList[sqlServerRoot.Text], DalnoVan.Utils.Common.CheckBoxStates.None, m_forceResourcesRefresh);
						}
					}
				}
			}

			
			TreeNode systemStateRoot = null;
			
			OSVersion osversion = DalnoVan.Utils.System.Win32.GetOSVersion();
			// System state is never offered on Windows 2008 or 2008 R2.
			if (osversion != OSVersion.Windows2008R2 && osversion != OSVersion.Windows2008)
			{
				systemStateRoot = DalnoVan.Common.PluginConstants.SystemStateBackend.GetBackupItems();
			}

			if (systemStateRoot != null)
			{
				folderView.Nodes.Add(systemStateRoot);
				SetSystemStateImage(systemStateRoot);
				SystemStateRoot = systemStateRoot;
				SetSystemStateNodeState(SystemStateRoot, DalnoVan.Utils.Common.CheckBoxStates.None, m_forceResourcesRefresh);
			}
			
			if (!isHomeProfile && settings.ActivateMAPI)
			{
				System.Windows.Forms.TreeNode mapiRoot = DalnoVan.Common.PluginConstants.MapiBackend.GetBackupItems();
				// Tag is cast to MAPIRootNode without a check. A load error is only logged; the
				// root is still added so the user can see it.
				System.Exception ex = ((MAPIRootNode) mapiRoot.Tag).Error;
				if (ex != null && OnLogEvent != null)
				{
					OnLogEvent.Invoke("GetBackupItems for MS Exchange folder level failed", ex, LogAction.ServerResourcesLoading, LogType.MSExchangeWarn, LogStep.EachResourcesLoading, LogResult.Failed);
				}
				folderView.Nodes.Add(mapiRoot);
				_SetMAPIImages(mapiRoot);
				MapiRoot = mapiRoot;
				MapiRoot.Expand();
				_SetMAPINodeState(MapiRoot, DalnoVan.Utils.Common.CheckBoxStates.Unchecked, false, true, false);
				// Runs after the MAPI node states are set, so scheduled MAPI resources are matched
				// to nodes that are already in place.
				_MapMAPIResourcesToNodes();
			}
			
			// A forced refresh covers this one rebuild only; the next rebuild uses cached
			// resources again.
			m_forceResourcesRefresh = false;
			// Selecting the file-system root last leaves it as the current node once drawing
			// resumes at EndUpdate.
			folderView.SelectedNode = Root;
			folderView.EndUpdate();
			updateCursors = true;
		}
		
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
			// Signals that every item now has its icon; DisplayItemChilds waits on this before it
			// clears and refills the list.
			itemIconsLoaded.Set();
		}
		
		private DalnoVan.Utils.Common.CheckBoxStates GetCheckBoxState(CShItem cItem)
		{
			DalnoVan.Utils.Common.CheckBoxStates checkBoxState = DalnoVan.Utils.Common.CheckBoxStates.Unchecked;
			string path = cItem.Path;
			// Paths starting with ':' are never matched directly against the schedule; they can
			// only become Partial.
			if (cItem.IsFileSystem && !path.StartsWith(":") && IsResourceScheduled(path))
			{
				checkBoxState = DalnoVan.Utils.Common.CheckBoxStates.Checked;
			}
			if (checkBoxState == DalnoVan.Utils.Common.CheckBoxStates.Unchecked)
			{
				if (cItem.IsFileSystem)
				{
					if (IsResourceChildScheduled(path))
					{
						checkBoxState = DalnoVan.Utils.Common.CheckBoxStates.Partial;
					}
				}
				else
				{
					// A virtual (non-file-system) item cannot be scheduled itself. It shows
					// Partial when a scheduled resource lies under one of its children or
					// grandchildren; the search goes two levels deep only.
					foreach (CShItem item in cItem.GetDirectories(false, isHomeProfile))
					{
						if (item.IsFileSystem)
						{
							if (IsResourceChildScheduled(item.Path))
							{
								checkBoxState = DalnoVan.Utils.Common.CheckBoxStates.Partial;
								break;
							}
						}
						else
						{
							// Network places are not enumerated, since this check would otherwise
							// walk remote shares just to draw a checkbox. Hidden items are skipped
							// too.
							if (!item.clsPidl.StartsWith(networkPlace.clsPidl) && !HideThisItem(item))
							{
								foreach (CShItem subItem in item.GetDirectories(false, isHomeProfile))
								{
									if (subItem.IsFileSystem && IsResourceChildScheduled(subItem.Path))
									{
										checkBoxState = DalnoVan.Utils.Common.CheckBoxStates.Partial;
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
		
		private void SetListViewItemState(DalnoVan.Utils.Common.CheckBoxStates treeItemState, ListViewItem listItem)
		{
			CShItem cItem = (CShItem) listItem.Tag;
			DalnoVan.Utils.Common.CheckBoxStates checkBoxState;
			// Uses the non-short-circuit |, so both comparisons always run. Only a fully Checked
			// or Unchecked parent is passed down as is; any other parent state makes each child
			// work out its own state from the schedule.
			if (!(treeItemState == DalnoVan.Utils.Common.CheckBoxStates.Checked | treeItemState == DalnoVan.Utils.Common.CheckBoxStates.Unchecked))
			{
				checkBoxState = GetCheckBoxState(cItem);
			}
			else
			{
				checkBoxState = treeItemState;
			}
			// State image indexes used below: 1 unchecked, 2 checked, 3 partial, 4 unchecked
			// disabled, 5 checked disabled. If the item cannot be processed, a Checked or Partial
			// state is stored as CheckedDisabled and Unchecked as UncheckedDisabled, so
			// cItem.CheckBoxState always matches the image.
			bool resourceProcessible = IsResourceProcessible(cItem);
			int imageIndex = 0;
			if (checkBoxState != DalnoVan.Utils.Common.CheckBoxStates.Unchecked)
			{
				if (checkBoxState != DalnoVan.Utils.Common.CheckBoxStates.Checked)
				{
					if (checkBoxState == DalnoVan.Utils.Common.CheckBoxStates.Partial)
					{
						if (resourceProcessible)
						{
							imageIndex = 3;
						}
						else
						{
							imageIndex = 5;
							checkBoxState = DalnoVan.Utils.Common.CheckBoxStates.CheckedDisabled;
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
						checkBoxState = DalnoVan.Utils.Common.CheckBoxStates.CheckedDisabled;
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
					checkBoxState = DalnoVan.Utils.Common.CheckBoxStates.UncheckedDisabled;
				}
			}
			cItem.CheckBoxState = checkBoxState;
			listItem.StateImageIndex = imageIndex;
		}
		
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
				// Every row takes its state from the selected tree node, whose Tag must be a
				// CShItem.
				DalnoVan.Utils.Common.CheckBoxStates state = ((CShItem) folderView.SelectedNode.Tag).CheckBoxState;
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
				// Only the details view honours the user's sort column; the other views always
				// sort by name, ascending.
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
							// Sizes over 1024 bytes are shown in KB, for example 2048 bytes as "2
							// KB". Sizes of 1024 bytes or less are shown in bytes.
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
						SetListViewItemState(item.CheckBoxState, lvItem);
						filesView.Items.Add(lvItem);
					}
				}
				DoLoadLv();
			}
			finally
			{
				filesView.EndUpdate();
			}
		}
		
		private void AddExchangeListViewItem(System.Windows.Forms.TreeNode node, DalnoVan.Utils.Common.CheckBoxStates parentState)
		{
			System.Windows.Forms.ListViewItem lvItem = new System.Windows.Forms.ListViewItem(node.Text);
			lvItem.ImageIndex = node.ImageIndex;
			lvItem.Tag = node;
			filesView.Items.Add(lvItem);
			if (node != null)
			{
				DalnoVan.Plugins.Common.PluginBackupItem item = node.Tag as DalnoVan.Plugins.Common.PluginBackupItem;
				SetExchangeLvItemState(lvItem, item, parentState);
			}
		}

		private void SetVssExchangeLvItemState(System.Windows.Forms.ListViewItem lvItem, DalnoVan.Plugins.Common.PluginBackupItem item)
		{
			DalnoVan.Utils.Common.CheckBoxStates state;
			if(item != null)
			{
				string resourceFullPath = item.FullPath;
				// Some VSS items have no FullPath; their schedule key is then built as
				// LogicalPath\Name.
				if(item.FullPath == null)
				{
					DalnoVan.Plugins.ExchangeVss.ExchangeVssItem eItem = (DalnoVan.Plugins.ExchangeVss.ExchangeVssItem)item;
					resourceFullPath = eItem.Metadata.LogicalPath + "\\" + eItem.Metadata.Name;
				}
				
				state = GetExchangeCheckBoxState(resourceFullPath);

				if(item.IsBackupable)
				{
					switch(state)
					{
						case DalnoVan.Utils.Common.CheckBoxStates.Checked:
							lvItem.StateImageIndex = 2;
							break;
						case DalnoVan.Utils.Common.CheckBoxStates.Partial:
							lvItem.StateImageIndex = 3;
							break;
						default:
							lvItem.StateImageIndex = 1;
							break;
					}
				}
				else
				{
					// A resource that cannot be backed up still shows the checked-disabled image
					// when it is scheduled, so the existing selection stays visible.
					if(state == DalnoVan.Utils.Common.CheckBoxStates.Checked || state == DalnoVan.Utils.Common.CheckBoxStates.Partial)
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
				state = DalnoVan.Utils.Common.CheckBoxStates.Unchecked;
				lvItem.StateImageIndex = 4;
			}
			
			if (item != null)
			{
				item.CheckBoxState = state;
			}
		}
		
		private void SetExchangeLvItemState(System.Windows.Forms.ListViewItem lvItem, DalnoVan.Plugins.Common.PluginBackupItem item, DalnoVan.Utils.Common.CheckBoxStates parentState)
		{
			
			DalnoVan.Utils.Common.CheckBoxStates state = DalnoVan.Utils.Common.CheckBoxStates.Unchecked;
			
			if (item != null)
			{
				if (item.IsBackupable)
				{
					// A fully Checked or Unchecked parent passes its state straight down.
					// Otherwise the item's state comes from the schedule: Checked if the item
					// itself is scheduled, ChildChecked if something beneath it is.
					if (parentState == DalnoVan.Utils.Common.CheckBoxStates.Checked || parentState == DalnoVan.Utils.Common.CheckBoxStates.Unchecked)
					{
						state = parentState;
					}
					else
					{
						if (IsExchangeResourceScheduled(item.FullPath))
						{
							state = DalnoVan.Utils.Common.CheckBoxStates.Checked;
						}
						else
						{
							if (IsExchangeResourceChildScheduled(item.FullPath))
							{
								state = DalnoVan.Utils.Common.CheckBoxStates.ChildChecked;
							}
						}
					}
					switch (state)
					{
						case DalnoVan.Utils.Common.CheckBoxStates.Checked:
							lvItem.StateImageIndex = 2;
							break;
						case DalnoVan.Utils.Common.CheckBoxStates.Unchecked:
							lvItem.StateImageIndex = 1;
							break;
						case DalnoVan.Utils.Common.CheckBoxStates.ChildChecked:
							lvItem.StateImageIndex = 3;
							break;
						default:
							// -1 shows no state image for states this switch does not list.
							lvItem.StateImageIndex = -1;
							break;
					}
					item.CheckBoxState = state;
					return;
				}
			}
			
			// Items that are null or not backupable always end up Unchecked with the disabled
			// image.
			state = DalnoVan.Utils.Common.CheckBoxStates.Unchecked;
			lvItem.StateImageIndex = 4;
			if (item != null)
			{
				item.CheckBoxState = state;
			}
		}
		
		private string[] _MakeListViewItemStringArray(params object[] props)
		{
			int sub = 2;
			// The first two slots are left for the caller to fill with name and type, so props
			// land at index 2 onward. For example, 3 props give a 5-slot array with props at 2, 3
			// and 4. A null prop leaves its slot null, which lets callers skip a column.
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
		
		private void _AddMAPIListViewItem(System.Windows.Forms.TreeNode node, DalnoVan.Utils.Common.CheckBoxStates state)
		{
			string[] subItems;
			System.Windows.Forms.ListViewItem lvItem;
			DalnoVan.Plugins.MAPI.MAPIBaseNode mailBaseItem = (DalnoVan.Plugins.MAPI.MAPIBaseNode)node.Tag;
			switch(mailBaseItem.Type)
			{
				case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIRootNode:
					// The root is never a list entry, only a container, so reaching it here
					// throws.
					throw new System.Exception(string.Format("Unexpected MAPIBaseNode.Type: {0}", mailBaseItem.Type));

				case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIServerNode:
					DalnoVan.Plugins.MAPI.MAPIServerNode serverNode = (DalnoVan.Plugins.MAPI.MAPIServerNode)mailBaseItem;
					subItems = this._MakeListViewItemStringArray(new object[]
					{
						serverNode.StoresCount
					});
					break;

				case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIMailboxStoreNode:
				{
					DalnoVan.Plugins.MAPI.MAPIMailboxStoreNode pstNode = (DalnoVan.Plugins.MAPI.MAPIMailboxStoreNode)mailBaseItem;
					if(pstNode.IsMounted)
					{
						// The two nulls are placeholders that push MailboxesCount into the fifth
						// slot, so it lines up with its column header.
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
				
				case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIMailboxNode:
					DalnoVan.Plugins.MAPI.MAPIMailboxNode mailboxNode = (DalnoVan.Plugins.MAPI.MAPIMailboxNode)mailBaseItem;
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
				
				case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIPublicFolderStoreNode:
					DalnoVan.Plugins.MAPI.MAPIPublicFolderStoreNode pfNode = (DalnoVan.Plugins.MAPI.MAPIPublicFolderStoreNode)mailBaseItem;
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

				case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIPublicFolderNode:
					DalnoVan.Plugins.MAPI.MAPIPublicFolderNode publicFolderNode = (DalnoVan.Plugins.MAPI.MAPIPublicFolderNode)mailBaseItem;
					subItems = this._MakeListViewItemStringArray(new object[]
					{
						publicFolderNode.FormattedSize,
						publicFolderNode.TotalItemsCount,
						publicFolderNode.SubfoldersCount,
						publicFolderNode.MessagesCount
					});
					break;

				case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIFolderNode:
					DalnoVan.Plugins.MAPI.MAPIFolderNode folderNode = (DalnoVan.Plugins.MAPI.MAPIFolderNode)mailBaseItem;
					subItems = this._MakeListViewItemStringArray(new object[]
					{
						folderNode.FormattedSize,
						folderNode.TotalItemsCount,
						folderNode.SubfoldersCount,
						folderNode.MessagesCount
					});
					break;

				case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIMessageNode:
				{
					DalnoVan.Plugins.MAPI.MAPIMessageNode messageNode = (DalnoVan.Plugins.MAPI.MAPIMessageNode)mailBaseItem;
					// The nulls leave the item and folder count columns empty, so AttachmentsCount
					// falls into the fifth slot.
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

				case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIAttachmentNode:
					DalnoVan.Plugins.MAPI.MAPIAttachmentNode attachmentNode = (DalnoVan.Plugins.MAPI.MAPIAttachmentNode)mailBaseItem;
					subItems = this._MakeListViewItemStringArray(new object[]
					{
						attachmentNode.FormattedSize
					});
					break;

				default:
					throw new System.Exception(string.Format("Unhandled MAPIBaseNode.Type: {0}", mailBaseItem.Type));
			}
			subItems[0] = node.Text;
			subItems[1] = mailBaseItem.DisplayType;
			lvItem = new System.Windows.Forms.ListViewItem(subItems);
			// Lets the name cell use the tree node's fore colour without recolouring the other
			// cells.
			lvItem.UseItemStyleForSubItems = false;
			lvItem.ImageIndex = node.ImageIndex;
			lvItem.Tag = node;
			this.filesView.Items.Add(lvItem);
			lvItem.SubItems[0].ForeColor = node.ForeColor;
			this._SetMAPIListViewItemState(lvItem, state);
			// The state is stored on the node after the row is drawn, so tree and list agree.
			mailBaseItem.CheckBoxState = state;
		}
		
		private void UpdateListView(ListViews newView)
		{
			int i;
			// Returns early when the view is unchanged, so items and columns are left in place.
			if (currentListView == newView)
			{
				return;
			}
			currentListView = newView;
			// A sorter left by a click on a mailbox column would sort the new view's rows as well.
			filesView.ListViewItemSorter = null;
			filesView.Sorting = SortOrder.None;
			filesView.Items.Clear();
			// Column 0 holds the name and is always kept; the remaining columns are rebuilt for
			// the new view.
			for (i = filesView.Columns.Count - 1; i >= 1; i--)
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
		
		private void DisplayExchangeItems()
		{
			UpdateListView(ListViews.Exchange);
			filesView.BeginUpdate();
			filesView.Items.Clear();
			try
			{
				// The list is filled from the selected node: a storage group lists its ChildNodes,
				// any other node its tree children. Each child inherits the selected node's check
				// state.
				Type objectType = folderView.SelectedNode.Tag.GetType();
				if(objectType.Equals(typeof(DalnoVanExplorer.ExchStorageGroup)))
				{
					DalnoVanExplorer.ExchStorageGroup storageGroup = (DalnoVanExplorer.ExchStorageGroup)folderView.SelectedNode.Tag;
					foreach (System.Windows.Forms.TreeNode childNode in storageGroup.ChildNodes)
					{
						AddExchangeListViewItem(childNode, storageGroup.CheckBoxState);
					}
				}
				else
				{
					foreach (System.Windows.Forms.TreeNode childNode in folderView.SelectedNode.Nodes)
					{
						AddExchangeListViewItem(childNode, ((DalnoVan.Plugins.Common.PluginBackupItem)folderView.SelectedNode.Tag).CheckBoxState);
					}
				}
			}
			finally
			{
				filesView.EndUpdate();
			}
		}
		
		private void _AddHeaderColumn(System.Windows.Forms.ColumnHeader column)
		{
			filesView.Columns.Add(column);
		}
		
		private void _BuildListViewHeaders(System.Windows.Forms.TreeNode node)
		{
			DalnoVan.Plugins.MAPI.MAPIBaseNode mailBaseItem = (DalnoVan.Plugins.MAPI.MAPIBaseNode)node.Tag;
			if (currentListView == ListViews.MAPI)
			{
				// Headers are only rebuilt when the node type changes, which keeps column widths
				// while moving between nodes of the same kind.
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
				case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIAttachmentNode:
					// Attachments have no children to list, so selecting one throws.
					throw new System.Exception(string.Format("Unexpected MAPIBaseNode.Type: {0}", mailBaseItem.Type));
				case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIRootNode:
					_AddHeaderColumn(columnStoresCount);
					break;
				case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIServerNode:
					_AddHeaderColumn(ColumnHeaderSize);
					_AddHeaderColumn(columnItemsTotalCount);
					_AddHeaderColumn(columnMailboxesCount);
					_AddHeaderColumn(columnPublicFoldersCount);
					_AddHeaderColumn(columnMessagesCount);
					break;
				case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIMailboxStoreNode:
					_AddHeaderColumn(ColumnHeaderSize);
					_AddHeaderColumn(columnItemsTotalCount);
					_AddHeaderColumn(columnFoldersCount);
					_AddHeaderColumn(columnMessagesCount);
					break;
				case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIPublicFolderStoreNode:
				case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIMailboxNode:
				case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIPublicFolderNode:
					_AddHeaderColumn(ColumnHeaderSize);
					_AddHeaderColumn(columnItemsTotalCount);
					_AddHeaderColumn(columnSubfoldersCount);
					_AddHeaderColumn(columnMessagesCount);
					break;
				case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIFolderNode:
					_AddHeaderColumn(ColumnHeaderSize);
					_AddHeaderColumn(columnItemsTotalCount);
					_AddHeaderColumn(columnSubfoldersCount);
					_AddHeaderColumn(columnMessagesCount);
					_AddHeaderColumn(columnAttachmentsCount);
					break;
				case DalnoVan.Plugins.Common.PluginBackupItemType.MAPIMessageNode:
					_AddHeaderColumn(ColumnHeaderSize);
					break;
				default:
					throw new System.Exception(string.Format("Unhandled MAPIBaseNode.Type: {0}", mailBaseItem.Type));
			}
			_prevNodeType = mailBaseItem.Type;
		}
		
		private void _FillListView()
		{
			filesView.BeginUpdate();
			System.Windows.Forms.TreeNode selectedNode;
			try
			{
				selectedNode = folderView.SelectedNode;
				_BuildListViewHeaders(selectedNode);
				filesView.Items.Clear();
				DalnoVan.Utils.Common.CheckBoxStates state;
				if (selectedNode.Tag.GetType() == typeof(DalnoVan.Plugins.MAPI.MAPIMessageNode))
				{
					DalnoVan.Plugins.MAPI.MAPIMessageNode msgNode = (DalnoVan.Plugins.MAPI.MAPIMessageNode)selectedNode.Tag;
					foreach (System.Windows.Forms.TreeNode child in msgNode.ChildNodes)
					{
						_SetMAPINodeImage(child);
						// Attachments of a message cannot be ticked on their own. They always show
						// disabled and mirror the message's state. Any message state other than
						// those listed throws.
						switch(msgNode.CheckBoxState)
						{
							case DalnoVan.Utils.Common.CheckBoxStates.Checked:
							case DalnoVan.Utils.Common.CheckBoxStates.PartialDisabled:
								state = DalnoVan.Utils.Common.CheckBoxStates.CheckedDisabled;
								break;
							case DalnoVan.Utils.Common.CheckBoxStates.Unchecked:
								state = DalnoVan.Utils.Common.CheckBoxStates.UncheckedDisabled;
								break;
							default:
								throw new System.Exception(string.Format("Unhandled PluginBackupItem.CheckBoxState: {0}", msgNode.CheckBoxState));
						}
						_AddMAPIListViewItem(child, state);
					}
				}
				else if (selectedNode.Tag.GetType() == typeof(DalnoVan.Plugins.MAPI.MAPIMailboxNode))
				{
					System.Collections.ArrayList childCollection = ((DalnoVan.Plugins.MAPI.MAPIMailboxNode)selectedNode.Tag).ChildCollection;
					// A collection that holds only a single null entry is skipped; any other
					// collection, including an empty one, is listed.
					if (childCollection.Count != 1 || childCollection[0] != null)
					{
						foreach (System.Windows.Forms.TreeNode child in childCollection)
						{
							_AddMAPIListViewItem(child, ((DalnoVan.Plugins.MAPI.MAPIBaseNode)child.Tag).CheckBoxState);
						}
					}
				}
				else
				{
					foreach (System.Windows.Forms.TreeNode child in selectedNode.Nodes)
					{
						// Mailbox nodes that failed to load are listed as unchecked and disabled,
						// whatever state they hold.
						if (child.Tag.GetType() == typeof(DalnoVan.Plugins.MAPI.MAPIMailboxNode) && ((DalnoVan.Plugins.MAPI.MAPIMailboxNode)child.Tag).IsErrorNode)
						{
							_AddMAPIListViewItem(child, DalnoVan.Utils.Common.CheckBoxStates.UncheckedDisabled);
						}
						else
						{
							_AddMAPIListViewItem(child, ((DalnoVan.Plugins.MAPI.MAPIBaseNode)child.Tag).CheckBoxState);
						}
					}
				}
			}
			finally
			{
				filesView.EndUpdate();
			}
		}
		
		private void DisplaySQLItems(string serverName)
		{
			UpdateListView(ListViews.SQLServer);
			filesView.BeginUpdate();
			filesView.Items.Clear();
			try
			{
				// serverName must be a key already added to SqlServerRootList when the tree was
				// built.
				DalnoVanExplorer.SQLDbServer sqlDbServer = (DalnoVanExplorer.SQLDbServer)SqlServerRootList[serverName].Tag;
				foreach (DalnoVan.Plugins.SQLServer.SQLServerDatabase database in sqlDbServer.DbServer.Databases)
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
