/*
 * WPF binding converter that shows a value as percent text, so 42 becomes "42%"; converting back
 * is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using log4net;

namespace TorviLor.Windows
{
    public class PercentToStringConverter : IValueConverter
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(PercentToWidthConverter));

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // A null value gives "%" because string concatenation treats null as empty; if the
                // value's ToString throws, the error is logged and "0%" is returned.
                return value+ "%";
            }
            catch
            {
                _logger.Error($"Error {value}");
            }

            return "0%";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
