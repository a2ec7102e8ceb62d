using System;

namespace VD.Core.ErrorManagement
{
    /// <summary>
    /// One entry of the activity log.
    /// </summary>
    public class LogItem
    {
        /// <summary>
        /// Kind of the entry.
        /// </summary>
        public LogItemType Type { get; set; }

        /// <summary>
        /// Text shown to the user.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// When it happened (the spelling is the one callers use).
        /// </summary>
        public DateTime Occured { get; set; }

        /// <summary>
        /// The error behind the entry, if any.
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// Name of a type, with the first spelling of the aliased values.
        /// </summary>
        internal static string TypeName(LogItemType type)
        {
            switch (type)
            {
                case LogItemType.Info:
                    return "Info";
                case LogItemType.Warning:
                    return "Warning";
                default:
                    return type.ToString();
            }
        }

        /// <summary>
        /// One readable line, e.g. "2010-05-01 12:00:00 [Error] Download failed (WebException: timed out)".
        /// </summary>
        public override string ToString()
        {
            string text = string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}", Occured, TypeName(Type), Description);
            if (Exception != null)
            {
                text += string.Format(" ({0}: {1})", Exception.GetType().Name, Exception.Message);
            }
            return text;
        }
    }
}
