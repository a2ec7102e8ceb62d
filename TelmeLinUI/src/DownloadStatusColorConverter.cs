/*
 * Turns a nullable download status into a drop-shadow glow for XAML bindings: true glows in a
 * fixed RGB color, false glows red, and anything else gets no visible glow. ProvideValue returns a
 * fresh instance each time, so XAML can use it inline as a markup extension without declaring a
 * resource.
 */
using System;
using System.Windows.Data;
using NLog;
using System.Windows.Media.Effects;
using System.Windows.Markup;
using System.Windows.Media;

namespace TelmeLin.UI
{
    [ValueConversion(typeof(bool?), typeof(System.Windows.Media.Effects.DropShadowEffect))]
    internal class DownloadStatusColorConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any value that is not a bool becomes null here and is treated like a missing status.
            var status = value as bool?;

            Color dropColor;
            if (status == true)
            {
                dropColor = Color.FromRgb(0x6a, 0xcf, 0x36);
            }
            else if (status == false)
            {
                dropColor = Colors.Red;
            }else{
                dropColor = Colors.Transparent;
            }


            // With no status, both the blur and the transparent color are zero or empty, so no
            // glow shows; ShadowDepth 0 centers the glow around the element.
            return new DropShadowEffect() { BlurRadius = (status==null?0:15), ShadowDepth = 0, Color = dropColor };
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The binding is one-way, so there is nothing to convert back.
            return null;
        }


        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            return new DownloadStatusColorConverter();
        }

        private static Logger logger = LogManager.GetCurrentClassLogger();
    }
}
