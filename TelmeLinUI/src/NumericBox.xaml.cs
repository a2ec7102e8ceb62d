/*
 * Filters typed input so the text stays an integer within MinValue..MaxValue. A typed digit is let
 * through by leaving the event unhandled; once the box is full, the digit instead overwrites the
 * character at the caret by setting Text directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;

namespace TelmeLin.UI
{
    /// <summary>
    /// Interaction logic for NumericBox.xaml
    /// </summary>
    public partial class NumericBox : TextBox
    {
        public NumericBox()
        {
            this.InitializeComponent();
            PreviewTextInput += NumericBox_PreviewTextInput;
        }

        void NumericBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            {
                int val;
                bool handled = true;

                if (Int32.TryParse(e.Text, out val))
                {
                    // Character width of the longer limit; MinValue 0 and MaxValue 255 give 3, and
                    // a negative limit counts its sign.
                    int length = Math.Max(MaxValue.ToString().Length, MinValue.ToString().Length);
                    if (Text.Length < length || SelectionLength > 0)
                    {
                        string text = SelectionLength > 0 ? Text.Remove(SelectionStart, SelectionLength).Insert(
                            CaretIndex > SelectionStart ? CaretIndex - SelectionLength : CaretIndex, e.Text) : Text.Insert(CaretIndex, e.Text);
                        // With limits 0..255 and text "25", typing "6" gives 256 and is rejected,
                        // while "5" gives 255 and is let through.
                        if (text.Length <= length && Int32.TryParse(text, out val))
                            handled = val < MinValue || val > MaxValue;
                    }
                    else
                    {
                        string text;
                        int index;
                        // In a full box, a caret after the last character starts a new value:
                        // "200" plus "7" becomes "7" with the caret at 1. With the caret at 1,
                        // "200" plus "5" becomes "250" with the caret at 2.
                        if (CaretIndex == length)
                        {
                            text = e.Text;
                            index = 1;
                        }
                        else
                        {
                            text = Text.Remove(CaretIndex, 1).Insert(CaretIndex, e.Text);
                            index = CaretIndex + 1;
                        }

                        val = Int32.Parse(text);
                        // In overwrite mode the limits are inclusive, as when inserting.
                        if (val >= MinValue && val <= MaxValue)
                        {
                            Text = text;
                            CaretIndex = index;
                            // Text was already set by hand, so the event is marked handled to stop
                            // the digit being inserted a second time.
                            handled = true;
                        }
                    }
                }
                e.Handled = handled;
            }
        }
        public int MaxValue { get; set; }
        public int MinValue { get; set; }
    }
}
