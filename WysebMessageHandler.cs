using System;

namespace PocketCloudAgent
{
    /// <summary>
    /// Passes the messages of a channel to the command handler set in it.
    /// </summary>
    public class WysebMessageHandler : MessageHandler
    {
        public CommandHandlerIntf handler = null;

        public override void HandleMessage(Channel channel, String addr, byte[] data, int length)
        {
            handler.CommandHandler(addr, data, length);
        }
    }
}
