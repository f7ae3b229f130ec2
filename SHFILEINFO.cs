/*
 * Mirrors the Win32 SHFILEINFO structure for platform invoke, with sequential field order and both
 * strings marshalled as fixed-length inline character buffers.
 */
using System;
using System.Runtime.InteropServices;

namespace PocketCloudAgent
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct SHFILEINFO
    {
        public IntPtr hIcon;
        public IntPtr iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }
}
