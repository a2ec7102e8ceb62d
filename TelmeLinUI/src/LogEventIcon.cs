/*
 * Converts a log entry's LogItemType into an icon image loaded through ImageHelper.GetLocalImage,
 * for use as a XAML binding converter or markup extension.
 */
using System;
using System.Windows.Markup;
using System.Windows.Data;
using VD.Core.ErrorManagement;
using System.Windows.Media.Imaging;
using VD.Core.Common;

namespace TelmeLin.UI
{
    [ValueConversion(typeof(LogItemType), typeof(RenderTargetBitmap))]
    public class LogEventIcon : MarkupExtension, IValueConverter
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace(string.Format("Convert value={0}", value == null ? string.Empty : value.ToString()));
            // The type picks a file under /img/gui/icons/16x16/; LogItemType.Error, for example,
            // loads /img/gui/icons/16x16/error.png. A null value makes the unboxing cast throw.
            return ImageHelper.GetLocalImage(string.Format("/img/gui/icons/16x16/{0}.png", MapTypeToFileName((LogItemType)value)), 16, 16);
        }

        /// <summary>
        /// Warning maps to the "check" icon, and any value not listed falls back to "information".
        /// </summary>
        private string MapTypeToFileName(LogItemType type)
        {
            switch (type)
            {
                case LogItemType.Error:
                    return "error";
                case LogItemType.Information:
                    return "information";
                case LogItemType.Warning:
                    return "check";
            }
            return "information";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ConvertBack");
            // The binding is one-way only, so converting back throws.
            throw new NotImplementedException();
        }

        #endregion

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            return new LogEventIcon();
        }
    }
}
