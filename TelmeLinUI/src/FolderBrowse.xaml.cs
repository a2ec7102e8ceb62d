using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TelmeLin.UI
{
    /// <summary>
    /// A path box with a drop-down tree of drives and folders.
    /// </summary>
    public partial class FolderBrowse : UserControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(string), typeof(FolderBrowse));

        public FolderBrowse()
        {
            InitializeComponent();
            tvFolders.ItemsSource = DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => new DriveRecord { Info = d }).ToList();
        }

        /// <summary>
        /// The chosen path.
        /// </summary>
        public string Value
        {
            get { return (string)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        private void tvFolders_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var record = e.NewValue as IFileSystemRecord;
            if (record != null)
            {
                Value = record.Path;
            }
        }
    }
}
