/*
 * A warning panel whose Caption and Message read and write the txtHeader and txtMessage text
 * directly, keeping no state of their own.
 */
using System.Windows.Controls;

namespace TelmeLin.UI
{
    public partial class WarningMessage : UserControl
    {
        public WarningMessage()
        {
            InitializeComponent();
        }

        public string Caption
        {
            get
            {
                return txtHeader.Text;
            }
            set
            {
                txtHeader.Text = value;
            }
        }

        public string Message
        {
            get
            {
                return txtMessage.Text;
            }
            set
            {
                txtMessage.Text = value;
            }
        }
    }
}
