/*
 * Downloads the update installer to InstallerTmpFile when this window is first activated, showing
 * progress as it goes. When the download ends it logs any error, raises UpdateCompleted with a
 * success flag and closes itself. InstallerTmpFile must be set before the window is shown, since
 * the download starts on activation.
 */
using System;
using System.Windows;
using System.Net;
using System.ComponentModel;
using System.Threading;
using VD.Core.Common;
using VD.Core.ErrorManagement;
using WPFLocalization;
using TelmeLin.UI.utils;
using NLog;

namespace TelmeLin.UI
{
    public partial class UpdateWindow : Window
    {
		private static Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private const string REMOTE_PATH = "http://updates.example/get/update-auto";
        /// <summary>
        /// Guards against repeated downloads, because Activated fires each time the window regains
        /// focus, not just the first time.
        /// </summary>
        private bool updateStarted;
        
        public event EventHandler<UpdateCompleteEventArgs> UpdateCompleted;

        public UpdateWindow()
        {
			logger.Trace("UpdateWindow");
            this.InitializeComponent();
            this.ShowInTaskbar = true;
            this.Activated += new EventHandler(UpdateWindow_Activated);
        }

        void UpdateWindow_Activated(object sender, EventArgs e)
        {
			logger.Trace("UpdateWindow_Activated");
            BeginUpdateProcess();
        }

        private void BeginUpdateProcess()
        {
			logger.Trace("BeginUpdateProcess");
            if (!updateStarted)
            {
                updateStarted = true;
                WebClient webClient = new WebClient();
                webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(webClient_DownloadProgressChanged);
                webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(webClient_DownloadFileCompleted);
                // The download runs asynchronously, and progress and completion arrive through the
                // handlers wired up just above.
                webClient.DownloadFileAsync(new Uri(REMOTE_PATH), InstallerTmpFile);
            }
        }

        void webClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
			logger.Trace("webClient_DownloadProgressChanged");
            // Control updates are dispatched to the window's thread because this handler is not
            // guaranteed to run on it.
            this.Dispatcher.Invoke(new ThreadStart(() =>
                {
                    this.pbUpdate.Value = e.ProgressPercentage;
                    this.txtDownloadedBytes.Text = String.Format("{0} / {1}", ByteFormatter.ToString(e.BytesReceived), ByteFormatter.ToString(e.TotalBytesToReceive));
                }));
        }

        void webClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
			logger.Trace("webClient_DownloadFileCompleted");
            ((WebClient)sender).Dispose();
            var app = Application.Current as App;
            if (e.Error != null)
            {
                VD.Core.ErrorManagement.LogManager.Instance.Add(new LogItem() { Type = LogItemType.Error, Description = LocExtension.GetString("UpdateError"), Exception = e.Error });
            }

            // Success means no error and no cancellation. Subscribers are notified before the
            // window closes.
            OnUpdateCompleted(e.Error == null && !e.Cancelled);
            this.Close();
            updateStarted = false;
        }

        public string InstallerTmpFile { get; set; }
        public bool DisplayMessages { get; set; }

        private void OnUpdateCompleted(bool res)
        {
            // With no subscribers the completion is silently ignored.
            if (UpdateCompleted != null)
                UpdateCompleted(this, new UpdateCompleteEventArgs() { IsSuccessfull = res });
        }
    }
}
