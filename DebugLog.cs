/*
 * Sends log messages to a sink chosen once at construction from a numeric mode. Mode 0 discards
 * them, and mode 1 appends timestamped lines to a text file whose path comes from a registry value
 * under HKLM, defaulting to the temp folder. LogMessage invokes the current delegate and swallows
 * any exception, and StopDebug later swaps in the discarding sink.
 */
using System;
using System.IO;
using Microsoft.Win32;


namespace PocketCloudAgent
{
    #region TalnerelDebug
    /// <summary>
    /// Base logging class.
    /// </summary>
	public class DebugLog
	{
        /// <summary>
        /// Log file location; stays empty unless mode 1 runs for one of the two handled app types.
        /// </summary>
        string _debugFilePath;

        public delegate void TalnerelPrintDebug(string message);
        public TalnerelPrintDebug _wysedebugcallback;

        /// <summary>
        /// Modes other than 0 and 1 leave the callback null, so LogMessage then drops every
        /// message.
        /// </summary>
        public DebugLog(CommandInfo.AppType app_type,int debugType)
        {
            _debugFilePath = "";
            try
            {
                if (debugType == 0)
                {
                    _wysedebugcallback = new TalnerelPrintDebug(TalnerelPrintNull);
                }
                else if (debugType == 1)//debug to file
                {
                    _wysedebugcallback = new TalnerelPrintDebug(TalnerelPrintFile);

                    if (app_type == CommandInfo.AppType.APPTYPE_SERVICE)
                    {
                        string servicefile = "TalnerelPocketCloudServiceLog.txt";
                        string defaultLocation = System.IO.Path.Combine(System.IO.Path.GetTempPath(), servicefile);
                        // The service reads its path and writes it back, so the registry value
                        // exists afterwards even when the temp-folder default was used; the
                        // application branch below only reads it.
                        _debugFilePath = Utility.GetStringFromRegistry(Registry.LocalMachine, "Software\\Talnerel\\PocketCloud Windows Companion", "DebugServiceFile",
							defaultLocation);
                        Utility.WriteStringValueToRegistry(Registry.LocalMachine, "Software\\Talnerel\\PocketCloud Windows Companion", "DebugServiceFile",
							_debugFilePath);
                    }
                    else if(app_type == CommandInfo.AppType.APPTYPE_APPLICATION)
                    {
                        string appfile = "TalnerelPocketCloudAppLog.txt";
                        string defaultLocation = System.IO.Path.Combine(System.IO.Path.GetTempPath(), appfile);
                        _debugFilePath = Utility.GetStringFromRegistry(Registry.LocalMachine, "Software\\Talnerel\\PocketCloud Windows Companion", "DebugAppFile",
							defaultLocation);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, such as registry access, falls back to discarding output.
                _wysedebugcallback = new TalnerelPrintDebug(TalnerelPrintNull);
            }
        }

        public TalnerelPrintDebug GetDebugCallBack()
        {
            return _wysedebugcallback;
        }

        public void TalnerelPrintNull(string message)
        {
        }

        public void TalnerelPrintConsole(string message)
        {
        }

        // Debug to a text file
        public void TalnerelPrintFile(string message)    // debug to file
        {
            try
            {
                TextWriter textWriter = null;
				try
				{
     		       // Each call opens the file in append mode, writes one line and closes it, so
     		       // the file is not held open between messages; the lock serializes writers
     		       // sharing this instance.
     		       lock (this)
					{
						System.DateTime curDateTime = System.DateTime.Now;
						string timeForLog = curDateTime.ToLocalTime().ToString();
						textWriter = new StreamWriter(_debugFilePath, true);
                    
						textWriter.WriteLine(timeForLog + " : " + message);
						textWriter.Flush();
						textWriter.Close();
						textWriter = null;
					}
                }
                catch ( Exception e )
                {
                }
            }
			catch (Exception e )
			{
			}
        }

		public void LogMessage(string message)
		{
			try
			{
				_wysedebugcallback(message);
			}
			catch ( Exception e )
			{
			}
		}

        public void StopDebug()
        {
            try
            {
                lock (this)
                {
                    _wysedebugcallback = new TalnerelPrintDebug(TalnerelPrintNull);
                }
            }
            catch (Exception e)
            {
            }
        }
	}
	#endregion
}
