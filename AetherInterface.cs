/*
 * Bridges the managed service to the native "aether" library through P/Invoke declarations, static
 * callbacks that the native code calls, and helpers for startup, local notifications and a delayed
 * login retry. Each callback delegate is created once and held in a static field, so the garbage
 * collector never frees one while native code still holds its function pointer. ConnectionCallback
 * chooses its action by event code: 0 stores the login status and signals
 * PocketCloudService.g_LoginEvent, 1 opens a listener or a virtual channel chosen by name, and 2
 * removes the channel entry. Incoming message and P2P data buffers are copied into managed arrays
 * before they go to the registered handler or to PocketCloudService.WriteData. The presence
 * helpers all send to instance 0.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Timers;

namespace PocketCloudAgent
{
    /// <summary>
    /// Wraps the native P2P/XMPP library "aether": login, presence, messages and P2P connections.
    /// 0 is success for every call.
    /// </summary>
    public class AetherInterface
    {
        /// <summary>
        /// In the code shown, these states are read only by NotifyLoginState, where LOGEDIN maps to
        /// a login notification and every other state maps to a logout notification.
        /// </summary>
        public enum LoginStates
        {
            LOGGINGIN,
            LOGEDIN,
            AUTO_LOGOFF,
            FORCE_LOGOFF
        }

        /// <summary>
        /// Process-wide state that starts as AUTO_LOGOFF.
        /// </summary>
        public static LoginStates g_bLoginState = LoginStates.AUTO_LOGOFF;

        /// <summary>
        /// Cdecl has to match the native library's calling convention, or the stack is unbalanced
        /// when a callback returns.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ConnProc(int instance, int evt, int connId, int status, String name, String key);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void PresenceProc(int instance, String jid, String status);
        /// <summary>
        /// data is a native pointer of length bytes; MessageCallback copies it into a managed array
        /// before using it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void MessageProc(int instance, String jid, IntPtr data, int length);
        /// <summary>
        /// VerifyAccessCallback returns 1 to grant access and 0 to refuse it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int VerifyAccessProc(int instance, String jid);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void RecvProc(int instance, int connId, IntPtr data, int length);

        /// <summary>
        /// The managed handler receives the already-copied bytes, so it never touches native
        /// memory.
        /// </summary>
        public delegate void XmppMessageHandler(String jid, byte[] data, int length);

        // Kept in static fields so that the native library's pointers stay valid
        public static ConnProc _connproc = new ConnProc(ConnectionCallback);
        public static PresenceProc _presenceproc = new PresenceProc(PresenceCallback);
        public static MessageProc _messageproc = new MessageProc(MessageCallback);
        public static VerifyAccessProc _verifyaccess = new VerifyAccessProc(VerifyAccessCallback);
        public static RecvProc _recvproc = new RecvProc(RecvCallback);
        /// <summary>
        /// The debug delegate is kept alive in the same way, for use with aether_setdebugcallback.
        /// </summary>
        public static DebugLog.TalnerelPrintDebug _debugproc = new DebugLog.TalnerelPrintDebug(TalnerelDebug.LogMessage);

        /// <summary>
        /// Null until SetVirtualChannelHandler runs; a message that arrives before then throws
        /// inside MessageCallback, and the exception is caught and logged.
        /// </summary>
        private static XmppMessageHandler messageHandler = null;
        /// <summary>
        /// One-shot retry timer; each start replaces it.
        /// </summary>
        private static Timer loginTimer = null;

        [DllImport("aether", CallingConvention = CallingConvention.Cdecl)]
        public static extern int aether_init(String server, int port);
        [DllImport("aether", CallingConvention = CallingConvention.Cdecl)]
        public static extern int aether_initialize(String username, String password, String resource, ConnProc connproc,
            PresenceProc presenceproc, MessageProc messageproc, VerifyAccessProc verifyaccess, out int error);
        [DllImport("aether", CallingConvention = CallingConvention.Cdecl)]
        public static extern int aether_destroy(int instance, int timeout);
        [DllImport("aether", CallingConvention = CallingConvention.Cdecl)]
        public static extern int aether_sendmessage(int instance, String jid, String data, int length);
        [DllImport("aether", CallingConvention = CallingConvention.Cdecl)]
        public static extern int aether_connect(int instance, String jid, out Int32 connId, int id, String name,
            bool reserved1, bool reserved2, IntPtr reserved3);
        [DllImport("aether", CallingConvention = CallingConvention.Cdecl)]
        public static extern int aether_send(int instance, int connId, byte[] data, int length);
        [DllImport("aether", CallingConvention = CallingConvention.Cdecl)]
        public static extern int aether_disconnect(int instance, int connId);
        /// <summary>
        /// Pass _recvproc here so that the registered pointer stays valid.
        /// </summary>
        [DllImport("aether", CallingConvention = CallingConvention.Cdecl)]
        public static extern int aether_registerrecvdata(int instance, int connId, RecvProc recvproc);
        [DllImport("aether", CallingConvention = CallingConvention.Cdecl)]
        public static extern int aether_setvncport(int port);
        [DllImport("aether", CallingConvention = CallingConvention.Cdecl)]
        public static extern int aether_updatepresence(int instance, String status);
        [DllImport("aether", CallingConvention = CallingConvention.Cdecl)]
        public static extern int aether_checkconnectivity();
        [DllImport("aether", CallingConvention = CallingConvention.Cdecl)]
        public static extern int aether_setdebugcallback(int instance, DebugLog.TalnerelPrintDebug debugproc);
        [DllImport("aether", CallingConvention = CallingConvention.Cdecl)]
        public static extern int aether_stopmemoryleakdetection();

        /// <summary>
        /// Runs on a native thread, so every exception is caught and logged instead of going back
        /// into the native caller.
        /// </summary>
        private static void ConnectionCallback(int instance, int evt, int connId, int status, String name, String key)
        {
            try
            {
                LogMessage("ConnectionCallback: event " + evt + " conn " + connId + " status " + status + " " + name);
                if (evt == 0)
                {
                    // The status is stored before the event is set, so a thread waiting on
                    // g_LoginEvent reads the new value when it wakes.
                    PocketCloudService.g_LoginStatus = status;
                    PocketCloudService.g_LoginEvent.Set();
                }
                else if (evt == 1)
                {
                    if (name == "VNC")
                    {
                        // Uses the configured VncPort, or 5900 when that value is missing or not a
                        // number.
                        PocketCloudService.StartListenThread(connId, Utility.GetIntegerConfigValue("VncPort", 5900));
                    }
                    else if (name == "RDP")
                    {
                        // Uses the RDP port from the registry, which defaults to 3389.
                        PocketCloudService.StartListenThread(connId, Utility.GetRDPListeningPort());
                    }
                    else
                    {
                        // Any other name is treated as a virtual channel name and passed on with
                        // its key.
                        PocketCloudService.StartVirtualChannelConnection(connId, name, key, false);
                    }
                }
                else if (evt == 2)
                {
                    PocketCloudService.RemoveVirtualChannelEntry(connId);
                }
            }
            catch (System.Exception e)
            {
                LogMessage("ConnectionCallback: " + e.Message);
            }
        }

        private static void PresenceCallback(int instance, String jid, String status)
        {
            LogMessage("PresenceCallback: " + jid + " " + status);
        }

        /// <summary>
        /// Grants access only when a user is logged in and the JID's bare part before '/' matches
        /// that user exactly; for example "a@b/res" becomes "a@b" and is compared case-sensitively.
        /// </summary>
        private static int VerifyAccessCallback(int instance, String jid)
        {
            String user = PocketCloudService.g_LoggedInUser;
            return (user.Length > 0 && jid.Split('/')[0] == user) ? 1 : 0;
        }

        private static void MessageCallback(int instance, String jid, IntPtr data, int length)
        {
            try
            {
                // A length of 0 gives an empty array; a negative length throws, and the exception
                // is caught below.
                byte[] buffer = new byte[length];
                Marshal.Copy(data, buffer, 0, length);
                messageHandler(jid, buffer, length);
            }
            catch (System.Exception e)
            {
                LogMessage("MessageCallback: " + e.Message);
            }
        }

        private static void RecvCallback(int instance, int connId, IntPtr data, int length)
        {
            // The bytes are copied out first, because the native buffer is only known to be
            // readable during this call.
            byte[] buffer = new byte[length];
            Marshal.Copy(data, buffer, 0, length);
            PocketCloudService.WriteData(connId, buffer, length);
        }

        public static void SetVirtualChannelHandler(XmppMessageHandler handler)
        {
            messageHandler = handler;
        }

        /// <summary>
        /// Sets the VNC port only if aether_init succeeded, and returns the first nonzero status,
        /// or 0 if both calls succeed.
        /// </summary>
        public static int Init_AetherCommLib(String server, int port, int vncPort)
        {
            int status = aether_init(server, port);
            if (status == 0)
            {
                status = aether_setvncport(vncPort);
            }
            return status;
        }

        public static void LogMessage(String message)
        {
            Utility.LogMessage(message);
        }

        /// <summary>
        /// Opens a loopback TCP connection to the configured NotifyPort and sends one response;
        /// with no port or a port of 0 or less, nothing is sent and null is returned. For
        /// NOTIFY_VIRTUAL_CHANNEL the stream stays open and the caller owns it; for every other
        /// notification it is closed, and null is returned. Failures are logged and also return
        /// null.
        /// </summary>
        public static NetworkStream NotifyApplication(int notification, String data)
        {
            int port = Utility.GetIntegerConfigValue("NotifyPort", 0);
            if (port <= 0)
            {
                return null;
            }
            try
            {
                NetworkStream stream = new TcpClient("127.0.0.1", port).GetStream();
                PocketCloudService.SendResponse(stream, notification.ToString(), 0, data);
                if (notification == ServiceAppComm.NOTIFY_VIRTUAL_CHANNEL)
                {
                    return stream;
                }
                stream.Close();
            }
            catch (System.Exception e)
            {
                LogMessage("NotifyApplication(" + notification + "): " + e.Message);
            }
            return null;
        }

        public static void NotifyLoginState(LoginStates state)
        {
            NotifyApplication(state == LoginStates.LOGEDIN ? ServiceAppComm.NOTIFY_LOGIN : ServiceAppComm.NOTIFY_LOGOUT, "");
        }

        /// <summary>
        /// Replaces any pending timer with a one-shot timer that calls DoAetherLogin once on a
        /// thread-pool thread; for example, 60 gives 60000 ms. A value of 0 or less throws, because
        /// a Timer interval must be positive.
        /// </summary>
        public static void StartLoginTimerWithTime(int seconds)
        {
            StopLoginTimer();
            loginTimer = new Timer(seconds * 1000);
            loginTimer.AutoReset = false;
            loginTimer.Elapsed += delegate { PocketCloudService.DoAetherLogin(); };
            loginTimer.Start();
        }

        public static void StartLoginTimer()
        {
            StartLoginTimerWithTime(60);
        }

        /// <summary>
        /// Stops the timer and forgets it, so that a later start creates a fresh one.
        /// </summary>
        public static void StopLoginTimer()
        {
            if (loginTimer != null)
            {
                loginTimer.Stop();
                loginTimer = null;
            }
        }

        /// <summary>
        /// The Object parameter is ignored; the signature matches WaitCallback.
        /// </summary>
        public static void SendDirectedOffline(Object parameter)
        {
            aether_updatepresence(0, "offline,");
        }

        public static void RegisterWithXacto(Object parameter)
        {
            aether_updatepresence(0, "online,xacto");
        }

        public static void DisableXactoPresenceAndRegister(Object parameter)
        {
            aether_updatepresence(0, "online,");
        }

        /// <summary>
        /// Only logs the Username value from the config file.
        /// </summary>
        public static void GetXactoUsernameFromServer()
        {
            LogMessage("GetXactoUsernameFromServer: " + Utility.GetValueFromConfigFile("Username"));
        }
    }
}
