/*
 * Maps a boolean binding value to a Visibility, using Collapsed for the hidden state so the
 * element also gives up its layout space. A parameter whose string form is "1" inverts the
 * mapping. ProvideValue lets the converter be written inline in XAML, and ConvertBack maps only
 * Visible back to true.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

using NLog;

namespace TelmeLin.UI
{
    [ValueConversion(typeof(bool), typeof(Visibility))]
    class Bool2CollapsedConverter : MarkupExtension, IValueConverter
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A fresh instance is returned on each use, so no shared resource has to be declared.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            return new Bool2CollapsedConverter();
        }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ProvideValue");
            // Any parameter other than "1", null included, keeps the direct mapping: true with no
            // parameter gives Visible, while true with "1" gives Collapsed. The value must be a
            // bool for the casts below.
            if (parameter == null || parameter.ToString() != "1")
                return ((bool)value) ? Visibility.Visible : Visibility.Collapsed;
            else
                return ((bool)value) ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ConvertBack");
            // The parameter is ignored here, so both Collapsed and Hidden come back as false.
            return (Visibility)value == Visibility.Visible;
        }

        #endregion
    }
}
