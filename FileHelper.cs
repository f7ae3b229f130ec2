/*
 * Recognises Windows shortcut files by the extension ".lnk", ignoring case; a path with no
 * extension gives false.
 */
using System;
using System.IO;

namespace PocketCloudAgent
{
    public class FileHelper
    {
        public static bool IsShortcutFile(String path)
        {
            return Path.GetExtension(path).Equals(".lnk", StringComparison.OrdinalIgnoreCase);
        }
    }
}
