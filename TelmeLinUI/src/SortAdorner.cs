/*
 * Draws a small sort-direction triangle over an element such as a column header. The direction is
 * fixed when the adorner is constructed.
 */
using System.Windows.Media;
using System.Windows.Documents;
using System.ComponentModel;
using System.Windows;

using NLog;

namespace TelmeLin.UI
{
    public class SortAdorner : Adorner //used to make triangle
    {
		private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Both shapes are 10 units wide and 5 tall. The ascending one has its flat edge on top and
        /// its point at the bottom, and the descending one is the reverse.
        /// </summary>
        private static readonly Geometry _AscGeometry =
            Geometry.Parse("M 0,0 L 10,0 L 5,5 Z");

        private static readonly Geometry _DescGeometry =
            Geometry.Parse("M 0,5 L 10,5 L 5,0 Z");

        public ListSortDirection Direction { get; private set; }

        public SortAdorner(UIElement element, ListSortDirection dir)
            : base(element)
        {
            this.Direction = dir;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
			logger.Trace("OnRender");
            base.OnRender(drawingContext);

            // Elements narrower than 20 get no triangle, since the 10-unit shape placed 15 from
            // the right would overlap the content.
            if (AdornedElement.RenderSize.Width < 20) return;

            // The shape is placed 15 from the right edge and centred vertically. A 100×25 header
            // gives an offset of (85, 10), so the triangle spans x 85–95 and y 10–15.
            drawingContext.PushTransform(
              new TranslateTransform(
                AdornedElement.RenderSize.Width - 15,
                (AdornedElement.RenderSize.Height - 5) / 2));

            drawingContext.DrawGeometry(Brushes.Black, null,
              this.Direction == ListSortDirection.Ascending ?
              _AscGeometry : _DescGeometry);

            // Pops the translation pushed above so later drawing on this context is not shifted.
            drawingContext.Pop();
        }
    }
}
