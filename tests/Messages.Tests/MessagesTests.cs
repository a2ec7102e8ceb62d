/*
 * Tests the program's licence check, edition gating, About data, update download and broadcast
 * fetching against a local web server that answers from files in a catalog folder. The StandIn
 * fixture starts that server once for the class, sends a fresh TELMELIN_DATA_DIR to the program,
 * and points the shared ApplicationSettings proxy at the server. Requests to the example hosts
 * therefore come back with catalog/<host>/<path> files, which the tests read directly to compare.
 * A test that changes a shared setting must put it back, since the settings and the core objects
 * are singletons shared by all tests.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using EvvezoBackMessages;
using VD.Core;
using VD.Core.Common;
using VD.Core.ErrorManagement;
using VD.Core.Settings;
using Xunit;

namespace Messages.Tests
{
    /// <summary>
    /// Starts the stand-in web server and points the program's proxy setting at it.
    /// </summary>
    public class StandIn : IDisposable
    {
        public StandIn()
        {
            // A GUID-named folder per fixture, so data the program writes does not carry over
            // between test runs.
            Environment.SetEnvironmentVariable("TELMELIN_DATA_DIR", Path.Combine(Path.GetTempPath(), "telmelin-messages-" + Guid.NewGuid().ToString("N")));
            // Binding to port 0 makes the OS pick a free port. The port is read back, then
            // released so the server can bind it.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The catalog is laid out as host/path, matching how the tests below build the
            // expected file paths.
            Catalog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog");
            Server = new WebServer.StandInServer(Port, Catalog);
            Server.Start();
            ApplicationSettings.Instance.HttpProxyUse = true;
            ApplicationSettings.Instance.HttpProxy = "127.0.0.1";
            ApplicationSettings.Instance.HttpPort = Port.ToString();
        }

        public int Port { get; private set; }

        public string Catalog { get; private set; }

        public WebServer.StandInServer Server { get; private set; }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    /// <summary>
    /// IClassFixture creates one StandIn for all tests in this class and disposes it, stopping the
    /// server, after the last one.
    /// </summary>
    public class MessagesTests : IClassFixture<StandIn>
    {
        private readonly StandIn standIn;

        public MessagesTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public void LicenceKeyIsRefusedByTheServer()
        {
            var core = FunctionalityManagementCore.Instance;
            // A refused key throws rather than returning false. The message must equal refusal.txt
            // with its surrounding whitespace trimmed, and the edition stays Free.
            var e = Assert.Throws<InvalidLicenseException>(() => core.ValidateLicense("ABCD-EFGH-1234"));
            Assert.Equal(File.ReadAllText(Path.Combine(standIn.Catalog, "licensing.example", "LicenseService", "refusal.txt")).Trim(), e.Message);
            Assert.Equal(FunctionalityManagementCore.ApplicationVersion.Free, core.Version);
        }

        [Fact]
        public void LicenceKeyMalformedOrServerUnreachable()
        {
            var core = FunctionalityManagementCore.Instance;
            // An empty key and a key containing a tab both give false rather than an exception.
            Assert.False(core.ValidateLicense(""));
            Assert.False(core.ValidateLicense("ABCD\tEFGH"));
            // Same port trick as the fixture, but the port is left closed, so connecting to the
            // proxy is refused.
            var closed = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            string closedPort = ((IPEndPoint)closed.LocalEndpoint).Port.ToString();
            closed.Stop();
            ApplicationSettings.Instance.HttpPort = closedPort;
            try
            {
                // An unreachable server raises the base TelmeLinException, not the refusal
                // subtype, so callers can tell the two cases apart.
                var e = Assert.Throws<TelmeLinException>(() => core.ValidateLicense("ABCD-EFGH-1234"));
                Assert.IsNotType<InvalidLicenseException>(e);
            }
            finally
            {
                // Restored in finally because ApplicationSettings.Instance is shared with the
                // other tests in this class.
                ApplicationSettings.Instance.HttpPort = standIn.Port.ToString();
            }
            Assert.Equal(FunctionalityManagementCore.ApplicationVersion.Free, core.Version);
        }

        [Fact]
        public void FreeEditionGatesEveryLimitedFunction()
        {
            var core = FunctionalityManagementCore.Instance;
            // Checks every enum value through both overloads, so a value added later is covered
            // without editing the test.
            foreach (FunctionalityManagementCore.LimitedFunctions function in Enum.GetValues(typeof(FunctionalityManagementCore.LimitedFunctions)))
            {
                Assert.False(core.CheckAvailability(function, false, null));
                Assert.False(core.CheckAvailability(function));
            }
        }

        [Fact]
        public void AboutGivesVersionAndEulaFromServer()
        {
            // WindowAbout: the version from the assembly name, the edition, and the EULA fetched
            // when License.txt is missing.
            var assembly = typeof(FunctionalityManagementCore).Assembly;
            // JustAfter takes the text between "Version=" and the next comma in the assembly's
            // full name. It must match Version.ToString().
            Assert.Equal(assembly.GetName().Version.ToString(), TextUtil.JustAfter(assembly.FullName, "Version=", ","));
            Assert.Equal(FunctionalityManagementCore.ApplicationVersion.Free, FunctionalityManagementCore.Instance.Version);
            const string LICENSE_URL = "http://clipsaver.example/files/EULA.txt";
            // The request goes through the proxy settings, so the server answers with the
            // catalog's EULA.txt.
            string eula = ProtocolProviderFactory.GetProvider(LICENSE_URL).GetData(new ResourceLocation(LICENSE_URL));
            Assert.Equal(File.ReadAllText(Path.Combine(standIn.Catalog, "clipsaver.example", "files", "EULA.txt")), eula);
        }

        [Fact]
        public void UpdateFileIsDownloaded()
        {
            // UpdateWindow's WebClient uses the default proxy, which http_proxy sets.
            string target = Path.GetTempFileName();
            var done = new ManualResetEventSlim();
            AsyncCompletedEventArgs result = null;
            // An explicit WebProxy to the server, rather than relying on the process's default
            // proxy.
            var client = new WebClient { Proxy = new WebProxy("127.0.0.1", standIn.Port) };
            client.DownloadFileCompleted += (s, e) => { result = e; done.Set(); };
            // The completion handler records the event args and signals. A failed download shows
            // up in result.Error, not as an exception here.
            client.DownloadFileAsync(new Uri("http://updates.example/get/update-auto"), target);
            Assert.True(done.Wait(30000));
            Assert.Null(result.Error);
            Assert.Equal(File.ReadAllBytes(Path.Combine(standIn.Catalog, "updates.example", "get", "update-auto")), File.ReadAllBytes(target));
        }

        [Fact]
        public void BroadcastsAreFetchedParsedAndTagged()
        {
            var client = BroadcastClient.Instance;
            // Neither URL may still contain a "{" placeholder once the client has built it.
            Assert.DoesNotContain("{", client.MessagesURL + client.NotificationsURL);
            var received = new List<Broadcast>();
            var done = new ManualResetEventSlim();
            // Locked because the event may be raised from several threads. The wait ends when the
            // third broadcast arrives.
            EventHandler<EventArgs<Broadcast>> handler = (s, e) => { lock (received) { received.Add(e.Value); if (received.Count == 3) done.Set(); } };
            client.BroadcastReceived += handler;
            client.CheckBroadcasts();
            Assert.True(done.Wait(30000));
            // Unsubscribed because BroadcastClient.Instance is shared and would keep the handler
            // alive.
            client.BroadcastReceived -= handler;

            Broadcast terms = received.Single(b => b.Legal != null);
            Assert.Equal("fullscreen", terms.Size);
            Assert.Equal(new[] { "accept", "decline" }, terms.Buttons.Select(b => b.Text));
            // Embedding into a bare placeholder yields just the value substituted for it, which
            // the expected strings below are built from.
            string lang = TextUtil.EmbedLang("{lang}");
            string country = TextUtil.EmbedCountry("{country}");
            // BackMessageViewer embeds the user's language and country as below.
            Assert.Equal("http://clipsaver.example/" + lang + "/eula?c=" + country, TextUtil.EmbedLang(TextUtil.EmbedCountry(terms.Legal.Eula.Link)));
            Assert.Equal("Privacy", terms.Legal.Privacy.Name);
            Broadcast news = received.Single(b => b.Title != null && b.Title.StartsWith("TelmeLin news"));
            Assert.True(news.ScrollbarsEnabled);
            Assert.Equal("guide", news.Buttons[0].Param);
            Assert.Equal("TelmeLin news (" + lang + ")", TextUtil.EmbedLang(TextUtil.EmbedCountry(news.Title)));
        }
    }
}
