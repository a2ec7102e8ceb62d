/*
 * Rebuilds one TCP conversation's byte stream per direction and scans it for HTTP messages, saving
 * video response bodies. ReassembleTcp keeps the next expected sequence number for each of at most
 * two senders, trims retransmitted overlap, and passes in-order data to WritePacketData. Early
 * segments are parked as tcp_frag lists until check_fragments can deliver them. WritePacketData
 * remembers the last request URL; on a response marked as video by its content type or body
 * signature, it raises FlashVideoDetected to get an output stream and copies body bytes into it.
 * OnFlashDownloaded reports the finished body and resets per-response state.
 */
namespace TelmeLin.Proxy.Extension
{
    #region

    using System;
    using System.IO;
    using System.Linq;
    using System.Text;

    using NLog;
    using PacketDotNet;
    using global::Proxy.Extension;
    using VD.Core;

    #endregion

    /// <summary>
    /// TCP package parser.
    /// </summary>
    public class TcpParser
    {
        #region Constants

        /// <summary>
        /// Page title parsing regex.
        /// </summary>
        private const string EXP_TITLE = "<title>(?<value>[\\S\\s]*?)</title>";

        #endregion

        #region Static Fields

        /// <summary>
        /// Logger instance.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Fields

        /// <summary>
        /// The seq.
        /// </summary>
        private ulong[] seq = new ulong[2];

        /// <summary>
        /// The src_addr.
        /// </summary>
        private long[] src_addr = new long[2];

        /// <summary>
        /// The src_port.
        /// </summary>
        private uint[] src_port = new uint[2];

        /// <summary>
        /// The tcp_port.
        /// </summary>
        private uint[] tcp_port = new uint[2];

        /// <summary>
        /// The bytes_written.
        /// </summary>
        private uint[] bytes_written = new uint[2];

        /// <summary>
        /// The inc_tcp_stream.
        /// </summary>
        private bool incomplete_tcp_stream;

        /// <summary>
        /// Indicated if the parser closed
        /// </summary>
        private bool closed;

        /// <summary>
        /// The data_out_file.
        /// </summary>
        private Stream data_out_file;

        /// <summary>
        /// The last http request url.
        /// </summary>
        private string lastHTTPRequestURL;

        /// <summary>
        /// Is any http packet received.
        /// </summary>
        private bool httpProtocolStartDetected;

        /// <summary>
        /// A response's headers filled their whole segment: the FLV signature is looked for in the next one.
        /// </summary>
        private bool flvSignaturePending;

        /// <summary>
        /// The http response length.
        /// </summary>
        private uint lastHttpResponseLength;

        /// <summary>
        /// The flv byte prefix.
        /// </summary>
        private byte[] flvDataPrefixBytes = new byte[] { 0x46, 0x4C, 0x56, 0x01 };

        /// <summary>
        /// The flv content-type's.
        /// </summary>
        private string[] flvContentTypes = new string[] { "video/x-flv", "application/flash-video", "video/flv", "video/mp4", "video/x-m4v", "video/3gpp", "video/quicktime" };

        /// <summary>
        /// The frags.
        /// </summary>
        private tcp_frag[] frags = new tcp_frag[2];

        /// <summary>
        /// The log file prefix.
        /// </summary>
        private string logFilePrefix = string.Format("{0}_{1}", DateTime.Now.Ticks.ToString(), Guid.NewGuid().ToString());

        /// <summary>
        /// The log file index.
        /// </summary>
        private int logFileIndex = 0;

        #endregion

        #region Public Events

        /// <summary>
        /// On flash video detected delegate.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="url">
        /// The url.
        /// </param>
        /// <param name="contentLength">
        /// Length of the content.
        /// </param>
        /// <returns></returns>
        public delegate Stream FlashVideoDetectedEventHandler(object sender, string url, long contentLength);

        /// <summary>
        /// Flash detected event handler.
        /// </summary>
        public event FlashVideoDetectedEventHandler FlashVideoDetected;

        /// <summary>
        /// Flash download completed event handler.
        /// </summary>
        public event EventHandler<FlashVideoParceEventArgs> FlashVideoDownloaded;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpParser"/> class.
        /// </summary>
        /// <param name="connection">
        /// The connection.
        /// </param>
        public TcpParser(TcpIpConnection connection)
        {
            logger.Trace("TcpParser");

            // Set at creation and refreshed by ReassembleTcp on every segment; the listener drops
            // parsers whose value is older than five minutes.
            this.LastActivity = DateTime.Now;

            // Starts with both direction slots free (port 0) and no fragments.
            this.reset_tcp_reassembly();

            this.Connection = connection;
        }

