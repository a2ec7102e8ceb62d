using System.Web.Services;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using VD.Core.Common;
using WPFLocalization;
using System.Windows.Threading;

namespace TelmeLin.UI
{
    /// <summary>
    /// Interaction logic for DevMessagesWindow.xaml
    /// </summary>
    public partial class DevMessagesWindow : Window
    {
        /// <summary>
        /// A single window created lazily. The field is cleared when that window is closed, so
        /// Instance then creates a new one.
        /// </summary>
        private static DevMessagesWindow instance;

        private DevMessagesWindow()
        {
            InitializeComponent();
        }

        public static DevMessagesWindow Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new DevMessagesWindow();
                    instance.Closed += (sender, e) => instance = null;
                }
                return instance;
            }
        }

        /// <summary>
        /// The value goes straight into the TextBlock, so it can only be read or written on the UI
        /// thread.
        /// </summary>
        public string NotificationsURL
        {
            get
            {
                return this.txtNotificationsURL.Text;
            }
            set
            {
                this.txtNotificationsURL.Text = value;
            }
        }

        public string MessagesURL
        {
            get
            {
                return this.txtMessagesURL.Text;
            }
            set
            {
                this.txtMessagesURL.Text = value;
            }
        }
    }
}
