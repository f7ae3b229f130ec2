/*
 * Exchanges length-prefixed frames over one P2P connection. InitializeServer starts a thread that
 * reads frames from the incoming stream and hands each body to the channel's command dispatch.
 * SendData wraps each answer in the same framing before passing it to aether_send. The 4-byte
 * length uses BitConverter's machine order, so both ends must agree on byte order. Reading stops
 * when the stream ends, fails or is closed by DestroyServer.
 */
using System;
using System.IO;
using System.Threading;

namespace PocketCloudAgent
{
    /// <summary>
    /// Channel over one P2P connection: requests arrive as frames (a 4-byte length in machine
    /// order, then the body) on the stream, answers are framed and sent on the connection.
    /// </summary>
    public class WysebStreamChannel : Channel
    {
        private int connId;
        private Stream stream;

        public WysebStreamChannel(int connId, Stream stream)
        {
            this.connId = connId;
            this.stream = stream;
        }

        /// <summary>
        /// Reads one frame; null when the stream ends.
        /// </summary>
        public static byte[] ReadFrame(Stream stream)
        {
            byte[] length = ReadFully(stream, 4);
            // On a little-endian machine, prefix bytes 05 00 00 00 give a 5-byte body. A zero
            // length gives an empty body rather than null. A negative length throws, which ends
            // the receive loop.
            return length == null ? null : ReadFully(stream, BitConverter.ToInt32(length, 0));
        }

        private static byte[] ReadFully(Stream stream, int length)
        {
            byte[] data = new byte[length];
            int total = 0;
            while (total < length)
            {
                int read = stream.Read(data, total, length - total);
                if (read <= 0)
                {
                    // If the stream ends partway through, the bytes read so far are dropped and
                    // the caller sees the end of the stream.
                    return null;
                }
                total += read;
            }
            return data;
        }

        public override int InitializeServer(String vcName, int handle, int port)
        {
            new Thread(new ThreadStart(ReceiveThread)).Start();
            return 0;
        }

        private void ReceiveThread()
        {
            try
            {
                byte[] body;
                while ((body = ReadFrame(stream)) != null)
                {
                    // Each request is handled on this thread before the next frame is read, so
                    // answers go out in request order.
                    CommandHandler(null, body, body.Length);
                }
            }
            catch (System.Exception e)
            {
                Utility.LogMessage("WysebStreamChannel: " + e.Message);
            }
            Utility.LogMessage("WysebStreamChannel: connection " + connId + " ended");
        }

        public override int SendData(String addr, byte[] data, int length)
        {
            // For example, a 10-byte answer becomes a 14-byte frame: the length first, then the
            // body.
            byte[] frame = new byte[length + 4];
            BitConverter.GetBytes(length).CopyTo(frame, 0);
            Array.Copy(data, 0, frame, 4, length);
            return AetherInterface.aether_send(0, connId, frame, frame.Length);
        }

        public override void DestroyServer()
        {
            stream.Close();
        }
    }
}
