/*
 * Builds an isolated environment for one test: a unique temporary Root with a desktop folder, an
 * XDG config that names it, one data file shared by every plugin backend, and a form hosting the
 * explorer with its URL box and buttons. Start builds the tree, the lookup helpers find nodes and
 * rows by their texts, and Invoke and MessagesShownBy reach non-public handlers and modal boxes.
 * Dispose removes the form and Root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using DalnoVan.Common;
using DalnoVan.Explorer;
using DalnoVan.Forms;
using DalnoVan.Plugins.ExchangeServer;
using DalnoVan.Plugins.ExchangeVss;
using DalnoVan.Plugins.MAPI;
using DalnoVan.Plugins.SQLServer;
using DalnoVan.Plugins.SystemState;
using DalnoVan.WebService.BAService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Hosts the explorer on a form the way the example does, over a desktop folder, a local data
/// folder and a server data file of the test's own.
/// </summary>
public sealed class Harness : IDisposable
{
    /// <summary>
    /// A new GUID per harness gives each test its own folder under the system temp directory, so
    /// files written by one test do not show in another.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "explorer-tests", Guid.NewGuid().ToString("N"));
    public readonly Form Form = new Form();
    public DalnoVanExplorer Explorer;
    public readonly List<string> Logs = new List<string>();
    public readonly List<bool> RefreshStatuses = new List<bool>();

    public Harness(string data = "<backup-data />", bool exchange = false, bool mapi = false, bool domainController = false)
    {
        Directory.CreateDirectory(Desktop);
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        // user-dirs.dirs maps the desktop and music folders into Root; Music is not created here,
        // and tests create it when they need it.
        File.WriteAllText(Path.Combine(Root, "config", "user-dirs.dirs"),
            "XDG_DESKTOP_DIR=\"" + Desktop + "\"\nXDG_MUSIC_DIR=\"" + Path.Combine(Desktop, "Music") + "\"\n");
        // These variables and the static backend fields below are process-wide, which is why the
        // assembly attribute turns off parallel test runs.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local"));
        File.WriteAllText(DataFile, data);

        PluginConstants.ExchServBackend = new ExchangeServerBackend(DataFile);
        PluginConstants.ExchangeVssBackend = new ExchangeVssBackend(DataFile);
        SystemStateBackend.DataFile = DataFile;
        PluginConstants.SystemStateBackend = new SystemStateBackend();
        PluginConstants.MapiBackend = new MAPIBackend(DataFile);
        // The SQL plugin list is static, so it is emptied first; each sqlserver element then
        // registers a plugin under its name, taking its active attribute as the config's Active
        // flag.
        PluginConstants.SqlServerPluginList.Clear();
        foreach (XElement server in XDocument.Parse(data).Root.Elements("sqlserver"))
        {
            string name = (string)server.Attribute("name");
            PluginConstants.SqlServerPluginList.Add(name, new SqlServerPlugin(
                new SqlServerConfig { Active = (bool)server.Attribute("active") }, new SQLServerBackend(DataFile, name)));
        }

        Controller.MainForm = Form;
        // The settings adapter reads the profile type and the Exchange, MAPI and domain-controller
        // flags through delegates, here fixed by the constructor's arguments.
        Explorer = new DalnoVanExplorer(new SettingsAdapter(() => UserProfileTypes.Business,
            () => exchange, () => mapi, () => domainController)) { Dock = DockStyle.Fill };
        Explorer.URL = new ComboBox();
        Explorer.ApplyButton = new Button();
        Explorer.UndoButton = new Button();
        // Each logged message is kept prefixed with its type, so tests can compare strings such as
        // "Warning: ...".
        Explorer.OnLogEvent += (message, e, action, type, step, result) => Logs.Add(type + ": " + message);
        Explorer.OnRefreshStatusUpdated += (sender, status) => RefreshStatuses.Add(status);
        Form.Controls.Add(Explorer);
        Form.Controls.Add(Explorer.URL);
        Explorer.AddNetworkPlace(ShellDll.CSIDL.NETWORK);
        Form.Show();
    }

    public string Desktop { get { return Path.Combine(Root, "Desktop"); } }
    public string DataFile { get { return Path.Combine(Root, "data.xml"); } }

    /// <summary>
    /// Setting StartUpDirectory builds the tree from the desktop, and DoEvents runs queued window
    /// messages so the tree is shown and selected before assertions; tests call Start again to
    /// rebuild with changed settings.
    /// </summary>
    public void Start()
    {
        Explorer.StartUpDirectory = StartDir.Desktop;
        Application.DoEvents();
    }

    public TreeView Tree { get { return Find<TreeView>(Explorer); } }
    public ListView List { get { return Find<ListView>(Explorer); } }

    /// <summary>
    /// Depth-first search of the control tree that returns the first control of type T, or null.
    /// </summary>
    private static T Find<T>(Control parent) where T : Control
    {
        foreach (Control child in parent.Controls)
        {
            T found = child as T ?? Find<T>(child);
            if (found != null)
                return found;
        }
        return null;
    }

    /// <summary>The tree node reached by these texts from the top level.</summary>
    public TreeNode Node(params string[] texts)
    {
        TreeNodeCollection nodes = Tree.Nodes;
        TreeNode node = null;
        foreach (string text in texts)
        {
            // Single fails unless exactly one child carries the text, so a duplicate or missing
            // name stops the test at this step.
            node = nodes.Cast<TreeNode>().Single(n => n.Text == text);
            nodes = node.Nodes;
        }
        return node;
    }

    public TreeNode Select(params string[] texts)
    {
        TreeNode node = Node(texts);
        // Setting SelectedNode raises the tree's selection events, which fill the list for the
        // selected node.
        Tree.SelectedNode = node;
        return node;
    }

    public ListViewItem Row(string text)
    {
        return List.Items.Cast<ListViewItem>().Single(i => i.Text == text);
    }

    public string[] Rows()
    {
        return List.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
    }

    /// <summary>Double-clicks a row, as a user selects it and double-clicks it.</summary>
    public void DoubleClick(string text)
    {
        ListViewItem row = Row(text);
        // Earlier selections are cleared so the double-click acts on this row alone.
        List.SelectedItems.Clear();
        row.Selected = true;
        Invoke(List, "OnDoubleClick", EventArgs.Empty);
    }

    public static object Invoke(object target, string method, params object[] args)
    {
        Type type = target.GetType();
        MethodInfo info = null;
        // Walks up the base types because GetMethods does not return private methods declared on a
        // base class; the first method with the name and argument count wins, so overloads are
        // told apart only by count.
        for (; info == null && type != null; type = type.BaseType)
            info = type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .FirstOrDefault(m => m.Name == method && m.GetParameters().Length == args.Length);
        return info.Invoke(target, args);
    }

    /// <summary>Runs the action and returns the texts of the message boxes it showed, closing each.</summary>
    public static List<string> MessagesShownBy(Action action)
    {
        List<string> texts = new List<string>();
        // A Forms timer ticks on the UI thread, also inside a message box's modal loop, so every
        // 50 ms it reads each open box's text from its private msgbox_text field and closes it,
        // letting the action return.
        Timer timer = new Timer { Interval = 50 };
        timer.Tick += (sender, e) =>
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                box.Close();
            }
        };
        timer.Start();
        try
        {
            action();
        }
        finally
        {
            // Disposing stops the timer so it cannot close boxes after the action ends.
            timer.Dispose();
        }
        return texts;
    }

    public void Dispose()
    {
        Form.Dispose();
        // Root is deleted recursively with everything the test wrote under it.
        Directory.Delete(Root, true);
    }
}
