using System.Drawing;
using System.Windows.Forms;

namespace DalnoVan.Explorer
{
    /// <summary>
    /// The small and large image lists shared by the tree and the list: a placeholder icon for each
    /// kind of shell item, then the images the plugins add. The shell's own icons are not here, so
    /// every placeholder is a blank image.
    /// </summary>
    public class SystemImageListManager
    {
        private enum IconKind
        {
            Desktop, MyComputer, Disk, Folder, OpenFolder, File, Link
        }

        private static readonly SystemImageListManager instance = new SystemImageListManager();
        private readonly ImageList small = new ImageList { ImageSize = new Size(16, 16) };
        private readonly ImageList large = new ImageList { ImageSize = new Size(32, 32) };

        private SystemImageListManager()
        {
            for (int i = 0; i <= (int)IconKind.Link; i++)
            {
                small.Images.Add(new Bitmap(16, 16));
                large.Images.Add(new Bitmap(32, 32));
            }
        }

        public static SystemImageListManager Instance { get { return instance; } }

        public ImageList imageList { get { return small; } }

        public ImageList imageLargeList { get { return large; } }

        /// <summary>Appends the images to both lists and returns the index each got.</summary>
        public int[] AddImageList(ImageList imageList)
        {
            int[] indexes = new int[imageList.Images.Count];
            for (int i = 0; i < indexes.Length; i++)
            {
                indexes[i] = small.Images.Count;
                small.Images.Add(imageList.Images[i]);
                large.Images.Add(imageList.Images[i]);
            }
            return indexes;
        }

        /// <summary>
        /// The placeholder icon of the item's kind; openIcon picks the open folder. The lists hold
        /// no selected or overlay variants.
        /// </summary>
        public int GetIconIndex(ref CShItem item, bool openIcon, bool selectedIcon, bool overlayIcon)
        {
            IconKind kind;
            if (item.IsDesktop)
                kind = IconKind.Desktop;
            else if (!item.IsFileSystem)
                kind = IconKind.MyComputer;
            else if (item.IsDisk)
                kind = IconKind.Disk;
            else if (item.IsFolder)
                kind = openIcon ? IconKind.OpenFolder : IconKind.Folder;
            else
                kind = item.IsLink ? IconKind.Link : IconKind.File;
            return (int)kind;
        }
    }
}
