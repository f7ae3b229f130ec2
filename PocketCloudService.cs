/*
 * Runs a Windows service that signs in to an XMPP-based messaging backend through AetherInterface
 * and relays remote sessions between that backend and local endpoints. OnStart launches two
 * threads: one listens for a companion application and dispatches its XML commands, and the other
 * reads configuration, starts the web server and the XMPP channel, initializes the communication
 * library and can log in automatically. Each remote session is identified by a connection id that
 * indexes the static info array. A session is either proxied to the application over a
 * NetworkStream or served in-process by a channel built over a circular buffer, and it is recorded
 * in VirtualChannelTable. ProxyListenThread pumps bytes from a slot's stream to aether_send, while
 * WriteData pushes incoming bytes into the slot asynchronously. All state is static and shared
 * across threads: g_LoginCritSecion serializes logins, and g_WriteCritSecion orders stream closing
 * against write completion.
 */
using System;
using System.Text;
using System.Diagnostics;

using System.IO;
using System.ServiceProcess;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Xml;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Linq;

using System.Collections;
using System.Collections.Generic;

using System.Timers;
using Microsoft.Win32;

namespace PocketCloudAgent
{
    public partial class PocketCloudService : ServiceBase
    {
		/// <summary>
		/// P/Invoke binding to the Win32 LogonUser function; SetLastError = true lets a caller read
		/// the failure code afterwards through Marshal.GetLastWin32Error.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
			int dwLogonType, int dwLogonProvider, ref IntPtr phToken);
		

		/// <summary>
		/// 1024 * 1024 = 1,048,576 bytes; this is both the capacity of each service-side
		/// CircularBufferStream and the size of the read buffer ProxyListenThread allocates per
		/// session.
		/// </summary>
		public const int DEF_INPUT_SIZE = (1024 * 1024);
		/// <summary>
		/// Size of the fixed buffer SendResponse builds its XML in; the MemoryStream over a byte
		/// array cannot grow, so a whole response document must fit in 1024 bytes.
		/// </summary>
		public const int DEF_CMD_SIZE   = 1024;
		/// <summary>
		/// 64 * 1024 = 65,536 bytes, the most ProcessCommands takes from the application in the
		/// single Read it does per command.
		/// </summary>
		public const int DEF_XMLDATA_SIZE = (64 * 1024);
		/// <summary>
		/// Length of the info array; connection ids are used directly as indexes, so any id passed
		/// to the slot methods must lie in 0..63.
		/// </summary>
		public const int MAX_SESSIONS = 64;

		/// <summary>
		/// Sentinel that makes CommandHandlerThread stop looping and close its stream;
		/// ProcessCommands and SendResponse return it when the socket fails or reads 0 bytes.
		/// </summary>
		public const int ERR_APP_COMM_TERMINATE = -5;

        /// <summary>
        /// One shared instance, passed by ref to every channel and command handler created here.
        /// </summary>
        public static IconHelper iconHelper = new IconHelper(64, 64);
        public static WysebAccessList accessList = new WysebAccessList();

        /// <summary>
        /// Thread running ServiceThreadHandler; StopPocketCloudService aborts it if it is still
        /// alive.
        /// </summary>
        public static Thread g_ServiceThread = null;
		/// <summary>
		/// Thread running the accept loop for application commands; also aborted on stop.
		/// </summary>
		public static Thread g_CommandConnThread = null;

		/// <summary>
		/// 1 after a successful login, 0 otherwise; written as a number into the LoginState element
		/// of the service-state XML.
		/// </summary>
		public static int g_bUserLoggedIn = 0;
		/// <summary>
		/// Name recorded by LoginAccount on success and cleared by CMD_DESTROY; reported as
		/// LoggedUser.
		/// </summary>
		public static string g_LoggedInUser = "";
		/// <summary>
		/// Result code of the latest login attempt; LoginAccount returns it and CMD_LOGIN reports
		/// it to the application.
		/// </summary>
		public static int g_LoginStatus = 0;
		/// <summary>
		/// Starts at -1; PingThread reads it after g_ConnectionEvent fires or 20 s pass, and any
		/// value other than 0 ends the ping listener.
		/// </summary>
		public static int g_ConnectStatus = -1;
		/// <summary>
		/// Lock held for the entire duration of LoginAccount, so a command-driven login and the
		/// automatic login cannot overlap.
		/// </summary>
		public static Object g_LoginCritSecion = new Object();
        /// <summary>
        /// Shared by CloseStream and AetherAsyncWriteCallBack so a slot's stream is not closed
        /// while a completed write is being ended.
        /// </summary>
        public static Object g_WriteCritSecion = new Object();

		/// <summary>
		/// Default of 60,000 ms; ServiceThreadHandler replaces it with the LoginTimeout config
		/// value before any automatic login.
		/// </summary>
		public static int g_LoginTimeout = 60 * 1000; // in ms
		/// <summary>
		/// Created only when RDP is supported but its port is not yet listening; the timer stops
		/// itself once the port answers.
		/// </summary>
		public static System.Timers.Timer rdpservice_checker = null;

		/// <summary>
		/// Loop condition of the command accept loop; StopPocketCloudService clears it first.
		/// </summary>
		public static bool bServiceRunning = true;
 
		/// <summary>
		/// Keeps PingThread accepting; cleared when a ping connect fails.
		/// </summary>
		public static bool g_bPingRunning = false;
		/// <summary>
		/// Peer name PingThread passes to aether_connect.
		/// </summary>
		public static string g_pingbuddyname = "";

		/// <summary>
		/// Stays null until the application connects through AppVirtualChannelSetupThread;
		/// VerifyAppVirtualChannel treats null or invalid as a reason to re-notify the application.
		/// </summary>
		private static ApplicationVirtualChannel appVirtualChannel = null;

		/// <summary>
		/// Created in InitWebServer; StopWebServer calls into it on shutdown.
		/// </summary>
		private static TalnerelWebServerHelper webserver = null;
        
        /// <summary>
        /// Port picked by GetFreePortNumber starting from 27000; handed to the XMPP channel, WYSEB
        /// handlers and VIDBST channels.
        /// </summary>
        private static int webServerPort = 0;
        /// <summary>
        /// Web root with a trailing directory separator, shared with the same channel objects as
        /// the port.
        /// </summary>
        private static string webServerPath = "";

        /* Session Info definition */
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SessionInfo
		{
            /// <summary>
            /// Per-session slot: conn_id mirrors the array index, and stream is either a
            /// NetworkStream to a local endpoint or a CircularBufferStream feeding an in-process
            /// channel.
            /// </summary>
            public int conn_id;
            public System.IO.Stream stream;
		};
        /// <summary>
        /// Every accepted command stream is queued so StopPocketCloudService can close them on
        /// shutdown.
        /// </summary>
        public static Queue<NetworkStream> connStreamQueue = new Queue<NetworkStream>();

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ProxyListenThreadParamT
        {
            /// <summary>
            /// Slot index the proxy thread reads from; bDisconnectAetherChannel decides what
            /// happens when the read loop ends: true tears the session down, false recreates it as
            /// a service-side channel.
            /// </summary>
            public int connId;
            public bool bDisconnectAetherChannel;
        };

        public static Hashtable videoBoostMappingTable = new Hashtable();

        /// <summary>
        /// Maps a connection id (boxed int key) to its VirtualChannelInfo; Hashtable compares boxed
        /// ints by value, so the same id always finds the same entry.
        /// </summary>
        public static Hashtable VirtualChannelTable = new Hashtable();

        /// <summary>
        /// CHANNEL_SERVICECONNECTED means the channel runs inside the service; CHANNEL_APPCONNECTED
        /// means its bytes are proxied to the application.
        /// </summary>
        public enum VirtualChannelState
        {
            CHANNEL_NONE=0,
            CHANNEL_SERVICECONNECTED=1,
            CHANNEL_APPCONNECTED=2
        }
        /// <summary>
        /// Everything needed to recreate a channel later: ReconnectExistingVirtualChannels and
        /// ProxyListenThread reuse connId, vcName and key.
        /// </summary>
        public class VirtualChannelInfo
        {
            public int connId;
            public VirtualChannelState channelState;
            public string vcName;
            public string key;
            /// <summary>
            /// Set only for service-side WYSEB channels; SeekVideoBoostDelegate searches these
            /// handlers by stream id.
            /// </summary>
            public CommandHandlerIntf wysebCommandHandler = null;
            public Channel wysebChannel = null;
            public Channel vidbstChannel = null;
        };

