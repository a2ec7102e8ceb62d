/*
 * Shows an audio sample rate as plain digits. A missing, zero or non-Int32 value shows as the
 * localized "Not specified" text looked up through LocExtension. ConvertBack always yields 0, so
 * two-way bindings write back zero.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

using NLog;

using WPFLocalization;

namespace TelmeLin.UI
{
    public class SamplerateConverter : MarkupExtension, IValueConverter
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            return new SamplerateConverter();
        }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ProvideValue");
            // Only a boxed Int32 counts as a rate, so a long or a string such as "44100" falls
            // through to "Not specified".
            if (value == null || !(value is Int32))
                return LocExtension.GetString("Not specified");

            Int32 samplerate = (Int32)value;
            // Zero is treated the same as an unset rate.
            if (samplerate == 0)
                return LocExtension.GetString("Not specified");

            // No unit is appended, so 44100 displays as "44100".
            return samplerate.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ConvertBack");
            return 0;
        }

        #endregion
    }
}
