using System.IO;
using System.Linq;
using DalnoVan.Explorer;
using Xunit;

public class FileSystemTests
{
    [Fact]
    public void ShowsTheDesktopWithMyComputerAndItsDrives()
    {
        using (Harness h = new Harness())
        {
            Directory.CreateDirectory(Path.Combine(h.Desktop, "Projects"));
            Directory.CreateDirectory(Path.Combine(h.Desktop, ".hidden"));
            h.Start();

            Assert.Equal("Desktop", h.Tree.Nodes[0].Text);
            Assert.Same(h.Tree.Nodes[0], h.Tree.SelectedNode);
            Assert.True(h.Tree.Nodes[0].IsExpanded);
            Assert.Equal(new[] { CShItem.strMyComputer, "Projects" }, h.Tree.Nodes[0].Nodes.Cast<System.Windows.Forms.TreeNode>().Select(n => n.Text));
            Assert.Contains("/", h.Node("Desktop", CShItem.strMyComputer).Nodes.Cast<System.Windows.Forms.TreeNode>().Select(n => n.Text));
        }
    }
}
