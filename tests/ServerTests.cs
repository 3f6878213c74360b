/*
 * Drives the server plugins (Exchange VSS, legacy Exchange, SQL Server, System State and MAPI
 * mailboxes) through the explorer as a host would. Each test builds a Harness from one of the XML
 * data sets below, then ticks tree nodes, double-clicks rows or clicks row check boxes. The
 * assertions read back the resource lists the explorer fills for each plugin, the state images of
 * the rows and the check states on the nodes' PluginBackupItem tags. They trace how a tick
 * completing a parent replaces its children's entries and how unticking one child of a ticked
 * parent lists its remaining siblings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DalnoVan.Common;
using DalnoVan.ExchangeVSS;
using DalnoVan.Explorer;
using DalnoVan.Plugins.Common;
using DalnoVan.Plugins.MAPI;
using DalnoVan.Resources.Constants.Language;
using DalnoVan.Utils.Common;
using Xunit;

/// <summary>The server jobs driven through the control as the host joins it, then the rules they rest on.</summary>
public class ServerTests : IDisposable
{
    /// <summary>
    /// Two VSS storage groups, SG1 with two databases and SG2 with one, so a group tick can be
    /// checked against one or several databases.
    /// </summary>
    const string Vss = "<backup-data><exchangevss name='Writer'><storagegroup name='SG1'><database name='DB1'/><database name='DB2'/>"
        + "</storagegroup><storagegroup name='SG2'><database name='DB3'/></storagegroup></exchangevss></backup-data>";
    /// <summary>
    /// Legacy Exchange with an IS node holding two groups and an empty SRS node; S2 is a public
    /// store.
    /// </summary>
    const string Legacy = "<backup-data><exchange version='Exchange2000' name='Exchange'><nodetree name='IS'><storagegroup name='SG1'>"
        + "<store name='S1'/><store name='S2' public='true'/></storagegroup><storagegroup name='SG2'><store name='S3'/></storagegroup>"
        + "</nodetree><nodetree name='SRS'/></exchange></backup-data>";
    /// <summary>
    /// Three SQL servers, SQL03 inactive; tempdb cannot be backed up, and the sizes 5242880,
    /// 734003200 and 800 bytes work out to 5 MB, 700 MB (734003200 / 1048576) and 800 Bytes.
    /// </summary>
    const string Sql = "<backup-data><sqlserver name='SQL01\\PROD' active='true'><database name='master' size='5242880'/>"
        + "<database name='Sales' size='734003200'/><database name='tempdb' size='800' backupable='false'/></sqlserver>"
        + "<sqlserver name='SQL02' active='true'><database name='master'/></sqlserver><sqlserver name='SQL03' active='false'/></backup-data>";
    /// <summary>
    /// One MAPI server with a mailbox store and a public folder store; Admin holds Inbox, with one
    /// 4096-byte message, and Sent, while Jane holds only Inbox.
    /// </summary>
    const string Mapi = "<backup-data><mapi name='Mailboxes'><server name='EX1'><mailboxstore name='Store1'><mailbox name='Admin'>"
        + "<folder name='Inbox'><message name='Hi' size='4096'/></folder><folder name='Sent'/></mailbox><mailbox name='Jane'><folder name='Inbox'/>"
        + "</mailbox></mailboxstore><publicfolderstore name='PF'><publicfolder name='News'/></publicfolderstore></server></mapi></backup-data>";
    /// <summary>
    /// Partial ticks are reported as ChildChecked by legacy Exchange, SQL and MAPI nodes but as
    /// ChildrenModified by VSS nodes.
    /// </summary>
    const CheckBoxStates Partly = CheckBoxStates.ChildChecked, VssPartly = CheckBoxStates.ChildrenModified;
    static readonly string[] Store1 = { "Mailboxes", "EX1", "Store1" };

    Harness h;

    void Host(string data, bool exchange = false, bool mapi = false, bool domainController = false)
    {
        // A new harness per test; xUnit creates a fresh class instance for each test and calls
        // Dispose after it, which removes the harness.
        h = new Harness(data, exchange, mapi, domainController);
    }

    DalnoVanExplorer E { get { return h.Explorer; } }

    public void Dispose() { if (h != null) h.Dispose(); }

    static CheckBoxStates State(TreeNode node) { return ((PluginBackupItem)node.Tag).CheckBoxState; }
    string[] Columns() { return h.List.Columns.Cast<ColumnHeader>().Select(c => c.Text).ToArray(); }
    /// <summary>State images of the rows: 1 unticked, 2 ticked, 3 partial, 4 disabled.</summary>
    int[] Images() { return h.List.Items.Cast<ListViewItem>().Select(r => r.StateImageIndex).ToArray(); }
    static string[] Texts(TreeNodeCollection nodes) { return nodes.Cast<TreeNode>().Select(n => n.Text).ToArray(); }
    static string[] Strings(IEnumerable list) { return list.Cast<object>().Select(o => o.ToString()).ToArray(); }
    /// <summary>
    /// Scheduled VSS stores as LogicalPath\Name, for example Writer\SG1\DB1.
    /// </summary>
    string[] Stores() { return E.ExchangeVssStores.Select(m => m.LogicalPath + "\\" + m.Name).ToArray(); }
    /// <summary>
    /// MAPI entries by IDPath, which starts and ends with a backslash.
    /// </summary>
    string[] Boxes() { return E.MAPIResources.Cast<ELEMENT>().Select(e => e.IDPath).ToArray(); }
    /// <summary>
    /// The tree path to a child of Store1: In("Admin") gives Mailboxes, EX1, Store1, Admin.
    /// </summary>
    static string[] In(params string[] names) { return Store1.Concat(names).ToArray(); }
    string[] Exch() { return Strings(E.ExchangeStoreResources); }
    string[] SqlEntries() { return Strings(E.SqlServerResources); }
    static void Is<T>(IEnumerable<T> actual, params T[] expected) { Assert.Equal(expected, actual); }
    /// <summary>
    /// Strips the wrapper so several data sets can be joined into one document.
    /// </summary>
    static string Body(string data) { return data.Replace("<backup-data>", "").Replace("</backup-data>", ""); }

    /// <summary>On Windows a store row is ticked by a click on its check box, found by a native hit test Mono lacks.</summary>
    void ClickCheckBox(string row) { Harness.Invoke(h.Explorer, "ProcessListItemClick", h.Row(row)); }
    void ClickColumn(int column) { Harness.Invoke(h.List, "OnColumnClick", new ColumnClickEventArgs(column)); }

    [Fact]
    public void ExchangeVssListsDatabasesAndTickingAGroupSchedulesThem()
    {
        // A legacy Exchange element is added beside the VSS writer; with both present the top
        // level shows only Desktop and Writer.
        Host(Vss.Replace("<backup-data>", "<backup-data><exchange version='Exchange2003' name='Legacy'/>"), exchange: true);
        h.Start();
        Is(Texts(h.Tree.Nodes), "Desktop", "Writer");
        TreeNode writer = h.Select("Writer");
        Assert.Null(writer.Nodes.Cast<TreeNode>().Single().Tag); // the placeholder
        // Selecting the writer lists its groups as rows before its tree node is expanded.
        Is(h.Rows(), "SG1", "SG2");
        writer.Expand();
        Is(Texts(writer.Nodes), "SG1", "SG2");
        TreeNode group = h.Select("Writer", "SG1");
        group.Expand();
        Is(h.Rows(), "DB1", "DB2");
        Assert.Empty(group.Nodes); // databases are listed, not tree nodes

        // Ticking a group adds one store per database rather than the group, and the repeated
        // assignment unticks all of them.
        group.Checked = true;
        Is(Stores(), "Writer\\SG1\\DB1", "Writer\\SG1\\DB2");
        Assert.True(E.TaskModified);
        Is(Images(), 2, 2);
        group.Checked = true;
        Assert.Empty(E.ExchangeVssStores);
        Is(Images(), 1, 1);
    }

    [Fact]
    public void ExchangeVssParentsShowCheckedOrPartialFromAllTheirChildren()
    {
        Host(Vss, exchange: true);
        h.Start();
        h.Node("Writer").Expand();
        // With one of two groups ticked the writer is partial; ticking the other makes it Checked,
        // and unticking SG1 again returns it to partial.
        h.Node("Writer", "SG2").Checked = true;
        Is(Stores(), "Writer\\SG2\\DB3");
        Assert.Equal(VssPartly, State(h.Node("Writer")));
        h.Node("Writer", "SG1").Checked = true;
        Assert.Equal(CheckBoxStates.Checked, State(h.Node("Writer")));
        h.Node("Writer", "SG1").Checked = true;
        Assert.Equal(VssPartly, State(h.Node("Writer")));
    }

    [Fact]
    public void ExchangeVssTickingAGroupBrowsedBeforePassesToItsDatabases()
    {
        Host(Vss, exchange: true);
        h.Start();
        h.Node("Writer").Expand();
        h.Select("Writer", "SG1");
        // SG1's databases were listed earlier and SG2 is now showing; ticking SG1 in the tree
        // still schedules SG1's own databases, and the repeat tick removes them.
        h.Select("Writer", "SG2");
        h.Node("Writer", "SG1").Checked = true;
        Is(Stores(), "Writer\\SG1\\DB1", "Writer\\SG1\\DB2");
        h.Select("Writer", "SG2");
        h.Node("Writer", "SG1").Checked = true;
        Assert.Empty(E.ExchangeVssStores);
    }

    [Fact]
    public void ExchangeVssStoresGivenBeforehandShowTickedAndAreUntickedOnce()
    {
        Host(Vss, exchange: true);
        E.ExchangeVssStores.Add(new ExchangeStoreMetadata("Writer\\SG1", "DB1")); // as a saved task gives it
        h.Start();
        h.Select("Writer").Expand();
        // At the writer, SG1 shows partial (3) from DB1 and SG2 unticked (1); inside SG1, DB1 is
        // ticked and DB2 unticked.
        Is(Images(), 3, 1);
        h.Select("Writer", "SG1");
        Is(Images(), 2, 1);
        Is(Stores(), "Writer\\SG1\\DB1");
        Assert.False(E.TaskModified); // browsing changes nothing
        h.Node("Writer", "SG1").Checked = true; // a partly ticked group is unticked
        Assert.Empty(E.ExchangeVssStores);
    }

    [Fact]
    public void LegacyExchangeListsGroupsAndStoresAndTickingAGroupSchedulesIt()
    {
        Host(Legacy, exchange: true);
        h.Start();
        // Legacy nodes are built from the data at start, IS and SRS under Exchange and groups
        // under IS, while stores are rows of a group.
        Is(Texts(h.Node("Exchange").Nodes), "IS", "SRS");
        Is(Texts(h.Node("Exchange", "IS").Nodes), "SG1", "SG2");
        h.Select("Exchange", "IS", "SG1");
        Is(h.Rows(), "S1", "S2");
        h.Node("Exchange").Checked = true; // the root cannot be ticked
        Assert.Empty(E.ExchangeStoreResources);
        Assert.False(E.TaskModified);

        // A group is stored as one entry, its store rows show ticked, and IS becomes partial.
        h.Node("Exchange", "IS", "SG1").Checked = true;
        Is(Exch(), "Exchange\\IS\\SG1");
        Assert.True(E.TaskModified);
        Is(Images(), 2, 2);
        Assert.Equal(Partly, State(h.Node("Exchange", "IS")));
    }

    [Fact]
    public void LegacyExchangeGroupsRollUpToTheirNodeAndUntickingOneListsItsSibling()
    {
        Host(Legacy, exchange: true);
        h.Start();
        // SRS is ticked first so the later collapse into IS can be seen to leave it in place.
        h.Node("Exchange", "SRS").Checked = true;
        h.Node("Exchange", "IS", "SG1").Checked = true;
        h.Select("Exchange", "IS");
        // Double-clicking the SG2 row with SG1 already ticked completes IS, so the two group
        // entries are replaced by one for IS.
        h.DoubleClick("SG2");
        Is(Exch(), "Exchange\\SRS", "Exchange\\IS"); // the root is never stored, so its ticked children stay
        Assert.Equal(CheckBoxStates.Checked, State(h.Node("Exchange", "IS")));
        Is(Images(), 2, 2);
        // Unticking SG1 under a ticked IS replaces the IS entry with its remaining child, SG2.
        h.Node("Exchange", "IS", "SG1").Checked = true;
        Is(Exch(), "Exchange\\SRS", "Exchange\\IS\\SG2");
        Is(Images(), 1, 2);
    }

    [Fact]
    public void LegacyExchangeStoreRowsRollUpToTheirGroupAndUntickingOneListsTheOther()
    {
        Host(Legacy, exchange: true);
        h.Start();
        TreeNode group = h.Select("Exchange", "IS", "SG1");
        // One store gives a store entry and a partial group, both stores roll up into the group,
        // and unticking S1 then lists S2 alone.
        ClickCheckBox("S1");
        Is(Exch(), "Exchange\\IS\\SG1\\S1");
        Assert.Equal(Partly, State(group));
        ClickCheckBox("S2");
        Is(Exch(), "Exchange\\IS\\SG1");
        Assert.Equal(CheckBoxStates.Checked, State(group));
        ClickCheckBox("S1");
        Is(Exch(), "Exchange\\IS\\SG1\\S2");
        Is(Images(), 1, 2);
    }

    [Fact]
    public void LegacyExchangePartlyTickedGroupListedInItsParentIsUntickedFromTheTree()
    {
        Host(Legacy, exchange: true);
        h.Start();
        h.Select("Exchange", "IS", "SG1");
        ClickCheckBox("S1");
        h.Select("Exchange", "IS");
        Is(Images(), 3, 1); // SG1 partial
        // The partial SG1 is unticked by a tree tick, which drops its S1 entry.
        h.Node("Exchange", "IS", "SG1").Checked = true;
        Assert.Empty(E.ExchangeStoreResources);
    }

    [Fact]
    public void SqlServerListsDatabasesWithSizesAndTicksDatabasesAndServers()
    {
        Host(Sql);
        h.Start();
        // SQL03 is inactive and gets no node.
        Is(Texts(h.Tree.Nodes), "Desktop", "SQL01\\PROD", "SQL02");
        h.Select("SQL01\\PROD");
        Is(h.Rows(), "master", "Sales", "tempdb");
        Is(h.List.Items.Cast<ListViewItem>().Select(r => r.SubItems[1].Text), "5 MB", "700 MB", "800 Bytes");
        h.DoubleClick("master");
        // SQL entries are prefixed with SQLServer and keep the instance part of the server name.
        Is(SqlEntries(), "SQLServer\\SQL01\\PROD\\master");
        Assert.True(E.TaskModified);
        // tempdb stays at image 4 because its data marks it not backupable.
        Is(Images(), 2, 1, 4);
        h.Node("SQL02").Checked = true;
        // A server name with no instance part is stored with MSSQLSERVER appended.
        Is(SqlEntries(), "SQLServer\\SQL01\\PROD\\master", "SQLServer\\SQL02\\MSSQLSERVER");
        Assert.Equal(CheckBoxStates.Checked, State(h.Node("SQL02")));
    }

    [Fact]
    public void SqlServerLastDatabaseRollsUpUntickingOneListsTheOtherDisabledOnesStayOut()
    {
        Host(Sql);
        h.Start();
        TreeNode server = h.Select("SQL01\\PROD");
        // Double-clicking tempdb changes nothing, and master and Sales alone complete the server
        // since tempdb does not count.
        h.DoubleClick("tempdb"); // cannot be backed up
        Assert.Empty(E.SqlServerResources);
        Assert.False(E.TaskModified);
        h.DoubleClick("master");
        h.DoubleClick("Sales");
        Is(SqlEntries(), "SQLServer\\SQL01\\PROD");
        Assert.Equal(CheckBoxStates.Checked, State(server));
        Is(Images(), 2, 2, 4);
        // Unticking master under a ticked server lists Sales, the remaining backupable database,
        // and the server turns partial.
        h.DoubleClick("master");
        Is(SqlEntries(), "SQLServer\\SQL01\\PROD\\Sales");
        Assert.Equal(Partly, State(server));
    }

    [Fact]
    public void SystemStateListsItsPartsAndTickingItMakesItTheOnlyEntry()
    {
        Host("<backup-data><systemstate/></backup-data>");
        // The harness is built first, then an empty ntbackup.exe is written in Root and the data
        // file is rewritten to point ntbackup there; the test expects the tick to succeed with
        // this later content.
        File.WriteAllText(Path.Combine(h.Root, "ntbackup.exe"), "");
        File.WriteAllText(h.DataFile, "<backup-data><systemstate ntbackup='" + h.Root + "'/></backup-data>");
        // The preset Registry part stays listed until the whole node is ticked, which replaces it
        // with the single SystemState entry.
        E.SystemStateResources = new ArrayList { "SystemState\\Registry" };
        h.Start();
        TreeNode node = h.Select("System State");
        Is(h.Rows(), "Boot Files", "COM+ Class Registration Database", "Registry");
        node.Checked = true;
        Is(Strings(E.SystemStateResources), "SystemState");
        Assert.True(E.TaskModified);
        Assert.Equal(CheckBoxStates.Checked, State(node));
        node.Checked = true;
        Assert.Empty(E.SystemStateResources);
        Assert.Equal(CheckBoxStates.Unchecked, State(node));
    }

    [Fact]
    public void SystemStateOnADomainControllerAlsoListsActiveDirectoryAndSysvol()
    {
        Host("<backup-data><systemstate/></backup-data>", domainController: true);
        h.Start();
        h.Select("System State");
        // The rows are in alphabetical order, and a domain controller adds Active directory and
        // SYSVOL into that order.
        Is(h.Rows(), "Active directory", "Boot Files", "COM+ Class Registration Database", "Registry", "SYSVOL");
    }

    [Fact]
    public void SystemStateWithoutNTBackupShowsTheMessageAndChangesNothing()
    {
        Host("<backup-data><systemstate/></backup-data>");
        h.Start();
        TreeNode node = h.Node("System State");
        // With no ntbackup location in the data the tick shows the NTBACKUP_NOTEXIST text and
        // leaves the node unticked with no entry.
        Is(Harness.MessagesShownBy(() => node.Checked = true), ResourceStrings.GetString("NTBACKUP_NOTEXIST"));
        Assert.Empty(E.SystemStateResources);
        Assert.False(E.TaskModified);
        Assert.Equal(CheckBoxStates.Unchecked, State(node));
    }

    [Fact]
    public void MailboxesLoadOneLevelAtATimeListTheirChildrenAndTickContainers()
    {
        Host(Mapi, mapi: true);
        h.Start();
        TreeNode server = h.Node("Mailboxes", "EX1");
        // Below the server there is only a MAPIDummyNode placeholder until the node is expanded,
        // which loads the next level.
        Assert.IsType<MAPIDummyNode>(server.Nodes.Cast<TreeNode>().Single().Tag);
        h.Select("Mailboxes");
        // The list columns change with the level selected: a server list has Stores, and a mailbox
        // store's list adds size and item counts.
        Is(Columns(), "Name", "Type", "Stores");
        server.Expand();
        Is(Texts(server.Nodes), "Store1", "PF");
        TreeNode store = h.Select(Store1);
        Is(Texts(store.Nodes), "Admin", "Jane");
        Is(Columns(), "Name", "Type", "Size", "Total Items", "Folders", "Messages");
        // Admin's row reports its 4096-byte size formatted with N0, and item, folder and message
        // counts of 1, 2 and 0.
        Is(h.Row("Admin").SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text), "Admin", "Mailbox", 4096.ToString("N0"), "1", "2", "0");
        TreeNode admin = h.Select(In("Admin"));
        Is(h.Rows(), "Inbox", "Sent");

        // Ticking a mailbox adds it by IDPath, ticks its folder rows and makes Store1 partial; the
        // repeat tick clears everything and Store1 returns to Unchecked.
        admin.Checked = true;
        Is(Boxes(), "\\Mailboxes\\EX1\\Store1\\Admin\\");
        Assert.True(E.TaskModified);
        Is(Images(), 2, 2);
        Assert.Equal(Partly, State(store));
        admin.Checked = true;
        Assert.Empty(E.MAPIResources);
        Is(Images(), 1, 1);
        Assert.Equal(CheckBoxStates.Unchecked, State(store));
    }

    [Fact]
    public void MailboxListsSortByAClickedColumnOnlyWhileTheyShow()
    {
        Host(Mapi, mapi: true);
        Directory.CreateDirectory(Path.Combine(h.Desktop, "Projects"));
        h.Start();
        h.Node("Mailboxes", "EX1").Expand();
        h.Select(Store1);
        // Column 2 is Size: Jane has no message and sorts ahead of Admin's 4096 bytes, and a
        // second click reverses.
        ClickColumn(2);
        Is(h.Rows(), "Jane", "Admin");
        ClickColumn(2);
        Is(h.Rows(), "Admin", "Jane");
        h.Select("Mailboxes", "EX1"); // a mailbox store's row leaves Size empty
        Is(h.Rows(), "PF", "Store1");
        h.Select("Desktop"); // the file list is not sorted by the mailbox column
        Is(h.Rows(), CShItem.strMyComputer, "Projects");
    }

    [Fact]
    public void MailboxResourcesGivenBeforehandAreTickedAsTheirNodesLoad()
    {
        Host(Mapi, mapi: true);
        // Resources given before Start, as a saved task would give them; EX1 is partial before
        // expansion, and each given path is ticked as its node loads, News inheriting from the
        // ticked PF.
        E.MAPIResources.Add(new ELEMENT("\\Mailboxes\\EX1\\Store1\\Admin\\", "\\Mailboxes\\EX1\\Store1\\Admin\\", "Mailbox"));
        E.MAPIResources.Add(new ELEMENT("\\Mailboxes\\EX1\\PF\\", "\\Mailboxes\\EX1\\PF\\", "Public Folder Store"));
        h.Start();
        Assert.Equal(Partly, State(h.Node("Mailboxes", "EX1")));
        h.Node("Mailboxes", "EX1").Expand();
        Assert.Equal(CheckBoxStates.Checked, State(h.Node("Mailboxes", "EX1", "PF")));
        h.Select(Store1);
        Is(Images(), 2, 1);
        Assert.Equal(Partly, State(h.Node(Store1)));
        h.Node("Mailboxes", "EX1", "PF").Expand();
        Assert.Equal(CheckBoxStates.Checked, State(h.Node("Mailboxes", "EX1", "PF", "News")));
        // Matching presets logs nothing and does not mark the task modified.
        Assert.Empty(h.Logs);
        Assert.False(E.TaskModified);
    }

    [Fact]
    public void MailboxResourceThatMatchesNoNodeLogsAWarning()
    {
        Host(Mapi, mapi: true);
        E.MAPIResources.Add(new ELEMENT("\\Old\\EX9\\", "\\Old\\EX9\\", "Server"));
        h.Start();
        // A preset with no matching node logs a warning naming its type and its path without the
        // outer backslashes, and ticks nothing.
        Assert.Contains("Warning: Resource could not be found type: 'Server'; path: 'Old\\EX9'; ", h.Logs);
        Assert.Equal(CheckBoxStates.Unchecked, State(h.Node("Mailboxes")));
    }

    [Fact]
    public void MailboxThatFailsToLoadShowsTheErrorLogsAndStaysOut()
    {
        // A mailbox carrying an error attribute is added to Store1, so its row shows disabled (4).
        Host(Mapi.Replace("</mailboxstore>", "<mailbox name='Gone' error='Cannot open.'/></mailboxstore>"), mapi: true);
        h.Start();
        h.Node("Mailboxes", "EX1").Expand();
        TreeNode store = h.Select(Store1);
        Is(Images(), 1, 1, 4);
        TreeNode gone = h.Select(In("Gone"));
        // Selecting it shows the discover-error icon, logs the failure and lists no rows; ticking
        // it adds nothing.
        Assert.Equal(PluginConstants.MAPIImgIndexes[(int)PluginImages.Error_Discover], gone.ImageIndex);
        Is(h.Logs, "Warning: _LoadContents failed when expanding 'Gone' node");
        Assert.Empty(h.Rows());
        gone.Checked = true;
        Assert.Empty(E.MAPIResources);

        h.Select(Store1);
        h.Node(In("Jane")).Checked = true;
        h.Node(In("Jane")).Checked = true; // the failed mailbox does not hold its store partial
        Assert.Equal(CheckBoxStates.Unchecked, State(store));
    }

    [Fact]
    public void MailboxRootThatCannotBeReadIsShownWithTheErrorAndLogged()
    {
        Host("<backup-data><mapi name='Mailboxes' error='No profile.'/></backup-data>", mapi: true);
        h.Start();
        TreeNode root = h.Node("Mailboxes");
        // An error on the root gives it the message-class-group error icon; the backend's warning
        // is logged first, then the explorer's load failure.
        Assert.Equal(PluginConstants.MAPIImgIndexes[(int)PluginImages.Error_MessageClassGroup], root.ImageIndex);
        Assert.Equal("MSExchangeWarn: GetBackupItems for MS Exchange folder level failed", h.Logs.First());
        Assert.Contains("Warning: _LoadContents failed when expanding 'Mailboxes' node", h.Logs);
    }

    [Fact]
    public void RefreshingAServerNodeReadsItsItemsAgain()
    {
        // All three data sets share one file so each kind of refresh can be checked after the file
        // changes.
        string data = "<backup-data>" + Body(Legacy) + Body(Sql) + Body(Mapi) + "</backup-data>";
        Host(data, exchange: true, mapi: true);
        h.Start();
        h.Node("Mailboxes", "EX1").Expand();
        h.Select(Store1);
        h.Select(In("Admin"));
        h.Select("Exchange", "IS", "SG1");
        // Store1, Admin and SG1 were browsed first so their contents are loaded; the new file adds
        // SG3 and an HR database, and renames Sent to Notes.
        File.WriteAllText(h.DataFile, data.Replace("<storagegroup name='SG2'>", "<storagegroup name='SG3'/><storagegroup name='SG2'>")
            .Replace("<database name='Sales'", "<database name='HR'/><database name='Sales'").Replace("<folder name='Sent'/>", "<folder name='Notes'/>"));

        // Refreshing a legacy Exchange node selects the Exchange root and rebuilds its tree, so
        // SG3 appears in data order between SG1 and SG2.
        E.RefreshSelected();
        Assert.Same(h.Node("Exchange"), h.Tree.SelectedNode);
        Is(Texts(h.Node("Exchange", "IS").Nodes), "SG1", "SG3", "SG2");
        h.Select("SQL01\\PROD");
        E.RefreshSelected();
        // SQL and mailbox refreshes reload the selected node's rows.
        Is(h.Rows(), "master", "HR", "Sales", "tempdb");
        h.Select(In("Admin"));
        E.RefreshSelected();
        Is(h.Rows(), "Inbox", "Notes");
    }

    [Fact]
    public void SelectingAServerNodeReportsWhetherItsViewCanBeRefreshed()
    {
        Host("<backup-data>" + Body(Legacy) + Body(Sql) + "<systemstate/>" + Body(Mapi) + "</backup-data>", exchange: true, mapi: true);
        h.Start();
        // Start's own reports are cleared so only these six selections count; of them only the SQL
        // server node reports that its view can be refreshed.
        h.RefreshStatuses.Clear();
        h.Select("Exchange");
        h.Select("Exchange", "IS", "SG1");
        h.Select("SQL02");
        h.Select("System State");
        h.Select("Mailboxes");
        h.Select("Mailboxes", "EX1");
        Is(h.RefreshStatuses, false, false, true, false, false, false);
    }
}
