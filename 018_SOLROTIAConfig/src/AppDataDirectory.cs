/*
 * Builds the program's shared data folder path by appending a fixed subfolder name to the
 * machine-wide common application data folder.
 */
namespace SOLROTIA.Config
{
    public static class AppDataDirectory
    {
        public static string Path
        {
            get
            {
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1}",
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                    "\\TormeTec");
            }
        }
    }
}
