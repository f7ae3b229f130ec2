/*
 * Contract for objects that take a raw command from an address and return an integer result.
 */
using System;

namespace PocketCloudAgent
{
    public interface CommandHandlerIntf
    {
        int CommandHandler(String addr, byte[] data, int length);
    }
}
