/*
 * Turns a bound Pair, whose First item is an image file name, into an image loaded by
 * ImageHelper.GetLocalImage, and works as a XAML markup extension.
 */
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using VD.Core.Common;
using System.Windows.Markup;
using System.Web.UI;

namespace TelmeLin.UI
{
    using System.Web.UI;
    [ValueConversion(typeof(Pair), typeof(BitmapImage))]
    public class LocalImage : MarkupExtension, IValueConverter
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace(string.Format("Convert value={0}", value ==null? string.Empty: value.ToString()));
            // A null or non-Pair value throws here; a First that is not a string passes a null
            // file name on.
            string fileName = ((Pair)value).First as string;
            return ImageHelper.GetLocalImage(fileName, 150, 60);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ConvertBack");
            throw new NotImplementedException();
        }

        #endregion

        /// <summary>
        /// Each XAML use gets its own new converter instance.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            return new LocalImage();
        }
    }
}
