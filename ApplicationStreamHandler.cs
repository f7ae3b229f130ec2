/*
 * Runs the service end of one local application connection, with traffic in both directions. The
 * constructor starts a thread that reads frames until the stream ends or fails, decodes each frame
 * as JSON and forwards its addr and data as an XMPP message. Send writes one frame: a 4-byte
 * length in machine byte order followed by UTF-8 JSON. When the reader stops, the handler is
 * marked invalid and onClosed runs on the reader thread.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PocketCloudAgent
{
    /// <summary>
    /// The service end of the application's virtual channel: frames of AppServiceCommandFormat
    /// JSON, as ServiceVirtualChannelHandler writes and reads them.
    /// </summary>
    public class ApplicationStreamHandler
    {
        private NetworkStream stream;
        private Action onClosed;
        private bool valid = true;

        public ApplicationStreamHandler(NetworkStream stream, Action onClosed)
        {
            this.stream = stream;
            this.onClosed = onClosed;
            // The reader starts at once, so onClosed can run before the caller has stored this
            // object.
            new Thread(new ThreadStart(ReceiveThread)).Start();
        }

        private void ReceiveThread()
        {
            try
            {
                byte[] body;
                while ((body = WysebStreamChannel.ReadFrame(stream)) != null)
                {
                    // The target is boxed as Object because GetObjectFromJson reads the type from
                    // its runtime value.
                    Object temp = new AppServiceCommandFormat();
                    Utility.GetObjectFromJson(Encoding.UTF8.GetString(body), ref temp);
                    AppServiceCommandFormat message = (AppServiceCommandFormat)temp;
                    // The length passed is the UTF-8 byte count rather than the character count;
                    // for example, "é" counts as 2.
                    PocketCloudService.SendXmppMessage(message.addr, message.data, Encoding.UTF8.GetByteCount(message.data));
                }
            }
            catch (System.Exception e)
            {
                Utility.LogMessage("ApplicationStreamHandler: " + e.Message);
            }
            // Reached both at end of stream and after an exception, so onClosed runs exactly once
            // per handler.
            valid = false;
            onClosed();
        }

        public void Send(String addr, String data)
        {
            AppServiceCommandFormat message = new AppServiceCommandFormat();
            message.addr = addr;
            message.data = data;
            byte[] body = Encoding.UTF8.GetBytes(LitJson.JsonMapper.ToJson(message));
            // The lock keeps the length prefix and body of one message from interleaving with
            // those of a concurrent Send.
            lock (this)
            {
                stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
                stream.Write(body, 0, body.Length);
            }
        }

        public bool IsValid()
        {
            return valid;
        }

        public void Close()
        {
            valid = false;
            stream.Close();
        }
    }
}