        /// <summary>
        /// Fixed table of 64 session slots indexed by connection id; entries start with a null
        /// stream.
        /// </summary>
        public static SessionInfo[] info = new SessionInfo[MAX_SESSIONS];

        /// <summary>
        /// Serializes the creation of service-side channels so two sessions do not build channels
        /// over a slot at the same time.
        /// </summary>
        private static object channelCreationLock = new Object();

		/// <summary>
		/// Command listener created by CommandServerConnectionThread; it stays null if that thread
		/// fails before construction, and StopPocketCloudService's try absorbs the resulting
		/// exception.
		/// </summary>
		ServiceAppComm		serviceCommObj = null;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Standard service Dispose: releases designer components only when called from Dispose(),
        /// then lets ServiceBase clean up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The ServiceName set here must match the name the service is installed under for the
        /// service control manager to start it.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "PocketCloudService";
        }

        public PocketCloudService()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Returns as soon as the worker threads are started, keeping OnStart short.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            StartPocketCloudService();
        }

		/* Function to create kernel objects */
		public static AutoResetEvent g_LoginEvent;
		public static AutoResetEvent g_ConnectionEvent;
		/* create all local event required by Service */
		public void InitInternalObjects()
		{
			// Both events start unsignalled and reset automatically after releasing one waiter, so
			// each signal satisfies exactly one WaitOne.
			g_LoginEvent		= new AutoResetEvent(false);
			g_ConnectionEvent	= new AutoResetEvent(false);
		}                

		/* Function to log the event to event viewer */
		public void LogEvent(EventLogEntryType logtype, int eventid)
		{
			try {
				String	source = "Talnerel PocketCloud Service";
				String	log    = "System";

				if (!EventLog.SourceExists(source)) {
					EventLog.CreateEventSource(source, log);
				}

				EventLog.WriteEntry(source, log,
							logtype,
							eventid);
			} catch(System.Exception) {}
		}

        public static Channel xmppChannel = null;

		public void StartPocketCloudService()
		{
			try {
				// The debug callback is registered with the native library only when InitDebug
				// reports debugging is enabled (result > 0).
				if (TalnerelDebug.InitDebug(CommandInfo.AppType.APPTYPE_SERVICE) > 0)
				{
					AetherInterface.aether_setdebugcallback(0, AetherInterface._debugproc);
				}

                AetherInterface.LogMessage("Starting PocketCloud Service v2.4.19");

				// From here on, network availability changes can restart the login timer; see
				// NetworkChange_NetworkAvailabilityChanged.
				NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
			} catch(System.Exception)  { }
            
			try {
				/* Init all local event object and shared kernel objects */

				InitInternalObjects();

				// Must be true before the command thread starts, or its accept loop would not run.
				bServiceRunning = true;

			    /* 
                   Command Connection Thread should be no.1 as it opens the command
                   and events port by binding to port mentioned in config file
                 */
                g_CommandConnThread = new Thread(new ParameterizedThreadStart(CommandServerConnectionThread));
                g_CommandConnThread.Start();
			    
                /* set all default api settings and load certificate for connection to server */
				g_ServiceThread = new Thread(new ParameterizedThreadStart(ServiceThreadHandler));
				g_ServiceThread.Start();

			} catch (System.Exception) {
                // Event id 1001 marks a failure to create or start the worker threads.
                LogEvent(System.Diagnostics.EventLogEntryType.Error, 1001);
			}
		}

		/// <summary>
		/// Full shutdown, then leak detection in the native library is stopped.
		/// </summary>
		protected override void OnStop()
		{
			StopPocketCloudService();
            AetherInterface.aether_stopmemoryleakdetection();
            AetherInterface.LogMessage("Service Stop Complete()");
		}

		/// <summary>
		/// Teardown order: clear the run flag, mark FORCE_LOGOFF so network-change events do not
		/// restart login, shut the native session down, tell the application, stop the command
		/// listener, abort the worker threads, close the command streams and stop the web server.
		/// Each stage has its own try, so a failure in one still lets the later ones run.
		/// </summary>
		public void StopPocketCloudService()
		{
			bServiceRunning = false;

			AetherInterface.LogMessage("StopPocketCloudService()");

			
			try {
                // Must precede aether_destroy: NetworkChange_NetworkAvailabilityChanged skips
                // re-login only when it sees FORCE_LOGOFF.
                AetherInterface.g_bLoginState = AetherInterface.LoginStates.FORCE_LOGOFF;
                AetherInterface.DisableXactoPresenceAndRegister(null);

                AetherInterface.LogMessage("Invoking aether_destroy()");
                AetherInterface.aether_destroy(0, 5000);

				AetherInterface.LogMessage("Notifying application");
				g_bUserLoggedIn = 0;
                AetherInterface.NotifyLoginState(AetherInterface.LoginStates.FORCE_LOGOFF);

				AetherInterface.LogMessage("Sending Service Stop notification");
				AetherInterface.NotifyApplication(ServiceAppComm.NOTIFY_SERVICESTOP, "");

				// StopComm is called after the notifications so the application is informed first.
				serviceCommObj.StopComm();
			} catch (System.Exception) { }

			AetherInterface.LogMessage("Closing service thread handler");

			try {
				// Aborts the thread only if it is still alive; a null thread reference raises an
				// exception that is logged inside CloseThreadHandler.
				CloseThreadHandler(g_CommandConnThread);
				g_CommandConnThread = null;
			} catch {}
			
			try {
				CloseThreadHandler(g_ServiceThread);
				g_ServiceThread = null;
			} catch {}
            
            // Each close has its own try, so a stream that is already closed or broken does not
            // stop the others from closing.
            foreach (NetworkStream stream in connStreamQueue)
            {
                try
                {
                    stream.Close();
                }
                catch { }
            }

            try
            {
                StopWebServer();
            }
            catch { }
		}

		/// <summary>
		/// Closes the stream and logs, rather than throws, any error.
		/// </summary>
		public static void CloseStreamHandler(NetworkStream streamhandler)
		{
			try {
				streamhandler.Close();
			} catch (System.Exception e) {
				Utility.LogMessage(e.Source + ";" + e.Message);
			}
		}

		/// <summary>
		/// Calls Abort only on a live thread, so a thread that already finished is left alone;
		/// errors are logged.
		/// </summary>
		public static void CloseThreadHandler(Thread threadhandler)
		{
			try {
				if (threadhandler.IsAlive) {
					threadhandler.Abort();
				}
			} catch (System.Exception e) {
				Utility.LogMessage(e.Source + ";" + e.Message);
			}	
		}

		/// <summary>
		/// Stops the listener; errors are logged instead of propagating.
		/// </summary>
		public static void CloseListenerSocket(TcpListener socket)
		{
			try {
				socket.Stop();
			} catch (System.Exception e) {
				Utility.LogMessage(e.Source + ";" + e.Message);
			}
		}

		/// <summary>
		/// Acts only when the network becomes available and aether_checkconnectivity returns 0. In
		/// that case any pending login timer is stopped and restarted with a value of 2, unless the
		/// user or the service has forced a log-off.
		/// </summary>
		void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs  e)
		{
			try {
                AetherInterface.LogMessage("NetworkChanged: available[" + e.IsAvailable + "]");
				if (e.IsAvailable == true)
				{
					int ret = AetherInterface.aether_checkconnectivity();
					if (ret == 0)
					{
						AetherInterface.LogMessage("NetworkChanged: No connectivity to google");
                        if (AetherInterface.g_bLoginState != AetherInterface.LoginStates.FORCE_LOGOFF)
                        {
                            AetherInterface.LogMessage("NetworkChanged: Stopping any preset Login timer");
                            AetherInterface.StopLoginTimer();
                            AetherInterface.LogMessage("NetworkChanged: Trying to Login as we have network available");
                            AetherInterface.StartLoginTimerWithTime(2);
                        }
                        else
                        {
                            AetherInterface.LogMessage("NetworkChanged: Login state is FORCE_LOGOFF");
                        }
					}
				}
			} catch (System.Exception ) {}
		}

        // do an automatic Login
		public static void DoAetherLogin()
		{
			try {
				string username = Utility.GetValueFromConfigFile("Username");
				if ((username == null) || (username.Length == 0))
				{
					return;
				}
				string connstring = Utility.GetValueFromConfigFile("ConnString");

				string password = Utility.Decrypt(connstring);

				if ((password != null) && (password.Length > 0)) {
					if (LoginAccount(username, password) != 0) {
						AetherInterface.StartLoginTimer();
					}
					else {
						VerifyAppVirtualChannel();
					}
				} else {
					AetherInterface.LogMessage("google login: Invalid password length");
				}
			} catch (System.Exception e) {
				AetherInterface.LogMessage("DoAetherLogin: " + e.Source + ";" + e.Message);
			}
		}

        // used to establish connection with the service (control port - 27840) for commands
		public void CommandServerConnectionThread(object parameter)
		{
			try {
				int controlPort = Utility.GetFreePortNumber(Utility.GetIntegerConfigValue("ControlPort", 27840));

				AetherInterface.LogMessage("Trying to listen on port " + controlPort + " for commands from app");
				
				serviceCommObj = new ServiceAppComm();

				if (serviceCommObj.InitServAppCommStream(controlPort) != 0) {
					AetherInterface.LogMessage("FAILED TO ESTABLISH A LISTENING PORT FOR APP COMMANDS. EXITING");
					return;
				}

                // Saved only after the bind succeeds, so the config never advertises a port the
                // service failed to open.
                Utility.SetValueToConfigurationFile("ControlPort", controlPort.ToString());

				/* When application starts it tries to communicate CMD messages to the service on late connection*/       
				AetherInterface.LogMessage("Sending Service Start notification to application");
				AetherInterface.NotifyApplication(ServiceAppComm.NOTIFY_SERVICESTART, "");

				while (bServiceRunning == true) {
					AetherInterface.LogMessage("CommandServerConnectionThread : Listening for connection(commands) from application");

					NetworkStream stream = serviceCommObj.AcceptConnection();
					if (stream != null)
					{
						//Create new thread for each command request
                        connStreamQueue.Enqueue(stream);
						Thread handlerThread = new Thread(new ParameterizedThreadStart(CommandHandlerThread));
						handlerThread.Start(stream);
					}
				}
			} catch (System.Exception e) {
				AetherInterface.LogMessage("CommandServerConnectionThread : " + e.Message);
			}
		}
        
        // Init Aether
		public void ServiceThreadHandler(object parameter)
		{
			try {
				StringBuilder productName = new StringBuilder(256);
				if (Utility.IsRdpSupportedinCurrentOS(productName) == true)
				{
					int rdpPortNumber = Utility.GetRDPListeningPort();
					if (Utility.TestPortIsListening(rdpPortNumber) == false)
					{
						//start a timer to check for RDP service
						rdpservice_checker = new System.Timers.Timer();
						rdpservice_checker.Elapsed += new ElapsedEventHandler(rdpservice_checker_Elapsed);
						// The timer's Elapsed handler runs every 30,000 ms (30 s) until it sees
						// the RDP port listening.
						rdpservice_checker.Interval = 30000;//30 second
						rdpservice_checker.Start();
					}
				}

				AetherInterface.GetXactoUsernameFromServer();

				AetherInterface.LogMessage("Reading configuration values");
				String talkServer = Utility.GetValueFromConfigFile("TalkServer");
				if ((talkServer == null) || (talkServer.Length == 0)) {
					// An empty or missing TalkServer value falls back to the built-in default
					// server name.
					talkServer = "talk.google.com";
				}
				AetherInterface.LogMessage("talkserver=" + talkServer);
				String talkPort = Utility.GetValueFromConfigFile("TalkPort");
				if ((talkPort == null) || (talkPort.Length == 0)) {
					talkPort = "5222";
				}
				AetherInterface.LogMessage("talkport=" + talkPort);

				String LoginTimeout = Utility.GetValueFromConfigFile("LoginTimeout");
				if ((LoginTimeout == null) || (LoginTimeout.Length == 0)) {
					LoginTimeout = "60000";
				}

                String vncPortNumber = Utility.GetValueFromConfigFile("VncPort");
                if ((vncPortNumber == null) || (vncPortNumber.Length == 0))
                {
                    vncPortNumber = "5900";
                }

				// A non-numeric LoginTimeout throws here, and the catch below then skips the web
				// server, channel, library initialization and auto-login.
				g_LoginTimeout = Int32.Parse(LoginTimeout);
				AetherInterface.LogMessage("LoginTimeout=" + g_LoginTimeout);
                
                // Must run before CreateXmppVirtualChannel, which reads webServerPath and
                // webServerPort.
                InitWebServer();
                CreateXmppVirtualChannel();

				AetherInterface.LogMessage("ServiceThreadHandler : Initializing aether");
                // A non-zero status aborts startup before any login is attempted.
                int status = AetherInterface.Init_AetherCommLib(talkServer, Int32.Parse(talkPort), Int32.Parse(vncPortNumber));
				if (status != 0)
				{
					AetherInterface.LogMessage("Init_AetherCommLib failed;error=" + status);
					return;
				}

                // A missing StartupType counts as Auto, so by default the service logs in on
                // start.
                int startupType = Utility.GetIntegerConfigValue("StartupType", (int)StartupType.Auto);

                if (startupType == (int)StartupType.Auto)
                {
                    DoAetherLogin();
                }
			} catch (System.Exception e) {
				AetherInterface.LogMessage("ServiceThreadHandler : " + e.Message);
			}	
		}

        /// <summary>
        /// If InitWebServer failed, webserver is still null; the resulting exception is logged and
        /// shutdown continues.
        /// </summary>
        public void StopWebServer()
        {
            try
            {
                webserver.stop_webserver();
            }
            catch (System.Exception ex)
            {
                Utility.LogMessage("StopWebServer: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the web server helper with SeekVideoBoostDelegate as its callback, picks a free
        /// port starting from 27000 and points the "root" option at the service's web root; any
        /// failure is silently ignored, leaving the fields at their defaults.
        /// </summary>
        public void InitWebServer()
        {
            try
            {
                webserver = new TalnerelWebServerHelper(this.SeekVideoBoostDelegate);
                webServerPort = Utility.GetFreePortNumber(27000);
                webserver.setPort(webServerPort.ToString());

                webServerPath = Utility.GetWebServerRootPath(CommandInfo.AppType.APPTYPE_SERVICE);

                // The trailing separator ensures the root option and the path handed to channels
                // both end in a directory separator.
                webServerPath += Path.DirectorySeparatorChar;
                webserver.set_option("root", webServerPath);
                Utility.LogMessage("Starting WebServer : " + webServerPath + ": " + webServerPort);
            }
            catch { }
        }
        /// <summary>
        /// Turns a request path into a seek. For "/abc/file07.mp4", Split('/') gives ["", "abc",
        /// "file07.mp4"]; streamid is "abc", and "file07" loses its leading characters from the set
        /// {f,i,l,e} to give "07", which parses to 7. The WYSEB handler whose streamId equals "abc"
        /// then seeks to sequence 7. Every error is swallowed and 0 is returned in all cases.
        /// </summary>
        public int SeekVideoBoostDelegate(String uri)
        {
            try
            {
                /* 
                   final url will be in the format /streamid/file00.mp4,for simplicity;
                   our final request from the HTML5 video will be for file<sequence>.mp4
                 */
                String[] pathparts = uri.Split('/');
                String streamid = pathparts[1];
                String fpart = pathparts[2];
                String[] dotsplit = fpart.Split('.');
                // TrimStart removes any leading run of the characters f, i, l and e, not the
                // literal prefix, so the remaining text must start with the digits.
                fpart = dotsplit[0].TrimStart("file".ToCharArray());
                int sequence = Int32.Parse(fpart);

                WysebCommandHandler wysebCommandHandler = null;
                /* Iterate the virtual channel table and get the stream handler for the streamid */
                foreach (DictionaryEntry item in VirtualChannelTable)
                {
                    VirtualChannelInfo vinfo = (VirtualChannelInfo)item.Value;
                    try
                    {
                        if (vinfo.wysebCommandHandler != null)
                        {
                            // A handler of another type yields null here, and reading its streamId
                            // then throws into the inner catch, which moves on to the next entry.
                            wysebCommandHandler = vinfo.wysebCommandHandler as WysebCommandHandler;
                            if (wysebCommandHandler.streamId == streamid)
                            {
                                break;
                            }
                            wysebCommandHandler = null;
                        }
                    }
                    catch { }
                }

                // If no entry matched, wysebCommandHandler is null and this throws; the outer
                // catch swallows it.
                wysebCommandHandler.SeekVideoStream(sequence);
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Send function handed to the XMPP channel; returns aether_sendmessage's result, or -1 if
        /// the native call throws.
        /// </summary>
        public static int SendXmppMessage(string addr, string data, int datalength)
        {
            try
            {
                return AetherInterface.aether_sendmessage(0, addr, data, datalength);
            }
            catch { }
            return -1;
        }

        /* Call back method for service XMPP connection */
        public static void SetServiceHandler(string jid, byte[] data, int datalength)
        {
            xmppChannel.CommandHandler(jid, data, datalength);
        }

        /// <summary>
        /// Builds the in-service XMPP channel over the shared icon helper and access list, with
        /// SendXmppMessage as its outbound path, then installs SetServiceHandler as the receiver
        /// for incoming channel data.
        /// </summary>
        public static void CreateXmppVirtualChannel()
        {
            try
            {
                xmppChannel = new XmppHttpVirtualChannel(ref iconHelper,
                    ref accessList,
                    SendXmppMessage,
                    webServerPath,
                    webServerPort);

                Utility.LogMessage("CreateXmppVirtualChannel: Setting Service XMPP Handler");
                AetherInterface.SetVirtualChannelHandler(SetServiceHandler);
            }
            catch (System.Exception e)
            {
                Utility.LogMessage("CreateXmppVirtualChannel: " + e.Message);
            }
        }

        /* Call back method for application XMPP connection */
        public static void SetAppHandler(string jid, byte[] data, int datalength)
        {
            appVirtualChannel.CommandHandler(jid, data, datalength);
        }
        
        /// <summary>
        /// Waits for one application connection on a temporary listener and stops listening after
        /// it arrives. It then wraps the stream in an ApplicationVirtualChannel, redirects incoming
        /// XMPP channel data to it, and re-offers every existing session to the application.
        /// </summary>
        public void AppVirtualChannelSetupThread(Object parameter)
        {
            try
            {
                ServiceAppComm theServAppCommObj = (ServiceAppComm)parameter;
                
                AetherInterface.LogMessage("AppVirtualChannelSetupThread : Waiting for connection from application");

                NetworkStream appstream = theServAppCommObj.AcceptConnection();
                // The listener serves a single connection, so it is stopped as soon as that
                // connection is accepted.
                theServAppCommObj.StopComm();
        
                AetherInterface.LogMessage("AppVirtualChannelSetupThread : Conenction accepted, creating channel object");
                // SwitchServiceCommandHandler is the callback handed over; calling it re-registers
                // SetServiceHandler, routing data back to the service.
                ApplicationStreamHandler appHandler = new ApplicationStreamHandler(appstream,  SwitchServiceCommandHandler);

                appVirtualChannel = new ApplicationVirtualChannel(appHandler);

                Utility.LogMessage("CreateXmppVirtualChannel: Setting Application XMPP Handler");
                AetherInterface.SetVirtualChannelHandler(SetAppHandler);

                //Reconnect existing Virtual Channel to the connection
                ReconnectExistingVirtualChannels();
            }
            catch (System.Exception e)
            {
                Utility.LogMessage("AppVirtualChannelSetupThread: " + e.Message);
            }
        }
        
        /// <summary>
        /// Closes each recorded session's slot stream and starts the session again without forcing
        /// the service side, so each channel is offered to the application first. The loop runs
        /// over a clone because StartVirtualChannelConnection writes to VirtualChannelTable, and
        /// changing a Hashtable while enumerating it throws. A failure on one entry is logged and
        /// the rest continue.
        /// </summary>
        public static void ReconnectExistingVirtualChannels()
        {
            Utility.LogMessage("ReconnectExistingVirtualChannels: Entry " + VirtualChannelTable.Count);
            Hashtable table = VirtualChannelTable.Clone() as Hashtable;
            foreach (DictionaryEntry item in table)
            {
                try  
                {
                    VirtualChannelInfo vinfo = (VirtualChannelInfo)item.Value;
                    Utility.LogMessage("ReconnectExistingVirtualChannels: " + vinfo.vcName);
                    CloseStream(vinfo.connId);
                    StartVirtualChannelConnection(vinfo.connId, vinfo.vcName, vinfo.key, false);
                }
                catch (System.Exception e)
                {
                    Utility.LogMessage("ReconnectExistingVirtualChannels: " + e.Message);
                }                
            }
            Utility.LogMessage("ReconnectExistingVirtualChannels: Exit ");
        }
        
        /// <summary>
        /// Puts incoming channel data back on the in-service XMPP channel.
        /// </summary>
        public static void SwitchServiceCommandHandler()
        {
            Utility.LogMessage("SwitchServiceCommandHandler: Setting Service XMPP Handler");
            AetherInterface.SetVirtualChannelHandler(SetServiceHandler);
        }

		/// <summary>
		/// Opens a temporary listener on a free port starting at 27840 (not the configured control
		/// port) and returns that port through portnumber, or -1 on failure. The blocking accept
		/// runs on its own thread so ProcessCommands can first send the port back to the
		/// application, which then connects to it.
		/// </summary>
		public int StartVCListenFromApplication(out Int32 portnumber)
		{
            portnumber = -1;
			try {
				int controlPort = Utility.GetFreePortNumber(27840);
				AetherInterface.LogMessage("StartVCListenFromApplication : Trying to listen on port: " + controlPort);
				ServiceAppComm tmpServAppCommObj = new ServiceAppComm();
	
				if (tmpServAppCommObj.InitServAppCommStream(controlPort) != 0) {
					AetherInterface.LogMessage("StartVCListenFromApplication: Connection initalization failed");
					return -1;
				}
                portnumber = controlPort;
				Thread AppConnHandlerThread = new Thread(new ParameterizedThreadStart(AppVirtualChannelSetupThread));
				AppConnHandlerThread.Start(tmpServAppCommObj);
                return 0;
			} catch (System.Exception e) {
				AetherInterface.LogMessage("StartVCListenFromApplication: " + e.Message);
			}
            return -1;
		}
		
		/// <summary>
		/// Runs on a timer thread every 30 s. Once the RDP port is listening, it publishes an
		/// "online," presence update and stops the timer; otherwise it logs and waits for the next
		/// tick.
		/// </summary>
		static void rdpservice_checker_Elapsed(object sender, ElapsedEventArgs e)
		{
			try {
				StringBuilder productName = new StringBuilder(256);
				if (Utility.IsRdpSupportedinCurrentOS(productName) == true)
				{
					int rdpPortNumber = Utility.GetRDPListeningPort();
					if (Utility.TestPortIsListening(rdpPortNumber) == true)
					{
						AetherInterface.LogMessage("RDP Service started. Inform all clients");
                        AetherInterface.aether_updatepresence(0, "online,");
						if (rdpservice_checker != null) {
							rdpservice_checker.Stop();
						}
					} else {
						AetherInterface.LogMessage("RDP Service still not started, will retry after 30 second");
					}
				}
			} catch (System.Exception ) {}
		} 
        /// <summary>
        /// Serves one application connection: ProcessCommands is called repeatedly until it returns
        /// ERR_APP_COMM_TERMINATE; other return values, including -1 after a parse error, keep the
        /// loop going. The stream is then closed.
        /// </summary>
        public void CommandHandlerThread(Object parameter)
		{
			NetworkStream appstream = null;
			try {
				AetherInterface.LogMessage("CommandHandlerThread : Initializing CommandHandlerThread - Waiting for commands");

				appstream = (NetworkStream)parameter;
				while (ProcessCommands(appstream) != ERR_APP_COMM_TERMINATE) {}
			} catch (System.Exception e) {
				AetherInterface.LogMessage("CommandHandlerThread: " + e.Message);
			}
			
			try {
				AetherInterface.LogMessage("CommandHandlerThread: Thread exiting(ERR_APP_COMM_TERMINATE occured) freeing resources");
				appstream.Close();
			} catch (System.Exception e) {
				AetherInterface.LogMessage("CommandHandlerThread: " + e.Message);
			}
		}

		/// <summary>
		/// Serializes the login flag and user name, e.g.
		/// &lt;ServiceState&gt;&lt;LoginState&gt;1&lt;/LoginState&gt;&lt;LoggedUser&gt;name&lt;/LoggedUser&gt;&lt;/ServiceState&gt;,
		/// with no XML declaration because WriteStartDocument is not called. The buffer holds 512
		/// bytes, and non-ASCII characters in the name are written as '?' by the ASCII encoding.
		/// </summary>
		public static string GetServiceState()
		{
			Byte[] data = new Byte[512];

			Stream ostream = new MemoryStream(data);
			XmlTextWriter writer = new XmlTextWriter(ostream, Encoding.ASCII);
	
			writer.WriteStartElement("ServiceState");

			writer.WriteStartElement("LoginState");	
			writer.WriteValue(g_bUserLoggedIn);
			writer.WriteEndElement();

			writer.WriteStartElement("LoggedUser");	
			writer.WriteValue(g_LoggedInUser);
			writer.WriteEndElement();

			writer.WriteEndElement();

			writer.Flush();

			// After Flush, Position equals the number of bytes written, so only the XML is copied
			// and the zero padding in the 512-byte array is left out.
			int nSize = (int)ostream.Position;

			ostream.Seek(0, SeekOrigin.Begin);
		
			Byte[] stateXml = new Byte[nSize];
			ostream.Read(stateXml, 0, nSize);

			// Reading ASCII bytes as UTF-8 gives the same text, since ASCII is a subset of UTF-8.
			return Encoding.UTF8.GetString(stateXml);
		}

        /// <summary>
        /// Writes &lt;?xml
        /// …?&gt;&lt;Root&gt;&lt;CommandId/&gt;&lt;Result/&gt;&lt;Data/&gt;&lt;/Root&gt; into a
        /// fixed 1024-byte buffer and sends it. WriteValue escapes the data, so service-state XML
        /// arrives as text (e.g. &amp;lt;ServiceState&amp;gt;). A write failure returns
        /// ERR_APP_COMM_TERMINATE, which ends the handler thread.
        /// </summary>
        public static int SendResponse(NetworkStream stream, string command_id, int nStatus, string data)
		{
			Byte[] xmldata = new Byte[DEF_CMD_SIZE];

			Stream ostream = new MemoryStream(xmldata);
			XmlTextWriter writer = new XmlTextWriter(ostream, Encoding.ASCII);
	
			writer.WriteStartDocument();

			writer.WriteStartElement("Root");		
	
			writer.WriteStartElement("CommandId");	
			writer.WriteValue(command_id);
			writer.WriteEndElement();
	
			writer.WriteStartElement("Result");		
			writer.WriteValue(nStatus.ToString());
			writer.WriteEndElement();

			writer.WriteStartElement("Data");		
			writer.WriteValue(data);
			writer.WriteEndElement();

			writer.WriteEndElement();

			writer.WriteEndDocument();

			writer.Flush();

			ostream.Seek(0, SeekOrigin.Begin);
		
			try {
				Byte[] response = new Byte[DEF_CMD_SIZE];
				
				// A MemoryStream over a byte array reports the array's length, so the full 1024
				// bytes are sent: the XML followed by zero bytes.
				ostream.Read(response, 0, (int)ostream.Length);

				stream.Write(response, 0, (int)ostream.Length);
			} catch (System.Exception e) {
				Utility.LogMessage(e.Source + ";" + e.Message);
				return ERR_APP_COMM_TERMINATE;
			}

			ostream.Close();

			return 0;
		}
		
		/// <summary>
		/// Classifies a failed login in stages. Each stage first sets the code to report if the
		/// following step fails: STATUS_CHECK_NETWORK when InternetGetConnectedState reports no
		/// connection, and STATUS_CHECK_SERVER when the TCP connect to the talk server throws.
		/// Reaching the server, or failing while reading config, yields STATUS_FAILED.
		/// </summary>
		public static int GetNetworkStatus()
		{
			int statusCode = (int)StatusCode.STATUS_FAILED;
			try {
				AetherInterface.LogMessage("Reading configuration values");
				String talkServer = Utility.GetValueFromConfigFile("TalkServer");
				if ((talkServer == null) || (talkServer.Length == 0)) {
					talkServer = "talk.google.com";
				}
				AetherInterface.LogMessage("talkserver=" + talkServer);
				String talkPort = Utility.GetValueFromConfigFile("TalkPort");
				if ((talkPort == null) || (talkPort.Length == 0)) {
					talkPort = "5222";
				}

				statusCode = (int)StatusCode.STATUS_CHECK_NETWORK;

				Win32api.InternetConnectionState connectionState = 0;

				if (!Win32api.InternetGetConnectedState(ref connectionState, 0))
				{
					return statusCode;
				}
				
				statusCode = (int)StatusCode.STATUS_CHECK_SERVER;
				
				TcpClient tcpc = new TcpClient(talkServer, Int32.Parse(talkPort));
				tcpc.Close();
				
				statusCode = (int)StatusCode.STATUS_FAILED;
			} catch (System.Exception ) {
			}
			return statusCode;
		}

		/// <summary>
		/// Runs one login under g_LoginCritSecion. If aether_initialize fails, status -1 is
		/// reclassified by GetNetworkStatus, the result is stored and -2 is returned. Otherwise the
		/// thread waits up to g_LoginTimeout for g_LoginEvent, and a timeout also returns -2. Once
		/// the event fires, the value in g_LoginStatus is returned; on success the user is recorded
		/// and the receive callback is registered. An exception returns -1.
		/// </summary>
		public static int LoginAccount(string username, string password)
		{
			try {
				lock(g_LoginCritSecion) {
					int encerror = 0;

					// Resetting before aether_initialize keeps a signal left over from an earlier
					// attempt from satisfying the wait below.
					g_LoginEvent.Reset();
                    AetherInterface.g_bLoginState = AetherInterface.LoginStates.LOGGINGIN;

                    int status = AetherInterface.aether_initialize(username,
                                                     password,
                                                     null,
                                                     AetherInterface._connproc,
                                                     AetherInterface._presenceproc,
                                                     AetherInterface._messageproc,
                                                     AetherInterface._verifyaccess,
                                                     out encerror);

					if (status != 0) {
                        if (status == -1)
                        {
                            status = GetNetworkStatus();
                        }
						g_LoginStatus = status;
						AetherInterface.LogMessage("Login failed;error=" + status);
                        AetherInterface.g_bLoginState = AetherInterface.LoginStates.AUTO_LOGOFF;
						return -2;
					}
					// Example: with the default 60,000 ms, no signal within a minute marks
					// AUTO_LOGOFF and reports GetNetworkStatus' code.
					if (g_LoginEvent.WaitOne(g_LoginTimeout, false) == false) {
						AetherInterface.LogMessage("Login failed;Wait timeout=" + g_LoginTimeout);
                        AetherInterface.g_bLoginState = AetherInterface.LoginStates.AUTO_LOGOFF;
						g_LoginStatus = GetNetworkStatus();
						return -2;
					}

					AetherInterface.LogMessage("Login status received with value - " + g_LoginStatus);
					if (g_LoginStatus == (int) StatusCode.STATUS_SUCCESS) {
						g_LoggedInUser = username;
						g_bUserLoggedIn = 1;
						AetherInterface.aether_registerrecvdata(0, 0, AetherInterface._recvproc);
                        AetherInterface.g_bLoginState = AetherInterface.LoginStates.LOGEDIN;
					}
				}
				return g_LoginStatus;
			} catch (System.Exception e) {
				Utility.LogMessage("LoginAccount():" + e.Source + ";" + e.Message);
			}
			return -1;
		}
		
		/// <summary>
		/// Handles one command: a single Read of up to 64 KiB must contain the whole XML message.
		/// Known elements are pulled into local strings, the CommandId picks the action, and one
		/// response goes back through SendResponse. Command ids are compared as the decimal text of
		/// the enum value. Zero bytes read or a socket error returns ERR_APP_COMM_TERMINATE, and
		/// any other exception returns -1 without sending a response.
		/// </summary>
		public int ProcessCommands(NetworkStream stream)
		{
			try {
				String serviceState = "";
				Byte[] data = new Byte[DEF_XMLDATA_SIZE];
			
				int bytesRead=0;
				try {
					bytesRead = stream.Read(data, 0, DEF_XMLDATA_SIZE);

					if (bytesRead <= 0) {
						AetherInterface.LogMessage("ProcessCommands: Received data with 0 bytes");
						return ERR_APP_COMM_TERMINATE;
					}
				} catch (System.Exception e) {
					Utility.LogMessage("ProcessCommands: Error in socket; " + e.Source + ";" + e.Message);
					return ERR_APP_COMM_TERMINATE;
				}

				Stream istream = new MemoryStream(data);
				XmlTextReader textReader = new XmlTextReader(istream);
				// With no resolver, the reader does not fetch external DTDs or entities named in
				// the document.
				textReader.XmlResolver = null;
                
				String commandId="";
				String username = "";
				String	password 	 = "";
				String	buddyname    = "";
				String	portnumberstr= "";
				String	vcname		 = "";
				String	startup_type = "";
                String file_browser_enable = "";
				String scandetail = "";
				String clientdebug = "";

				while (textReader.Read()) {
					XmlNodeType nType = textReader.NodeType;

					// For each recognized element the reader advances one node and takes that
					// node's Value, normally the element's text content.
					if (nType == XmlNodeType.Element)/*element node*/ {                  
						if (textReader.Name.Equals("CommandId")) {
							textReader.Read();
							commandId = textReader.Value;
						}
				
						if (textReader.Name.Equals("Username")) {
							textReader.Read();
							username = textReader.Value;
						}
				
						if (textReader.Name.Equals("Password")) {
							textReader.Read();
							password = textReader.Value;
						}

						if (textReader.Name.Equals("Buddyname")) {
							textReader.Read();
							buddyname = textReader.Value;
						}

						if (textReader.Name.Equals("PortNumber")) {
							textReader.Read();
							portnumberstr = textReader.Value;
						}

						if (textReader.Name.Equals("VCName")) {
							textReader.Read();
							vcname = textReader.Value;
						}

                        if (textReader.Name.Equals("StartupType"))
                        {
                            textReader.Read();
                            startup_type = textReader.Value;
                        }

                        if (textReader.Name.Equals("EnableFileBrowser"))
                        {
                            textReader.Read();
                            file_browser_enable = textReader.Value;
                        }
						if (textReader.Name.Equals("folderconfig"))
						{
							textReader.Read();
							scandetail = textReader.Value;
						}

                        if (textReader.Name.Equals("DebugEnable"))
                        {
                            textReader.Read();
                            clientdebug = textReader.Value;
                        }
                    }
				}

				istream.Close();
				Int32   commandStatus   = 0;
				if (commandId.Equals(((int)CommandInfo.CMD.CMD_SERVICE_STATE).ToString())) {
					serviceState = GetServiceState();
					commandStatus = (int)StatusCode.STATUS_SUCCESS;
				}

				// On success, the username and the encrypted password are saved so DoAetherLogin
				// can sign in again on the next start; the reported status is g_LoginStatus.
				if (commandId.Equals(((int)CommandInfo.CMD.CMD_LOGIN).ToString())) {
					Utility.LogMessage("Command[Login]");
					
					commandStatus = LoginAccount(username, password);
					if (g_LoginStatus == (int)StatusCode.STATUS_SUCCESS) {	
						Utility.SetValueToConfigurationFile("Username", username);
						String connstring = Utility.Encrypt(password);
						Utility.SetValueToConfigurationFile("ConnString", connstring);
						commandStatus = (int)StatusCode.STATUS_SUCCESS;
					}
					commandStatus = g_LoginStatus;
					Utility.LogMessage("Command[Login] - returning with status: " + commandStatus);
				}

				// The reported Result is the listening port number (-1 when opening it failed),
				// which the application uses to connect.
				if (commandId.Equals(((int)CommandInfo.CMD.CMD_VIRTUAL_CHANNEL).ToString())) {
					Utility.LogMessage("Command[Virtual Channel]");
                    int port = 0;
					if (StartVCListenFromApplication(out port) != 0) {
						commandStatus = (int) StatusCode.STATUS_FAILED;
					}
                    commandStatus = port;
				}

				// The value is stored before it is parsed, so non-numeric text is saved and then
				// throws into the outer catch. Run entries are removed from both registry views,
				// and one is written back only for Auto.
				if (commandId.Equals(((int)CommandInfo.CMD.CMD_SETSTARTUPTYPE).ToString())) {
					commandStatus = (int) StatusCode.STATUS_SUCCESS;
					Utility.SetValueToConfigurationFile("StartupType", startup_type);
					int type = Int32.Parse(startup_type);
					RemoveApplicationFromStartup();
					if (type == (int)StartupType.Auto) {
						if (AddApplicationToStartup() != 0) {
							commandStatus = (int) StatusCode.STATUS_FAILED;
						}
					}
				}

                // A value above 0 registers and anything else disables, each on its own thread so
                // the reply is not delayed. A parse failure is logged and the status stays
                // STATUS_SUCCESS.
                if (commandId.Equals(((int)CommandInfo.CMD.CMD_SAVEFBENABLESETTINGS).ToString()))
                {
                    commandStatus = (int)StatusCode.STATUS_SUCCESS;
                    Utility.SetValueToConfigurationFile("EnableFileBrowser", file_browser_enable);
                    try
                    {
						int fileBrowserEnable = Int32.Parse(file_browser_enable);
						if ( fileBrowserEnable > 0 )
						{
							Thread thrd = new Thread(new ParameterizedThreadStart(AetherInterface.RegisterWithXacto));
							thrd.Start();
						} else {
							Thread thrd = new Thread(new ParameterizedThreadStart(AetherInterface.DisableXactoPresenceAndRegister));
							thrd.Start();
						}
                    }
                    catch (System.Exception ee)
                    {
                        Utility.LogMessage("CMD_SAVEFBENABLESETTINGS : " + ee.Message);
                    }
                }
                
				// Persists DebugEnable as a DWORD under the companion's HKLM key; the status
				// reflects that registry write. A value above 0 restarts debugging and
				// re-registers the native callback, otherwise debugging stops and the callback is
				// cleared. Any exception reports STATUS_FAILED.
				if (commandId.Equals(((int)CommandInfo.CMD.CMD_DEBUG_ENABLE).ToString()))
				{
					try
					{
						int debugEnable = Int32.Parse(clientdebug);
						commandStatus = Utility.SetDWORDToRegistry(Registry.LocalMachine, "Software\\Talnerel\\PocketCloud Windows Companion", "DebugEnable", debugEnable) == 0 ?
							(int)StatusCode.STATUS_SUCCESS : (int)StatusCode.STATUS_FAILED;
						if ( debugEnable > 0 )
						{
							if (TalnerelDebug.InitDebug(CommandInfo.AppType.APPTYPE_SERVICE) > 0)
							{
								AetherInterface.aether_setdebugcallback(0, AetherInterface._debugproc);
							}
						} else {
							TalnerelDebug.StopDebug();
							AetherInterface.aether_setdebugcallback(0, null);
						}
					} catch { commandStatus = (int)StatusCode.STATUS_FAILED; }
				}

				// The port is saved before parsing; it is then passed to the native library and an
				// "online," presence update is sent so peers receive it.
				if (commandId.Equals(((int)CommandInfo.CMD.CMD_SET_VNC_PORT).ToString())) {
					Utility.LogMessage("Command[Set VNC port]");
                    Utility.LogMessage("Received command SetVNC port- " + portnumberstr);
                    Utility.SetValueToConfigurationFile("VncPort", portnumberstr);
                    int VncPort = Int32.Parse(portnumberstr);
                    AetherInterface.aether_setvncport(VncPort);
                    AetherInterface.aether_updatepresence(0, "online,");
					commandStatus = (int) StatusCode.STATUS_SUCCESS;
				}

				// Logs the user out explicitly: login state is cleared, peers are told the service
				// is offline, and FORCE_LOGOFF keeps network-change events from logging in again.
				if (commandId.Equals(((int)CommandInfo.CMD.CMD_DESTROY).ToString())) {
					Utility.LogMessage("Command[Destroy] Entry");


					g_LoginEvent.Reset();
					g_bUserLoggedIn = 0;
					g_LoggedInUser = "";
                    AetherInterface.SendDirectedOffline(null);
                    AetherInterface.g_bLoginState = AetherInterface.LoginStates.FORCE_LOGOFF;
					AetherInterface.aether_destroy(0,30000);
					
					Utility.LogMessage("Command[Destroy] Exit");
					commandStatus = (int) StatusCode.STATUS_SUCCESS;
				}
                
                if (commandId.Equals(((int)CommandInfo.CMD.CMD_NOTIFY_PORT).ToString())) {
					AetherInterface.LogMessage("Setting notification port " + portnumberstr + " in config file");
					Utility.SetValueToConfigurationFile("NotifyPort", portnumberstr);
					commandStatus = (int) StatusCode.STATUS_SUCCESS;
				}
				if (commandId.Equals(((int)CommandInfo.CMD.CMD_FOLDERSTATE).ToString()))
				{
					AetherInterface.LogMessage("Saving folder details to config file");
					commandStatus = Utility.WriteFolderConfigFile(scandetail);
				}
				// Data is filled only for CMD_SERVICE_STATE and is empty for every other command.
				return SendResponse(stream, commandId, commandStatus, serviceState);
			} catch (System.Exception e) {
				Utility.LogMessage(e.Source + ";" + e.Message);
				AetherInterface.LogMessage("ProcessCommand exception returning;error=" + e.Source + e.ToString());
			}
			return -1;
		}

        /// <summary>
        /// Asks the application to connect again (NOTIFY_SERVICESTART) when no application channel
        /// exists or the current one reports itself invalid; errors are ignored.
        /// </summary>
        public static void VerifyAppVirtualChannel()
        {
            try
            {
				if (appVirtualChannel == null || !appVirtualChannel.IsChannelValid())
				{
					AetherInterface.LogMessage("VerifyAppVirtualChannel : Sending ServiceAppComm.NOTIFY_SERVICESTART to app");
					AetherInterface.NotifyApplication(ServiceAppComm.NOTIFY_SERVICESTART, "");
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Deletes the startup entry from both the native Run key and the Wow6432Node Run key, so
        /// an entry written by either 32- or 64-bit code is gone; the result is always 0.
        /// </summary>
        public static int RemoveApplicationFromStartup()
        {
            String regpath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
            String keyname = "PocketCloud Location";
            Utility.DeleteEntryFromRegistry(Registry.LocalMachine, regpath, keyname);
            
            String wow6432regpath = "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Run";
            String wow6432keyname = "PocketCloud Location";
            Utility.DeleteEntryFromRegistry(Registry.LocalMachine, wow6432regpath, wow6432keyname);

            return 0;
        }
        /// <summary>
        /// Registers the browser executable from the application folder under the native Run key; a
        /// non-zero result from the registry helper becomes STATUS_FAILED in CMD_SETSTARTUPTYPE.
        /// </summary>
        public static int AddApplicationToStartup()
        {
            String regpath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
            String keyname = "PocketCloud Location";
            String path = Utility.GetApplicationPath();

            String binpath = Path.Combine(path, "TalnerelBrowser.exe");

            return Utility.WriteStringValueToRegistry(Registry.LocalMachine, regpath, keyname, binpath);
        }

		/// <summary>
		/// Accepts loopback clients on port 3454 and connects each to g_pingbuddyname, starting
		/// with connection id 3454 and incrementing it per client. The slot index is the status
		/// returned by aether_connect, so it must fall within 0..63. If g_ConnectStatus is not 0
		/// after up to 20 s, the listener closes and the thread ends; otherwise the client is
		/// proxied with disconnect set to true.
		/// </summary>
		public static void PingThread(Object parameter)
		{
			Utility.LogMessage("Ping Thread started");
			int conn_id = 3454;
			g_bPingRunning = true;
			TcpListener server = new TcpListener(System.Net.IPAddress.Parse("127.0.0.1"), 3454);
			server.Start();
			do
			{
				TcpClient client = server.AcceptTcpClient();

				Int32 status;

				AetherInterface.aether_connect(0, 
							g_pingbuddyname,
							out status,
							conn_id++,
							"WPC Test Client", false, false, new IntPtr(0));

				g_ConnectionEvent.WaitOne(20000, false);
				if (g_ConnectStatus != 0) {
					Utility.LogMessage("PeerThread: aether_connect() failed.");
					client.Close();
					server.Stop();
					g_bPingRunning = false;
					return;
				}
				Utility.LogMessage("PeerThread: aether_connect() success.");
				info[status].stream = client.GetStream();

				Thread ListenThread = new Thread(new ParameterizedThreadStart(ProxyListenThread));
                ProxyListenThreadParamT listenParam = new ProxyListenThreadParamT();
                listenParam.connId = status;
                listenParam.bDisconnectAetherChannel = true;
				ListenThread.Start(listenParam);
					
			} while (g_bPingRunning == true);
		}

        /* start a talnerel proxy(service) virtual channel */
        public static int StartServiceWysebVirtualChannel(int conn_id, ref VirtualChannelInfo vinfo, string vc_name,
            string key)
        {
            try
            {
                lock (channelCreationLock)
                {
                    Utility.LogMessage("StartServiceWysebVirtualChannel: " + conn_id);
                    // Replaces whatever stream the slot held without closing it, so callers close
                    // the old one first (ReconnectExistingVirtualChannels does this through
                    // CloseStream).
                    info[conn_id].stream = new CircularBufferStream(DEF_INPUT_SIZE);

                    vinfo.wysebChannel = new WysebStreamChannel(conn_id, info[conn_id].stream);
                    vinfo.wysebCommandHandler = new WysebCommandHandler(vinfo.wysebChannel, ref iconHelper, ref accessList, key,
                        webServerPath, webServerPort, CommandInfo.AppType.APPTYPE_SERVICE);

                    /* 
		            * Need a proxy object in between to manage code when the underlying object switches
		            * from service to application or vice versa
		            */
                    WysebMessageHandler wysebMessageHandler = new WysebMessageHandler();
                    wysebMessageHandler.handler = vinfo.wysebCommandHandler;

                    vinfo.wysebChannel.ChangeMessageHandler(wysebMessageHandler);

                    vinfo.wysebChannel.InitializeServer(vc_name, 0, 0);
                }
                return 0;
            }
            catch (System.Exception e)
            {
                Utility.LogMessage("StartServiceWysebVirtualChannel: Failed with exception " + e.Message);
            }
            return -1;
        }

        /* start a vidbst(proxy) virtual channel */
        public static int StartServiceVidbstVirtualChannel(int conn_id, ref VirtualChannelInfo vinfo, string vc_name)
        {
            try
            {
				lock (channelCreationLock)
				{
					Utility.LogMessage("StartServiceVidbstVirtualChannel: " + conn_id);
					info[conn_id].stream = new CircularBufferStream(DEF_INPUT_SIZE);

					vinfo.vidbstChannel = new VidbstStreamChannel(ref info[conn_id].stream, conn_id, null);

					vinfo.vidbstChannel.InitializeServer(vc_name, 0, webServerPort);
				}
				return 0;
			}
			catch (System.Exception e)
			{
				Utility.LogMessage("StartServiceVidbstVirtualChannel: Failed with exception " + e.Message);
			}
            return -1;
        }

        /// <summary>
        /// Stores the stream in the slot before starting the pump thread, because ProxyListenThread
        /// reads the stream from info[conn_id]. Returns 0 once the thread has started and -1 on
        /// failure.
        /// </summary>
        public static int StartVirtualChannelProxy(int conn_id, NetworkStream stream, bool disconnect)
        {
            try
            {		
                info[conn_id].stream = stream;
                Thread ListenThread = new Thread(new ParameterizedThreadStart(ProxyListenThread));
                ProxyListenThreadParamT listenParam = new ProxyListenThreadParamT();
                listenParam.connId = conn_id;
                listenParam.bDisconnectAetherChannel = disconnect;
                ListenThread.Start(listenParam);
                return 0;
            }
            catch (System.Exception e)
            {
                Utility.LogMessage("StartVirtualChannelProxy: Failed with exception " + e.Message);
            }
            return -1;
        }

        /// <summary>
        /// Inserts the entry or overwrites an existing one with the same id, so a reconnected
        /// session replaces its old record.
        /// </summary>
        public static void AddVirtualChannelToHashMap(int connid, VirtualChannelInfo vinfo)
        {
            try
            {
                Utility.LogMessage("AddVirtualChannelToHashMap: " + vinfo.vcName + ", " + vinfo.channelState +
                    ", " + vinfo.connId);
                if (VirtualChannelTable.ContainsKey(connid) == true)
                {
                    VirtualChannelTable[connid] = vinfo;
                }
                else
                {
                    VirtualChannelTable.Add(connid, vinfo);
                }
            }
            catch (System.Exception e)
            {
                Utility.LogMessage("AddVirtualChannelToHashMap: Failed with exception " + e.Message);
            }
        }

        /// <summary>
        /// Sets up the session for conn_id. For WYSEB or VIDBST, unless forceservice is set, the
        /// application is asked for a stream first; if one arrives and proxying starts, the channel
        /// is APPCONNECTED. Otherwise a service-side channel is built. Any other name, or failure
        /// of both paths, is only logged and nothing is recorded.
        /// </summary>
        public static void StartVirtualChannelConnection(int conn_id, string vc_name, string key, bool forceservice)
        {
            AetherInterface.LogMessage("StartVirtualChannelConnection Invoked: " + vc_name + " : " + conn_id);
            info[conn_id].conn_id = conn_id;

            VirtualChannelInfo vinfo = new VirtualChannelInfo();
            vinfo.connId = conn_id;
            vinfo.vcName = vc_name;
            vinfo.key = key;
            vinfo.channelState = VirtualChannelState.CHANNEL_NONE;

            if (vc_name.Equals("WYSEB"))
            {
                if (!forceservice)
                {
                    NetworkStream stream = AetherInterface.NotifyApplication(ServiceAppComm.NOTIFY_VIRTUAL_CHANNEL, vc_name);
                    if ((stream != null) &&
                        (StartVirtualChannelProxy(conn_id, stream, false) == 0))
                    {
                        vinfo.channelState = VirtualChannelState.CHANNEL_APPCONNECTED;
                        AddVirtualChannelToHashMap(conn_id, vinfo);
                        return;
                    }
                }

                if (StartServiceWysebVirtualChannel(conn_id, ref vinfo, vc_name, key) == 0)
                {
                    vinfo.channelState = VirtualChannelState.CHANNEL_SERVICECONNECTED;
                    AddVirtualChannelToHashMap(conn_id, vinfo);
                    return;
                }
            }
            else if (vc_name.Equals("VIDBST"))
            {
                if (!forceservice)
                {
                    NetworkStream stream = AetherInterface.NotifyApplication(ServiceAppComm.NOTIFY_VIRTUAL_CHANNEL, vc_name);
                    if ((stream != null) &&
                        (StartVirtualChannelProxy(conn_id, stream, false) == 0))
                    {
                        vinfo.channelState = VirtualChannelState.CHANNEL_APPCONNECTED;
                        AddVirtualChannelToHashMap(conn_id, vinfo);
                        return;
                    }
                }

                if (StartServiceVidbstVirtualChannel(conn_id, ref vinfo, vc_name) == 0)
                {
                    vinfo.channelState = VirtualChannelState.CHANNEL_SERVICECONNECTED;
                    AddVirtualChannelToHashMap(conn_id, vinfo);
                    return;
                }
            }
            Utility.LogMessage("CriticalError: Virtual channel cannot be created: " + vc_name);
        }

        /// <summary>
        /// Connects to a local port (the VNC or RDP server, per the log) and proxies it with
        /// disconnect true, so when that local connection ends the remote session is torn down.
        /// </summary>
        public static void StartListenThread(int conn_id, int port_num)
        {
            try
            {
                TcpClient Client = new TcpClient("localhost", port_num);
                StartVirtualChannelProxy(conn_id, Client.GetStream(), true);
            }
            catch (System.Exception e)
            {
                Utility.LogMessage(e.Source + ";" + e.Message);
                Utility.LogMessage("VNC/RDP is not listening on port=" + port_num.ToString() + "; exiting the session");
            }
        }

        /// <summary>
        /// Holding g_WriteCritSecion keeps the close from overlapping an EndWrite in
        /// AetherAsyncWriteCallBack. Nulling the slot makes a repeated call a no-op.
        /// </summary>
        public static void CloseStream(int connid)
        {
            lock(g_WriteCritSecion)
            {
                try
                {
                    if (info[connid].stream != null)
                    {
                        info[connid].stream.Close();
                        info[connid].stream = null;
                    }
                }
                catch (System.Exception e)
                {
                    Utility.LogMessage(e.Source + ";" + e.Message);
                }
            }
        }
        
        /// <summary>
        /// Removes the first table entry with this id, closes its slot and disconnects the native
        /// session on a new thread, so the caller (often ProxyListenThread) is not blocked.
        /// </summary>
        public static void RemoveVirtualChannelEntry(int conn_id)
        {
            AetherInterface.LogMessage("RemoveVirtualChannelEntry Invoked; conn_id " + conn_id);

            foreach (DictionaryEntry item in VirtualChannelTable)
            {
                VirtualChannelInfo vinfo = (VirtualChannelInfo)item.Value;
                if (vinfo.connId == conn_id)
                {
                    VirtualChannelTable.Remove(item.Key);
                    // Breaking right after Remove matters: continuing to enumerate a Hashtable
                    // after changing it throws.
                    break;
                }
            }
            CloseStream(conn_id);
            /* Call Aether from a different context */
            Thread DiconnectThread = new Thread(new ParameterizedThreadStart(DiconnectSession));
            DiconnectThread.Start(conn_id);
        }

        /// <summary>
        /// Runs aether_disconnect for the boxed connection id; errors are ignored.
        /// </summary>
        public static void DiconnectSession(Object parameter)
        {
            try
            {
                int conn_id = (int)parameter;
                AetherInterface.aether_disconnect(0, conn_id);
            }
            catch { }
        }

		/// <summary>
		/// Pumps the slot's stream to the native session in chunks of up to 1 MiB until a read
		/// returns 0 or throws. A failed aether_send forces disconnect. At the end, a disconnect
		/// removes the session entirely; otherwise the session is rebuilt inside the service from
		/// its stored name and key. If the table has no entry, the null cast throws and is
		/// swallowed.
		/// </summary>
		public static void ProxyListenThread(Object parameter)
		{
			Boolean disconnect = false;
            ProxyListenThreadParamT ProxyListenParam = (ProxyListenThreadParamT)parameter;
            int connid = ProxyListenParam.connId;
            disconnect = ProxyListenParam.bDisconnectAetherChannel;
            AetherInterface.LogMessage("ProxyListenThread invoked with conn_id = " + connid);

            if (info[connid].stream.CanRead)
            {
                try
                {
                    int bytesRead = 0;
                    Byte[] data = new Byte[DEF_INPUT_SIZE];

                    do
                    {
                        bytesRead = info[connid].stream.Read(data, 0, DEF_INPUT_SIZE);
                        if ((bytesRead > 0) && (AetherInterface.aether_send(0, connid, data, bytesRead) != 0))
                        {
                            disconnect = true;
                            break;
                        }
                    } while (bytesRead > 0);
                }
                catch (System.Exception e)
                {
                    AetherInterface.LogMessage("ProxyListenThread exception returning;error=" + e.Source + e.ToString());
                }
            }
            else
            {
                AetherInterface.LogMessage("ProxyListenThread: Error - g_networkStream cannot read");
            }

            if (disconnect)
            {
                AetherInterface.LogMessage("ProxyListenThread: aether_disconnect " + connid);
                try
                {
                    RemoveVirtualChannelEntry(connid);
                }
                catch { }
            }
            else
            {
                try
                {
                    AetherInterface.LogMessage("ProxyListenThread: StartVirtualChannelConnection " + connid);
                    VirtualChannelInfo vinfo = (VirtualChannelInfo)VirtualChannelTable[connid];
                    StartVirtualChannelConnection(connid, vinfo.vcName, vinfo.key, true);
                }
                catch { }
            }
		}

        /// <summary>
        /// Completes a BeginWrite started by WriteData. The state object is the stream that was
        /// written. If the lock cannot be taken within 5,000 ms, EndWrite is not called for that
        /// write.
        /// </summary>
        public static void AetherAsyncWriteCallBack(IAsyncResult ar)
        {
            if (Monitor.TryEnter(g_WriteCritSecion, 5000))
            {
                try
                {
                    Stream stream = (Stream)ar.AsyncState;
                    stream.EndWrite(ar);
                }
                catch (System.Exception) 
                { 
                }
                finally
                {
                    Monitor.Exit(g_WriteCritSecion);
                }
            }
        }

        /// <summary>
        /// Queues an asynchronous write of datalength bytes into the slot's stream, passing the
        /// stream as state so the callback can end the write. The buffer must stay unchanged until
        /// the write completes. A null or closed slot throws, and the error is logged.
        /// </summary>
        public static void WriteData(int conn_id, byte[] buffer, int datalength)
        {
            try
            {
                if (info[conn_id].stream.CanWrite)
                {
                    info[conn_id].stream.BeginWrite(buffer, 0, datalength, AetherAsyncWriteCallBack, 
                        info[conn_id].stream);
                }
            }
            catch (System.Exception e)
            {
                AetherInterface.LogMessage(e.Message);
            }
        }

		/// <summary>
		/// Starts a test client executable from a fixed local path.
		/// </summary>
		public static void LaunchVCTestApp()
		{
			Process.Start("C:\\Project\\PocketCloud\\ServerSideCode\\sandbox\\devuser\\connectme_branch\\VCTestClientApp\\VCTestClientApp.exe");
		}

		public static void LaunchMstsc()
		{
			string arguments = (" /v:127.0.0.1:" + 27839);
			Process.Start("C:\\windows\\system32\\mstsc.exe", arguments);
		}
    }
}
