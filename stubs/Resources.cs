// Stands in for the maker's resource library (DalnoVan.Resources and
// DalnoVan.Resources.Constants.Language): image lists of blank placeholder images, and the texts the
// explorer asks for.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DalnoVan.Resources
{
    public class BAResources
    {
        private static readonly BAResources instance = new BAResources();

        /// <summary>How many images each view's list holds: as many as its callers index.</summary>
        private static readonly Dictionary<string, int> imageCounts = new Dictionary<string, int>
        {
            { "View.LocalView.Exchange", 5 },
            { "View.LocalView.SQLServer", 2 },
            { "View.LocalView.SystemState", 6 },
            { "View.LocalView.Outlook", 2 },
            { "View.LocalView.MAPI", System.Enum.GetValues(typeof(DalnoVan.Plugins.MAPI.PluginImages)).Length },
            { "View.LocalView.CheckBox", 7 },
        };

        public static BAResources Instance { get { return instance; } }

        /// <summary>A new list of blank 16x16 placeholder images for the given view.</summary>
        public ImageList GetViewImageList(string key)
        {
            ImageList list = new ImageList();
            list.ImageSize = new Size(16, 16);
            for (int i = 0; i < imageCounts[key]; i++)
                list.Images.Add(new Bitmap(16, 16));
            return list;
        }
    }
}

namespace DalnoVan.Resources.Constants.Language
{
    public static class ResourceStrings
    {
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>
        {
            { "LBLFOLDERS", "Folders" },
            { "FILEVIEW_NAME_COLUMN", "Name" },
            { "FILEVIEW_SIZE_COLUMN", "Size" },
            { "FILEVIEW_TYPE_COLUMN", "Type" },
            { "FILEVIEW_MODIFICATION_DATE_COLUMN", "Date Modified" },
            { "FILEVIEW_CREATION_DATE_COLUMN", "Date Created" },
            { "PATH_NOT_EXIST", "The path '{0}' does not exist." },
            { "MESSAGE_NOOUTLOOKFILE", "The Microsoft Outlook folder holds no mail file (*.pst or *.ost)." },
            { "MESSAGE_NOOUTLOOKEXPRESSFILE", "The Outlook Express folder holds no mail file (*.dbx or *.idx)." },
            { "NTBACKUP_NOTEXIST", "NTBackup (ntbackup.exe) was not found, so System State cannot be backed up." },
        };

        /// <summary>An unknown key is returned as it is.</summary>
        public static string GetString(string key)
        {
            string text;
            return strings.TryGetValue(key, out text) ? text : key;
        }
    }
}
