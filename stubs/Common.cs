// Stands in for the maker's common library (DalnoVan.Common, .Scheduler, .Manager, .Entities.Settings,
// DalnoVan.Plugins.Common, DalnoVan.Known.Objects, DalnoVan.WebService.BAService, DalnoVan.Forms and
// DalnoVan.Diagnostics.Interfaces): the types the explorer and its host share.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using DalnoVan.Utils.Common;

namespace DalnoVan.Common
{
    /// <summary>The plugin backends and image indexes; the host program fills them.</summary>
    public static class PluginConstants
    {
        public static DalnoVan.Plugins.ExchangeServer.ExchangeServerBackend ExchServBackend { get; set; }
        public static DalnoVan.Plugins.ExchangeVss.ExchangeVssBackend ExchangeVssBackend { get; set; }
        public static DalnoVan.Plugins.SystemState.SystemStateBackend SystemStateBackend { get; set; }
        public static DalnoVan.Plugins.MAPI.MAPIBackend MapiBackend { get; set; }

        private static readonly Dictionary<string, SqlServerPlugin> sqlServerPluginList = new Dictionary<string, SqlServerPlugin>();
        public static Dictionary<string, SqlServerPlugin> SqlServerPluginList { get { return sqlServerPluginList; } }

        public static int[] ExchImgIndexes { get; set; }
        public static int[] SQLServerImgIndexes { get; set; }
        public static int[] SysStateImgIndexes { get; set; }
        public static int[] OutlookImgIndexes { get; set; }
        public static int[] MAPIImgIndexes { get; set; }
    }

    public class SqlServerConfig
    {
        public bool Active { get; set; }
    }

    public class SqlServerPlugin
    {
        public SqlServerPlugin(SqlServerConfig config, DalnoVan.Plugins.SQLServer.SQLServerBackend backend)
        {
            SqlServerConfig = config;
            SqlServerBackend = backend;
        }

        public SqlServerConfig SqlServerConfig { get; private set; }
        public DalnoVan.Plugins.SQLServer.SQLServerBackend SqlServerBackend { get; private set; }
    }
}

namespace DalnoVan.Common.Scheduler
{
    public enum ResourceType
    {
        Directory, File
    }

    /// <summary>A file or folder of the backup schedule.</summary>
    public class ResourceItem
    {
        public ResourceItem(string name, ResourceType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; private set; }
        public ResourceType Type { get; private set; }
    }
}

namespace DalnoVan.Common.Entities.Settings
{
    public class ClientSettings
    {
        public bool ShowHiddenFiles { get; set; }
    }
}

namespace DalnoVan.Common.Manager
{
    public class ClientSettingsEngine
    {
        private readonly DalnoVan.Common.Entities.Settings.ClientSettings settings = new DalnoVan.Common.Entities.Settings.ClientSettings();

        public DalnoVan.Common.Entities.Settings.ClientSettings Settings { get { return settings; } }
    }
}

namespace DalnoVan.Plugins.Common
{
    /// <summary>
    /// Item types of the plugins. Names of several generations share one value, so each node
    /// class reaches a case in every switch it passes.
    /// </summary>
    public enum PluginBackupItemType
    {
        None = 0, ExchStorageGroup = 0,
        NodeTree = 1, StorageGroup = 2, StoreDatabase = 3, ResourceTreeId = 4, ResourceTreeNode = 5,
        ResourceDatabase = 6, ResourceMailbox = 7, ResourcePublicDatabase = 8,
        SQLNode = 9, SQLDatabase = 10, ExchangeVssNode = 11, ExchangeVssDBNode = 12,
        MAPIRootNode = 20, MAPI_Root = 20, Mapi = 20, MAPIUnknownContainer = 20,
        MAPIServerNode = 21, MAPI_Store = 21, MapiProfile = 21, MAPIAppointmentContainer = 21,
        MAPIMailboxStoreNode = 22, MAPI_MailboxFolder = 22, MapiDataStore = 22, MAPITaskContainer = 22,
        MAPIMailboxNode = 23, MAPI_Mailbox = 23, MapiFolder = 23, MAPIMailboxContainer = 23,
        MAPIPublicFolderStoreNode = 24, MAPI_PublicFolder = 24, MapiAddressBook = 24, MAPIJournalContainer = 24,
        MAPIPublicFolderNode = 25, MAPI_PublicFolderFolder = 25, MapiAddressBookContainer = 25, MAPINoteContainer = 25,
        MAPIFolderNode = 26, MAPI_MailFolder = 26, MapiMailUser = 26, MAPIEmailContainer = 26,
        MAPIMessageNode = 27, MAPI_MessageClassGroup = 27, MapiMessage = 27, MAPIMessage = 27,
        MAPIAttachmentNode = 28, MapiAttachment = 28,
        MapiClosedMessage = 29,
        MAPIContactContainer = 30
    }

    /// <summary>An item a plugin offers for backup.</summary>
    public class PluginBackupItem
    {
        public PluginBackupItem()
        {
            IsBackupable = true;
        }

        public PluginBackupItemType Type { get; set; }
        public string FullPath { get; set; }
        public virtual bool IsBackupable { get; internal set; }
        public virtual CheckBoxStates CheckBoxState { get; set; }
    }
}

namespace DalnoVan.Known.Objects
{
    public enum LogAction { Backup, ResourceVerificationResult, ServerResourcesLoading }
    public enum LogType { Warning, MSExchangeWarn }
    public enum LogStep { Startup, ResourceVerification, EachResourcesLoading }
    public enum LogResult { Error, Failure, Failed }
}

namespace DalnoVan.Known.Objects.Framework
{
    public delegate void Action();
    public delegate void Action<T1, T2, T3, T4, T5, T6>(T1 a1, T2 a2, T3 a3, T4 a4, T5 a5, T6 a6);
}

namespace DalnoVan.WebService.BAService
{
    public enum UserProfileTypes { Business, Home }
}

namespace DalnoVan.Forms
{
    /// <summary>The host's main window, and batches of UI changes made on it.</summary>
    public static class Controller
    {
        private static int updateDepth;

        public static Form MainForm { get; set; }

        /// <summary>Suspends the main form's layout until the matching EndUpdate; calls nest.</summary>
        public static void BeginUpdate()
        {
            if (updateDepth++ == 0 && MainForm != null)
                MainForm.SuspendLayout();
        }

        public static void EndUpdate()
        {
            if (updateDepth > 0 && --updateDepth == 0 && MainForm != null)
                MainForm.ResumeLayout(true);
        }
    }
}

namespace DalnoVan.Diagnostics.Interfaces
{
    public enum DiagnosticLevel { Information }

    /// <summary>Reports diagnostics to the trace listeners.</summary>
    public class DiagnosticsService
    {
        private static readonly DiagnosticsService service = new DiagnosticsService();

        public static DiagnosticsService GetDiagnosticsService()
        {
            return service;
        }

        public void ReportDiaganostigInformation(DiagnosticLevel level, object[] args, Exception exc)
        {
            Trace.WriteLine(string.Format("{0}: {1} {2}", level, string.Join(", ", args), exc));
        }
    }
}
