/*
 * Shows a progress window while entries from a multi-line text are handed to TaskManager, either
 * as one download task per line or as a single merge task. Both methods run on the UI thread and
 * pump the dispatcher, so clicks on Cancel are processed while they run. The cancel flag set by
 * the button stops the download loop and is returned to the merge task from its progress callback.
 * Each method closes the window when it finishes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Threading;
using VD.Core;
using VD.Core.Tasks;
using VD.Core.Settings;
using VD.Core.ErrorManagement;
using WPFLocalization;

namespace TelmeLin.UI
{
    /// <summary>
    /// Interaction logic for BatchAddProcess.xaml
    /// </summary>
    public partial class BatchAddProcess : Window
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set only by btnCancel_Click; read between download entries and in every merge progress
        /// callback.
        /// </summary>
        bool cancelTask;

        public BatchAddProcess()
        {
            
            InitializeComponent();
        }

        /// <summary>
        /// Lines are split on CRLF or a bare LF, so each line is one entry.
        /// </summary>
        public void DownloadBatchList(string batchUrls, string targetDir, VideoConversionProfile conversionProfile)
        {
            // Empty lines are dropped, but whitespace-only lines remain; for example
            // "a\r\n\r\nb\n" gives ["a", "b"] and a progress maximum of 2.
            string[] urlArray = batchUrls.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            pbProgress.Maximum = urlArray.Length;
            pbProgress.Value = 0;
            TaskManager taskMgr = TaskManager.Instance;
            // Suspended while the entries are added. The finally block resumes the task manager
            // even after a cancel break or an exception.
            taskMgr.Suspend();
            try
            {
                for (int i = 0; i < urlArray.Length; i++)
                {
                    if (cancelTask) break;
                    processInfo.Text = string.Format(LocExtension.GetString("BatchProcessState"), i + 1, urlArray.Length);
                    try
                    {
                        if (!string.IsNullOrEmpty(urlArray[i]))
                        {
                            taskMgr.AddDownloadTask(urlArray[i], targetDir, conversionProfile, false);
                        }
                        // Advanced only when AddDownloadTask does not throw, so failed entries
                        // leave the bar short of its maximum.
                        pbProgress.Value += 1;
                    }
                    catch (Exception ex)
                    {
                        // A failing entry is logged to NLog and the application log, and the loop
                        // continues with the next one.
                        logger.DebugException("Batch download exception", ex);
                        LogManager.Instance.Add(new LogItem
                        {
                            Type = LogItemType.Error,
                            Description = LocExtension.GetString("BatchTaskError"),
                            Occured = DateTime.Now,
                            Exception = ex
                        });
                    }
                    // Lets the Cancel click and the progress updates be processed between entries.
                    DispatcherHelper.DoEvents();
                }
            }
            finally
            {
                taskMgr.Resume();
            }
            Close();
        }

        public void MergeBatchList(string batchUrls, string targetDir, string mergeFile, VideoConversionProfile conversionProfile)
        {
            string[] urlArray = batchUrls.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            pbProgress.Maximum = urlArray.Length;
            // Starts at 1 so the label reads "1 of N" before any callback; each callback then adds
            // one.
            pbProgress.Value = 1;
            processInfo.Text = string.Format(LocExtension.GetString("BatchProcessState"), pbProgress.Value, urlArray.Length);
            DispatcherHelper.DoEvents();
            TaskManager taskMgr = TaskManager.Instance;
            var urlList = new System.Collections.Generic.List<string>(urlArray);
            string empty;
            do
            {
                // Removes whitespace-only entries one per pass until none remain, since Split only
                // dropped empty ones.
                empty = urlList.FirstOrDefault(url => String.IsNullOrEmpty(url) || ((url != null) && (url.Trim() == string.Empty)));
                if (empty != null) urlList.Remove(empty);
            } while (empty != null);
            taskMgr.AddMergeTask(urlList, Path.Combine(targetDir, mergeFile), targetDir, conversionProfile, 
                (bool processingStatus, Exception e) =>
                {
                    // The callback may run off the UI thread, so progress controls are updated
                    // through the window's dispatcher.
                    this.Dispatcher.Invoke(new ThreadStart(()=>
                        {
                            pbProgress.Value += 1;
                            processInfo.Text = string.Format(LocExtension.GetString("BatchProcessState"), pbProgress.Value, urlArray.Length);
                            DispatcherHelper.DoEvents();
                        }));
                    // Returns the cancel flag to the merge task after each progress step.
                    return cancelTask;
                });
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled so that it can't be clicked again once cancellation is
            // requested.
            cancelTask = true;
            btnCancel.IsEnabled = false;
        }
    }
}
