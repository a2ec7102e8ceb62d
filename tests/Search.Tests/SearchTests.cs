/*
 * Runs VideoSearchManager searches, FeedsManager additions and the YouTubeAccount and
 * FacebookAccount integrations against a StandInServer, with HTTP traffic sent through the proxy
 * settings. Each test starts a fresh server and points ApplicationSettings at its port. The static
 * constructor first moves the data folder to a unique temporary directory through an environment
 * variable, so saved settings and feeds stay apart from other runs. The tests share singletons, so
 * parallel execution is disabled for the assembly, and Forget drops a singleton so that its next
 * use reads the saved file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VD.Core;
using VD.Core.ErrorManagement;
using VD.Core.Feeds;
using VD.Core.Integration;
using VD.Core.Settings;
using VD.Core.Video;
using VD.Core.Video.Search;
using WebServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Search.Tests
{
    /// <summary>
    /// The search, feed and integration jobs through the core, against the stand-in web server.
    /// </summary>
    public class SearchTests : IDisposable
    {
        private static readonly string[] allSites = { "youtube.com", "video.google.com", "video.yahoo.com", "www.dailymotion.com" };
        private readonly StandInServer server = new StandInServer(0, null);

        static SearchTests()
        {
            // A static constructor runs before the first instance is built, so the data folder is
            // moved before the instance constructor first touches ApplicationSettings.
            Environment.SetEnvironmentVariable("TELMELIN_DATA_DIR", Path.Combine(Path.GetTempPath(), "telmelin-search-tests-" + Guid.NewGuid().ToString("N")));
        }

        public SearchTests()
        {
            server.Start();
            ApplicationSettings settings = ApplicationSettings.Instance;
            settings.HttpProxyUse = true;
            settings.HttpProxy = "127.0.0.1";
            settings.HttpPort = server.Port.ToString();
            // Clearing the integration options keeps an account left behind by another test from
            // changing the outcome.
            settings.IntegrationOptions.Clear();
        }

        public void Dispose()
        {
            server.Stop();
        }

        [Fact]
        public void KeywordSearchPagesThroughOneSiteAndSeveral()
        {
            VideoSearchResult first = VideoSearchManager.SearchVideos(SearchType.Keyword, "bike", 0, 10, new[] { "youtube.com" });
            // The next page starts at Count + 1, here 11. This site is expected to yield 3 more
            // results, for 13 distinct links in all.
            VideoSearchResult more = VideoSearchManager.SearchVideos(SearchType.Keyword, "bike", first.Results.Count + 1, 10, new[] { "youtube.com" });
            Assert.Equal(10, first.Results.Count);
            Assert.Equal(3, more.Results.Count);
            Assert.Equal(13, first.Results.Concat(more.Results).Select(m => m.LinkUrl).Distinct().Count());
            Assert.All(first.Results, m => Assert.Contains("bike", m.VideoName + m.Description, StringComparison.OrdinalIgnoreCase));
            Assert.StartsWith("http://www.youtube.com/watch?v=", first.Results[0].LinkUrl);
            Assert.NotNull(first.Results[0].ThumnailUrl);
            Assert.NotNull(first.Results[0].EmbedUrl);

            List<MovieInfo> all = new List<MovieInfo>();
            VideoSearchResult page;
            do
            {
                // Pages of 10 are requested until a short page arrives. The first start is 0 and
                // every later one is all.Count + 1, so after 10 results the start is 11, and after
                // 20 it is 21.
                page = VideoSearchManager.SearchVideos(SearchType.Keyword, "bike", all.Count == 0 ? 0 : all.Count + 1, 10, allSites);
                all.AddRange(page.Results);
            }
            while (page.Results.Count == 10);
            Assert.Equal(4, page.Feeds.Count);
            Assert.Equal(31, all.Select(m => m.LinkUrl).Distinct().Count());
            // The first four results come from four different hosts, so the merged list mixes the
            // sites from its very start.
            Assert.Equal(4, all.Take(4).Select(m => new Uri(m.LinkUrl).Host).Distinct().Count());
            Assert.NotNull(all[0].LinkUrl.GetHandlerByURL());
        }

        [Fact]
        public void SearchWithoutMatchFindsNothing()
        {
            VideoSearchResult result = VideoSearchManager.SearchVideos(SearchType.Keyword, "bike zeppelin", 0, 40, allSites);
            Assert.Empty(result.Results);
        }

        [Fact]
        public void MyVideosNeedsYouTubeSignIn()
        {
            // Account searches throw TelmeLinException when no account is set, and again when the
            // credentials are wrong.
            Assert.Throws<TelmeLinException>(() => VideoSearchManager.SearchVideos(SearchType.Uploads, "", 0, 40, allSites));
            YouTubeAccount account = new YouTubeAccount(null);
            ApplicationSettings.Instance.IntegrationOptions[YouTubeAccount.OptionKey] = account;
            account.SetCredentials("alice", "wrong");
            Assert.Throws<TelmeLinException>(() => VideoSearchManager.SearchVideos(SearchType.Favorites, "", 0, 40, allSites));

            account.SetCredentials("alice", "tube-pass");
            VideoSearchResult uploads = VideoSearchManager.SearchVideos(SearchType.MyVideos, "bike", 0, 40, allSites);
            Assert.True(account.IsLoggedIn);
            // Video ids are the text after the last '=' in each link, compared in order.
            Assert.Equal(new[] { "ytBike01", "ytBike04", "ytBike07", "ytBike10", "ytCook01", "ytCook04", "ytGuit01", "ytOcea01" }, uploads.Results.Select(m => m.LinkUrl.Split('=').Last()));
            Assert.EndsWith("/users/alice/uploads", uploads.Feeds.Single().Url);
            VideoSearchResult favorites = VideoSearchManager.SearchVideos(SearchType.Favorites, "", 0, 40, allSites);
            Assert.Equal(new[] { "ytCook02", "ytGuit02", "ytOcea01" }, favorites.Results.Select(m => m.LinkUrl.Split('=').Last()));

            ApplicationSettings.Instance.Save();
            Forget(typeof(ApplicationSettings));
            // Save followed by Forget makes the settings load from the file, and the account must
            // still be logged in afterwards.
            Assert.True(((IAccountIntegrationOption)ApplicationSettings.Instance.IntegrationOptions[YouTubeAccount.OptionKey]).IsLoggedIn);
        }

        [Fact]
        public void PlaylistListsItsVideos()
        {
            // Exactly one keyword result is a group, and its GroupID is then searched as a
            // playlist.
            MovieInfo playlist = VideoSearchManager.SearchVideos(SearchType.Keyword, "bike", 0, 40, allSites).Results.Single(m => m.IsGoup);
            VideoSearchResult videos = VideoSearchManager.SearchVideos(SearchType.Playlists, playlist.GroupID, 0, 40, allSites);
            Assert.Equal(new[] { "ytBike01", "ytBike03", "ytBike05", "ytBike10" }, videos.Results.Select(m => m.LinkUrl.Split('=').Last()));
            Assert.Throws<TelmeLinException>(() => VideoSearchManager.SearchVideos(SearchType.Playlists, "PLnone", 0, 40, allSites));
        }

        [Fact]
        public void FeedsOfSearchAreAddedAndSaved()
        {
            VideoSearchResult result = VideoSearchManager.SearchVideos(SearchType.Keyword, "guitar", 0, 40, new[] { "youtube.com", "www.dailymotion.com" });
            // A null entry is appended to the list. The first call adds two feeds, and a second
            // call with the same list adds none.
            IList<FeedInfo> feeds = result.Feeds.Concat(new FeedInfo[] { null }).ToList();
            Assert.Equal(2, FeedsManager.Instance.AddFeeds(feeds, "guitar", true).Count);
            Assert.Empty(FeedsManager.Instance.AddFeeds(feeds, "guitar", true));

            Forget(typeof(FeedsManager));
            FeedDescription saved = FeedsManager.Instance.FeedDescriptions.Single(fd => fd.Location.URL == result.Feeds[1].Url);
            // After FeedsManager reloads from its file, the second feed keeps a name made of the
            // keyword with the site name in parentheses, along with the defaults it was given.
            Assert.Equal("guitar (Dailymotion)", saved.Name);
            Assert.True(saved.AutoDownload);
            Assert.Equal(ApplicationSettings.Instance.AutomaticDirectory, saved.DefaultLocation);
            Assert.Equal(FeedsManager.DefaultConversionProfileIdentity, saved.ConversionProfileIdentity);
            Assert.NotNull(saved.DownloadSince);
        }

        [Fact]
        public void SharingOnFacebookRecordsThePost()
        {
            // Publishing without a configured account throws.
            Assert.Throws<TelmeLinException>(() => FacebookAccount.PublishMessage("http://www.youtube.com/watch?v=ytBike01", "Ride", "Look"));
            FacebookAccount account = new FacebookAccount(new IntegrationSettings { UserName = "alice", Password = "face-pass" });
            ApplicationSettings.Instance.IntegrationOptions[FacebookAccount.OptionKey] = account;
            FacebookAccount.PublishMessage("http://www.youtube.com/watch?v=ytBike01", "Mountain ride", "I downloaded \"this\"");
            string wall = ProtocolProviderFactory.GetProvider("http://graph.facebook.com/").GetData(
                new ResourceLocation("http://graph.facebook.com/me/feed?access_token=" + account.ItegrationSettings.AuthToken));
            // The wall is read back with the account's token, and the quotes in the message must
            // arrive escaped in the JSON.
            Assert.Contains("\"link\":\"http://www.youtube.com/watch?v=ytBike01\",\"name\":\"Mountain ride\",\"message\":\"I downloaded \\\"this\\\"\"", wall);
        }

        /// <summary>
        /// Drops a singleton, so that the next Instance loads from its file as a new process would.
        /// </summary>
        private static void Forget(Type singleton)
        {
            // GetField returns null for a type without a private static field named instance, and
            // calling SetValue on that null then throws a NullReferenceException.
            singleton.GetField("instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
        }
    }
}
