/*
 * Exercises VideoCache instances made by TestEnv on per-test folders. It covers capturing a URL
 * into a cache item, posting history changes to the creating thread's SynchronizationContext,
 * reloading saved history in a fresh cache on the same folder, and the folder size limit and
 * ClearCache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VD.Core.Settings;
using Xunit;

namespace Proxy.Tests
{
    public class VideoCacheTests
    {
        /// <summary>
        /// Writes size zero bytes into the stream the cache hands out for the URL and closes it
        /// twice, so a repeated close is exercised too. The pause spaces successive captures apart
        /// in time.
        /// </summary>
        private static void Capture(VD.Core.VideoCaching.VideoCache cache, string url, int size)
        {
            var stream = cache.GetCacheItemTargetStream(url);
            stream.Write(new byte[size], 0, size);
            cache.CloseStream(url);
            cache.CloseStream(url);
            Thread.Sleep(30);
        }

        [Fact]
        public void HistoryChangesArePostedToTheContextOfTheCreatingThread()
        {
            var context = new QueueContext();
            var previous = SynchronizationContext.Current;
            // The cache is created while QueueContext is current, and the previous context is
            // restored right after, so only the creation sees the queueing context.
            SynchronizationContext.SetSynchronizationContext(context);
            var cache = TestEnv.NewCache(Path.Combine(TestEnv.Folder, "ui"));
            SynchronizationContext.SetSynchronizationContext(previous);

            Task.Run(() => Capture(cache, "http://b.example/1.flv", 10)).Wait();
            // Capture ran on a pool thread, and the history stays empty until the queued callbacks
            // are run by hand, showing the change was posted rather than applied directly.
            Assert.Empty(cache.History);
            context.Posted.ForEach(p => p());
            Assert.Single(cache.History);
        }

        [Fact]
        public void LocationWithParenthesesIsReloadedWhole()
        {
            var folder = Path.Combine(TestEnv.Folder, "parentheses");
            Capture(TestEnv.NewCache(folder), "http://a.example/clip(1).flv", 10);

            // A second cache on the same folder reads the history back, and the URL with
            // parentheses must come back as one whole location.
            Assert.Equal(new[] { "http://a.example/clip(1).flv" }, TestEnv.NewCache(folder).History.Single().ItemLocations);
        }

        /// <summary>
        /// Records posted callbacks instead of running them, so the test decides when they execute.
        /// </summary>
        private class QueueContext : SynchronizationContext
        {
            public readonly List<Action> Posted = new List<Action>();

            public override void Post(SendOrPostCallback d, object state)
            {
                this.Posted.Add(() => d(state));
            }
        }

        [Fact]
        public void SizeLimitRemovesOldestFilesAndClearCacheEmptiesAll()
        {
            var folder = Path.Combine(TestEnv.Folder, "limit");
            var settings = ApplicationSettings.Instance;
            var maxSize = settings.MaxCacheFolderSizeBytes;
            // With a 2500-byte limit and 1000-byte items, the third capture brings the total to
            // 3000. The oldest item, 1.flv, must therefore be removed, leaving 2000.
            settings.MaxCacheFolderSizeBytes = 2500;
            try
            {
                var cache = TestEnv.NewCache(folder);
                Capture(cache, "http://a.example/1.flv", 1000);
                Capture(cache, "http://a.example/2.flv", 1000);
                Assert.True(cache.IsCached("http://a.example/1.flv"));
                Capture(cache, "http://a.example/3.mp4", 1000);

                // History changes arrive asynchronously, so the test waits for all three entries
                // before inspecting them.
                TestEnv.WaitFor(() => cache.History.Count == 3);
                // Ordering by PageURL puts 1.flv, 2.flv and 3.mp4 at indexes 0, 1 and 2.
                var items = cache.History.OrderBy(i => i.PageURL).ToList();
                Assert.False(items[0].Saved);
                Assert.False(cache.IsCached("http://a.example/1.flv"));
                Assert.True(items[1].Saved && items[2].Saved);
                Assert.Equal(new[] { items[1].FileName, items[2].FileName }.OrderBy(f => f), Directory.GetFiles(Path.Combine(folder, "Cache")).OrderBy(f => f));

                // an item the history panel removes leaves the persisted history with its file
                cache.History.Remove(items[1]);
                Assert.False(File.Exists(items[1].FileName));
                Assert.Equal(2, TestEnv.NewCache(folder).History.Count);

                // ClearCache must empty the files, the in-memory history and the saved history
                // alike.
                cache.ClearCache();
                TestEnv.WaitFor(() => cache.History.Count == 0);
                Assert.Empty(Directory.GetFiles(Path.Combine(folder, "Cache")));
                Assert.Empty(TestEnv.NewCache(folder).History);
            }
            finally
            {
                // The settings singleton is shared with other tests, so the limit is restored even
                // when an assert fails.
                settings.MaxCacheFolderSizeBytes = maxSize;
            }
        }
    }
}
