/*
 * Declares the wininet InternetGetConnectedState import and its flag values. The call fills in a
 * combination of these bits, such as LAN plus CONFIGURED as 0x42, and its return value reports
 * whether it found a connection.
 */
using System;
using System.Runtime.InteropServices;

namespace PocketCloudAgent
{
    public class Win32api
    {
        [Flags]
        public enum InternetConnectionState : int
        {
            INTERNET_CONNECTION_MODEM = 0x1,
            INTERNET_CONNECTION_LAN = 0x2,
            INTERNET_CONNECTION_PROXY = 0x4,
            INTERNET_RAS_INSTALLED = 0x10,
            INTERNET_CONNECTION_OFFLINE = 0x20,
            INTERNET_CONNECTION_CONFIGURED = 0x40
        }

        [DllImport("wininet.dll")]
        public static extern bool InternetGetConnectedState(ref InternetConnectionState lpdwFlags, int dwReserved);
    }
}
