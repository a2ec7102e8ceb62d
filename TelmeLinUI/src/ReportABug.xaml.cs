/*
 * A window that gathers a bug report from the user, checks it, and sends it as XML through the web
 * reporting processor. On send, the form is checked first, and a failure shows a message while the
 * window stays open. A report object is then filled from the fields, optionally with the newest
 * activity-log entries. It is XML-serialized and posted, and a success entry is added to the
 * shared log manager. The window closes whether or not the post succeeded.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using NLog;
using VD.Core;
using System.IO;
using VD.Core.Common;

namespace TelmeLin.UI
{
	public partial class ReportABug : Window
	{
		/// <summary>
		/// One static logger serves every instance and traces entry into constructors and handlers.
		/// </summary>
		private static Logger logger = NLog.LogManager.GetCurrentClassLogger();

		public ReportABug()
		{
			ReportABug.logger.Trace("ReportABug");
			this.InitializeComponent();
			this.txtShortDescription.Focus();
		}

		/// <summary>
		/// Prefills the form. A null or empty problem type leaves the combo box at its default
		/// selection.
		/// </summary>
		public ReportABug(string shortDescription, string howToReproduce, string typeofProblem)
		{
			ReportABug.logger.Trace("ReportABug");
			this.InitializeComponent();
			this.txtShortDescription.Text = shortDescription;
			this.txtSteps.Text = howToReproduce;
			if (!string.IsNullOrEmpty(typeofProblem))
			{
				this.cboTypeOfProblem.SelectedValue = typeofProblem;
			}
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			ReportABug.logger.Trace("btnCancel_Click");
			base.Close();
		}

		private void btnSend_Click(object sender, RoutedEventArgs e)
		{
			ReportABug.logger.Trace("btnSend_Click");
			try
			{
				// Validate reports problems by throwing. Returning here keeps the window open so
				// the user can correct the fields.
				this.Validate();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, WPFLocalization.LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}
			VD.Core.Common.BugReport bugReport = new VD.Core.Common.BugReport();
			bugReport.ShortDescription = this.txtShortDescription.Text;
			bugReport.AuthorEmail = this.txtEmail.Text;
			bugReport.HowToReproduce = this.txtSteps.Text;
			// The displayed item is read rather than the selected value, and it becomes null if
			// that item is not a string.
			bugReport.TypeOfProblem = (this.cboTypeOfProblem.SelectionBoxItem as string);
			// The log is attached only when the box is definitely checked.
			if (chkActivityLog.IsChecked == true)
			{
				this.FillActivityLog(bugReport);
			}
			WebReporting.ReportProcessor reportProcessor = new WebReporting.ReportProcessor();
			try
			{
				using (StringWriter stringWriter = new StringWriter())
				{
					System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(VD.Core.Common.BugReport));
					serializer.Serialize(stringWriter, bugReport);
					reportProcessor.PostBugReport(stringWriter.ToString());
				}
				VD.Core.ErrorManagement.LogManager.Instance.Add(new VD.Core.ErrorManagement.LogItem
				{
					Type = VD.Core.ErrorManagement.LogItemType.Environment,
					Description = WPFLocalization.LocExtension.GetString("ReportSentEvent"),
					Occured = DateTime.Now
				});
			}
			catch (Exception ex)
			{
				MessageBox.Show(string.Format(WPFLocalization.LocExtension.GetString("BugReportSendError"), ex.Message), WPFLocalization.LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Hand);
			}
			// Reached after both a successful post and a failed one, so the user gets one send
			// attempt per window.
			base.Close();
		}

		private void FillActivityLog(VD.Core.Common.BugReport report)
		{
			// Any exception is swallowed, so the report is still sent with whatever entries were
			// added before the failure.
			try
			{
				VD.Core.ErrorManagement.LogManager logManager = VD.Core.ErrorManagement.LogManager.Instance;
				int firstIndex;
				int endIndex;
				// Keeps only the newest 50 entries: a count of 120 copies indices 70 to 119, and a
				// count of 30 copies 0 to 29.
				if (logManager.Count > 50)
				{
					firstIndex = logManager.Count - 50;
					endIndex = logManager.Count;
				}
				else
				{
					firstIndex = 0;
					endIndex = logManager.Count;
				}
				report.ActivityLog = new SerializableList<string>();
				for (int i = firstIndex; i < endIndex; i++)
				{
					report.ActivityLog.Add(logManager[i].ToString());
				}
			}
			catch
			{
			}
		}

		private void Validate()
		{
			ReportABug.logger.Trace("Validate");
			// All three fields are required, and only null or empty text fails here.
			if (string.IsNullOrEmpty(this.txtEmail.Text) || string.IsNullOrEmpty(this.txtShortDescription.Text) || string.IsNullOrEmpty(this.txtSteps.Text))
			{
				throw new Exception(WPFLocalization.LocExtension.GetString("AllFieldsRequired"));
			}
			// The match ignores case and needs a top-level part of 2 to 4 letters. IsMatch
			// searches, so the pattern only has to occur somewhere in the text.
			if (!System.Text.RegularExpressions.Regex.IsMatch(this.txtEmail.Text, "\\b[A-Z0-9\\._%-]+@[A-Z0-9-]+\\.[A-Z]{2,4}\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
			{
				throw new Exception(WPFLocalization.LocExtension.GetString("InvalidEmailFormat"));
			}
		}
	}
}
