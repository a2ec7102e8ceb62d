using System.Windows;
using System.Windows.Media;

namespace TelmeLin.UI.utils
{
    public class DpiUtil
    {
        static double _thisDpiWidthFactor;
        static double _thisDpiHeightFactor;

        /// <summary>
        /// M11 and M22 are the horizontal and vertical device scales, 1.0 at 96 DPI. The factors
        /// stay unchanged while the main window has no presentation source.
        /// </summary>
        static void CalculateDpiFactors()
        {
            var window = Application.Current.MainWindow;

            var presentationSource = PresentationSource.FromVisual(window);
            if (presentationSource != null &&
                presentationSource.CompositionTarget != null)
            {
                Matrix transformToDevice = presentationSource.CompositionTarget.TransformToDevice;
                _thisDpiWidthFactor = transformToDevice.M11;
                _thisDpiHeightFactor = transformToDevice.M22;
            }
        }

        /// <summary>
        /// A factor of 0 means it has not been computed yet. The first call computes and caches it;
        /// while it cannot be computed, the size is returned as given (96 DPI).
        /// Example: at 144 DPI the factor is 1.5, so 150 becomes 100.
        /// </summary>
        public static double GetDpiRelatedWidht(double width)
        {
            if (_thisDpiWidthFactor.Equals(0))
                CalculateDpiFactors();

            return _thisDpiWidthFactor.Equals(0) ? width : width/_thisDpiWidthFactor;
        }

        /// <summary>
        /// Returns Height more suitable for display on the current DPI settings.
        /// </summary>
        /// <param name="height">Height specfied assuming the screen dpi resolution is 96.</param>
        /// <returns>Height more suitable than provided.</returns>
        public static double GetDpiRelatedHeight(double height)
        {
            if (_thisDpiHeightFactor.Equals(0))
                CalculateDpiFactors();

            return _thisDpiHeightFactor.Equals(0) ? height : height / _thisDpiHeightFactor;
        }
    }
}
