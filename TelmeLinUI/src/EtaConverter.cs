/*
 * Formats a remaining-time TimeSpan as hh:mm:ss, with hours that may go above 24. A zero span
 * shows as empty text. ConvertBack always returns 0.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

using NLog;

namespace TelmeLin.UI
{
    [ValueConversion(typeof(TimeSpan), typeof(string))]
    public class EtaConverter : MarkupExtension, IValueConverter
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            return new EtaConverter();
        }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ProvideValue");
            
            // A default (zero) span returns an empty string rather than "00:00:00". A non-null
            // value must be a TimeSpan for the cast.
            if (value == null || (TimeSpan)value == default(TimeSpan))
                return String.Empty;
                     
            TimeSpan time = (TimeSpan)value;
            // TotalHours is truncated to an int, so the days fold into the hours. For example, 1
            // day 2 h 3 min 4 s gives "26:03:04".
            return String.Format("{0:00}:{1:00}:{2:00}", (int)time.TotalHours, time.Minutes, time.Seconds);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ConvertBack");
            return 0;
        }

        #endregion
    }
}
