// Plays the host program's part: creates the plugin backends from a data file (the first argument,
// else sample-data.xml beside the program), then shows the explorer on a form.
using System;
using System.Drawing;
using System.IO;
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

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // With an argument, the path is made absolute against the current directory; every backend
        // below gets this same path.
        string data = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-data.xml");

        PluginConstants.ExchServBackend = new ExchangeServerBackend(data);
        PluginConstants.ExchangeVssBackend = new ExchangeVssBackend(data);
        // This backend's constructor takes no path, so the file is handed over through the static
        // property first.
        SystemStateBackend.DataFile = data;
        PluginConstants.SystemStateBackend = new SystemStateBackend();
        PluginConstants.MapiBackend = new MAPIBackend(data);
        // Each <sqlserver> element adds one plugin keyed by its name. A missing "active" attribute
        // makes the bool cast throw, and a repeated name makes Dictionary.Add throw.
        foreach (XElement server in XDocument.Load(data).Root.Elements("sqlserver"))
        {
            string name = (string)server.Attribute("name");
            SqlServerConfig config = new SqlServerConfig { Active = (bool)server.Attribute("active") };
            PluginConstants.SqlServerPluginList.Add(name, new SqlServerPlugin(config, new SQLServerBackend(data, name)));
        }

        Form form = new Form { Text = "Backup selection", Size = new Size(1000, 600) };
        // Controller.BeginUpdate and EndUpdate suspend and resume this form's layout; while no
        // form is set, they only count.
        Controller.MainForm = form;
        SettingsAdapter settings = new SettingsAdapter(() => UserProfileTypes.Business, () => true, () => true, () => false);
        DalnoVanExplorer explorer = new DalnoVanExplorer(settings) { Dock = DockStyle.Fill };
        ComboBox url = new ComboBox { Dock = DockStyle.Top };
        FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
        Button undo = new Button { Text = "Undo", Enabled = false };
        Button apply = new Button { Text = "Apply", Enabled = false };
        buttons.Controls.AddRange(new Control[] { undo, apply });
        // WinForms docks the last-added control first: the buttons take the bottom, the address
        // box takes the top, and the explorer, at index 0, fills what is left.
        form.Controls.AddRange(new Control[] { explorer, url, buttons });
        explorer.URL = url;
        explorer.ApplyButton = apply;
        explorer.UndoButton = undo;
        explorer.AddNetworkPlace(ShellDll.CSIDL.NETWORK);
        explorer.StartUpDirectory = StartDir.Desktop;
        // Shows the form and blocks until it closes.
        Application.Run(form);
    }
}
