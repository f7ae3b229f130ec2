/*
 * Serves the file-browser commands over XMPP text messages. The constructor wires a
 * WysebMessageHandler to a new WysebCommandHandler bound to this channel, so that handler's
 * answers return through SendData. SendData decodes them from UTF-8 and hands them to the supplied
 * delegate. DestroyServer only detaches the handler.
 */
using System;
using System.Text;

namespace PocketCloudAgent
{
    /// <summary>
    /// Channel over XMPP messages: requests come in as message text, answers go back with the
    /// given send delegate.
    /// </summary>
    public class XmppHttpVirtualChannel : Channel
    {
        public delegate int SendXmppMessage(String addr, String message, int length);

        private SendXmppMessage sendMessage;

        public XmppHttpVirtualChannel(ref IconHelper iconhelper, ref WysebAccessList accesslist, SendXmppMessage sendmessage,
            String webServerPath, int webServerPort)
        {
            sendMessage = sendmessage;
            WysebMessageHandler handler = new WysebMessageHandler();
            handler.handler = new WysebCommandHandler(this, ref iconhelper, ref accesslist, null, webServerPath, webServerPort,
                CommandInfo.AppType.APPTYPE_SERVICE);
            ChangeMessageHandler(handler);
        }

        public override int SendData(String addr, byte[] data, int length)
        {
            // The length passed is the UTF-8 byte count, not the string's character count; the two
            // differ for non-ASCII text.
            return sendMessage(addr, Encoding.UTF8.GetString(data, 0, length), length);
        }

        public override void DestroyServer()
        {
            ChangeMessageHandler(null);
        }
    }
}
