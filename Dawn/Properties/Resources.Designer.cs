using System.Drawing;
using System.Resources;

namespace Dawn.Properties
{
    /// <summary>
    /// Strongly typed access to the images in Resources.resx.
    /// </summary>
    internal class Resources
    {
        static readonly ResourceManager resourceManager = new ResourceManager("Dawn.Properties.Resources", typeof(Resources).Assembly);

        static Bitmap Get(string name)
        {
            return (Bitmap)resourceManager.GetObject(name);
        }

        internal static Bitmap ARed { get { return Get("ARed"); } }
        internal static Bitmap CViolet { get { return Get("CViolet"); } }
        internal static Bitmap MBlack { get { return Get("MBlack"); } }
        internal static Bitmap SGold { get { return Get("SGold"); } }
        internal static Bitmap DGreen { get { return Get("DGreen"); } }
        internal static Bitmap RBlue { get { return Get("RBlue"); } }
        internal static Bitmap DebayerIcon { get { return Get("DebayerIcon"); } }
        internal static Bitmap NGreen { get { return Get("NGreen"); } }
        internal static Bitmap FGreen { get { return Get("FGreen"); } }
        internal static Bitmap Test { get { return Get("Test"); } }
        internal static Bitmap folder { get { return Get("folder"); } }
        internal static Bitmap folder_add { get { return Get("folder_add"); } }
        internal static Bitmap folder_error { get { return Get("folder_error"); } }
        internal static Bitmap folder_warning { get { return Get("folder_warning"); } }
        internal static Bitmap folder_into { get { return Get("folder_into"); } }
        internal static Bitmap folder_forbidden { get { return Get("folder_forbidden"); } }
        internal static Bitmap folder_out { get { return Get("folder_out"); } }
        internal static Bitmap help2 { get { return Get("help2"); } }
        internal static Bitmap reference { get { return Get("reference"); } }
        internal static Bitmap hand_thumb_down { get { return Get("hand_thumb_down"); } }
    }
}
