using System;
using System.Globalization;
using System.Windows.Data;

namespace MailWasherPro
{
    /// <summary>
    /// Tooltip for a message too old to report: TooOldString when the date given is more than
    /// SpamReporting.MaxEmailAge days ago, otherwise none.
    /// </summary>
    public class ReportingAgeToolTipConverter : IValueConverter
    {
        public static string TooOldString;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is DateTime && (DateTime.Now - (DateTime)value).TotalDays > SpamReporting.MaxEmailAge)
            {
                return TooOldString;
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
