using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using VD.Core.VideoCaching;
using Xunit;

// The tests share ApplicationSettings, the VideoCache instance and port 8080.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Proxy.Tests
{
    /// <summary>
    /// Test data folder (TELMELIN_DATA_DIR) and helpers.
    /// </summary>
    internal static class TestEnv
    {
        static TestEnv()
        {
            Folder = Path.Combine(Path.GetTempPath(), "proxy-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("TELMELIN_DATA_DIR", Folder);
        }

        public static string Folder { get; private set; }

        /// <summary>
        /// A VideoCache on its own folder, as the program would create it at a start.
        /// </summary>
        public static VideoCache NewCache(string folder)
        {
            return (VideoCache)Activator.CreateInstance(typeof(VideoCache), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { folder }, null);
        }

        public static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                try
                {
                    if (condition())
                    {
                        return;
                    }
                }
                catch (InvalidOperationException)
                {
                    // the history changed while it was read; read again
                }

                Thread.Sleep(50);
            }

            Assert.True(condition(), "condition not met in time");
        }
    }
}
