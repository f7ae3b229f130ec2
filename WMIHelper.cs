/*
 * Reads and changes Terminal Services settings and group membership through WMI.
 * GetTSManagementObjects picks a namespace from the NT major version, connects with packet privacy
 * and returns every instance of a class; GetWin32ManagementObjects does the same in root\CIMV2
 * only. The other methods walk those collections to read a property, invoke a method or match a
 * user to a group. Each method catches exceptions, logs them, and returns a failure value (null,
 * -1, 0 or false) instead of throwing.
 */
using System;
using System.Management;
using System.Security.Principal;

namespace PocketCloudAgent
{
    class WMIHelper
    {
		/**
		 * Will indicate we're running Windows NT 6 Kernel (Vista / 7)
		 *
		 */
		private const int WINDOWS_NT6_KERNEL = 6;

		/**
		 * Post Windows XP OS, the namespace of TS changes
		 */
		public static int GetWindowsNTKernel() {
			OperatingSystem os = Environment.OSVersion;
			PlatformID pid = os.Platform;

			// Only NT platforms report a major version; any other platform gets -1.
			if (PlatformID.Win32NT == pid){
				return os.Version.Major;
			}

			// Not supported OS for Windows NT
			return -1;
		}

		public static ManagementObjectCollection GetWin32ManagementObjects(string classname)
		{
			try
			{
				ManagementPath configKey = new ManagementPath();
				
				configKey.NamespacePath = "\\root\\CIMV2";
				configKey.ClassName = classname;

				ConnectionOptions co = new System.Management.ConnectionOptions();
				co.Authentication = AuthenticationLevel.PacketPrivacy;

				ManagementScope ms = new System.Management.ManagementScope(configKey, co);
				ObjectGetOptions getOptions = new ObjectGetOptions();

				// Disposing the ManagementClass does not dispose the returned collection, so
				// callers wrap it in their own using block.
				using (ManagementClass mc = new ManagementClass(ms, configKey, getOptions))
				{
					// A class name that does not exist throws here and the method returns null; a
					// caller's foreach over null then throws, and its own catch returns its
					// failure value.
					mc.Get();

					ManagementObjectCollection retValCollection = mc.GetInstances();

					return retValCollection;
				}
			}
			catch (Exception ex)
			{
				Utility.LogMessage("ReadParamTSClientSettings: " + ex.Message);
			}

			return null;
		}

        public static ManagementObjectCollection GetTSManagementObjects(string classname)
		{
			try
			{
				ManagementPath configKey = new ManagementPath();
				
				// for Windows NT 6.0 and above
				if (GetWindowsNTKernel() < WINDOWS_NT6_KERNEL) {
					configKey.NamespacePath = "\\root\\CIMV2";
				} else {
					configKey.NamespacePath = "\\root\\CIMV2\\TerminalServices";
				}

				configKey.ClassName = classname;

				ConnectionOptions co = new System.Management.ConnectionOptions();
				co.Authentication = AuthenticationLevel.PacketPrivacy;

				ManagementScope ms = new System.Management.ManagementScope(configKey, co);
				ObjectGetOptions getOptions = new ObjectGetOptions();

				using (ManagementClass mc = new ManagementClass(ms, configKey, getOptions))
				{
					mc.Get();

					ManagementObjectCollection retValCollection = mc.GetInstances();

					return retValCollection;
				}
			}
			catch (Exception ex)
			{
				Utility.LogMessage("ReadParamTSClientSettings: " + ex.Message);
			}

			return null;
		}

		public static int SetTSSettings(String methodname, Object[] values) 
		{
			try
			{
				using (ManagementObjectCollection retValCollection = GetTSManagementObjects("Win32_TerminalServiceSetting"))
				foreach (ManagementObject mObj in retValCollection)
				{
					// Only the first instance gets the call, and the method's WMI return value is
					// ignored, so 0 means only that no exception was thrown; an empty collection
					// falls through to -1.
					mObj.InvokeMethod(methodname, values);
					return 0; // success
				}
			}
			catch (Exception ex)
			{
				Utility.LogMessage("ReadParamTSSettings: " + ex.Message);
			}

			return -1; // failed
		}

		public static Object ReadWMIValue(string classname, String paramname) {
			try
			{
				using (ManagementObjectCollection retValCollection = GetTSManagementObjects(classname))
				foreach (ManagementObject mObj in retValCollection)
				{
					// The name match is case-sensitive and the first instance that has the
					// property wins; null is returned both when no instance has the property and
					// when its value is null.
					foreach(PropertyData prop in mObj.Properties)
					{
						if (prop.Name.Equals(paramname))
							return prop.Value;
					}
				}
			}
			catch (Exception ex)
			{
				Utility.LogMessage("ReadParamTSSettings: " + ex.Message);
			}

			return null;
		}

		/// <summary>
		/// Win32_TSClientSetting WMI
		/// </summary>
		public static uint ReadParamTSClientSettings(string paramname) 
		{
			try
			{
				using (ManagementObjectCollection retValCollection = GetTSManagementObjects("Win32_TSClientSetting"))
				foreach (ManagementObject mObj in retValCollection)
				{
				   if (mObj["TerminalName"].ToString().Contains("RDP-Tcp"))
				   {
						// The cast throws if the property is not a uint, and the catch then
						// returns 0.
						return (uint) mObj[paramname];
				   }
				}
			}
			catch (Exception ex)
			{
				Utility.LogMessage("ReadParamTSClientSettings(" + paramname + ") : " + ex.Message);
			}

			// 0 on failure looks the same as a stored 0, which the two Is...Enabled methods turn
			// into true.
			return 0;
		}

		public static bool IsUserHasRDPPrivlege(string username)
		{
			try
			{
				using (ManagementObjectCollection retValCollection = GetWin32ManagementObjects("Win32_GroupUser"))
				foreach (ManagementObject mObj in retValCollection)
				{ 
					ManagementPath pathName = new ManagementPath(mObj["PartComponent"].ToString());

					if (pathName.ClassName == "Win32_UserAccount")
					{
						// For a path like Win32_UserAccount.Domain="PC",Name="bob", the second
						// piece is Name="bob"; the text after '=' has its quotes replaced by
						// spaces and trimmed, which gives bob.
						string[] keyVal = pathName.RelativePath.Split(',');
						string userName = keyVal[1].Substring(keyVal[1].IndexOf("=") + 1).Replace('"', ' ').Trim();

						if (userName.Equals(username))
						{
							ManagementPath pathGroupName = new ManagementPath(mObj["GroupComponent"].ToString());

							string[] keyGroupVal = pathGroupName.RelativePath.Split(',');
							string groupName = keyGroupVal[1].Substring(keyGroupVal[1].IndexOf("=") + 1).Replace('"', ' ').Trim();

							// The group test is a case-sensitive substring match, so a group named
							// Administrators also passes.
							if (groupName.Contains("Administrator") || groupName.Contains("Remote Desktop Users"))
							   return true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Utility.LogMessage("ReadParamTSClientSettings: " + ex.Message);
			}

			return false;
		}

		public static bool IsDriveMappingEnabled() {
			// Only a stored value of 0 gives true; any other value, including a failed read, is
			// decided by ReadParamTSClientSettings.
			if (WMIHelper.ReadParamTSClientSettings("DriveMapping") == 0)
				return true;

			return false;
		}

		public static bool IsPrinterRedirectionEnabled() {
			if (WMIHelper.ReadParamTSClientSettings("WindowsPrinterMapping") == 0)
				return true;

			return false;
		}
    }
}
