/*
 * Declares shell32's SHGetFileInfo and its flag constants, used to get a file or type icon for a
 * path.
 */
using System;
using System.Runtime.InteropServices;

namespace PocketCloudAgent
{
    public class ShellHelper
    {
        public const uint SHGFI_ICON = 0x000000100;
        /// <summary>
        /// The flags are combined with OR; because SHGFI_LARGEICON is 0, a large icon is the
        /// default when SHGFI_SMALLICON is absent.
        /// </summary>
        public const uint SHGFI_LARGEICON = 0x000000000;
        public const uint SHGFI_SMALLICON = 0x000000001;
        public const uint SHGFI_LINKOVERLAY = 0x000008000;
        /// <summary>
        /// Makes the shell use the attributes and extension passed in rather than opening the file,
        /// so the path need not exist.
        /// </summary>
        public const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
        public const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        /// <summary>
        /// cbFileInfo must be the marshalled size of SHFILEINFO; an icon handle returned through
        /// SHGFI_ICON has to be released with DestroyIcon.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern IntPtr SHGetFileInfo(String pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);
    }
}
