/*
 * Shows the short runtime type name of a bound object, which lets XAML key text or triggers on the
 * concrete class. Null passes through as null, and the conversion is one-way.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using NLog;

namespace TelmeLin.UI
{
    [ValueConversion(typeof(object), typeof(string))]
    public class ClassNameConverter : MarkupExtension, IValueConverter
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            return new ClassNameConverter();
        }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ProvideValue");

            if (value == null)
                return null;

            // GetType gives the runtime type, not the declared one. Its Name drops the namespace,
            // so a TelmeLin.UI.UrlEventArgs yields "UrlEventArgs". For generic types the arity is
            // kept, so a List<int> yields "List`1".
            Type type = value.GetType();
            return type.Name;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ConvertBack");
            throw new NotImplementedException();
        }

        #endregion
    }
}
