/*
 * Lets the user edit a message about a video and post it through the Facebook integration, and
 * offers a retry when posting fails.
 */
using System;
using System.Text;
using System.Windows;

namespace TelmeLin.UI
{
    internal static class IntegrationHelper
    {

        /// <summary>
        /// Opens a modal editor owned by parentWindow, prefilled with msgCaption and a localized
        /// text; a post is made only if both fields are non-empty when the dialog closes.
        /// </summary>
        public static void ShareVideoOnFaceBook(Window parentWindow, string msgCaption, string videoURL)
        {
            PostMessageWindow window = new PostMessageWindow();
            window.Owner = parentWindow;
            window.MessageCaption = msgCaption;
            window.MessageText = WPFLocalization.LocExtension.GetString("FacebookEventMessage_Downloaded");
            window.ShowDialog();
            if (!string.IsNullOrEmpty(window.MessageCaption) && !string.IsNullOrEmpty(window.MessageText))
            {
                try
                {
                    VD.Core.Integration.FacebookIntegrationOption.PublishMessage(videoURL, window.MessageCaption, window.MessageText);
                }
                catch (Exception e)
                {
                    if (MessageBox.Show(WPFLocalization.LocExtension.GetString("FaceBookPostErrorMessage"),
                        WPFLocalization.LocExtension.GetString("ApplicationName"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Error) == System.Windows.MessageBoxResult.Yes)
                    {
                        // A retry reopens the editor with the original caption and default text,
                        // not the user's edits, and can repeat for as long as the user answers
                        // Yes.
                        ShareVideoOnFaceBook(parentWindow, msgCaption, videoURL);
                    }
                    else
                    {
                        // Declining the retry records the failure in the application log instead
                        // of rethrowing it.
                        VD.Core.ErrorManagement.LogManager.Instance.Add(
                                                new VD.Core.ErrorManagement.LogItem() {Type = VD.Core.ErrorManagement.LogItemType.Error,
                                                Description=e.Message, Occured=DateTime.Now, Exception=e}
                            );
                    }
                }
            }

        }

    }
}
