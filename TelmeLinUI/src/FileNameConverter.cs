/*
 * Shows only the file name part of a path in a one-way binding. ProvideValue returns a new
 * instance, so XAML can use it inline without a resource.
 */
using System;
using System.IO;
using System.Windows.Data;
using NLog;
using System.Windows.Media.Effects;
using System.Windows.Markup;

namespace TelmeLin.UI
{
    [ValueConversion(typeof(string), typeof(string))]
    public class FileNameConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace(string.Format("Convert value={0}", value != null ? value.ToString() : string.Empty));
            // For example, "C:\dl\movie.part.mkv" becomes "movie.part". A null value passes null
            // through, and Path.GetFileNameWithoutExtension returns null for it.
            return Path.GetFileNameWithoutExtension(value != null ? value.ToString() : null);
        }



        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ConvertBack");
            // Only one-way bindings are supported.
            throw new NotImplementedException();
        }


        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            return new FileNameConverter();
        }

        private static Logger logger = LogManager.GetCurrentClassLogger();
    }
}
