using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace MailWasherPro
{
    /// <summary>
    /// Text of a group header in the mail grid. Values: the group's column title and the group's
    /// value. The title is mapped back to its field (columnTitles, filled by the grid's
    /// BindToLanguageFile); the read-status field shows the Read/Unread titles, dates their date.
    /// </summary>
    public class GroupValueTextConverter : IMultiValueConverter
    {
        public enum CustomGroupTitles { Read, Unread }

        public static Dictionary<string, string> columnTitles = new Dictionary<string, string>();
        public static Dictionary<CustomGroupTitles, string> groupTitles = new Dictionary<CustomGroupTitles, string>();

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            object value = values.Length > 1 ? values[1] : null;
            string fieldName;
            if (values.Length > 0 && values[0] is string title && columnTitles.TryGetValue(title, out fieldName)
                && fieldName == "MarkAsRead" && value is bool)
            {
                string text;
                return groupTitles.TryGetValue((bool)value ? CustomGroupTitles.Read : CustomGroupTitles.Unread, out text) ? text : value.ToString();
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("d", culture);
            }
            return value == null || value == DBNull.Value ? string.Empty : value.ToString();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// The item count of a group header, e.g. "1 item" or "5 items".
    /// </summary>
    public class GroupItemLabelConverter : IValueConverter
    {
        public static string SingularText = "item";
        public static string PluralText = "items";

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int count = System.Convert.ToInt32(value, culture);
            return string.Format(culture, "{0} {1}", count, count == 1 ? SingularText : PluralText);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Foreground of a selected grid row from its SpamFlag: the brushes are set by the quick
    /// display settings to suit the chosen spam and good row colours.
    /// </summary>
    public class SelectedRowForegroundConverter : IValueConverter
    {
        public static Brush SelectedSpamBrush = Brushes.White;
        public static Brush SelectedGoodBrush = Brushes.White;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string flag = value as string;
            if (flag == "Spam")
            {
                return SelectedSpamBrush;
            }
            if (flag == "Good")
            {
                return SelectedGoodBrush;
            }
            return Binding.DoNothing;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// True when a grid field holds text (a friends-list or blacklist match), false when it is
    /// empty or null.
    /// </summary>
    public class HasTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !string.IsNullOrEmpty(value as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A friend's name in the tell-a-friend list, or NoNameString when the entry has none.
    /// </summary>
    public class TellAFriendNameConverter : IValueConverter
    {
        public static string NoNameString;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string name = value as string;
            return string.IsNullOrWhiteSpace(name) ? NoNameString : name;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
