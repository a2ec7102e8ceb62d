/*
 * Formats a byte count as a short size string in B, KB, MB or GB, using powers of 1024. The checks
 * run from the largest unit down and return at the first one that fits. ProvideValue returns a
 * fresh instance, so XAML can use it inline.
 */
using System;
using System.Windows.Data;
using NLog;
using System.Windows.Media.Effects;
using System.Windows.Markup;

namespace TelmeLin.UI
{
    [ValueConversion(typeof(long), typeof(string))]
    internal class FileSizeConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace(string.Format("Convert value={0}", value != null ? value.ToString() : string.Empty));
            // Each cast requires the value to be a boxed long. The comparisons are strict, so
            // exactly 1024 bytes still shows as "1024 B".
            if ((long)value > 1024L * 1024L * 1024L)
            {
                return string.Format("{0} GB", ((long)value / (1024D * 1024D * 1024D)).ToString("0.##"));
            }

            if ((long)value > 1024L * 1024L)
            {
                return string.Format("{0} MB", ((long)value / (1024D * 1024D)).ToString("0.##"));
            }

            if ((long)value > 1024L)
            {
                // For example, 1536 gives 1.5, shown as "1.5 KB". The "0.##" format keeps at most
                // two decimals, drops trailing zeros, and uses the thread's culture rather than
                // the culture argument.
                return string.Format("{0} KB", (((long)value) / 1024D).ToString("0.##"));
            }

            return string.Format("{0} B", ((long)value).ToString("0.##"));

        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ConvertBack");
            throw new NotImplementedException();
        }


        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            return new FileSizeConverter();
        }

        private static Logger logger = LogManager.GetCurrentClassLogger();
    }
}
