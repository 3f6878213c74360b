using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DalnoVan.Explorer
{
    /// <summary>
    /// The Win32 calls and shell types the explorer uses. Under Mono, user32 is Mono's support
    /// library, whose SendMessage does nothing and returns 0.
    /// </summary>
    public static class ShellDll
    {
        public const int MAX_PATH = 260;
        public const int TVM_SETIMAGELIST = 0x1109;
        public const int TVSIL_STATE = 2;

        private static readonly Guid desktopGuid = new Guid("00021400-0000-0000-C000-000000000046");

        /// <summary>The desktop's class id; the desktop item's path is "::{" + DesktopGUID + "}".</summary>
        public static Guid DesktopGUID { get { return desktopGuid; } }

        /// <summary>Shell folder ids; the values of the file-system ones are those of Environment.SpecialFolder.</summary>
        public enum CSIDL
        {
            DESKTOP = 0x00,
            MYMUSIC = 0x0d,
            DRIVES = 0x11,
            NETWORK = 0x12
        }

        public enum SLGP
        {
            UNCPRIORITY = 0x2
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WIN32_FIND_DATA
        {
            public int dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public int nFileSizeHigh;
            public int nFileSizeLow;
            public int dwReserved0;
            public int dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }

        /// <summary>IShellLinkW; GetPath is its first method.</summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        public interface IShellLink
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, out WIN32_FIND_DATA pfd, SLGP fFlags);
        }

        /// <summary>IPersistFile; the two methods before Load keep its place in the interface.</summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("0000010B-0000-0000-C000-000000000046")]
        public interface IPersistFile
        {
            void GetClassID(out Guid pClassID);
            [PreserveSig]
            int IsDirty();
            void Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, int dwMode);
        }

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int msg, int wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int msg, int wParam, ref TVItem lParam);

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, uint msg, int wParam, ref TVHitTestInfo lParam);

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int msg, int wParam, ref LVHitTestInfo lParam);
    }

    /// <summary>The shell's link class (CLSID_ShellLink), a COM class of Windows.</summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    public class ShellLink
    {
    }

    /// <summary>TVITEM, as far as the state fields.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TVItem
    {
        public int mask;
        public IntPtr hItem;
        public int state;
        public int stateMask;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct TVHitTestInfo
    {
        public ShellDll.POINT pt;
        public uint flags;
        public IntPtr hItem;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LVHitTestInfo
    {
        public ShellDll.POINT pt;
        public int flags;
        public IntPtr hItem;
        public IntPtr hSubItem;
    }

    /// <summary>The content the list view shows.</summary>
    public enum ListViews
    {
        Explorer, SQLServer, Exchange, MAPI, SystemState
    }

    /// <summary>The explorer's start folder, as a CSIDL value.</summary>
    public enum StartDir
    {
        Desktop = ShellDll.CSIDL.DESKTOP
    }

    /// <summary>The settings of the host program the explorer reads.</summary>
    public interface ISettings
    {
        DalnoVan.WebService.BAService.UserProfileTypes UserProfile { get; }
        bool ActivateExchange { get; }
        bool ActivateMAPI { get; }
        bool IsDomainController { get; }
    }
}
