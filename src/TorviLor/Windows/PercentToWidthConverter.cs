/*
 * WPF binding converter that scales a whole-number percentage to a width, with 100 mapping to 104;
 * converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using log4net;

namespace TorviLor.Windows
{
    public class PercentToWidthConverter : IValueConverter
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(PercentToWidthConverter));

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // Integer math truncates, so 50 gives 104*50/100 = 52 and 33 gives 3432/100 = 34;
                // a null or non-int value fails the cast, is logged and yields 0.
                return 104 * (int)value / 100;
            }
            catch
            {
                _logger.Error($"Error {value}");
            }

            return 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
