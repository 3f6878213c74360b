/*
 * Drives the explorer control through a Harness over a temporary desktop folder and checks the
 * file-system side. It covers which nodes and rows show, how hidden and mail folders are filtered,
 * how navigation and history move the selection, and how ticking folders and files fills Resources
 * while parent and child check states stay in step. Each test builds its own harness in a using
 * block and creates folders before calling Start, so the tree is read with them in place. It then
 * asserts on the tree, the list rows and the explorer's properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DalnoVan.Common.Manager;
using DalnoVan.Common.Scheduler;
using DalnoVan.Explorer;
using DalnoVan.Utils.Common;
using Xunit;

public class FileSystemTests
{
    /// <summary>
    /// Builds Projects with Docs (holding Drafts and d.txt) and Code, a sibling Other, and two
    /// files whose 100 and 3000 ASCII characters give sizes of 100 and 3000 bytes; returns the
    /// Projects path.
    /// </summary>
    private static string MakeTree(Harness h)
    {
        string projects = Path.Combine(h.Desktop, "Projects");
        Directory.CreateDirectory(Path.Combine(projects, "Docs", "Drafts"));
        Directory.CreateDirectory(Path.Combine(projects, "Code"));
        Directory.CreateDirectory(Path.Combine(h.Desktop, "Other"));
        File.WriteAllText(Path.Combine(projects, "a.txt"), new string('a', 100));
        File.WriteAllText(Path.Combine(projects, "big.bin"), new string('b', 3000));
        File.WriteAllText(Path.Combine(projects, "Docs", "d.txt"), "d");
        return projects;
    }

    /// <summary>
    /// Texts of a node's direct children in display order, so assertions on them also check order.
    /// </summary>
    private static string[] Names(TreeNode node)
    {
        return node.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
    }

    /// <summary>
    /// The check state the explorer keeps on the CShItem in the tag, which can be Partial where the
    /// node's own boolean Checked flag cannot.
    /// </summary>
    private static CheckBoxStates State(TreeNode node)
    {
        return ((CShItem)node.Tag).CheckBoxState;
    }

    [Fact]
    public void ShowsTheDesktopWithMyComputerAndItsDrives()
    {
        using (Harness h = new Harness())
        {
            Directory.CreateDirectory(Path.Combine(h.Desktop, "Projects"));
            h.Start();

            // After Start the desktop is the first root, selected and expanded, with My Computer
            // listed ahead of the desktop folders.
            Assert.Equal("Desktop", h.Tree.Nodes[0].Text);
            Assert.Same(h.Tree.Nodes[0], h.Tree.SelectedNode);
            Assert.True(h.Tree.Nodes[0].IsExpanded);
            Assert.Equal(new[] { CShItem.strMyComputer, "Projects" }, Names(h.Tree.Nodes[0]));
            // My Computer lists the file-system root "/" as its drive.
            Assert.Contains("/", Names(h.Node("Desktop", CShItem.strMyComputer)));

            h.Select("Desktop", CShItem.strMyComputer);
            // The drive row leaves the created and modified columns (sub-items 3 and 4) empty,
            // while folder rows inside it fill them from the directory's own times, formatted with
            // ToString in the current culture.
            Assert.Equal(new[] { "", "" }, new[] { h.Row("/").SubItems[3].Text, h.Row("/").SubItems[4].Text });
            h.Select("Desktop", CShItem.strMyComputer, "/");
            Assert.Equal(Directory.GetCreationTime("/usr").ToString(), h.Row("usr").SubItems[3].Text);
            Assert.Equal(Directory.GetLastWriteTime("/usr").ToString(), h.Row("usr").SubItems[4].Text);
        }
    }

    [Fact]
    public void HidesHiddenAndListedFoldersAndHiddenFiles()
    {
        using (Harness h = new Harness())
        {
            // .hidden and .secret count as hidden through their leading dot, while Music is hidden
            // only because the harness maps the music folder to Desktop/Music and AddFolderToHide
            // names it.
            Directory.CreateDirectory(Path.Combine(h.Desktop, ".hidden"));
            Directory.CreateDirectory(Path.Combine(h.Desktop, "Music"));
            Directory.CreateDirectory(Path.Combine(h.Desktop, "Notes"));
            File.WriteAllText(Path.Combine(h.Desktop, ".secret"), "s");
            h.Explorer.AddFolderToHide(ShellDll.CSIDL.MYMUSIC);
            h.Start();
            Assert.Equal(new[] { CShItem.strMyComputer, "Notes" }, Names(h.Tree.Nodes[0]));
            Assert.DoesNotContain(".secret", h.Rows());

            // ShowHiddenFolders brings back dot folders in the tree but not dot files in the list,
            // and the ShowHiddenFiles setting below does the reverse; Start is called again each
            // time so the tree is rebuilt with the new flags.
            h.Explorer.ShowHiddenFolders = true;
            h.Start();
            Assert.Equal(new[] { CShItem.strMyComputer, ".hidden", "Notes" }, Names(h.Tree.Nodes[0]));
            Assert.DoesNotContain(".secret", h.Rows());

            h.Explorer.ShowHiddenFolders = false;
            Singleton<ClientSettingsEngine>.Instance.Settings.ShowHiddenFiles = true;
            try
            {
                h.Start();
                Assert.DoesNotContain(".hidden", Names(h.Tree.Nodes[0]));
                Assert.Contains(".secret", h.Rows());
            }
            finally
            {
                // The setting lives on a process-wide singleton, so it is reset even if an
                // assertion fails, keeping later tests on the default.
                Singleton<ClientSettingsEngine>.Instance.Settings.ShowHiddenFiles = false;
            }
        }
    }

    [Fact]
    public void ShowsTheMailFoldersThatExist()
    {
        using (Harness h = new Harness())
        {
            h.Start();
            Assert.DoesNotContain("Microsoft Outlook", Names(h.Tree.Nodes[0]));
            Assert.DoesNotContain("Outlook Express", Names(h.Tree.Nodes[0]));
            // Mail folders show only once their data folders exist under XDG_DATA_HOME, which the
            // harness points at Root/local; Start is repeated to pick them up.
            Directory.CreateDirectory(Path.Combine(h.Root, "local", "Microsoft", "Outlook"));
            Directory.CreateDirectory(Path.Combine(h.Root, "local", "Identities", "{1}", "Microsoft", "Outlook Express"));
            h.Start();
            Assert.Contains("Microsoft Outlook", Names(h.Tree.Nodes[0]));
            Assert.Contains("Outlook Express", Names(h.Tree.Nodes[0]));
        }
    }

    [Fact]
    public void BrowsingAFolderListsItsContents()
    {
        using (Harness h = new Harness())
        {
            string projects = MakeTree(h);
            h.Start();
            List<string> paths = new List<string>();
            int nodeChanges = 0;
            // OnCurrentPathChanged is assigned, replacing any handler already set, while
            // OnNodeChanged is subscribed with +=.
            h.Explorer.OnCurrentPathChanged = paths.Add;
            h.Explorer.OnNodeChanged += () => nodeChanges++;

            TreeNode node = h.Select("Desktop", "Projects");

            Assert.Equal(new[] { "Code", "Docs" }, Names(node));
            // The list holds folders and files alike; it is compared unordered because sorting is
            // not under test here.
            Assert.Equal(new[] { "Code", "Docs", "big.bin", "a.txt" }.OrderBy(x => x), h.Rows().OrderBy(x => x));
            ListViewItem a = h.Row("a.txt");
            // The size column shows whole bytes below a kilobyte, and the type column is built
            // from the extension.
            Assert.Equal("100 Bytes", a.SubItems[1].Text);
            Assert.Equal("TXT File", a.SubItems[2].Text);
            Assert.Equal(File.GetCreationTime(Path.Combine(projects, "a.txt")).ToString(), a.SubItems[3].Text);
            Assert.Equal(File.GetLastWriteTime(Path.Combine(projects, "a.txt")).ToString(), a.SubItems[4].Text);
            // big.bin's 3000 bytes show as "2 KB": 3000 / 1024 = 2.93 is cut to whole kilobytes,
            // not rounded.
            Assert.Equal("2 KB", h.Row("big.bin").SubItems[1].Text);
            Assert.Equal(projects, h.Explorer.CurrentPath);
            Assert.Equal(new[] { projects }, paths);
            // RefreshStatuses holds every status raised since the harness was built, so the two
            // true reports span start-up as well as this selection, while the node-change count
            // starts after Start and sees just this one.
            Assert.Equal(new[] { true, true }, h.RefreshStatuses);
            Assert.Equal(1, nodeChanges);
            // The visited path is put first in the URL combo box's items.
            Assert.Equal(projects, h.Explorer.URL.Items[0]);
        }
    }

    [Fact]
    public void AColumnClickSortsByThatColumnAndASecondReverses()
    {
        using (Harness h = new Harness())
        {
            string projects = MakeTree(h);
            // The write times make big.bin older than a.txt, while a.txt's last access is set
            // earliest of all, so a sort by access time instead of write time would put a.txt
            // first in the last assertion.
            File.SetLastWriteTime(Path.Combine(projects, "a.txt"), new DateTime(2020, 1, 1));
            File.SetLastWriteTime(Path.Combine(projects, "big.bin"), new DateTime(2010, 1, 1));
            File.SetLastAccessTime(Path.Combine(projects, "a.txt"), new DateTime(2000, 1, 1));
            h.Start();
            h.Select("Desktop", "Projects");

            // Column 1 is size: the first click sorts ascending with folders ahead of files (a.txt
            // at 100 bytes before big.bin at 3000), and the second reverses so files lead, largest
            // first.
            Harness.Invoke(h.List, "OnColumnClick", new ColumnClickEventArgs(1));
            Assert.Equal(new[] { "Code", "Docs", "a.txt", "big.bin" }, h.Rows());
            Harness.Invoke(h.List, "OnColumnClick", new ColumnClickEventArgs(1));
            Assert.Equal(new[] { "big.bin", "a.txt" }, h.Rows().Take(2));
            // Clicking a different column, 4 (modified), starts again ascending with folders
            // first, so the older big.bin precedes a.txt.
            Harness.Invoke(h.List, "OnColumnClick", new ColumnClickEventArgs(4));
            Assert.Equal(new[] { "big.bin", "a.txt" }, h.Rows().Skip(2));
        }
    }

    [Fact]
    public void NavigatesToFoldersAndThroughTheHistory()
    {
        // Exchange is switched on with a VSS writer in the data so the tree has a Writer node for
        // the last steps.
        using (Harness h = new Harness("<backup-data><exchangevss name='Writer'><storagegroup name='SG1'/></exchangevss></backup-data>", exchange: true))
        {
            string projects = MakeTree(h);
            string docs = Path.Combine(projects, "Docs");
            string code = Path.Combine(projects, "Code");
            h.Start();
            int historyChanges = 0;
            h.Explorer.OnHistoryChanged += () => historyChanges++;

            // Each GoToFolder selects the tree node whose CShItem path matches and adds it to the
            // history, so after two visits Back is possible and Forward is not until GoBack moves
            // a step.
            h.Explorer.GoToFolder(docs);
            Assert.Equal(docs, ((CShItem)h.Tree.SelectedNode.Tag).Path);
            h.Explorer.GoToFolder(code);
            Assert.Equal(code, ((CShItem)h.Tree.SelectedNode.Tag).Path);
            Assert.Equal(code, h.Explorer.URL.Text);
            Assert.True(historyChanges > 0);
            Assert.True(h.Explorer.CanGoBack);
            Assert.False(h.Explorer.CanGoForward);

            h.Explorer.GoBack();
            Assert.Equal(docs, h.Explorer.CurrentPath);
            Assert.True(h.Explorer.CanGoForward);
            h.Explorer.GoForward();
            Assert.Equal(code, h.Explorer.CurrentPath);

            // GoUp goes to the parent folder, and double-clicking a folder row opens it as a
            // selection would.
            Assert.True(h.Explorer.CanGoUp);
            h.Explorer.GoUp();
            Assert.Equal(projects, h.Explorer.CurrentPath);
            h.DoubleClick("Docs");
            Assert.Equal(docs, h.Explorer.CurrentPath);

            h.Explorer.ClearHistory();
            Assert.False(h.Explorer.CanGoBack);

            // An empty path selects the desktop root, and My Computer's own CShItem path finds its
            // node.
            h.Explorer.GoToFolder("");
            Assert.Same(h.Tree.Nodes[0], h.Tree.SelectedNode);
            TreeNode myComputer = h.Node("Desktop", CShItem.strMyComputer);
            h.Explorer.GoToFolder(((CShItem)myComputer.Tag).Path);
            Assert.Same(myComputer, h.Tree.SelectedNode);
            TreeNode writer = h.Select("Writer"); // its only child is the untagged placeholder
            // With Writer selected, the same My Computer path is expected to leave Writer selected
            // rather than move as it did above.
            h.Explorer.GoToFolder(((CShItem)myComputer.Tag).Path);
            Assert.Same(writer, h.Tree.SelectedNode);
        }
    }

    [Fact]
    public void TheHistoryKeepsTheLastTwentyFolders()
    {
        using (Harness h = new Harness())
        {
            // 22 folders are visited after the start-up desktop; the history keeps 20 entries, F2
            // through F21, so 19 GoBack calls reach F2 while F0, F1 and the desktop are dropped.
            for (int i = 0; i < 22; i++)
                Directory.CreateDirectory(Path.Combine(h.Desktop, "F" + i));
            h.Start();
            for (int i = 0; i < 22; i++)
                h.Explorer.GoToFolder(Path.Combine(h.Desktop, "F" + i));
            int steps = 0;
            for (; h.Explorer.CanGoBack; steps++)
                h.Explorer.GoBack();
            Assert.Equal(19, steps);
            Assert.Equal(Path.Combine(h.Desktop, "F2"), h.Explorer.CurrentPath);
        }
    }

    [Fact]
    public void AMissingPathShowsAMessageAndKeepsTheSelection()
    {
        using (Harness h = new Harness())
        {
            string projects = MakeTree(h);
            h.Start();
            h.Explorer.GoToFolder(projects);
            string missing = Path.Combine(h.Root, "missing");

            // GoToFolder on a path that does not exist shows one message box naming it and leaves
            // Projects selected.
            List<string> messages = Harness.MessagesShownBy(() => h.Explorer.GoToFolder(missing));

            Assert.Equal(new[] { "The path '" + missing + "' does not exist." }, messages);
            Assert.Equal(projects, ((CShItem)h.Tree.SelectedNode.Tag).Path);
        }
    }

    [Fact]
    public void RefreshReloadsTheSelectedFolderAndTheListGivesTheSelectedPath()
    {
        using (Harness h = new Harness())
        {
            string projects = MakeTree(h);
            h.Start();
            h.Explorer.GoToFolder(projects);
            // The folder is created after the listing was read, so it appears only after
            // RefreshSelected reloads both the tree children and the rows.
            Directory.CreateDirectory(Path.Combine(projects, "New"));

            h.Explorer.RefreshSelected();

            Assert.Contains("New", h.Rows());
            Assert.Contains("New", Names(h.Tree.SelectedNode));
            h.Row("a.txt").Selected = true;
            // GetSelectedPath joins the current folder with the selected row's text.
            Assert.Equal(Path.Combine(projects, "a.txt"), h.Explorer.GetSelectedPath());
        }
    }

    [Fact]
    public void TickingAFolderSchedulesItAndItsLoadedSubfolders()
    {
        using (Harness h = new Harness())
        {
            string projects = MakeTree(h);
            h.Start();
            h.Explorer.GoToFolder(projects);
            TreeNode node = h.Tree.SelectedNode;
            // Nodes[1] is Docs, as children sort Code then Docs; expanding it loads Drafts so the
            // test can see that a tick reaches loaded grandchildren.
            node.Nodes[1].Expand();

            node.Checked = true;

            // Only the ticked folder itself becomes a Directory resource; its descendants show
            // Checked without entries of their own, and the desktop parent turns Partial.
            Assert.Equal(new[] { projects }, h.Explorer.Resources.Select(r => r.Name));
            Assert.Equal(ResourceType.Directory, h.Explorer.Resources[0].Type);
            Assert.Equal(CheckBoxStates.Checked, State(node));
            Assert.Equal(CheckBoxStates.Checked, State(node.Nodes[1].Nodes[0]));
            Assert.True(h.Explorer.TaskModified);
            Assert.True(h.Explorer.ApplyButton.Enabled && h.Explorer.UndoButton.Enabled);
            Assert.Equal(CheckBoxStates.Partial, State(node.Parent));

            // Assigning true again, though Checked is already true, is expected to untick: the
            // explorer flips its own state on each check event and removes the resource.
            node.Checked = true;
            Assert.Empty(h.Explorer.Resources);
            Assert.Equal(CheckBoxStates.Unchecked, State(node));
        }
    }

    [Fact]
    public void TickingTheLastChildSchedulesTheParentInstead()
    {
        using (Harness h = new Harness())
        {
            string projects = MakeTree(h);
            string docs = Path.Combine(projects, "Docs");
            h.Start();
            h.Explorer.GoToFolder(docs);
            TreeNode docsNode = h.Tree.SelectedNode;

            // Double-clicking a file row ticks it (state image 2) and makes the file itself the
            // resource, leaving Docs Partial.
            h.DoubleClick("d.txt");
            Assert.Equal(new[] { Path.Combine(docs, "d.txt") }, h.Explorer.Resources.Select(r => r.Name));
            Assert.Equal(2, h.Row("d.txt").StateImageIndex);
            Assert.Equal(CheckBoxStates.Partial, State(docsNode));

            // Ticking Drafts completes Docs's children, so the entries collapse into one for Docs.
            docsNode.Nodes[0].Checked = true;
            Assert.Equal(new[] { docs }, h.Explorer.Resources.Select(r => r.Name));
            Assert.Equal(CheckBoxStates.Checked, State(docsNode));

            // Unticking d.txt under a ticked Docs splits the folder back into its remaining ticked
            // child, Drafts, and the row returns to image 1.
            h.DoubleClick("d.txt");
            Assert.Equal(new[] { Path.Combine(docs, "Drafts") }, h.Explorer.Resources.Select(r => r.Name));
            Assert.Equal(1, h.Row("d.txt").StateImageIndex);
        }
    }

    [Fact]
    public void ResourcesGivenBeforeTheTreeIsBuiltShowTicked()
    {
        using (Harness h = new Harness())
        {
            string projects = MakeTree(h);
            // Resources set before Start are matched as nodes load: Projects holds a ticked child
            // and shows Partial, and Docs shows Checked once Projects is browsed.
            h.Explorer.Resources = new List<ResourceItem> { new ResourceItem(Path.Combine(projects, "Docs"), ResourceType.Directory) };
            h.Start();
            TreeNode node = h.Node("Desktop", "Projects");
            Assert.Equal(CheckBoxStates.Partial, State(node));
            h.Select("Desktop", "Projects");
            Assert.Equal(CheckBoxStates.Checked, State(node.Nodes[1]));
            Assert.Equal(2, h.Row("Docs").StateImageIndex);
            Assert.Equal(1, h.Row("Code").StateImageIndex);
        }
    }

    [Fact]
    public void TickingTheOutlookFolderWithoutMailFilesWarnsAndStillSchedules()
    {
        using (Harness h = new Harness())
        {
            string outlook = Path.Combine(h.Root, "local", "Microsoft", "Outlook");
            Directory.CreateDirectory(outlook);
            h.Start();
            TreeNode node = h.Node("Desktop", "Microsoft Outlook");

            // Ticking Microsoft Outlook with no .pst or .ost file in its folder shows one warning,
            // yet the folder is still added as a resource.
            List<string> messages = Harness.MessagesShownBy(() => node.Checked = true);

            Assert.Equal(new[] { "The Microsoft Outlook folder holds no mail file (*.pst or *.ost)." }, messages);
            Assert.Equal(new[] { outlook }, h.Explorer.Resources.Select(r => r.Name));
        }
    }

    [Fact]
    public void ShowContextMenuClearsAndRestoresTheDefaultMenus()
    {
        using (Harness h = new Harness())
        {
            ContextMenu own = new ContextMenu();
            // Turning the menus off clears both controls' menus; turning them on puts the default
            // back on the tree but keeps a menu the list was given meanwhile.
            h.Explorer.ShowContextMenu = false;
            Assert.Null(h.Tree.ContextMenu);
            Assert.Null(h.List.ContextMenu);
            h.List.ContextMenu = own;
            h.Explorer.ShowContextMenu = true;
            Assert.NotNull(h.Tree.ContextMenu);
            Assert.Same(own, h.List.ContextMenu);
        }
    }
}