        #endregion

        #region Properties

        public TcpIpConnection Connection { get; set; }

        public DateTime LastActivity { get; set; }

        public bool IncompleteStream
        {
            get
            {
                return this.incomplete_tcp_stream;
            }
        }

        #endregion

        /// <summary>
        /// Debug logging hook; does nothing.
        /// </summary>
        /// <param name="data">
        /// The data.
        /// </param>
        /// <param name="index">
        /// The stream index.
        /// </param>
        private void WriteLog(byte[] data, int index)
        {
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        public void Close()
        {
            logger.Trace("Close");
            this.Close(true);
        }

        /// <summary>
        /// Closes the specified forced.
        /// </summary>
        /// <param name="forced">
        /// if set to <c>true</c> [forced].
        /// </param>
        public void Close(bool forced)
        {
            logger.Trace(string.Format("Close forced={0}", forced));

            // Connection is cleared on every call, even when the parser is already closed.
            this.Connection = null;

            if (this.data_out_file != null)
            {
                try
                {
                    // The stream is closed before any event is raised, but the field is not
                    // cleared, so OnFlashDownloaded below still sees it and raises the event.
                    this.data_out_file.Close();
                    this.data_out_file.Dispose();
                }
                catch (Exception ex)
                {
                    logger.TraceException("Close tcp stream exception", ex);
                }
            }

            // The reset and the event happen only on the first call; closed stays true afterwards.
            if (!this.closed)
            {
                this.reset_tcp_reassembly();
                this.closed = true;

                // Only an unforced close reports the download, using the last response's
                // Content-Length. The forced path, used by Close() and the finalizer, raises
                // nothing.
                if (!forced)
                {
                    try
                    {
                        this.OnFlashDownloaded(this.lastHttpResponseLength);
                    }
                    catch (Exception ex)
                    {
                        logger.TraceException("Flash event notification error", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Deconstructor.
        /// </summary>
        ~TcpParser()
        {
            logger.Trace("~TcpParser");
            // The finalizer takes the forced path, so it raises no event.
            this.Close();
        }

        #region Public Methods

        /// <summary>
        /// Reassembles TCP packet.
        /// </summary>
        /// <param name="ipPacket">
        /// TCP package.
        /// </param>
        public void ReassemblePacket(IPv4Packet ipPacket, bool isTransferCompleted)
        {
            logger.Trace("ReassemblePacket");

            TcpPacket tcpPacket = (TcpPacket)ipPacket.PayloadPacket;

            // Segments with no payload bytes and no inner packet are ignored, so pure ACKs and
            // empty SYN or FIN segments never reach reassembly or move sequence tracking.
            if (tcpPacket.PayloadData == null || tcpPacket.PayloadData.Length == 0)
            {
                if (tcpPacket.PayloadPacket == null)
                {
                    // no payload
                    return;
                }
            }

            // The payload length serves as both the sequence-space length and the byte count; the
            // IPv4 addresses are passed as their numeric Address values.
            this.ReassembleTcp(tcpPacket.SequenceNumber, (ulong)tcpPacket.PayloadData.Length, tcpPacket.PayloadData, (ulong)tcpPacket.PayloadData.Length, tcpPacket.Synchronize, ipPacket.SourceAddress.Address, ipPacket.DestinationAddress.Address, tcpPacket.SourcePort, tcpPacket.DestinationPort, isTransferCompleted);
        }
        #endregion

        #region Methods

        #region

        /// <summary>
        /// The store_packet_data.
        /// </summary>
        /// <param name="index">
        /// The index.
        /// </param>
        /// <param name="data">
        /// The data.
        /// </param>
        private void WritePacketData(int index, byte[] data, bool isTransferCompleted)
        {
            logger.Trace("write_packet_data");

            // An empty segment matters only when the transfer is completed and a stream is open;
            // then it ends the download.
            if (data.Length == 0)
            {
                if (this.data_out_file != null)
                {
                    if (isTransferCompleted)
                    {
                        this.OnFlashDownloaded(this.bytes_written[index]);
                    }
                }
                return;
            }

            // The segment is read as ASCII and its first line classified. A request starts with
            // GET or POST and ends with HTTP/1.1 or HTTP/1.0; a response starts with HTTP/1.
            string dataStr = System.Text.Encoding.ASCII.GetString(data);
            var requestFirstLine = TextUtil.JustBefore(dataStr, "\r\n");
            var isRequest = (requestFirstLine.StartsWith("GET") || requestFirstLine.StartsWith("POST")) && (requestFirstLine.EndsWith("HTTP/1.1") || requestFirstLine.EndsWith("HTTP/1.0"));
            var isResponse = requestFirstLine.StartsWith("HTTP/1.");

            // When the segment written just before, in either direction, also began an HTTP
            // message, this new start line closes out the previous one first.
            if (this.httpProtocolStartDetected)
            {
                if (isRequest || isResponse)
                {
                    this.OnFlashDownloaded(this.bytes_written[index]);
                }
            }

            int dataOffset = 0;
            // Every segment overwrites the flag, so it is true only right after a segment that
            // began a message.
            this.httpProtocolStartDetected = isRequest || isResponse;
            if (this.httpProtocolStartDetected)
            {
                // parse http headers
                var headers = TextUtil.JustBefore(dataStr, "\r\n\r\n");
                // If no header block was found in a request segment, the whole segment is treated
                // as headers.
                if (string.IsNullOrEmpty(headers) && !string.IsNullOrEmpty(dataStr))
                {
                    if (dataStr.StartsWith("GET") || dataStr.StartsWith("POST"))
                    {
                        headers = dataStr;
                    }
                }

                // Header names are matched in lower case, and parameters after ';' are dropped:
                // "Video/MP4; codecs=x" becomes "video/mp4".
                var contentType = TextUtil.JustAfter(headers.ToLowerInvariant(), "content-type: ", "\r\n");
                if (contentType != null && contentType.Contains(";"))
                {
                    contentType = TextUtil.JustBefore(contentType, ";");
                }

                var contentLength = TextUtil.JustAfter(headers.ToLowerInvariant(), "content-length: ", "\r\n");
                // The body starts four bytes past the header block, skipping the blank line. For
                // example, 200 header bytes in a 1460-byte segment give offset 204 and 1256 body
                // bytes. When the headers reach the segment's end, the offset equals its length
                // and nothing is written.
                dataOffset = headers.Length > 0 && headers.Length < dataStr.Length ? headers.Length + 4 : headers.Length;

                if (isRequest)
                {
                    if (requestFirstLine.StartsWith("GET"))
                    {
                        // The request target is the text between the method and the next space.
                        this.lastHTTPRequestURL = TextUtil.JustAfter(requestFirstLine, "GET ", " ");
                    }
                    else if (requestFirstLine.StartsWith("POST"))
                    {
                        this.lastHTTPRequestURL = TextUtil.JustAfter(requestFirstLine, "POST ", " ");
                    }

                    // Host is matched case-sensitively in the original text; without it, the
                    // domain of the Referer is used.
                    var host = TextUtil.JustAfter(headers, "Host: ", "\r\n");
                    if (string.IsNullOrEmpty(host))
                    {
                        var referer = TextUtil.JustAfter(headers, "Referer: ", "\r\n");
                        if (!string.IsNullOrEmpty(referer))
                        {
                            host = TextUtil.GetDomain(referer);
                        }
                    }

                    this.lastHTTPRequestURL = "http://" + host + this.lastHTTPRequestURL;
                }
                else if (isResponse)
                {
                    // A response counts as video if its content type is in flvContentTypes or its
                    // body starts with the four signature bytes.
                    var isFlash = this.flvContentTypes.Contains(contentType) || IsFLVDataStream(data, dataOffset);
                    // A missing or non-numeric Content-Length leaves 0, because TryParse writes 0
                    // on failure.
                    uint.TryParse(contentLength, out this.lastHttpResponseLength);
                    // If the segment held only headers and no video type matched, the signature
                    // check is deferred to the next non-HTTP segment.
                    this.flvSignaturePending = !isFlash && dataOffset == data.Length;

                    if (isFlash && this.FlashVideoDetected != null)
                    {
                        // The handler may return null, in which case no body bytes are written.
                        this.data_out_file = this.FlashVideoDetected(this, this.lastHTTPRequestURL, this.lastHttpResponseLength);
                    }
                }
            }
            else if (this.flvSignaturePending)
            {
                // The deferred check runs once, on the first segment after the headers, testing
                // the signature at offset 0.
                this.flvSignaturePending = false;
                if (IsFLVDataStream(data, 0) && this.FlashVideoDetected != null)
                {
                    this.data_out_file = this.FlashVideoDetected(this, this.lastHTTPRequestURL, this.lastHttpResponseLength);
                }
            }

            if (this.data_out_file != null)
            {
                // Written bytes are counted per direction, so a body split over segments adds up,
                // e.g. 1256 + 1460 + ..., until it reaches the Content-Length.
                this.data_out_file.Write(data, dataOffset, data.Length - dataOffset);
                this.bytes_written[index] += (uint)(data.Length - dataOffset);

                // The download ends when the count equals Content-Length exactly or the caller
                // reports the transfer completed.
                if (this.bytes_written[index] == this.lastHttpResponseLength || isTransferCompleted)
                {
                    this.OnFlashDownloaded(this.bytes_written[index]);
                }
            }
        }

        /// <summary>
        /// FLV file determination by content.
        /// </summary>
        /// <param name="data">
        /// The byte data array.
        /// </param>
        /// <param name="dataOffset">
        /// The data offset.
        /// </param>
        /// <returns></returns>
        private bool IsFLVDataStream(byte[] data, int dataOffset)
        {
            // The length is checked first, so a short segment is never indexed past its end: 10
            // bytes at offset 8 would need 12, so the result is false.
            return data.Length >= dataOffset + 4 && data[dataOffset] == this.flvDataPrefixBytes[0] && data[dataOffset + 1] == this.flvDataPrefixBytes[1] && data[dataOffset + 2] == this.flvDataPrefixBytes[2] && data[dataOffset + 3] == this.flvDataPrefixBytes[3];
        }

        /// <summary>
        /// Execute Flash downloaded event delegate.
        /// </summary>
        /// <param name="contentLength">
        /// Length of transfer content.
        /// </param>
        private void OnFlashDownloaded(uint contentLength)
        {
            logger.Trace("OnFlashDownloaded");

            // The event fires only while a stream is open. Afterwards the reference is released
            // without closing it; the listener closes it through the cache by URL.
            if (this.FlashVideoDownloaded != null && this.data_out_file != null)
            {
                this.FlashVideoDownloaded(this, new FlashVideoParceEventArgs { URL = this.lastHTTPRequestURL, ContentLength = contentLength });
                this.data_out_file = null;
            }

            // Per-response state is reset whether or not an event fired, so the next message
            // counts from zero.
            this.httpProtocolStartDetected = false;
            this.lastHttpResponseLength = 0;
            this.bytes_written[0] = this.bytes_written[1] = 0;

            this.logFileIndex++;
        }

        /// <summary>
        /// The reassemble_tcp.
        /// </summary>
        /// <param name="sequence">
        /// The sequence.
        /// </param>
        /// <param name="length">
        /// The length.
        /// </param>
        /// <param name="data">
        /// The data.
        /// </param>
        /// <param name="data_length">
        /// The data_length.
        /// </param>
        /// <param name="synflag">
        /// The synflag.
        /// </param>
        /// <param name="net_src">
        /// The net_src.
        /// </param>
        /// <param name="net_dst">
        /// The net_dst.
        /// </param>
        /// <param name="srcport">
        /// The srcport.
        /// </param>
        /// <param name="dstport">
        /// The dstport.
        /// </param>
        private void ReassembleTcp(ulong sequence, ulong length, byte[] data, ulong data_length, bool synflag, long net_src, long net_dst, uint srcport, uint dstport, bool isTransferCompleted)
        {
            logger.Trace("reassemble_tcp");
            bool src_known = false;
            this.LastActivity = DateTime.Now;

            // Finds the slot whose sender address and port match this segment.
            int index = -1;
            for (int i = 0; i < 2; i++)
            {
                if (this.src_addr[i] == net_src && this.src_port[i] == srcport)
                {
                    index = i;
                }
            }

            // An unknown sender takes the first slot whose port is still 0, and src_known marks
            // this as the first segment of its direction.
            if (index < 0)
            {
                for (int i = 0; i < 2 && !src_known; i++)
                {
                    if (this.src_port[i] == 0)
                    {
                        this.src_addr[i] = net_src;
                        this.src_port[i] = srcport;
                        index = i;
                        src_known = true;
                    }
                }
            }

            if (index < 0)
            {
                // A third sender cannot be tracked; the listener catches this exception and ends
                // the connection.
                throw new Exception("ERROR in reassemble_tcp: Too many addresses!");
            }

            if (data_length < length)
            {
                this.incomplete_tcp_stream = true;
            }

            if (src_known)
            {
                // The first segment of a direction sets the expected sequence just past its data,
                // plus one for SYN, and is written as is.
                this.seq[index] = sequence + length;
                if (synflag)
                {
                    this.seq[index]++;
                }

                this.WritePacketData(index, data, isTransferCompleted);

                return;
            }

            // A segment that starts before the expected sequence but runs past it has its
            // already-seen front cut off. For example, with 1000 expected, a segment at 900 with
            // 300 bytes ends at 1200, so 100 bytes are removed and 200 bytes at 1000 remain. A
            // segment ending at or before 1000 is left unchanged and dropped below.
            if (sequence < this.seq[index])
            {
                var end = sequence + length;
                if (end > this.seq[index])
                {
                    var remove_from_front = this.seq[index] - sequence;
                    if (data_length <= remove_from_front)
                    {
                        data = null;
                        data_length = 0;
                        this.incomplete_tcp_stream = true;
                    }
                    else
                    {
                        data_length = data_length - remove_from_front;
                        var new_data = new byte[data_length];
                        for (ulong i = 0; i < data_length; i++)
                        {
                            new_data[i] = data[i + remove_from_front];
                        }

                        data = new_data;
                    }

                    sequence = this.seq[index];
                    length = end - this.seq[index];
                }
            }

            // In-order data advances the expected sequence and is written; then parked fragments
            // that now fit are delivered one at a time until none matches.
            if (sequence == this.seq[index])
            {
                this.seq[index] += length;
                if (synflag)
                {
                    this.seq[index]++;
                }

                if (data != null)
                {
                    this.WritePacketData(index, data, isTransferCompleted);
                }

                while (this.check_fragments(index, isTransferCompleted))
                {
                }

                return;
            }
            else
            {
                // Segments ahead of the expected sequence are pushed onto the head of this
                // direction's list; segments behind it are dropped.
                if (data_length > 0 && sequence > this.seq[index])
                {
                    tcp_frag frag_new = new tcp_frag();
                    frag_new.data = data;
                    frag_new.seq = sequence;
                    frag_new.len = length;
                    frag_new.data_len = data_length;
                    frag_new.next = this.frags[index];

                    this.frags[index] = frag_new;
                }
            }
        }

        /// <summary>
        /// The check_fragments.
        /// </summary>
        /// <param name="index">
        /// The index.
        /// </param>
        /// <returns></returns>
        private bool check_fragments(int index, bool isTransferCompleted)
        {
            logger.Trace("check_fragments");
            tcp_frag prev = null;

            // Walks the list for a fragment that starts exactly at the expected sequence.
            for (tcp_frag frag = this.frags[index]; frag != null; frag = frag.next)
            {
                if (frag.seq == this.seq[index])
                {
                    if (frag.data != null)
                    {
                        this.WritePacketData(index, frag.data, isTransferCompleted);
                    }

                    // Advancing by the fragment's length lets the next call find the fragment that
                    // follows it.
                    this.seq[index] += frag.len;

                    // Unlinks the delivered fragment from its predecessor, or from the list head.
                    if (prev != null)
                    {
                        prev.next = frag.next;
                    }
                    else
                    {
                        this.frags[index] = frag.next;
                    }

                    frag.data = null;
                    frag = null;

                    // Returns after one delivery, so the caller's loop rescans from the head with
                    // the new expected sequence.
                    return true;
                }

                prev = frag;
            }

            return false;
        }

        /// <summary>
        /// The reset_tcp_reassembly.
        /// </summary>
        private void reset_tcp_reassembly()
        {
            logger.Trace("reset_tcp_reassembly");
            this.incomplete_tcp_stream = false;

            for (int i = 0; i < 2; i++)
            {
                this.seq[i] = 0;
                this.src_addr[i] = 0;
                this.src_port[i] = 0;
                this.tcp_port[i] = 0;
                this.bytes_written[i] = 0;

                // Clears each fragment's data reference before the list is discarded.
                for (tcp_frag frag = this.frags[i]; frag != null; frag = frag.next)
                {
                    frag.data = null;
                }

                this.frags[i] = null;
            }
        }

        #endregion

        #endregion
    }

    /// <summary>
    /// strcut tcp_frag
    /// </summary>
    internal class tcp_frag
    {
        /// <summary>
        /// seq.
        /// </summary>
        public ulong seq;

        /// <summary>
        /// len.
        /// </summary>
        public ulong len;

        /// <summary>
        /// data_len.
        /// </summary>
        public ulong data_len;

        /// <summary>
        /// data.
        /// </summary>
        public byte[] data;

        /// <summary>
        /// next.
        /// </summary>
        public tcp_frag next;
    }
}
