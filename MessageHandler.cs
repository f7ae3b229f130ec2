/*
 * Fallback message handler that only logs the sender and size; subclasses override HandleMessage
 * to act on messages.
 */
using System;

namespace PocketCloudAgent
{
    public class MessageHandler
    {
        public virtual void HandleMessage(Channel channel, String addr, byte[] data, int length)
        {
            Utility.LogMessage("MessageHandler: unhandled message from " + addr + " of " + length + " bytes");
        }
    }
}
