/*
 * Chooses a site icon for a MovieInfo from its link URL and loads it through
 * ImageHelper.GetLocalImage, for use as a XAML binding converter or markup extension.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using VD.Core;
using VD.Core.Common;

namespace TelmeLin.UI
{
    [ValueConversion(typeof(MovieInfo), typeof(RenderTargetBitmap))]
    class MovieInfoIconConverter : MarkupExtension, IValueConverter
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        #region IValueConverter Members
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("Convert");
            // Null or any value that is not a MovieInfo yields no image rather than an exception.
            if (value == null || !(value is MovieInfo))
            {
                return null;
            }
            MovieInfo movie = (MovieInfo)value;
            string imgUrl; 
            // ImageHelper.MapProtocolToIcon maps the lower-cased link to a file name under
            // /img/sites/24x24/; a null or empty link uses the youtube icon.
            if (!String.IsNullOrEmpty(movie.LinkUrl))
                imgUrl = string.Format("/img/sites/24x24/{0}.png", ImageHelper.MapProtocolToIcon(movie.LinkUrl.ToLower()));
            else
                imgUrl = "/img/sites/24x24/youtube.png";
            return ImageHelper.GetLocalImage(imgUrl, 24, 24);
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
            return new MovieInfoIconConverter();
        }
    }
}
