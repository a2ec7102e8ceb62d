using System.IO;
using System.Windows;
using Microsoft.Win32;
using TelmeLin.UI;
using VD.Core.Settings;
using WPFLocalization;

namespace TelmeLin
{
    /// <summary>
    /// URLs, one a line, to download each or to merge into one file, with the main window's default profile.
    /// </summary>
    public partial class BatchAddWindow : Window
    {
        public BatchAddWindow()
        {
            InitializeComponent();
        }

        private void btnDownloadAll_Click(object sender, RoutedEventArgs e)
        {
            var batch = new BatchAddProcess { Owner = this.Owner };
            batch.Show();
            batch.DownloadBatchList(txtUrls.Text, ApplicationSettings.Instance.DefaultDirectory, MainWindow.DefaultProfile);
            Close();
        }

        private void btnMerge_Click(object sender, RoutedEventArgs e)
        {
            var profile = MainWindow.DefaultProfile;
            var dialog = new SaveFileDialog
            {
                InitialDirectory = ApplicationSettings.Instance.DefaultDirectory,
                DefaultExt = profile.FileFormat,
                Filter = string.Format(LocExtension.GetString("VideoFilesFilter"), profile.FileFormat)
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            var batch = new BatchAddProcess { Owner = this.Owner };
            batch.Show();
            batch.MergeBatchList(txtUrls.Text, Path.GetDirectoryName(dialog.FileName), Path.GetFileName(dialog.FileName), profile);
            Close();
        }
    }
}
