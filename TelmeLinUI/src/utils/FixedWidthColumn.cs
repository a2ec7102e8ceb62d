/*
 * A list column whose Width always follows FixedWidth. A coerce callback replaces any width set on
 * the column, including one from dragging the header, and changing FixedWidth forces that coercion
 * to run again.
 */
using System.Windows.Controls;
using System.Windows;

namespace TelmeLin.UI.utils
{
    public class FixedWidthColumn : GridViewColumn
    {

        public static readonly DependencyProperty FixedWidthProperty =
            DependencyProperty.Register("FixedWidth", typeof(double), typeof(FixedWidthColumn),
            new FrameworkPropertyMetadata(double.NaN, OnFixedWidthChanged));
        static FixedWidthColumn()
        {
            // This overrides the Width metadata only for this type, so plain GridViewColumns are
            // not affected.
            GridViewColumn.WidthProperty.OverrideMetadata(typeof(FixedWidthColumn),

            new FrameworkPropertyMetadata(null, OnCoerceWidth));
        }

        private static object OnCoerceWidth(DependencyObject o, object baseValue)
        {
            FixedWidthColumn col = o as FixedWidthColumn;
            if (col != null)
            {
                return col.FixedWidth;
            }
            // This fallback is reached only if the callback runs on some other object.
            return 0.0;
        }

        public double FixedWidth
        {
            get { return (double)GetValue(FixedWidthProperty); }
            set { SetValue(FixedWidthProperty, value); }
        }
        private static void OnFixedWidthChanged(DependencyObject o,
        DependencyPropertyChangedEventArgs e)
        {
            FixedWidthColumn col = o as FixedWidthColumn;
            if (col != null)
                col.CoerceValue(WidthProperty);
        }
    }





}
