/*
 * Returns a fixed string for any bound value and uses the value only in the trace log.
 * ProvideValue supplies a new instance for inline XAML use, and ConvertBack always throws.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

using NLog;

namespace TelmeLin.UI
{
    [ValueConversion(typeof(long), typeof(string))]
    class RndTextConverter : MarkupExtension, IValueConverter
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The incoming value is written to the trace log and then discarded.
            logger.Trace(string.Format("Convert value={0}", value != null ? value.ToString() : string.Empty));
            // The type declared by the attribute above is not checked, so every input gives this
            // same text.
            return "!!!TEST!!!";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ConvertBack");
            throw new NotImplementedException();
        }

        #endregion

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            return new RndTextConverter();
        }
    }
}
