namespace VD.Core.ErrorManagement
{
    /// <summary>
    /// Kind of an activity log entry. WARNING and Information are second names of Warning and
    /// Info, because callers use both spellings.
    /// </summary>
    public enum LogItemType
    {
        Info = 0,
        Success = 1,
        Warning = 2,
        Error = 3,
        Environment = 4,
        WARNING = Warning,
        Information = Info
    }
}
