/*
 * Turns a boolean into a width: the chosen width when true and zero when false. An optional
 * parameter sets that width, and the converter works in one direction only.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

using NLog;

namespace TelmeLin.UI
{
    [ValueConversion(typeof(bool), typeof(double))]
    public class Bool2WidthConverter : MarkupExtension, IValueConverter
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            return new Bool2WidthConverter();
        }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ProvideValue");
            // The parameter is parsed as an integer, so "250" with true gives 250.0, and a string
            // such as "12.5" makes Int32.Parse throw. False gives 0.0 whatever the parameter.
            if (parameter != null)
                return ((bool)value) ? (double)Int32.Parse(parameter.ToString()) : 0.0;
            // Without a parameter, true falls back to a width of 100.0.
            return ((bool)value) ? 100.0 : 0.0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ConvertBack");
            // Binding back to bool is not possible, because the width does not record which bool
            // produced it.
            throw new NotSupportedException();
        }

        #endregion
    }
}
