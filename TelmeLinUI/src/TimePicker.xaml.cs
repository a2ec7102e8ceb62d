/*
 * A time-of-day entry control made of separate hour and minute text boxes, exposed as a nullable
 * TimeSpan. Reading parses the boxes, and writing formats them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TelmeLin.UI
{
    /// <summary>
    /// Interaction logic for TimePicker.xaml
    /// </summary>
    public partial class TimePicker : UserControl
    {
        public TimePicker()
        {
            InitializeComponent();
            txtSplitter0.Text = ":";
            // Copying the hour box's brush onto the surrounding border makes the composite control
            // look like one text box.
            border.BorderBrush = txtHours.BorderBrush;
            this.Cursor = System.Windows.Input.Cursors.IBeam;
        }

        public TimeSpan? Value
        {
            get
            {
                // The value is null only when both boxes are empty. If either has text, a
                // non-numeric or missing part counts as 0, so hours "7" with empty minutes reads
                // as 07:00.
                if (!String.IsNullOrEmpty(txtHours.Text) || !String.IsNullOrEmpty(txtMins.Text))
                {
                    int hours;
                    if (!Int32.TryParse(txtHours.Text, out hours))
                        hours = 0;

                    int minutes;
                    if (!Int32.TryParse(txtMins.Text, out minutes))
                        minutes = 0;

                    // Out-of-range numbers are not rejected. Hours 30 with minutes 90 gives 1 day
                    // 07:30.
                    return new TimeSpan(hours, minutes, 0);
                }
                else return null;
            }
            set
            {
                if (value != null)
                {
                    TimeSpan val = value.Value;
                    // Only the Hours and Minutes components are written, so days and seconds are
                    // dropped. 1.02:05:30 shows as "02" and "05", and "0#" pads single digits to
                    // two.
                    txtHours.Text = val.Hours.ToString("0#");
                    txtMins.Text = val.Minutes.ToString("0#");
                }
                else
                {
                    txtHours.Text = String.Empty;
                    txtMins.Text = String.Empty;
                }
            }
        }
    }
}
