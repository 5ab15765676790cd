/*
 * Builds a checkbox tooltip for a folder or file entry that describes what clicking would do,
 * which is the opposite of the entry's current IsIncluded state. Folder entries name the folder
 * and mention all of its contents, while any other value is treated as a file entry. Conversion
 * runs one way only.
 */
using System;
using System.Windows.Data;

namespace SolmeRen.BackupSelector.Converters
{
    [ValueConversion(typeof(IFileSystemInfo), typeof(String))]
    public class ItemCheckboxTooltipConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Folders are tested first because every other value goes to the file branch.
            if( value is FolderInfo )
            {
                var folder = (FolderInfo)value;
                if (folder.IsIncluded)
                {
                    return String.Format("Uncheck to exclude all files and folders in {0}", folder.Name);
                }
                else
                {
                    return String.Format("Check to include all files and folders in {0}", folder.Name);
                }
            }
            else
            {
                // A value that is neither FolderInfo nor FileInfo, including null, throws here.
                var file = (FileInfo)value;
                if (file.IsIncluded)
                {
                    return String.Format("Uncheck to exclude {0}", file.Name);
                }
                else
                {
                    return String.Format("Check to include {0}", file.Name);
                }
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #region Constructors
        /// <summary>
        /// Initializes new instance of <see cref="ItemCheckboxTooltipConverter"/> class.
        /// </summary>
        public ItemCheckboxTooltipConverter()
        { }
        #endregion Constructors
    }
}
