/*
 * Drives TcpParser with hand-built PacketDotNet packets to check that it reassembles a server's
 * HTTP response and reports the video body through two events. The FlashVideoDetected handler
 * returns the stream the body is written into, and FlashVideoDownloaded reports the URL and
 * content length once the body is complete. Segment builds one TCP segment of a single
 * conversation between client port 40000 and server port 8080, with the direction and sequence
 * number chosen by the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using PacketDotNet;
using TelmeLin.Proxy.Extension;
using Xunit;

namespace Proxy.Tests
{
    public class TcpParserTests
    {
        private static IPv4Packet Segment(bool fromServer, uint sequence, byte[] data)
        {
            var tcp = new TcpPacket(fromServer ? (ushort)8080 : (ushort)40000, fromServer ? (ushort)40000 : (ushort)8080) { SequenceNumber = sequence, PayloadData = data, Acknowledgment = true };
            var client = IPAddress.Parse("127.0.0.2");
            return new IPv4Packet(fromServer ? IPAddress.Loopback : client, fromServer ? client : IPAddress.Loopback) { PayloadPacket = tcp };
        }

        [Fact]
        public void ReassemblesOutOfOrderAndOverlappingSegments()
        {
            // i * 7 wraps within a byte, giving a varied pattern in which a misplaced or doubled
            // byte changes the final comparison.
            var body = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
            var head = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-type: video/x-flv\r\nContent-length: 3000\r\n\r\n");
            var response = head.Concat(body).ToArray();
            var request = Segment(false, 500, Encoding.ASCII.GetBytes("GET /v/clip.flv HTTP/1.0\r\nHost: videos.example\r\n\r\n"));
            var parser = new TcpParser(new TcpIpConnection(request, null));
            var written = new MemoryStream();
            string detectedUrl = null, downloadedUrl = null;
            long downloadedLength = 0;
            var downloads = 0;
            parser.FlashVideoDetected += (s, url, length) => { detectedUrl = url; return written; };
            parser.FlashVideoDownloaded += (s, e) => { downloadedUrl = e.URL; downloadedLength = e.ContentLength; downloads++; };

            // segments at offsets 0, 2000 and 1000 of the response; then 900.. overlapping the first
            const uint Start = 7000;
            // first is the header length + 1000, so the first segment holds the headers and body
            // bytes 0..999. The second starts 1000 bytes later, at body byte 2000, and runs to the
            // end. The third starts 100 bytes early, at body byte 900, and takes 1100 bytes,
            // filling 1000..1999 and overlapping 100 bytes already received.
            var first = head.Length + 1000;
            parser.ReassemblePacket(request, false);
            parser.ReassemblePacket(Segment(true, Start, response.Take(first).ToArray()), false);
            parser.ReassemblePacket(Segment(true, Start + (uint)first + 1000, response.Skip(first + 1000).ToArray()), false);
            // While body bytes 1000..1999 are still missing, no download may be reported.
            Assert.Equal(0, downloads);
            parser.ReassemblePacket(Segment(true, Start + (uint)first - 100, response.Skip(first - 100).Take(1100).ToArray()), false);

            // The URL is built from the request's Host header and its path.
            Assert.Equal("http://videos.example/v/clip.flv", detectedUrl);
            // The stream gets only the body, without the headers, and each byte once despite the
            // overlap.
            Assert.Equal(body, written.ToArray());
            Assert.Equal(1, downloads);
            Assert.Equal(detectedUrl, downloadedUrl);
            Assert.Equal(3000, downloadedLength);
        }

        [Fact]
        public void KeptAliveConnectionEndsEachVideoAtItsOwnLength()
        {
            uint clientSequence = 500, serverSequence = 7000;
            var parser = new TcpParser(null);
            var streams = new List<MemoryStream>();
            var downloaded = new List<long>();
            parser.FlashVideoDetected += (s, url, length) => { streams.Add(new MemoryStream()); return streams.Last(); };
            parser.FlashVideoDownloaded += (s, e) => downloaded.Add(e.ContentLength);
            // Each call stamps the segment with its direction's running sequence number and then
            // advances that number by the payload length, so segments arrive contiguous and in
            // order, as on one kept-alive connection.
            Action<bool, string, byte[]> send = (fromServer, text, body) =>
            {
                var data = Encoding.ASCII.GetBytes(text).Concat(body).ToArray();
                parser.ReassemblePacket(Segment(fromServer, fromServer ? serverSequence : clientSequence, data), false);
                if (fromServer)
                {
                    serverSequence += (uint)data.Length;
                }
                else
                {
                    clientSequence += (uint)data.Length;
                }
            };
            var videos = new[] { new byte[100], new byte[80] };
            videos[0][0] = 1;
            videos[1][0] = 2;
            // Three responses share one connection: a 100-byte video, a 50-byte text/html page
            // that must open no stream, then an 80-byte video. The parser has to use each
            // Content-Length to find where one body ends and the next headers begin.
            foreach (var exchange in new[] { Tuple.Create("video/x-flv", videos[0]), Tuple.Create("text/html", new byte[50]), Tuple.Create("video/x-flv", videos[1]) })
            {
                send(false, "GET /clip HTTP/1.1\r\nHost: videos.example\r\n\r\n", new byte[0]);
                send(true, string.Format("HTTP/1.1 200 OK\r\nContent-Type: {0}\r\nContent-Length: {1}\r\n\r\n", exchange.Item1, exchange.Item2.Length), exchange.Item2);
            }

            // Exactly two streams, each holding only its own video's bytes, in the order sent.
            Assert.Equal(videos, streams.Select(w => w.ToArray()));
            Assert.Equal(new long[] { 100, 80 }, downloaded);
        }
    }
}
