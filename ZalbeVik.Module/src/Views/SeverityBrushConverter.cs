using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ZalbeVik.Module.Views
{
    /// <summary>
    /// Colours a reason text by its severity (DeviceLoaderViewModel.ReasonTextSeverity): an Error
    /// shows red, anything else (a Warning) dark orange.
    /// </summary>
    public class SeverityBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return string.Equals(value?.ToString(), "Error", StringComparison.Ordinal) ? Brushes.Red : Brushes.DarkOrange;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
