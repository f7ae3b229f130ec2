/*
 * Base for remote-request paths: CommandHandler passes each incoming message to a replaceable
 * MessageHandler, InitializeServer does nothing and reports 0 unless overridden, and subclasses
 * supply sending and teardown.
 */
using System;

namespace PocketCloudAgent
{
    /// <summary>
    /// A path on which remote requests arrive and answers are sent back.
    /// </summary>
    public abstract class Channel
    {
        /// <summary>
        /// While this is null, incoming messages are dropped without notice.
        /// </summary>
        protected MessageHandler messageHandler = null;

        public void ChangeMessageHandler(MessageHandler handler)
        {
            messageHandler = handler;
        }

        public virtual int InitializeServer(String vcName, int handle, int port)
        {
            return 0;
        }

        public virtual void CommandHandler(String addr, byte[] data, int length)
        {
            if (messageHandler != null)
            {
                messageHandler.HandleMessage(this, addr, data, length);
            }
        }

        public abstract int SendData(String addr, byte[] data, int length);

        public abstract void DestroyServer();
    }
}
