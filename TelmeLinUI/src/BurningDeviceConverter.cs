/*
 * Formats a burning device for display as its drive letter and description. Null or any other type
 * yields null, so the bound control shows nothing. Conversion is one-way.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

using NLog;

using VD.Core.DVDBurning;

namespace TelmeLin.UI
{
    [ValueConversion(typeof(BurningDevice), typeof(String))]
    class BurningDeviceConverter : MarkupExtension, IValueConverter
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("Convert");
            // Checking the type first keeps the cast below from throwing when the list holds
            // unexpected items.
            if (value == null || !(value is BurningDevice))
                return null;

            BurningDevice device = (BurningDevice)value;
            // A device with drive letter D and description "DVD-RW" renders as "(D:) - DVD-RW".
            return string.Format("({0}:) - {1}", device.DriveLetter, device.Description);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ConvertBack");
            throw new NotImplementedException();
        }

        #endregion

        /// <summary>
        /// This is placed after the converter members, and a new instance is returned on each XAML
        /// use.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            return new BurningDeviceConverter();
        }
    }
}
