using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MailWasherPro
{
    /// <summary>
    /// An event log row's Classification as text (tooltip and grid text) or, for an ImageSource
    /// target, as an icon. Classifications 0 and 2 carry recommended actions: 0 shows the error
    /// icon, 2 the warning icon, any other the information icon.
    /// </summary>
    public class EventLogClassificationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is int))
            {
                return null;
            }
            int classification = (int)value;
            if (targetType != typeof(ImageSource))
            {
                return Data.EventLogDataSet.ClassificationStringFromInt(classification);
            }
            System.Drawing.Icon icon = classification == 0 ? System.Drawing.SystemIcons.Error
                : classification == 2 ? System.Drawing.SystemIcons.Warning : System.Drawing.SystemIcons.Information;
            return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Colour of an event log row's summary text from its Classification (the first value):
    /// red for 0, dark orange for 2, otherwise the text keeps its colour.
    /// </summary>
    public class StringRepToBrushConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            object value = values.Length > 0 ? values[0] : null;
            if (value is int && (int)value == 0)
            {
                return Brushes.Red;
            }
            if (value is int && (int)value == 2)
            {
                return Brushes.DarkOrange;
            }
            return DependencyProperty.UnsetValue;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
