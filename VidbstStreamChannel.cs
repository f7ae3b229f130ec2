/*
 * Bridges one P2P connection to a TCP port on the loopback address. InitializeServer connects the
 * socket and starts two threads: one copies the incoming stream into the socket, the other reads
 * the socket and sends each chunk with aether_send under the connection id. When either thread
 * ends or fails, it calls DestroyServer, which closes both the stream and the socket. Closing them
 * ends or breaks the other thread's blocking read, so both threads stop. client stays null until
 * InitializeServer runs, so the copy threads and DestroyServer depend on it having been called.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace PocketCloudAgent
{
    /// <summary>
    /// Tunnels one P2P connection to a local TCP port (the web server): the connection's bytes
    /// arrive on the stream and go to the socket, the socket's bytes go back on the connection.
    /// </summary>
    public class VidbstStreamChannel : Channel
    {
        private Stream stream;
        private int connId;
        private TcpClient client = null;

        public VidbstStreamChannel(ref Stream stream, int connId, MessageHandler handler)
        {
            this.stream = stream;
            this.connId = connId;
            ChangeMessageHandler(handler);
        }

        public override int InitializeServer(String vcName, int handle, int port)
        {
            // The connection is made synchronously, so a refused port throws out of
            // InitializeServer before any thread starts.
            client = new TcpClient("127.0.0.1", port);
            new Thread(new ThreadStart(StreamToSocket)).Start();
            new Thread(new ThreadStart(SocketToConnection)).Start();
            return 0;
        }

        private void StreamToSocket()
        {
            try
            {
                stream.CopyTo(client.GetStream());
            }
            catch (System.Exception e)
            {
                Utility.LogMessage("VidbstStreamChannel: " + e.Message);
            }
            DestroyServer();
        }

        private void SocketToConnection()
        {
            try
            {
                byte[] data = new byte[65536];
                int read;
                // A Read of 0 means the local server closed its side, which ends the loop.
                while ((read = client.GetStream().Read(data, 0, data.Length)) > 0)
                {
                    // Only the bytes read are sent; for example, 1500 bytes out of the 65536-byte
                    // buffer.
                    SendData(null, data, read);
                }
            }
            catch (System.Exception e)
            {
                Utility.LogMessage("VidbstStreamChannel: " + e.Message);
            }
            DestroyServer();
        }

        public override int SendData(String addr, byte[] data, int length)
        {
            // Bytes go out raw with no length prefix, and the address argument is not used.
            return AetherInterface.aether_send(0, connId, data, length);
        }

        public override void DestroyServer()
        {
            stream.Close();
            client.Close();
        }
    }
}
