using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;

namespace PocketCloudAgent
{
    public class ServiceVirtualChannelHandler
    {
        /// <summary>
        /// Static, so shared by every instance: each constructor call replaces both, and
        /// InitializeConnection passes them by ref into the new channel.
        /// </summary>
        public static IconHelper iconHelper = null;
        public static WysebAccessList accessList = null;
        private const int MAX_BUFER_LENGTH = 65536;
        /// <summary>
        /// Reused for every message body; a length of exactly 65536 still fits, while larger
        /// messages are drained in chunks and thrown away.
        /// </summary>
        private byte[] receiveDataBuffer = new byte[MAX_BUFER_LENGTH];
        private const int LENGTH_BUFFER_SIZE = 4;
        private byte[] receiveLengthBuffer = new byte[LENGTH_BUFFER_SIZE];
        private NetworkStream commStream = null;
        /// <summary>
        /// Condition of the receive loop; set true on initialization and false on initialization
        /// failure or DestroyConnection.
        /// </summary>
        private Boolean virtualChannelValid = true;

        /// <summary>
        /// Static like the helpers above, so every channel created by any instance gets the most
        /// recently constructed web server settings.
        /// </summary>
        private static int webServerPort = 0;
        private static String webServerPath = "";

        private Channel xmppChannel = null;

        private Thread recvthread = null;

        public ServiceVirtualChannelHandler(
                                        ref IconHelper iconhelper,
                                        ref WysebAccessList accesslist,
                                        String webserverpath,
                                        int port
                                    )
        {
            // Only stores the arguments; no connection or thread exists until InitializeConnection
            // is called.
            iconHelper = iconhelper;
            accessList = accesslist;
            webServerPath = webserverpath;
            webServerPort = port;
        }

        public int InitializeConnection(int port)
        {
            try
            {
                // Reset first so a handler destroyed earlier can be initialized again and run its
                // receive loop.
                virtualChannelValid = true;
                TcpClient tc = new TcpClient("127.0.0.1", port);
                commStream = tc.GetStream();

                //Create the XMPP Channel
                xmppChannel = new XmppHttpVirtualChannel(ref iconHelper,
                                ref accessList, new XmppHttpVirtualChannel.SendXmppMessage(SendXmppMessage), webServerPath, webServerPort);
                //Create the Recv thread
                recvthread = new Thread(new ParameterizedThreadStart(ReceiveServiceDataThread));
                // Started only after commStream and xmppChannel are set, because the thread reads
                // from the first and calls into the second.
                recvthread.Start();
                return 0;
            }
            catch (System.IO.IOException e)
            {
                Utility.LogMessage("ServiceVirtualChannelHandler: InitalizeServer failed- " + e.Message);
            }
            catch (ArgumentException e)
            {
                Utility.LogMessage("ServiceVirtualChannelHandler: InitalizeServer failed- " + e.Message);
            }
            catch (Exception e)
            {
                Utility.LogMessage("ServiceVirtualChannelHandler: InitalizeServer failed- " + e.Message);
            }
            // Reached only after one of the catches above, so the flag is cleared whenever -1 is
            // returned.
            virtualChannelValid = false;
            return -1;
        }

        public int DestroyConnection()
        {
            virtualChannelValid = false;
            try
            {
                if (commStream != null) { commStream.Close(); }
            }
            catch { }
            // The receive thread also calls this on exit; the null check under the lock means only
            // the first call destroys the channel.
            DestroyCommandHandler();

            // recvthread is null when InitializeConnection failed before the thread was created.
            if (recvthread != null && recvthread.IsAlive)
            {
                Utility.KillThread(recvthread);
            }
            return 0;
        }

        /// <summary>
        /// The length argument is only logged; the frame is built from the JSON text, and 0 is
        /// returned even when serializing or writing fails.
        /// </summary>
        public int SendXmppMessage(String addr, String message, int length)
        {
            try
            {
                AppServiceCommandFormat request = new AppServiceCommandFormat();
                request.addr = addr;
                request.data = message;
                String requestStr = LitJson.JsonMapper.ToJson(request);
                byte[] requestData = System.Text.Encoding.UTF8.GetBytes(requestStr);
                Utility.LogMessage("ServiceVirtualChannelHandler- SendXmppMessage: " + length);
                if (requestData.Length >= 0)
                {
                    int requestLength = requestData.Length;
                    // BitConverter uses the machine's byte order, matching BitConverter.ToInt32 in
                    // the receive thread; a 300-byte JSON body goes out as four prefix bytes, then
                    // 300 bytes.
                    byte[] requestLengthBuffer = BitConverter.GetBytes(requestLength);
                    commStream.Write(requestLengthBuffer, 0, requestLengthBuffer.Length);
                    commStream.Write(requestData, 0, requestData.Length);
                }
            }
            catch (ArgumentException e)
            {
                Utility.LogMessage("ServiceVirtualChannelHandler- SendXmppMessage: " + e.Message);
            }
            catch (System.IO.IOException e)
            {
                Utility.LogMessage("ServiceVirtualChannelHandler- SendXmppMessage: " + e.Message);
            }
            catch (Exception e)
            {
                Utility.LogMessage("ServiceVirtualChannelHandler- SendXmppMessage: " + e.Message);
            }
            return 0;
        }

