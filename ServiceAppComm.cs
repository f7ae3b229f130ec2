using System;
using System.Net.Sockets;
using System.Net;

namespace PocketCloudAgent
{
    #region CmdFromApp
    /// <summary>
    /// This class is used by the PocketCloudAgent executable
    /// to send commands to the windows service. The proper use
    /// of the APIs provided here should be:
    /// 1. Create an instance of this class
    /// 2. Call Connect(.) once (and only once) on the object after creating
    /// 3. Call other APIs provided in the class to send commands
    /// 4. Call StopComm() once when the object is no longer required
    /// </summary>
    public class ServiceAppComm
    {
        //The following are the different commands that are exchanged between the
        //service and the application
        public const int CMD_LOGIN = 1;
        public const int CMD_CONNECT = 2;
        public const int CMD_DESTROY = 3;
        public const int CMD_GETSTATE = 4;
        public const int CMD_VIRTUALCHANNEL = 5;
        public const int CMD_SETVNCPORT = 6;
        public const int CMD_SAVESTARTUPSETTINGS = 7;
        public const int CMD_SETNOTIFYPORT = 8;
        public const int CMD_SAVEFOLDERCONFIG = 9;
        public const int CMD_SAVEFBENABLESETTINGS = 10;
        public const int CMD_CHANGEDEBUGSETTINGS = 11;
        public const int CMD_UPDATEPRESENCE = 12;
        //The NOTIFY_XXX commands are initiated by the service itself
        public const int NOTIFY_PRESENCE_MSG = 4096;
        public const int NOTIFY_VIRTUAL_CHANNEL = 4097;
        public const int NOTIFY_LOGIN = 4098;
        public const int NOTIFY_LOGOUT = 4099;
        public const int NOTIFY_SERVICESTART = 4100;
        public const int NOTIFY_SERVICESTOP = 4101;
        //The socket object using which this class communicates with the service
        NetworkStream connStream = null;
        TcpListener tcpControlListener;
        /// <summary>
        /// Milliseconds; this is the ReadData fallback when a caller passes a timeout of zero or
        /// less.
        /// </summary>
        int readTimeoutValue = 5000;

        /// <summary>
        /// API used by the ServiceAppComm object to initialize a
        /// channel listener on a TCP port (whose number being past as parameter)
        /// </summary>
        /// <param name="port">Port on which the commands are exchanged with the service</param>
        /// <returns>0 on success</returns>
        public int InitServAppCommStream(int port)
        {
            try
            {
                //Create a TCPListener Object to Accept TCP connections on the given port num
                tcpControlListener = new TcpListener(IPAddress.Parse("127.0.0.1"), port);
                //Start listening on the TCP port
                tcpControlListener.Start();
                return 0;
            }
            catch (Exception e)
            {
                Utility.LogMessage("ServiceAppComm- InitServAppCommStream():  " + e.ToString());
                return -1;
            }
        }

        /// <summary>
        /// Stops all communications using the data socket
        /// </summary>
        /// <returns>0 on success</returns>
        public int StopStream(NetworkStream commandStream)
        {
            try
            {
                commandStream.Close();
            }
            catch (Exception) { }//Ignore Exceptions
            return 0;
        }

        /// <summary>
        /// Stops all data exchanges and destroys all objects created
        /// </summary>
        /// <returns>0 on success</returns>
        public int StopComm()
        {
            // The stream is closed before the listener is stopped; failures from either are
            // ignored, so this always returns 0.
            StopStream(connStream);
            try
            {
                tcpControlListener.Stop();
            }
            catch (Exception) { }
            return 0;
        }

        /// <summary>
        /// Used by the PocketCloudHandler Thread in the command-direction (exactly one
        /// thread is required and used) that keeps listening on a TCP socket. It accepts connections from the
        /// PocketCloudAgent application
        /// </summary>
        /// <returns>The stream of the accepted connection, or null on failure</returns>
        public NetworkStream AcceptConnection()
        {
            try
            {
                //Accept New Connection from the application
                TcpClient clnt = tcpControlListener.AcceptTcpClient();
                //Create Data Stream for Communicating with the client
                NetworkStream commStr = clnt.GetStream();
                return commStr;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// API exposed for the app to connect after the service has created
        /// PocketCloudHandler thread
        /// </summary>
        /// <param name="server_port"></param>
        /// <returns>0 on success</returns>
        public int Connect(int server_port, int read_timeout)
        {
            try
            {
                Utility.LogMessage("Trying to connect to service on port : " + server_port);
                TcpClient tc = new TcpClient("127.0.0.1", server_port);
                connStream = tc.GetStream();//Create Data Stream for Communicating with the client
                // The timeout is stored only after the connection succeeds, so a failed Connect
                // keeps the earlier default.
                readTimeoutValue = read_timeout;
                return 0;
            }
            catch (Exception e)
            {
                Utility.LogMessage("ServiceAppComm- Connect():  " + e.ToString());
            }
            return -1;
        }

        /// <summary>
        /// API exposed for the app to send Commands to the Service on the port used above
        /// </summary>
        /// <param name="buffer">The buffer containing the command in the command format</param>
        /// <param name="length">The length of the command (of type int) in the buffer</param>
        /// <returns>0 on success</returns>
        public int WriteData(byte[] buffer, int length)
        {
            // The lock keeps writes from several threads from interleaving the bytes of separate
            // commands on the one stream.
            lock (this)
            {
                connStream.Write(buffer, 0, length);
            }
            return 0;
        }

        /// <summary>
        /// Can be used by the caller to read data as in a TCP socket
        /// If used by the app, subsequent to every command, the app must
        /// call this API to read the result as the socket is a synchronous
        /// mode socket. Not doing so will result in socket buffer being filled
        /// </summary>
        /// <param name="buffer">Buffer supplied by caller to read the data from TCP socket</param>
        /// <param name="length">length of the buffer</param>
        /// <returns>Actual number read from the TCP socket</returns>
        public int ReadData(ref byte[] buffer, int offset, int length, int readtimeout)
        {
            // The timeout is set on every call because the stream is shared, so a value from an
            // earlier call must not carry over. An expired timeout surfaces as an IOException from
            // Read.
            connStream.ReadTimeout = readtimeout > 0 ? readtimeout : readTimeoutValue;
            // This may return fewer bytes than requested, and 0 once the service has closed the
            // connection.
            return connStream.Read(buffer, offset, length);
        }
    }
    #endregion
}
