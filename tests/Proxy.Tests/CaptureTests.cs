using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using VD.Core.VideoCaching;
using Xunit;
using Listener = TelmeLin.Proxy.Extension.TcpListener;

namespace Proxy.Tests
{
    public class CaptureTests
    {
        /// <summary>
        /// Answers GET requests on 127.0.0.1:8080, keeping connections alive: /clip.flv as application/octet-stream
        /// with an FLV signature (headers and body in two segments), /clip.mp4 as video/mp4 (in one).
        /// </summary>
        private static void Serve(System.Net.Sockets.TcpListener server, byte[] flv, byte[] mp4)
        {
            // Loops until server.Stop makes AcceptTcpClient throw. The caller's catch swallows
            // that and ends the thread.
            while (true)
            {
                var client = server.AcceptTcpClient();
                // Background threads do not keep the test process alive. An IOException from a
                // client closing the connection ends only that connection.
                new Thread(() => { try { Answer(client, flv, mp4); } catch (IOException) { } }) { IsBackground = true }.Start();
            }
        }

        private static void Answer(TcpClient client, byte[] flv, byte[] mp4)
        {
            using (client)
            {
                var stream = client.GetStream();
                while (true)
                {
                    var request = new StringBuilder();
                    // Reads one byte at a time up to the blank line that ends the headers. A
                    // request body is never read.
                    while (!request.ToString().EndsWith("\r\n\r\n"))
                    {
                        var next = stream.ReadByte();
                        if (next < 0)
                        {
                            // ReadByte returns -1 once the client closes the connection, which
                            // ends this keep-alive loop.
                            return;
                        }

                        request.Append((char)next);
                    }

                    // Any request other than /clip.flv is answered with the MP4 clip.
                    var isFlv = request.ToString().StartsWith("GET /clip.flv");
                    var body = isFlv ? flv : mp4;
                    var head = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 200 OK\r\nContent-Type: {0}\r\nContent-Length: {1}\r\n\r\n", isFlv ? "application/octet-stream" : "video/mp4", body.Length));
                    if (isFlv)
                    {
                        // The 50 ms pause between the two writes makes headers and body arrive as
                        // separate segments, so the capture must join them.
                        stream.Write(head, 0, head.Length);
                        Thread.Sleep(50);
                        stream.Write(body, 0, body.Length);
                    }
                    else
                    {
                        var answer = head.Concat(body).ToArray();
                        stream.Write(answer, 0, answer.Length);
                    }
                }
            }
        }

        private static byte[] Fetch(string url)
        {
            // Proxy = null sends the request straight to the server instead of through any system
            // proxy.
            using (var client = new WebClient { Proxy = null })
            {
                return client.DownloadData(url);
            }
        }

        [Fact]
        public void CapturedVideosLandInTheHistoryAndCache()
        {
            // A fixed seed makes the clip bytes the same on every run.
            var random = new Random(4);
            var flv = new byte[300000];
            var mp4 = new byte[150000];
            random.NextBytes(flv);
            random.NextBytes(mp4);
            // Overwrites the first four random bytes with the signature the server's comment
            // describes.
            Array.Copy(new byte[] { 0x46, 0x4C, 0x56, 0x01 }, flv, 4);
            // The port is fixed because the URLs below name 8080. The test fails at Start if that
            // port is taken.
            var server = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 8080);
            server.Start();
            new Thread(() => { try { Serve(server, flv, mp4); } catch (Exception) { } }) { IsBackground = true }.Start();

            var folder = TestEnv.Folder;
            var cache = VideoCache.Instance;
            var listener = new Listener(cache);
            try
            {
                listener.BeginListening();
                Assert.True(listener.IsStarted);
                Assert.True(listener.DeviceListened > 0);
                // Gives the capture a second to begin before any traffic is sent.
                Thread.Sleep(1000);

                var flvUrl = "http://127.0.0.1:8080/clip.flv";
                var mp4Url = "http://127.0.0.1:8080/clip.mp4";
                // The client must receive the exact bytes served, showing the listener does not
                // alter the stream.
                Assert.Equal(flv, Fetch(flvUrl));
                Fetch(mp4Url);
                foreach (var expected in new[] { Tuple.Create(flvUrl, flv), Tuple.Create(mp4Url, mp4) })
                {
                    // Waits for Saved, since the file is written after the download finishes.
                    TestEnv.WaitFor(() => cache.History.Any(i => i.PageURL == expected.Item1 && i.Saved));
                    var item = cache.History.Single(i => i.PageURL == expected.Item1);
                    Assert.Equal(expected.Item2.Length, item.Size);
                    Assert.Equal(expected.Item2, File.ReadAllBytes(item.FileName));
                    Assert.Equal(1, item.ViewsCount);
                }

                var first = cache.History.Single(i => i.PageURL == flvUrl);
                var firstViewed = first.LastViewed;
                // The 20 ms pause makes the second view's LastViewed later than the first, while
                // FirstViewed must stay unchanged.
                Thread.Sleep(20);
                Fetch(flvUrl);
                TestEnv.WaitFor(() => first.ViewsCount == 2);
                Assert.True(first.LastViewed > firstViewed);
                Assert.Equal(firstViewed, first.FirstViewed);
                Assert.True(cache.IsCached(flvUrl));

                // a restart reloads the history from history.xml
                var restarted = TestEnv.NewCache(folder).History.Single(i => i.PageURL == flvUrl);
                // A cache rebuilt from the same folder must point at the same saved file with the
                // full size.
                Assert.Equal(first.FileName, restarted.FileName);
                Assert.Equal(flv.Length, restarted.Size);
                Assert.True(restarted.Saved);
                Assert.Equal(3, restarted.ViewsCount);
            }
            finally
            {
                // Always stops capture and closes the socket, even when an assert fails. This also
                // ends the Serve thread.
                listener.StopListening();
                server.Stop();
            }
        }
    }
}
