using System;
using System.Windows.Controls;
using System.Windows.Data;

namespace TelmeLin.UI
{
    public class WidthConverter : IValueConverter
    {
        /// <summary>
        /// The bound value must be the ListView itself; a non-ListView value makes the casts yield
        /// null and the code throw.
        /// </summary>
        public object Convert(object value, Type type, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            ListView targetListView = value as ListView;
            GridView gridView = targetListView.View as GridView;

            int SpecificWidth = 0;
            // A numeric parameter is a minimum width for the last column; any other text is read
            // as a percentage such as "25%".
            bool IsCustom = (parameter != null) && !int.TryParse(parameter.ToString(), out SpecificWidth);

            if (IsCustom)
            {
                //Return specific width for that column in percentage
                string WidthPercentage = parameter.ToString();
                // The last character is dropped as the percent sign, so "25%" gives 25 and a 400
                // wide list yields 100.
                double PercentageValue = Double.Parse(WidthPercentage.Substring(0, WidthPercentage.Length - 1));

                return targetListView.ActualWidth * PercentageValue / 100d;
            }

            //Last Column will take the rest of the space available (if any) else it will 
            //allow for a Horizontal Scrollbar

            double TotalWidth = 0;

            // Sums every column except the last, which is the one this converter sizes.
            for (int i = 0; i < (gridView.Columns.Count - 1); i++)
            {
                //Total width of all specified columns
                TotalWidth += gridView.Columns[i].ActualWidth;
            }

            double AvailableSpace = targetListView.ActualWidth - TotalWidth;

            if (AvailableSpace > SpecificWidth)
            {
                // Leaves 3 pixels per column, for example 400 wide, 4 columns summing 250 for the
                // first three gives 150 - 12 = 138.
                return AvailableSpace - 3 * gridView.Columns.Count;
            }

            // When the remaining space is not larger than the minimum, the minimum is returned and
            // the list scrolls horizontally.
            return SpecificWidth;
        }

        public object ConvertBack(object o, Type type, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
