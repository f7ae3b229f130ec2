/*
 * Holds the folders that remote clients may reach, read from the folder config file as a
 * semicolon-separated list. It also answers whether a path lies inside one of them. GetFolders
 * rereads the file on every call, so IsAccessible always checks against the current saved list.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PocketCloudAgent
{
    /// <summary>
    /// The folders shared with remote clients, as saved by the folder configuration command.
    /// </summary>
    public class WysebAccessList
    {
        public String[] GetFolders()
        {
            List<String> folders = new List<String>();
            // Empty pieces, such as those from a trailing ';' or from spaces, are dropped, and
            // each kept name is trimmed.
            foreach (String folder in Utility.ReadFolderConfigFile().Split(';'))
            {
                if (folder.Trim().Length > 0)
                {
                    folders.Add(folder.Trim());
                }
            }
            return folders.ToArray();
        }

        public bool IsAccessible(String path)
        {
            try
            {
                // Both sides are made absolute and lose any trailing separator, so "C:\data\" and
                // "C:\data" compare equal. Appending the separator before StartsWith keeps
                // "C:\database" from matching "C:\data".
                String fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
                foreach (String folder in GetFolders())
                {
                    String shared = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
                    if (fullPath.Equals(shared) || fullPath.StartsWith(shared + Path.DirectorySeparatorChar))
                    {
                        return true;
                    }
                }
            }
            catch (System.Exception e)
            {
                // Any failure, such as a malformed path, is logged and counts as not accessible.
                Utility.LogMessage("WysebAccessList: " + e.Message);
            }
            return false;
        }
    }
}
