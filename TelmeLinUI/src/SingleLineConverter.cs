/*
 * A one-way WPF binding converter that flattens a string onto a single line. It doubles as a
 * markup extension, so XAML can use it inline without declaring a resource.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Markup;
using TelmeLin;
using NLog;

namespace TelmeLin.UI
{
    [ValueConversion(typeof(string), typeof(string))]
    class SingleLineConverter : MarkupExtension, IValueConverter
    {
		private static Logger logger = LogManager.GetCurrentClassLogger();
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;

            // Only '\n' is replaced, so "a\r\nb" becomes "a\r b" and keeps the carriage return.
            return ((string)value).Replace('\n', ' ');            
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
			logger.Trace("ConvertBack");
            // Only one-way bindings are supported, because converting back always throws.
            throw new NotImplementedException();
        }

		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			logger.Trace("ProvideValue");
			// A fresh converter is returned on every use in XAML, so instances share nothing but
			// the static logger.
			return new SingleLineConverter();
		}
	}
}
