namespace EvvezoBackMessages
{
    /// <summary>
    /// A window that shows broadcasts (BackMessageViewer).
    /// </summary>
    public interface IBackMessageBrowser
    {
        /// <summary>
        /// Shows the message, its legal documents and its buttons.
        /// </summary>
        void Show(Broadcast message);

        /// <summary>
        /// Raises the viewer's close event and closes it.
        /// </summary>
        void OnWindowClose();
    }
}
