/*
 * Holds one shared DebugLog behind static methods: InitDebug reads the DebugEnable registry value
 * (default 0), builds the logger for the given app type and returns that mode, or 0 if anything
 * throws. LogMessage does nothing until InitDebug has run.
 */
using System;
using Microsoft.Win32;

namespace PocketCloudAgent
{
    #region TalnerelDebug
	public class TalnerelDebug
	{
        private static DebugLog debugLog = null;

        public static void LogMessage(string message)
        {
            try
            {
                if (debugLog == null) return;
                debugLog.LogMessage(message);
            }
            catch (Exception ex)
            {
            }
        }

        public static int InitDebug(CommandInfo.AppType appType)
        {
            try
            {
                int mode = Utility.GetDWORDFromRegistry(Registry.LocalMachine, "Software\\Talnerel\\PocketCloud Windows Companion", "DebugEnable", 0);
                debugLog = new DebugLog(appType, mode);
                return mode;
            }
            catch
            { }

            return 0;
        }

        public static DebugLog.TalnerelPrintDebug GetDebugCallback()
        {
            // Throws a NullReferenceException if InitDebug has not yet created the logger.
            return debugLog.GetDebugCallBack();
        }

        public static void StopDebug()
        {
            try
            {
                debugLog.StopDebug();
            }
            catch { }
        }
	}
	#endregion
}
