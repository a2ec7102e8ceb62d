/*
 * Tests core services outside the UI. These are ApplicationSettings saved to and reloaded from its
 * XML file, the fallback to defaults on a damaged file, proxy testing and downloads through a
 * StandInServer, the TextUtil header helpers, SerializableList in XML, BindingListView as a live
 * view over a list, and LogManager ordering. A static constructor points the data folder at a
 * unique temporary directory before any settings load. The settings singleton is shared, so the
 * assembly runs its tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using VD.Core;
using VD.Core.Common;
using VD.Core.ErrorManagement;
using VD.Core.Integration;
using VD.Core.Protocols;
using VD.Core.Settings;
using WebServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VD.Core.Tests
{
    /// <summary>
    /// A non-WPF integration option, as the option controls implement it.
    /// </summary>
    public class TestIntegrationOption : IIntegrationOption
    {
        /// <summary>
        /// SettingsSurviveSaveAndFreshLoad expects a reload to recreate this type, found under its
        /// name, with the saved AuthToken.
        /// </summary>
        public TestIntegrationOption(IntegrationSettings settings)
        {
            ItegrationSettings = settings;
        }

        public IntegrationSettings ItegrationSettings { get; private set; }
    }

    public class CoreTests
    {
        /// <summary>
        /// A unique folder for each run keeps a settings.xml from earlier runs out of these tests.
        /// </summary>
        private static readonly string dataDir = Path.Combine(Path.GetTempPath(), "telmelin-core-tests-" + Guid.NewGuid().ToString("N"));

        static CoreTests()
        {
            Environment.SetEnvironmentVariable("TELMELIN_DATA_DIR", dataDir);
        }

        /// <summary>
        /// Drops the loaded settings, so that the next Instance reads settings.xml again, as a
        /// new process would.
        /// </summary>
        private static ApplicationSettings Reload()
        {
            // Clears the private static field instance by reflection. Without such a field,
            // GetField returns null and the call throws.
            typeof(ApplicationSettings).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            return ApplicationSettings.Instance;
        }

        /// <summary>
        /// Subscribes a handler that sets the event, runs act, and waits up to 5 seconds, so an
        /// event raised on another thread still counts. Returns false on timeout.
        /// </summary>
        private static bool Raised(Action<EventHandler> subscribe, Action act)
        {
            ManualResetEventSlim raised = new ManualResetEventSlim();
            subscribe((sender, e) => raised.Set());
            act();
            return raised.Wait(5000);
        }

        [Fact]
        public void SettingsSurviveSaveAndFreshLoad()
        {
            ApplicationSettings settings = Reload();
            List<string> changed = new List<string>();
            // Every PropertyChanged name is recorded, though only EnableHistoryCatcher is checked.
            settings.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            settings.DefaultDirectory = "/videos/main";
            settings.EnableHistoryCatcher = true;
            settings.DefaultCloseAction = ApplicationSettings.CloseActions.Exit;
            // 5000L keeps the product a long: 5000 * 1024 * 1024 = 5,242,880,000, more than an int
            // can hold.
            settings.MaxCacheFolderSizeBytes = 5000L * 1024 * 1024;
            settings.HttpProxyUse = true;
            settings.HttpProxy = "127.0.0.1";
            settings.HttpPort = "8118";
            // Only the user is set here, and the reload must leave ProxyPassword null.
            settings.ProxyUser = "user";
            settings.SchedulerType = SchedulerTypes.StartStop;
            settings.ScheduledWeekdaysDownloadsFrom = new TimeSpan(22, 30, 0);
            settings.DownloadWhenPCIdleDelay = 15;
            settings.FeedsUpdateRegularity = 180;
            settings.PlaySoundError = 4;
            settings.EtaColumnVisible = false;
            settings.FavoriteConversionProfiles.Add("VideoFHD");
            settings.IntegrationOptions.Add("TestIntegrationOption", new TestIntegrationOption(new IntegrationSettings { UserName = "me", AuthToken = "t1" }));
            Assert.Contains("EnableHistoryCatcher", changed);
            // NotifyProxySettingsChanged must raise ProxyCredentialsChanged, and Save must raise
            // Saved.
            Assert.True(Raised(h => settings.ProxyCredentialsChanged += h, settings.NotifyProxySettingsChanged));
            Assert.True(Raised(h => settings.Saved += h, settings.Save));

            ApplicationSettings loaded = Reload();
            // Reload yields a new object, so every value checked below must have come through the
            // file.
            Assert.NotSame(settings, loaded);
            Assert.Equal("/videos/main", loaded.DefaultDirectory);
            Assert.True(loaded.EnableHistoryCatcher);
            Assert.Equal(ApplicationSettings.CloseActions.Exit, loaded.DefaultCloseAction);
            Assert.Equal(5000L * 1024 * 1024, loaded.MaxCacheFolderSizeBytes);
            Assert.True(loaded.HttpProxyUse);
            Assert.Equal("8118", loaded.HttpPort);
            Assert.Null(loaded.ProxyPassword);
            Assert.Equal(SchedulerTypes.StartStop, loaded.SchedulerType);
            Assert.Equal(new TimeSpan(22, 30, 0), loaded.ScheduledWeekdaysDownloadsFrom);
            // Properties never set come back with their defaults: ScheduledWeekdaysDownloadsTo and
            // ConversionWhenPCIdleDelay are null, and SizeColumnVisible is true.
            Assert.Null(loaded.ScheduledWeekdaysDownloadsTo);
            Assert.Equal(15, loaded.DownloadWhenPCIdleDelay);
            Assert.Null(loaded.ConversionWhenPCIdleDelay);
            Assert.Equal(180, loaded.FeedsUpdateRegularity);
            Assert.Equal(4, loaded.PlaySoundError);
            Assert.False(loaded.EtaColumnVisible);
            Assert.True(loaded.SizeColumnVisible);
            Assert.Equal(new[] { "VideoFHD" }, loaded.FavoriteConversionProfiles);
            TestIntegrationOption option = Assert.IsType<TestIntegrationOption>(loaded.IntegrationOptions["TestIntegrationOption"]);
            Assert.Equal("t1", option.ItegrationSettings.AuthToken);
        }

        [Fact]
        public void UnreadableSettingsFileGivesDefaults()
        {
            // The file is cut short and holds a non-numeric value. Loading must not throw and must
            // yield defaults, such as 1 concurrent conversion and a positive feed update interval.
            File.WriteAllText(Path.Combine(ApplicationSettings.DataFolder, "settings.xml"), "<Settings><MaxConcurentConversions>many</MaxConcurentConversions>");
            ApplicationSettings settings = Reload();
            Assert.Equal(1, settings.MaxConcurentConversions);
            Assert.True(settings.FeedsUpdateRegularity > 0);
            // The file is deleted so later reloads find none.
            File.Delete(Path.Combine(ApplicationSettings.DataFolder, "settings.xml"));
        }

        [Fact]
        public void ProxyTestSucceedsThroughStandInAndFailsOnClosedPort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            // A port bound and released at once is very likely closed, giving TestProxy a target
            // with nothing listening.
            probe.Stop();
            using (StandInServer server = new StandInServer(0, null))
            {
                server.Start();
                HttpFtpProtocolParametersSettingsProxy parameters = new HttpFtpProtocolParametersSettingsProxy { UseProxy = true, ProxyAddress = "127.0.0.1", ProxyPort = server.Port };
                // TestProxy returns true through the running server and false on the closed port.
                Assert.True(new HttpTestProtocolProvider(parameters).TestProxy());
                parameters.ProxyPort = closedPort;
                Assert.False(new HttpTestProtocolProvider(parameters).TestProxy());
            }
        }

        [Fact]
        public void ProviderFetchesEulaThroughTheProxySetting()
        {
            using (StandInServer server = new StandInServer(0, null))
            {
                server.Start();
                ApplicationSettings settings = Reload();
                settings.HttpProxyUse = true;
                settings.HttpProxy = "127.0.0.1";
                settings.HttpPort = server.Port.ToString();
                const string url = "http://clipsaver.example/files/EULA.txt";
                // ProtocolProviderFactory picks up the proxy settings just made, so the file is
                // fetched from the server's catalogue, where files are stored by host and path.
                string eula = ProtocolProviderFactory.GetProvider(url).GetData(new ResourceLocation(url));
                Assert.Equal(File.ReadAllText(Path.Combine(server.CatalogFolder, "clipsaver.example", "files", "EULA.txt")), eula);
                // A missing file surfaces as a WebException whose response carries status 404.
                WebException missing = Assert.Throws<WebException>(() => ProtocolProviderFactory.GetProvider(url).GetData(new ResourceLocation("http://clipsaver.example/none.txt")));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);
            }
        }

        [Fact]
        public void TextUtilReadsTheHeaderShapesOfTcpParser()
        {
            // The request has no blank line at its end and no Host header.
            string request = "GET /get/video.flv?id=7 HTTP/1.1\r\nReferer: http://www.site.example:81/watch?v=7\r\nContent-Length: 0";
            string response = "HTTP/1.1 200 OK\r\nContent-Type: video/x-flv; charset=binary\r\nContent-Length: 1234\r\n\r\nFLV\x01";
            string firstLine = TextUtil.JustBefore(request, "\r\n");
            Assert.Equal("GET /get/video.flv?id=7 HTTP/1.1", firstLine);
            Assert.Equal("/get/video.flv?id=7", TextUtil.JustAfter(firstLine, "GET ", " "));
            // When the marker is absent, JustBefore gives an empty string, while JustAfter gives
            // null when its start marker is absent.
            Assert.Equal("", TextUtil.JustBefore(request, "\r\n\r\n"));
            Assert.Null(TextUtil.JustAfter(request, "Host: ", "\r\n"));
            // GetDomain strips the scheme, the port 81 and the path.
            Assert.Equal("www.site.example", TextUtil.GetDomain(TextUtil.JustAfter(request, "Referer: ", "\r\n")));
            Assert.Equal("0", TextUtil.JustAfter(request, "Content-Length: ", "\r\n"));
            string headers = TextUtil.JustBefore(response, "\r\n\r\n");
            // The headers drop 8 characters: the 4 of the blank line and the 4-character body, FLV
            // plus one byte.
            Assert.Equal(response.Length - 8, headers.Length);
            // The charset parameter is cut off at ';'.
            Assert.Equal("video/x-flv", TextUtil.JustBefore(TextUtil.JustAfter(headers, "Content-Type: ", "\r\n"), ";"));
            Assert.Equal("1234", TextUtil.JustAfter(headers, "Content-Length: ", "\r\n"));
            // Empty input gives an empty string from JustBefore and null from JustAfter.
            Assert.Equal("", TextUtil.JustBefore("", "\r\n"));
            Assert.Null(TextUtil.JustAfter("", "Host: ", "\r\n"));
        }

        [Fact]
        public void SerializableListRoundTripsThroughXml()
        {
            BugReport report = new BugReport { ShortDescription = "crash", ActivityLog = new SerializableList<string>() };
            int changes = 0;
            report.ActivityLog.CollectionChanged += (sender, e) => changes++;
            report.ActivityLog.Add("first");
            report.ActivityLog.Add("second <&>");
            XmlSerializer serializer = new XmlSerializer(typeof(BugReport));
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, report);
            BugReport read = (BugReport)serializer.Deserialize(new StringReader(writer.ToString()));
            // CollectionChanged fired once per Add. Deserialising builds a new list, so the count
            // stays at 2.
            Assert.Equal(2, changes);
            Assert.Equal("crash", read.ShortDescription);
            // Characters that XML must escape survive the round trip.
            Assert.Equal(new[] { "first", "second <&>" }, read.ActivityLog);
        }

        [Fact]
        public void BindingListViewIsALiveView()
        {
            List<string> plain = new List<string> { "a" };
            // Over a plain List, the view writes through to the list and raises the change events
            // itself.
            BindingListView<string> view = new BindingListView<string>(plain);
            List<NotifyCollectionChangedAction> actions = new List<NotifyCollectionChangedAction>();
            view.CollectionChanged += (sender, e) => actions.Add(e.Action);
            view.Add("b");
            view.RemoveAt(0);
            Assert.Equal(new[] { "b" }, plain);
            Assert.Equal("Add,Remove", string.Join(",", actions));
            // An item of another type is reported absent rather than throwing, and the non-generic
            // IList members work too.
            Assert.False(view.Contains((object)42));
            Assert.Equal(0, ((System.Collections.IList)view).IndexOf("b"));

            ObservableCollection<string> source = new ObservableCollection<string>();
            BindingListView<string> live = new BindingListView<string>(source);
            int raised = 0;
            live.CollectionChanged += (sender, e) => raised++;
            source.Add("x");
            live.Add("y");
            // Over an ObservableCollection, a change to the source and a change through the view
            // each raise the view's event once, for 2 in all.
            Assert.Equal(2, raised);
            Assert.Equal(new[] { "x", "y" }, live.List);
            Utils.Add(source, live.List);
            // Adding x and y again through Utils.Add gives a count of 4, seen through the view.
            Assert.Equal(4, live.Count);
        }

        [Fact]
        public void LogEntriesAreAddedCountedAndReadBackInOrder()
        {
            LogManager log = LogManager.Instance;
            // LogManager is a shared singleton, so counts and indexes are taken relative to the
            // entries already present.
            int start = log.Count;
            // Entries from a thread other than the creating one are posted to its context, so
            // each add is awaited; the second comes from a worker thread.
            Action<Action> addAndWait = add =>
            {
                int count = log.Count;
                add();
                Assert.True(SpinWait.SpinUntil(() => log.Count == count + 1, 5000));
            };
            addAndWait(() => log.Add(new LogItem { Type = LogItemType.Info, Description = "started", Occured = DateTime.Now }));
            addAndWait(() => new Thread(() => log.Add(new LogItem { Type = LogItemType.WARNING, Description = "slow", Occured = DateTime.Now })).Start());
            addAndWait(() => log.Add(new LogItem { Type = LogItemType.Error, Description = "failed", Occured = DateTime.Now, Exception = new TelmeLinException("disk full") }));
            Assert.Equal(start + 3, log.Count);
            // The worker thread's entry still lands between the other two, because each add is
            // awaited before the next one starts.
            Assert.Equal(new[] { "started", "slow", "failed" }, Enumerable.Range(start, 3).Select(i => log[i].Description));
            Assert.Contains("[Warning] slow", log[start + 1].ToString());
            // ToString shows the type as [Warning] or [Error], and an error entry ends with the
            // exception type and message in parentheses.
            Assert.EndsWith("[Error] failed (TelmeLinException: disk full)", log[start + 2].ToString());
        }
    }
}
