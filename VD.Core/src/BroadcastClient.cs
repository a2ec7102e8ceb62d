using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using EvvezoBackMessages;
using VD.Core.Common;
using VD.Core.ErrorManagement;

namespace VD.Core
{
    /// <summary>
    /// Fetches the broadcasts (messages and notifications) that the program shows in its message
    /// viewer. The server answers with a &lt;Broadcasts&gt; list of &lt;Broadcast&gt; elements.
    /// </summary>
    public class BroadcastClient
    {
        /// <summary>
        /// Address of the messages; "{lang}" and "{country}" are filled in by TextUtil.
        /// </summary>
        public const string MESSAGES_URL_TEMPLATE = "http://messages.example/broadcasts/messages.xml?lang={lang}&country={country}";

        /// <summary>
        /// Address of the notifications; "{lang}" and "{country}" are filled in by TextUtil.
        /// </summary>
        public const string NOTIFICATIONS_URL_TEMPLATE = "http://messages.example/broadcasts/notifications.xml?lang={lang}&country={country}";

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(Broadcast[]), new XmlRootAttribute("Broadcasts"));
        private static readonly object syncRoot = new object();
        private static BroadcastClient instance;
        private readonly SynchronizationContext context;

        private BroadcastClient()
        {
            context = SynchronizationContext.Current;
        }

        /// <summary>
        /// The client; created on first use, on the thread whose context receives its events.
        /// </summary>
        public static BroadcastClient Instance
        {
            get
            {
                lock (syncRoot)
                {
                    if (instance == null)
                    {
                        instance = new BroadcastClient();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Raised, on the creating thread's context, for each broadcast that CheckBroadcasts fetched.
        /// </summary>
        public event EventHandler<EventArgs<Broadcast>> BroadcastReceived;

        /// <summary>
        /// The messages address for the user's language and country.
        /// </summary>
        public string MessagesURL
        {
            get { return TextUtil.EmbedLang(TextUtil.EmbedCountry(MESSAGES_URL_TEMPLATE)); }
        }

        /// <summary>
        /// The notifications address for the user's language and country.
        /// </summary>
        public string NotificationsURL
        {
            get { return TextUtil.EmbedLang(TextUtil.EmbedCountry(NOTIFICATIONS_URL_TEMPLATE)); }
        }

        /// <summary>
        /// Fetches and parses the broadcasts at the URL (through the program's proxy).
        /// </summary>
        /// <exception cref="TelmeLinException">the answer is not a broadcast list</exception>
        public Broadcast[] GetBroadcasts(string url)
        {
            logger.Trace("GetBroadcasts " + url);
            string xml = ProtocolProviderFactory.GetProvider(url).GetData(new ResourceLocation(url));
            try
            {
                using (StringReader reader = new StringReader(xml))
                {
                    return (Broadcast[])serializer.Deserialize(reader) ?? new Broadcast[0];
                }
            }
            catch (InvalidOperationException e)
            {
                throw new TelmeLinException("The broadcasts at " + url + " could not be read.", e);
            }
        }

        /// <summary>
        /// Fetches the messages and then the notifications in the background and raises
        /// BroadcastReceived for each. A failure is written to the log.
        /// </summary>
        public void CheckBroadcasts()
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                foreach (string url in new[] { MessagesURL, NotificationsURL })
                {
                    try
                    {
                        foreach (Broadcast broadcast in GetBroadcasts(url))
                        {
                            OnBroadcastReceived(broadcast);
                        }
                    }
                    catch (Exception e)
                    {
                        logger.TraceException("CheckBroadcasts", e);
                        LogManager.Instance.Add(new LogItem { Type = LogItemType.Warning, Description = "Messages could not be fetched: " + e.Message, Occured = DateTime.Now, Exception = e });
                    }
                }
            });
        }

        private void OnBroadcastReceived(Broadcast broadcast)
        {
            EventArgs<Broadcast> args = new EventArgs<Broadcast>(broadcast);
            if (context != null)
            {
                context.Post(state => Raise(args), null);
            }
            else
            {
                Raise(args);
            }
        }

        private void Raise(EventArgs<Broadcast> args)
        {
            EventHandler<EventArgs<Broadcast>> handler = BroadcastReceived;
            if (handler != null)
            {
                handler(this, args);
            }
        }
    }
}
