/*
 * WPF binding converter for image sources: a bound Uri passes through unchanged, while any other
 * value, null included, is logged as a warning and replaced by DefaultImage. Converting back is
 * not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using TorviLor.Bluetooth;
using log4net;

namespace TorviLor.Windows
{
    public class UpdateTypeToUriConverter : IValueConverter
    {
        /// <summary>
        /// Settable, so the fallback image can be replaced where the converter is declared.
        /// </summary>
        public Uri DefaultImage { get; set; } = new Uri("pack://application:,,,/TorviLor;component/Resources/UI/UPdate/icon_bhaptics.png");
        private readonly ILog _logger = LogManager.GetLogger(typeof(UpdateTypeToUriConverter));

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Uri uri)
            {
                return uri;
            }

            _logger.Warn($"Convert() {value}");
            return DefaultImage;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
