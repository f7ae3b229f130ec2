/*
 * Holds the agent's settings as public string fields, including ones named for ports, sizes,
 * bitrates, timeouts and URLs; the class has no logic, so the code that reads these fields does
 * any parsing or checking.
 */
using System.Windows.Forms;
using Microsoft.Win32;

namespace PocketCloudAgent
{
    public class ConfigClass
    {
        public string Username;
		public string ConnString;
		public string TalkServer;
		public string TalkPort;
		public string DialogHook;
		public string VideoWidth;
		public string VideoHeight;
		public string VideoBitrate;
		public string AudioBitrate;
		public string ControlPort;
		public string NotifyPort;
		public string LoginTimeout;
		public string VncPort;
		public string DownloadChunkSize;
		public string ConnectMeUrl;
		public string StartupType;
		public string MapiSearch;
		public string UpgradeUrl;
		public string EnableFileBrowser;
		public string TalnerelWebUrl;
	}
}
