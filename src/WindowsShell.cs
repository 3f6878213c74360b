/*
 * Holds two helpers for the explorer. ShellShortcut loads a shell link file through COM and
 * returns its target path, and Browse uses that path to follow shortcuts. ItemSorter orders
 * CShItem values by SortFlag first, then by path for disks or by the chosen criterion for other
 * items, and applies the sort direction to the whole result.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using DalnoVan.Plugins.Common;
using DalnoVan.Utils.System;
using DalnoVan.Utils.Common;
using DalnoVan.Known.Objects;
using DalnoVan.Resources.Constants;

namespace DalnoVan.Explorer
{
	#region Shell Link

    /// <summary>
    /// Wraps a shell link (.lnk) file and resolves its target path.
    /// </summary>
	public class ShellShortcut : IDisposable
	{
        /// <summary>
        /// COM link object, released in Dispose; GetLinkPath must be called before Dispose, since
        /// afterwards this is null.
        /// </summary>
        private ShellDll.IShellLink m_Link;

        public ShellShortcut(string linkPath)
        {
            // Creates the shell link coclass and uses it through its IShellLink interface.
            m_Link = (ShellDll.IShellLink)new ShellLink();
            // A link file that does not exist is not loaded, and the empty link object is kept.
            if(File.Exists(linkPath))
            {
                ShellDll.IPersistFile file = (ShellDll.IPersistFile)m_Link;
                file.Load(linkPath, 0);
            }
        }
        public void Dispose()
        {
            if(m_Link != null)
            {
                Marshal.ReleaseComObject(m_Link);
                // Clearing the reference makes a second Dispose do nothing.
                m_Link = null;
            }
        }
        public string GetLinkPath()
        {
            ShellDll.WIN32_FIND_DATA wfd = new ShellDll.WIN32_FIND_DATA();
            // The buffer holds MAX_PATH characters; GetPath writes the target into it, asking for
            // the UNC form first.
            StringBuilder linkPath = new StringBuilder(ShellDll.MAX_PATH);
            m_Link.GetPath(linkPath, linkPath.Capacity, out wfd, ShellDll.SLGP.UNCPRIORITY);
            return linkPath.ToString();
        }
	}
	#endregion

	#region Comparer Class
	/// <summary>
	/// Comparer:
	/// </summary>
	public class ItemSorter : IComparer
	{
        public enum SortCriteria
        {
            Name = 0,
            Size = 1,
            Type,
            CreationDate,
            ModifiedDate
        }

        public enum SortDirection
        {
            Ascending = 0,
            Descending
        }

		#region Instance data
        private SortCriteria criteria;
        private SortDirection direction;
		#endregion

		#region Constructors
        public ItemSorter(SortCriteria myCriteria, SortDirection myDirection)
		{
            this.criteria	= myCriteria;
            this.direction	= myDirection;
		}
		#endregion

		#region IComparer Members
        /// <summary>
        /// Null items sort first when ascending and last when descending. Any other item must be a
        /// CShItem or the cast throws.
        /// </summary>
        public int Compare(object x, object y)
        {
            if (x == null && y == null)
            {
                return 0;
            }

            if (x == null)
            {
                if (direction == SortDirection.Ascending)
                {
                    return -1;
                }
                return 1;
            }

            if (y == null)
            {
                if (direction == SortDirection.Ascending)
                {
                    return 1;
                }
                return -1;
            }

            CShItem l = (CShItem)x;
            CShItem r = (CShItem)y;
            // Items with a larger SortFlag come first before any other criterion: with SortFlag 1
            // for l and 0 for r the result is -1, so l sorts first when ascending.
            int result = r.SortFlag - l.SortFlag;
            if (result == 0)
            {
                // Disk items are ordered by path whatever the criterion; only the left item is
                // tested.
                if (l.IsDisk)
                {
                    result = String.Compare(l.Path, r.Path);
                }
                else
                {
                    switch (this.criteria)
                    {
                        case SortCriteria.Name:
                            result = String.Compare(l.DisplayName, r.DisplayName);
                            break;
                        case SortCriteria.Type:
                            result = String.Compare(l.TypeName, r.TypeName);
                            break;
                        case SortCriteria.Size:
                            // Sizes are compared rather than subtracted, so the result is always
                            // -1, 0 or 1.
                            if (l.Length == r.Length)
                            {
                                result = 0;
                            }
                            else
                            {
                                if (l.Length < r.Length)
                                {
                                    result = -1;
                                }
                                else
                                {
                                    result = 1;
                                }
                            }
                            break;
                        case SortCriteria.CreationDate:
                            result = DateTime.Compare(l.CreationTime, r.CreationTime);
                            break;
                        case SortCriteria.ModifiedDate:
                            result = DateTime.Compare(l.LastWriteTime, r.LastWriteTime);
                            break;
                        default:
                            result = String.Compare(l.DisplayName, r.DisplayName);
                            break;
                    }
                }
            }

            if (direction == SortDirection.Ascending)
            {
                return result;
            }

            // Descending negates the whole result, so the SortFlag grouping and the disk ordering
            // are reversed as well.
            return -result;
        }
		#endregion
	}
	#endregion
}
