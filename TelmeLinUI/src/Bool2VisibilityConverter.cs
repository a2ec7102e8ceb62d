/*
 * Maps a boolean binding value to a Visibility, using Hidden for the hidden state so the element
 * keeps its layout space. A parameter whose string form is "1" inverts the mapping. ProvideValue
 * returns a new instance for inline XAML use, and ConvertBack maps only Visible to true.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

using NLog;

namespace TelmeLin.UI
{
    [ValueConversion(typeof(bool), typeof(Visibility))]
    class Bool2VisibilityConverter : MarkupExtension, IValueConverter
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            return new Bool2VisibilityConverter();
        }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ProvideValue");
            // Any parameter but "1" keeps the direct mapping: false with no parameter gives
            // Hidden, while false with "1" gives Visible. The value must be a bool for the casts
            // below.
            if (parameter == null || parameter.ToString() != "1")
                return ((bool)value) ? Visibility.Visible : Visibility.Hidden;          
            else
                return ((bool)value) ? Visibility.Hidden : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ConvertBack");
            // The parameter is not consulted, so the inverted form does not round-trip to the same
            // bool.
            return (Visibility)value == Visibility.Visible;
        }

        #endregion
    }
}
