/*
 * Explorer items are built over System.IO: three virtual roots marked by "::{guid}" path strings
 * (desktop, My Computer, network) and file-system items backed by a FileSystemInfo. The desktop's
 * child folders are a My Computer item followed by the subfolders of the user's desktop folder. My
 * Computer's children are the usable drives, and a file-system folder's children are its
 * subfolders and files. GetDirectories and GetItems build children on first use and keep them
 * until a refresh or Dispose, each child getting this item as Parent. SortFlag and CompareTo order
 * items for display.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using DalnoVan.Utils.Common;

namespace DalnoVan.Explorer
{
    /// <summary>
    /// A shell item of the explorer, read through System.IO: the virtual desktop (My Computer and
    /// the folders of the user's desktop folder), My Computer (the drives), the network, and the
    /// file-system folders and files under their real full paths. Children are read once and
    /// cached, so their check-box states stay with them until a refresh.
    /// </summary>
    public class CShItem : IComparable, IDisposable
    {
        private const string MY_COMPUTER_UID = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}";
        private const string NETWORK_UID = "::{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}";
        private static readonly string DESKTOP_PATH = "::{" + ShellDll.DesktopGUID + "}";

        /// <summary>
        /// Null for the three virtual items; IsFileSystem, IsFolder, SortFlag and TypeName all
        /// branch on that.
        /// </summary>
        private FileSystemInfo info;
        /// <summary>
        /// Cached child lists, null until first read; each child is created with this item as its
        /// Parent.
        /// </summary>
        private ArrayList directories;
        private ArrayList items;

        public CShItem(ShellDll.CSIDL folder)
        {
            switch (folder)
            {
                case ShellDll.CSIDL.DESKTOP:
                    InitVirtual(DESKTOP_PATH, "Desktop");
                    break;
                case ShellDll.CSIDL.DRIVES:
                    InitVirtual(MY_COMPUTER_UID, strMyComputer);
                    break;
                case ShellDll.CSIDL.NETWORK:
                    InitVirtual(NETWORK_UID, "Network");
                    break;
                default:
                    // The CSIDL value is cast straight to Environment.SpecialFolder, so it must
                    // equal one of its values; for example MYMUSIC 0x0d is SpecialFolder.MyMusic
                    // (13).
                    InitFileSystem(Environment.GetFolderPath((Environment.SpecialFolder)folder));
                    break;
            }
        }

        public CShItem(string path)
        {
            InitFileSystem(path);
        }

        private CShItem(string path, CShItem parent)
        {
            InitFileSystem(path);
            Parent = parent;
        }

        /// <summary>
        /// Used for the My Computer item under the desktop, so that item gets the desktop as
        /// Parent.
        /// </summary>
        private CShItem(ShellDll.CSIDL folder, CShItem parent)
            : this(folder)
        {
            Parent = parent;
        }

        private void InitVirtual(string path, string displayName)
        {
            Path = path;
            DisplayName = displayName;
        }

        private void InitFileSystem(string path)
        {
            // Any path that is not an existing directory becomes a FileInfo, even when nothing
            // exists there, so a missing folder path yields a file item.
            info = Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
            // FullName is absolute: a relative path is resolved against the current directory.
            Path = info.FullName;
            DisplayName = info.Name;
        }

        public static string strMyComputer { get { return "My Computer"; } }

        public static CShItem GetDeskTop()
        {
            return new CShItem(ShellDll.CSIDL.DESKTOP);
        }

        /// <summary>The item of a shell folder; the profile does not change the items here.</summary>
        public static CShItem GetCShItem(ShellDll.CSIDL folder, bool isHomeProfile)
        {
            return new CShItem(folder);
        }

        public string Path { get; private set; }
        public string DisplayName { get; private set; }
        public CShItem Parent { get; private set; }
        public CheckBoxStates CheckBoxState { get; set; }

        public bool IsFileSystem { get { return info != null; } }
        public bool IsFolder { get { return info == null || info is DirectoryInfo; } }
        /// <summary>
        /// A disk is a directory whose full name equals its root: "C:\" has root "C:\", while
        /// "C:\Data" does not.
        /// </summary>
        public bool IsDisk { get { return info is DirectoryInfo && info.FullName == System.IO.Path.GetPathRoot(info.FullName); } }
        /// <summary>
        /// A disk root never counts as hidden, whatever attributes it reports.
        /// </summary>
        public bool IsHidden { get { return info != null && !IsDisk && (info.Attributes & FileAttributes.Hidden) != 0; } }
        public bool IsLink { get { return info is FileInfo && string.Equals(info.Extension, ".lnk", StringComparison.OrdinalIgnoreCase); } }
        public string clsPidl { get { return Path; } }
        public long Length { get { return info is FileInfo ? ((FileInfo)info).Length : 0; } }
        public DateTime CreationTime { get { return info == null ? DateTime.MinValue : info.CreationTime; } }
        public DateTime LastWriteTime { get { return info == null ? DateTime.MinValue : info.LastWriteTime; } }

        /// <summary>Sorts virtual items first, then disks, folders and files.</summary>
        public int SortFlag
        {
            // Virtual 3, disk 2, folder 1, file 0; CompareTo puts higher flags first.
            get { return info == null ? 3 : IsDisk ? 2 : IsFolder ? 1 : 0; }
        }

        public string TypeName
        {
            get
            {
                if (info == null)
                    return "System Folder";
                if (IsDisk)
                    return "Local Disk";
                if (IsFolder)
                    return "File Folder";
                // For example "report.pdf" gives "PDF File"; no extension, or a bare ".", gives
                // "File".
                return info.Extension.Length > 1 ? info.Extension.Substring(1).ToUpperInvariant() + " File" : "File";
            }
        }

        /// <summary>The child folders; read again when refresh is set.</summary>
        public ArrayList GetDirectories(bool refresh, bool isHomeProfile)
        {
            // A refresh builds new child objects, so check-box states set on the old children are
            // lost.
            if (directories == null || refresh)
                directories = ReadDirectories();
            return directories;
        }

        /// <summary>The child files; read again when refresh is set.</summary>
        public ArrayList GetItems(bool refresh, bool isHomeProfile)
        {
            // The desktop's files come from the desktop folder; for any other virtual item, or a
            // file, the cast gives null and the list stays empty.
            if (items == null || refresh)
                items = Read(IsDesktop ? DesktopFolder() : info as DirectoryInfo, false, new ArrayList());
            return items;
        }

        internal bool IsDesktop
        {
            get { return Path == DESKTOP_PATH; }
        }

        private static DirectoryInfo DesktopFolder()
        {
            return new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        }

        private ArrayList ReadDirectories()
        {
            ArrayList list = new ArrayList();
            if (Path == MY_COMPUTER_UID)
            {
                // Only ready drives are listed, leaving out RAM disks and drives of unknown type
                // or with no root.
                foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType != DriveType.Ram &&
                                                                            d.DriveType != DriveType.Unknown && d.DriveType != DriveType.NoRootDirectory))
                    list.Add(new CShItem(drive.RootDirectory.FullName, this));
                return list;
            }
            // The network item and file items pass a null folder here and get an empty list.
            if (!IsDesktop)
                return Read(info as DirectoryInfo, true, list);
            // The desktop's list starts with My Computer, then the desktop folder's subfolders
            // follow.
            list.Add(new CShItem(ShellDll.CSIDL.DRIVES, this));
            return Read(DesktopFolder(), true, list);
        }

        /// <summary>Adds the folder's subfolders or files.</summary>
        private ArrayList Read(DirectoryInfo folder, bool folders, ArrayList list)
        {
            // A folder deleted since this item was made lists nothing more than the list already
            // holds.
            if (folder != null && folder.Exists)
            {
                try
                {
                    // The cast gives the conditional one type; the arrays are read whole, so an
                    // access error adds nothing from this folder, and other I/O errors are not
                    // caught.
                    foreach (FileSystemInfo child in folders ? (FileSystemInfo[])folder.GetDirectories() : folder.GetFiles())
                        list.Add(new CShItem(child.FullName, this));
                }
                catch (UnauthorizedAccessException)
                {
                    // nothing more is listed from a folder that cannot be read
                }
            }
            return list;
        }

        public int CompareTo(object obj)
        {
            CShItem other = (CShItem)obj;
            // For example, if this is a folder (1) and the other a file (0), the result is 0 - 1 =
            // -1, so the folder sorts first. Ties go by display name, ignoring case, in the
            // current culture. An object that is not a CShItem makes the cast throw.
            int result = other.SortFlag - SortFlag;
            return result != 0 ? result : string.Compare(DisplayName, other.DisplayName, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>Drops the cached children.</summary>
        public void Dispose()
        {
            // Only this item's caches are dropped; the item stays usable, and the next
            // GetDirectories or GetItems reads its children again.
            directories = null;
            items = null;
        }
    }
}