        /// <summary>
        /// Loops until the flag is cleared or an I/O or unexpected error occurs (the end of the
        /// stream counts as an I/O error); an ArgumentException only skips to the next message.
        /// </summary>
        private void ReceiveServiceDataThread(Object parameter)
        {
            Utility.LogMessage("ReceiveServiceDataThread starting");

            do
            {
                try
                {
                    int actualRead = 0;
                    int requestTotalRead = 0;

                    do
                    {
                        // Read can return fewer bytes than asked, so it loops until all four
                        // prefix bytes arrive; a zero return means the peer closed the connection.
                        actualRead = commStream.Read(receiveLengthBuffer, requestTotalRead, (LENGTH_BUFFER_SIZE - requestTotalRead));
                        if (actualRead == 0) { throw new System.IO.IOException("Connection closed by the service"); }
                        requestTotalRead += actualRead;
                    } while (requestTotalRead < LENGTH_BUFFER_SIZE);

                    int responseLength = BitConverter.ToInt32(receiveLengthBuffer, 0);

                    // If the service sends more than 65536 bytes (maximum XMPP message size),
                    // just ignore all the data as it might corrupt the next command
                    if (responseLength > MAX_BUFER_LENGTH)
                    {
                        Utility.LogMessage("CRITICAL ERROR: Command response more than 64 K (Maximum XMPP message size)");
                        actualRead = 0;
                        // A 70000-byte message is drained as one read of up to 65536 bytes and
                        // then reads for the remaining 4464, leaving the stream aligned on the
                        // next prefix.
                        while (actualRead < responseLength)
                        {
                            int remainingLength = ((responseLength - actualRead) > MAX_BUFER_LENGTH ? MAX_BUFER_LENGTH : (responseLength - actualRead));
                            int drained = commStream.Read(receiveDataBuffer, 0, remainingLength);
                            if (drained == 0) { throw new System.IO.IOException("Connection closed by the service"); }
                            actualRead += drained;
                        }
                        // In a do-while, continue still checks virtualChannelValid before the next
                        // message is read.
                        continue;
                    }

                    // If there is some data to read, read it into receiveDataBuffer
                    if (responseLength > 0)
                    {
                        // Same partial-read loop as for the prefix, bounded by responseLength so
                        // the next message's bytes are not consumed.
                        actualRead = 0;
                        requestTotalRead = 0;
                        do
                        {
                            actualRead = commStream.Read(receiveDataBuffer, requestTotalRead, (responseLength - requestTotalRead));
                            if (actualRead == 0) { throw new System.IO.IOException("Connection closed by the service"); }
                            requestTotalRead += actualRead;
                        } while (requestTotalRead < responseLength);
                    }

                    // For a zero length no body is read and an empty string is decoded.
                    String responseDataInString = System.Text.Encoding.UTF8.GetString(receiveDataBuffer, 0, responseLength);

                    // If temp does not hold an AppServiceCommandFormat afterwards, the cast throws
                    // and the general catch below ends the loop.
                    Object temp = new AppServiceCommandFormat();
                    Utility.GetObjectFromJson(responseDataInString, ref temp);
                    AppServiceCommandFormat request = (AppServiceCommandFormat)temp;
                    byte[] postData = System.Text.Encoding.UTF8.GetBytes(request.data);
                    xmppChannel.CommandHandler(request.addr, postData, postData.Length);
                }
                catch (ArgumentException e)
                {
                    Utility.LogMessage("ReceiveServiceDataThread: " + e.Message);
                }
                catch (System.IO.IOException e)
                {
                    Utility.LogMessage("ReceiveServiceDataThread: " + e.Message);
                    break;
                }
                catch (Exception e)
                {
                    Utility.LogMessage("ReceiveServiceDataThread: " + e.Message);
                    break;
                }
            } while (virtualChannelValid);
            // Runs however the loop ends, so once the service closes the connection the channel is
            // torn down too.
            DestroyCommandHandler();
            Utility.LogMessage("ReceiveServiceDataThread: Thread exiting. No more commands are processed from service");
        }

        private void DestroyCommandHandler()
        {
            try
            {
                // Locking on the instance keeps this call and the one from DestroyConnection from
                // both destroying the channel; exceptions from DestroyServer are swallowed.
                lock (this)
                {
                    if (xmppChannel != null)
                    {
                        xmppChannel.DestroyServer();
                        xmppChannel = null;
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// JSON shape of every framed message in both directions; the field names become the JSON keys.
    /// </summary>
    public class AppServiceCommandFormat
    {
        public String addr;
        public String data;
    }
}
