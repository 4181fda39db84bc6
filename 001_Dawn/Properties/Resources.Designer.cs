using System.Drawing;
using System.Globalization;
using System.Resources;

namespace Dawn.Properties
{
    /// <summary>
    /// Strongly typed access to the images in Resources.resx (blank placeholder art).
    /// </summary>
    internal class Resources
    {
        static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("Dawn.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static Bitmap ARed { get { return (Bitmap)ResourceManager.GetObject("ARed", Culture); } }
        internal static Bitmap CViolet { get { return (Bitmap)ResourceManager.GetObject("CViolet", Culture); } }
        internal static Bitmap MBlack { get { return (Bitmap)ResourceManager.GetObject("MBlack", Culture); } }
        internal static Bitmap SGold { get { return (Bitmap)ResourceManager.GetObject("SGold", Culture); } }
        internal static Bitmap DGreen { get { return (Bitmap)ResourceManager.GetObject("DGreen", Culture); } }
        internal static Bitmap RBlue { get { return (Bitmap)ResourceManager.GetObject("RBlue", Culture); } }
        internal static Bitmap DebayerIcon { get { return (Bitmap)ResourceManager.GetObject("DebayerIcon", Culture); } }
        internal static Bitmap NGreen { get { return (Bitmap)ResourceManager.GetObject("NGreen", Culture); } }
        internal static Bitmap FGreen { get { return (Bitmap)ResourceManager.GetObject("FGreen", Culture); } }
        internal static Bitmap Test { get { return (Bitmap)ResourceManager.GetObject("Test", Culture); } }
        internal static Bitmap folder { get { return (Bitmap)ResourceManager.GetObject("folder", Culture); } }
        internal static Bitmap folder_add { get { return (Bitmap)ResourceManager.GetObject("folder_add", Culture); } }
        internal static Bitmap folder_error { get { return (Bitmap)ResourceManager.GetObject("folder_error", Culture); } }
        internal static Bitmap folder_warning { get { return (Bitmap)ResourceManager.GetObject("folder_warning", Culture); } }
        internal static Bitmap folder_into { get { return (Bitmap)ResourceManager.GetObject("folder_into", Culture); } }
        internal static Bitmap folder_forbidden { get { return (Bitmap)ResourceManager.GetObject("folder_forbidden", Culture); } }
        internal static Bitmap folder_out { get { return (Bitmap)ResourceManager.GetObject("folder_out", Culture); } }
        internal static Bitmap help2 { get { return (Bitmap)ResourceManager.GetObject("help2", Culture); } }
        internal static Bitmap reference { get { return (Bitmap)ResourceManager.GetObject("reference", Culture); } }
        internal static Bitmap hand_thumb_down { get { return (Bitmap)ResourceManager.GetObject("hand_thumb_down", Culture); } }
    }
}
