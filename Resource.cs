using System.Drawing;
using System.Reflection;

namespace PocketCloudAgent
{
    /// <summary>
    /// Images embedded in the assembly. deficon.png is a blank placeholder for the missing art.
    /// </summary>
    internal class Resource
    {
        internal static Bitmap deficon
        {
            get
            {
                return new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("PocketCloudAgent.deficon.png"));
            }
        }
    }
}
