/*
 * Draws a download percentage into a 250×20 bitmap: the number as text on the left and a filled
 * bar on the right. The image is built through a DrawingVisual and rendered into a
 * RenderTargetBitmap, so it can be bound as an image source. It works in one direction only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NLog;

namespace TelmeLin.UI
{
    [ValueConversion(typeof(double), typeof(RenderTargetBitmap))]
    public class DownloadIndicator : MarkupExtension, IValueConverter
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public DownloadIndicator()
        {
            logger.Trace("Init DownloadIndicator");
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            logger.Trace(string.Format("Convert value={0}", value != null ? value.ToString() : string.Empty));
            // Convert.ToInt32 rounds a double to the nearest integer, with ties going to the even
            // number, so 42.5 gives 42. Null gives 0.
            int progress = System.Convert.ToInt32(value);
          
            DrawingVisual visual = new DrawingVisual();
            DrawingContext context = visual.RenderOpen();

            // The frame spans x 50 to 250, which leaves the left 50 pixels free for the percentage
            // text drawn at (0, 2).
            Rect backgroundRect = new Rect(50, 0, 200, 20);
            // The fill is inset by 2–3 pixels inside the frame, and its width uses integer
            // arithmetic. For example, 50% gives 196*50/100 = 98 pixels and 33% gives 64.
            Rect progressRect = new Rect(52, 3, 196 * progress / 100, 14);
           
            FontFamily fontFamily = new FontFamily("Arial");
            Typeface typeface = new Typeface(fontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

            FormattedText text = new FormattedText(progress.ToString() + "%", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 14, SystemColors.WindowTextBrush);

            context.DrawText(text, new Point(0, 2));

            LinearGradientBrush progressBarBrush = new LinearGradientBrush(SystemColors.GradientActiveCaptionColor, SystemColors.ActiveCaptionColor, new Point(0, 0), new Point(0, 1));

            // The white frame is drawn before the fill, so the gradient bar lies on top of it.
            context.DrawRoundedRectangle(new SolidColorBrush(Colors.White), new Pen(new SolidColorBrush(Colors.Black), 1), backgroundRect, 2, 2);
            context.DrawRectangle(progressBarBrush, null, progressRect);
            // The context has to be closed before Render, because the drawing commands are only
            // committed to the visual on Close.
            context.Close();

            // The bitmap size of 250×20 at 96 DPI matches the frame's right edge and height, so
            // anything drawn beyond that is clipped.
            RenderTargetBitmap bmp = new RenderTargetBitmap(250, 20, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);

            return bmp;
        }

        #region IValueConverter Members

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ConvertBack");
            throw new NotImplementedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            return new DownloadIndicator();
        }

        #endregion
    }
}
