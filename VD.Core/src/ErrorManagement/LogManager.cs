using System;
using System.Collections.ObjectModel;
using System.Threading;
using NLog;

namespace VD.Core.ErrorManagement
{
    /// <summary>
    /// The activity log: an observable list of <see cref="LogItem"/> that a view can show. Every
    /// entry also goes to NLog. Entries added from another thread are posted to the context
    /// (UI thread) that was current when the log was created, so bound views change on their own
    /// thread; without such a context they are added at once.
    /// </summary>
    public class LogManager : ObservableCollection<LogItem>
    {
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly object instanceLock = new object();
        private static LogManager instance;
        private readonly SynchronizationContext context;
        private readonly Thread contextThread = Thread.CurrentThread;
        private readonly object itemsLock = new object();

        private LogManager()
        {
            context = SynchronizationContext.Current;
        }

        /// <summary>
        /// The one log of the program.
        /// </summary>
        public static LogManager Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new LogManager();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Writes the entry to NLog and appends it (on the owning context).
        /// </summary>
        protected override void InsertItem(int index, LogItem item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            logger.Log(ToLevel(item.Type), item.Exception, "{0}", item.ToString());
            if (context != null && Thread.CurrentThread != contextThread)
            {
                context.Post(state => InsertLocked(Count, item), null);
            }
            else
            {
                InsertLocked(index, item);
            }
        }

        private void InsertLocked(int index, LogItem item)
        {
            lock (itemsLock)
            {
                base.InsertItem(Math.Min(index, Count), item);
            }
        }

        private static LogLevel ToLevel(LogItemType type)
        {
            switch (type)
            {
                case LogItemType.Error:
                    return LogLevel.Error;
                case LogItemType.Warning:
                    return LogLevel.Warn;
                default:
                    return LogLevel.Info;
            }
        }
    }
}
