/*
 * Process entry point; ServiceBase.Run hands PocketCloudService to the service control manager and
 * blocks until the service stops.
 */
using System.ServiceProcess;

namespace PocketCloudAgent
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new PocketCloudService());
        }
    }
}
