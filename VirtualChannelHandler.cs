using System;

namespace PocketCloudAgent
{
    /// <summary>
    /// Extends MessageHandler with only a public IntPtr field named handle.
    /// </summary>
    class VirtualChannelHandler : MessageHandler
    {
        public IntPtr handle;
    }
}
