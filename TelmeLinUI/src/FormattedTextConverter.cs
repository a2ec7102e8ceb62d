/*
 * Applies an optional composite format string, taken from the converter parameter, to the bound
 * value's text. Without a usable format, the value's ToString passes through unchanged. Conversion
 * is one-way.
 */
using System;

using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;


using NLog;

namespace TelmeLin.UI
{
    [ValueConversion(typeof(object), typeof(string))]
    class FormattedTextConverter : MarkupExtension, IValueConverter
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace(string.Format("Convert value={0}", value != null ? value.ToString() : string.Empty));
            string result;
            // A non-string parameter becomes null here, which selects the plain-text path.
            string formatter = parameter as string;
            string text = value == null ? null : value.ToString();
                
            // With the format "Size: {0}" and the value 5, the result is "Size: 5". A null value
            // gives "Size: " because string.Format renders a null argument as empty. A placeholder
            // such as {1} throws FormatException, since only one argument is supplied.
            if (!string.IsNullOrEmpty(formatter))
                result = string.Format(formatter, text);
            else
                result = text;
            return result;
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
            return new FormattedTextConverter();
        }
    }
}
