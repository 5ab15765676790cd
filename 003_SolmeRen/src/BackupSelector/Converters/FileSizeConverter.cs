/*
 * Turns a byte count bound as a boxed double into a whole-kilobyte label for WPF bindings;
 * conversion runs one way only.
 */
using System;
using System.Windows.Data;

namespace SolmeRen.BackupSelector.Converters
{
    [ValueConversion(typeof(Double), typeof(String))]
    public class FileSizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            // The unboxing cast needs a boxed double, so an int or long value throws
            // InvalidCastException.
            double size = (double)value;
            // Divides by 1023 to get kilobytes, for example 2046 bytes becomes 2.
            size = size/1023;
            // Any positive size under one kilobyte is shown as 1 KB, so small files never read as
            // 0 KB.
            if (size < 1 && size > 0)
                size = 1;

            if (size <= 0)
                return "0 KB";
            else
            {                  
                    // The "#,###" format rounds to a whole number and adds group separators using
                    // the current thread culture, not the culture argument; 1500.4 gives "1,500
                    // KB".
                    return size.ToString("#,###") + " KB";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #region Constructors
        /// <summary>
        /// Initializes new instance of <see cref="FileSizeConverter"/> class.
        /// </summary>
        public FileSizeConverter()
        { }
        #endregion Constructors
    }
}
