namespace WebReporting
{
    /// <summary>
    /// Raised by <see cref="ReportProcessor.PostBugReportCompleted"/> when an asynchronous
    /// PostBugReport call ends.
    /// </summary>
    public delegate void PostBugReportCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);
}
