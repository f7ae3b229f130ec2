/*
 * A Channel that forwards every incoming remote payload unchanged to the local application through
 * ApplicationStreamHandler, decoded as UTF-8 text, and leaves any answer to the application.
 */
using System;
using System.Text;

namespace PocketCloudAgent
{
    /// <summary>
    /// Channel that hands remote messages to the application, which answers them itself.
    /// </summary>
    public class ApplicationVirtualChannel : Channel
    {
        private ApplicationStreamHandler appHandler;

        public ApplicationVirtualChannel(ApplicationStreamHandler handler)
        {
            appHandler = handler;
        }

        /// <summary>
        /// Overrides the base dispatch, so any MessageHandler set on this channel is never called.
        /// </summary>
        public override void CommandHandler(String addr, byte[] data, int length)
        {
            SendData(addr, data, length);
        }

        /// <summary>
        /// Returns 0 once the frame is written, or -1 if the write threw, for example after the
        /// stream closed; invalid UTF-8 bytes are replaced during decoding.
        /// </summary>
        public override int SendData(String addr, byte[] data, int length)
        {
            try
            {
                appHandler.Send(addr, Encoding.UTF8.GetString(data, 0, length));
                return 0;
            }
            catch (System.Exception e)
            {
                Utility.LogMessage("ApplicationVirtualChannel: " + e.Message);
            }
            return -1;
        }

        public bool IsChannelValid()
        {
            return appHandler.IsValid();
        }

        public override void DestroyServer()
        {
            appHandler.Close();
        }
    }
}
