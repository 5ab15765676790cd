using System;


namespace SOLROTIA.Config
{
    public static class AppDataDirectory
    {
        public static string Path
        {
            get
            {
                // The common application data folder plus a fixed subfolder; CurrentConfig reads
                // its settings from here.
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1}", System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"\DigitalLifeboat"); }
        }
    }
}
