namespace SolmeRen.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The client's resources (Properties/Resources.resx): the tray icon, the tree images of the
    /// restore file selector and the My Account address.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("SolmeRen.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static System.Drawing.Icon LANVADEX48
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("LANVADEX48", Culture); }
        }

        internal static string MyAccountURL
        {
            get { return ResourceManager.GetString("MyAccountURL", Culture); }
        }

        internal static System.Drawing.Bitmap folder
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("folder", Culture); }
        }

        internal static System.Drawing.Bitmap file
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("file", Culture); }
        }
    }
}
