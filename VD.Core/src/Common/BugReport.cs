namespace VD.Core.Common
{
    /// <summary>
    /// A bug report as sent to the report service (serialised with XmlSerializer).
    /// </summary>
    public class BugReport
    {
        public string ShortDescription { get; set; }

        public string AuthorEmail { get; set; }

        public string HowToReproduce { get; set; }

        public string TypeOfProblem { get; set; }

        /// <summary>
        /// The last activity log lines (LogItem.ToString()).
        /// </summary>
        public SerializableList<string> ActivityLog { get; set; }
    }
}
