/*
 * A dialog collects a message caption and text, which the caller reads back through two properties
 * after it closes. Cancel empties both before closing, so the caller sees empty values, while Send
 * closes with the entered text kept.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TelmeLin.UI
{
    /// <summary>
    /// PostMessageWindow.xaml 的交互逻辑
    /// </summary>
    public partial class PostMessageWindow : Window
    {
        public PostMessageWindow()
        {
            InitializeComponent();
            txtMessgeCaption.Focus();
        }

        public string MessageCaption
        {
            get { return txtMessgeCaption.Text; }
            // Moving the caret to the end lets typing continue after preset text; the check skips
            // empty text, where the caret already sits at 0.
            set
            {
                txtMessgeCaption.Text = value;
                if (!string.IsNullOrEmpty(txtMessgeCaption.Text))
                {
                    txtMessgeCaption.CaretIndex = txtMessgeCaption.Text.Length;
                }
            }
        }

        public string MessageText
        {
            get { return txtMessgeText.Text; }
            set
            {
                txtMessgeText.Text = value;
                if (!string.IsNullOrEmpty(txtMessgeText.Text))
                {
                    txtMessgeText.CaretIndex = txtMessgeText.Text.Length;
                }
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            MessageCaption = null;
            MessageText = null;
            this.Close();
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// The caption length in txtCount is refreshed on both key events: on KeyDown the pressed
        /// key is not yet in Text, so KeyUp gives the final count.
        /// </summary>
        private void txtMessgeCaption_KeyDown(object sender, KeyEventArgs e)
        {
            txtCount.Text = txtMessgeCaption.Text.Length.ToString();
        }

        private void txtMessgeCaption_KeyUp(object sender, KeyEventArgs e)
        {
            txtCount.Text = txtMessgeCaption.Text.Length.ToString();
        }
    }
}
