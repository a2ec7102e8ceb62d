/*
 * Captures on every local capture device, keeps IPv4 TCP packets with port 80 or 8080 on either
 * side, and feeds each one to a TcpParser chosen by connection, creating the parser on first
 * sight. Parsers live in a static dictionary keyed by TcpIpConnection, so both directions of a
 * conversation reach the same parser, and the packet path touches that dictionary only under its
 * lock. When a parser detects a video, the cache supplies a target stream; when the parser reports
 * the download finished, the cache closes that stream. A connection is dropped on a FIN from a
 * non-local sender, on a reassembly error, or after five idle minutes.
 */
namespace TelmeLin.Proxy.Extension
{
    #region

    using System;
    using System.Collections.Generic;
    using System.Net;

    using NLog;
    using PacketDotNet;
    using global::Proxy;
    using global::Proxy.Extension;
    using SharpPcap;
    using SharpPcap.LibPcap;

    #endregion

    /// <summary>
    /// TCP sessions listener
    /// </summary>
    public class TcpListener
    {
        /// <summary>
        /// This machine's interface and broadcast addresses, gathered in BeginListening and used to
        /// tell whether a packet was sent from here. Shared by all instances and only ever added
        /// to.
        /// </summary>
        private static IList<IPAddress> LOCAL_ADDRESSES = new List<IPAddress>();

        /// <summary>
        /// Live parsers by connection; static, so shared across all instances.
        /// </summary>
        private static Dictionary<TcpIpConnection, TcpParser> CONNECTIONS = new Dictionary<TcpIpConnection, TcpParser>();

        private static Dictionary<int, string> PID_TITLES = new Dictionary<int, string>();

        /// <summary>
        /// The devices.
        /// </summary>
        private LibPcapLiveDeviceList devices;

        /// <summary>
        /// The cache manager.
        /// </summary>
        private ICache cacheManager;

        /// <summary>
        /// Logger instance.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpListener"/> class.
        /// </summary>
        /// <param name="cacheManager">
        /// The cache manager.
        /// </param>
        public TcpListener(ICache cacheManager)
        {
            logger.Trace("TcpListener");
            this.cacheManager = cacheManager;

            this.IsStarted = false;
            this.DeviceListened = 0;
        }

        /// <summary>
        /// Starts TCP sessions tracking
        /// </summary>
        public void BeginListening()
        {
            logger.Trace("BeginListening");

            // A second call while running does nothing.
            if (this.IsStarted)
            {
                return;
            }

            this.devices = LibPcapLiveDeviceList.New();
            foreach (PcapDevice device in this.devices)
            {
                try
                {
                    // Records every address and broadcast address the device reports, skipping
                    // entries that carry no IP.
                    foreach (PcapAddress pcapAddress in device.Interface.Addresses)
                    {
                        if (pcapAddress.Addr != null && pcapAddress.Addr.ipAddress != null)
                        {
                            lock (LOCAL_ADDRESSES)
                            {
                                LOCAL_ADDRESSES.Add(pcapAddress.Addr.ipAddress);
                            }
                        }

                        if (pcapAddress.Broadaddr != null && pcapAddress.Broadaddr.ipAddress != null)
                        {
                            lock (LOCAL_ADDRESSES)
                            {
                                LOCAL_ADDRESSES.Add(pcapAddress.Broadaddr.ipAddress);
                            }
                        }
                    }

                    // The handler is attached before capture starts, so it is in place for the
                    // first packet.
                    device.OnPacketArrival += new PacketArrivalEventHandler(this.device_OnPacketArrival);

                    device.Open(new DeviceConfiguration { Snaplen = 262144 });
                    // The filter is set after Open; it passes only IP TCP packets, and port
                    // selection is left to the handler.
                    device.Filter = "ip and tcp";

                    device.StartCapture();
                    // IsStarted becomes true once any device starts, and DeviceListened counts the
                    // devices that did.
                    this.IsStarted = true;
                    this.DeviceListened += 1;
                }
                catch (Exception ex)
                {
                    // A device that fails to open or start is logged and skipped, and the
                    // remaining devices are still tried.
                    logger.DebugException("Unable to start TcpListener", ex);
                }
            }
        }

        /// <summary>
        /// Gets or sets the Number of devices, that are currently listened.
        /// </summary>
        public int DeviceListened { get; set; }

        /// <summary>
        /// Stop TCP sessions tracking
        /// </summary>
        public void StopListening()
        {
            logger.Trace("StopListening");
            foreach (PcapDevice device in this.devices)
            {
                try
                {
                    device.StopCapture();
                    device.Close();
                    // Reset inside the loop, so it is false as soon as any device stops.
                    this.IsStarted = false;
                }
                catch (Exception ex)
                {
                    logger.DebugException("Unable to stop TcpListener", ex);
                }
            }

            if (CONNECTIONS != null)
            {
                CONNECTIONS.Clear();
            }
        }

        /// <summary>
        /// Is listener started.
        /// </summary>
        public bool IsStarted { get; set; }

        /// <summary>
        /// TCP package recived event handler.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="packet">
        /// The packet.
        /// </param>
        private void device_OnPacketArrival(object sender, PacketCapture packet)
        {
            logger.Trace("device_OnPacketArrival");

            try
            {
                // Assumes Ethernet framing; another link type fails the cast and is logged by the
                // catch below.
                var parsedData = (EthernetPacket)packet.GetPacket().GetPacket();

                if (parsedData.PayloadPacket is IPv4Packet)
                {
                    var ipPacket = (IPv4Packet)parsedData.PayloadPacket;

                    if (ipPacket.PayloadPacket is TcpPacket)
                    {
                        var tcpPacket = (TcpPacket)ipPacket.PayloadPacket;
                        // Either side on 80 or 8080 qualifies, so both requests and responses of a
                        // conversation get through.
                        if (tcpPacket.DestinationPort == 80 || tcpPacket.DestinationPort == 8080 || tcpPacket.SourcePort == 80 || tcpPacket.SourcePort == 8080)
                        {
                            this.TCPIPPacketReceived(ipPacket, (PcapDevice)packet.Device);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.DebugException("device_OnPacketArrival Error", ex);
            }
        }

        /// <summary>
        /// Parses TCP packet.
        /// </summary>
        /// <param name="ipPacket">
        /// The IPv4 packet.
        /// </param>
        /// <param name="device">
        /// The device.
        /// </param>
        private void TCPIPPacketReceived(IPv4Packet ipPacket, PcapDevice device)
        {
            logger.Trace("TCPIPPacketReceived");

            TcpPacket tcpPacket = (TcpPacket)ipPacket.PayloadPacket;

            bool isLocalDestination;
            lock (LOCAL_ADDRESSES)
            {
                // True when the packet was sent from one of this machine's addresses; a FIN then
                // ends the connection only when it comes from the other side.
                isLocalDestination = LOCAL_ADDRESSES.Contains(ipPacket.SourceAddress);
            }

            // A new key object per packet; its two-way equality finds the parser created for
            // either direction.
            TcpIpConnection conn = new TcpIpConnection(ipPacket, device);
            TcpParser tcpRecon = null;

            // Lookup, reassembly and removal share one lock, so two capture callbacks cannot
            // create two parsers for one connection or feed one parser at the same time.
            lock (CONNECTIONS)
            {
                if (!CONNECTIONS.ContainsKey(conn))
                {
                    tcpRecon = new TcpParser(conn);
                    tcpRecon.FlashVideoDetected += this.tcpRecon_FlashVideoDetected;
                    tcpRecon.FlashVideoDownloaded += this.tcpRecon_FlashVideoDownloaded;
                    CONNECTIONS.Add(conn, tcpRecon);
                }
                else
                {
                    tcpRecon = CONNECTIONS[conn];
                }

                bool reassemblingException = false;
                try
                {
                    // The completed flag lets the parser finish the current download with this
                    // segment.
                    tcpRecon.ReassemblePacket(ipPacket, tcpPacket.Finished && !isLocalDestination);
                }
                catch (Exception ex)
                {
                    logger.DebugException("Packet reassemble error", ex);
                    reassemblingException = true;
                }

                // A remote FIN, or any reassembly exception (including a third sender in one
                // connection), ends the connection.
                if ((tcpPacket.Finished && !isLocalDestination) || reassemblingException)
                {
                    // Close(false) raises the download-finished event. The later Close() inside
                    // DestroyTcpParser then only closes the stream, because the parser is already
                    // marked closed.
                    tcpRecon.Close(false);
                    if (CONNECTIONS.ContainsKey(conn))
                    {
                        this.DestroyTcpParser(CONNECTIONS[conn]);
                        // Removal uses the same equality, so it removes the stored key even though
                        // conn is a new object.
                        CONNECTIONS.Remove(conn);
                    }
                }
            }

            // Runs after every qualifying packet, outside the connection lock, which it takes
            // itself.
            this.DestroyInactiveConnections();
        }

        /// <summary>
        /// Convert string to bytes array.
        /// </summary>
        /// <param name="str">
        /// String to convert.
        /// </param>
        /// <returns></returns>
        private byte[] GetBytes(string str)
        {
            return System.Text.Encoding.ASCII.GetBytes(str);
        }

        /// <summary>
        /// Flash downloading completed event handler.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The receiving event arguments.
        /// </param>
        private void tcpRecon_FlashVideoDownloaded(object sender, FlashVideoParceEventArgs e)
        {
            logger.Trace("tcpRecon_FlashVideoDownloaded");

            // The cache closes the stream it handed out for this URL.
            this.cacheManager.CloseStream(e.URL);

            try
            {
                GC.Collect();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Flash detected event handler.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="url">
        /// The video url.
        /// </param>
        /// <param name="contentLength">
        /// Length of the content.
        /// </param>
        private System.IO.Stream tcpRecon_FlashVideoDetected(object sender, string url, long contentLength)
        {
            logger.Trace("tcpRecon_FlashVideoDetected");

            // A stream is returned only for URLs the cache does not hold yet; null tells the
            // parser to write nothing.
            if (this.cacheManager != null && !this.cacheManager.IsCached(url))
            {
                try
                {
                    GC.Collect();
                }
                catch
                {
                }

                return this.cacheManager.GetCacheItemTargetStream(url);
            }

            try
            {
                GC.Collect();
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Destroy TCP parser.
        /// </summary>
        /// <param name="tcpRecon">
        /// The TCP Parser.
        /// </param>
        private void DestroyTcpParser(TcpParser tcpRecon)
        {
            try
            {
                // Close() is the forced close: it closes the stream but raises no download event.
                // Handlers are detached afterwards, and any exception is swallowed so the caller's
                // removal still happens.
                tcpRecon.Close();
                tcpRecon.FlashVideoDetected -= this.tcpRecon_FlashVideoDetected;
                tcpRecon.FlashVideoDownloaded -= this.tcpRecon_FlashVideoDownloaded;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Destroy inactive TCP connections.
        /// </summary>
        private void DestroyInactiveConnections()
        {
            logger.Trace("DestroyInactiveConnections");

            IList<TcpIpConnection> keysToRemove = new List<TcpIpConnection>();
            // Parsers whose LastActivity, refreshed by every segment, is older than five minutes
            // are removed.
            var timeoutMoment = DateTime.Now.Subtract(new TimeSpan(0, 5, 0));

            lock (CONNECTIONS)
            {
                try
                {
                    // Keys are collected first and removed in a second loop, because a Dictionary
                    // cannot be modified while its keys are being enumerated.
                    foreach (TcpIpConnection key in CONNECTIONS.Keys)
                    {
                        if (CONNECTIONS[key].LastActivity < timeoutMoment)
                        {
                            keysToRemove.Add(key);
                        }
                    }

                    foreach (TcpIpConnection key in keysToRemove)
                    {
                        this.DestroyTcpParser(CONNECTIONS[key]);
                        CONNECTIONS.Remove(key);
                    }
                }
                catch (Exception ex)
                {
                    logger.DebugException("DestroyInactiveConnections", ex);
                }
            }

            // A collection is forced only when something was removed.
            if (keysToRemove != null && keysToRemove.Count > 0)
            {
                keysToRemove = null;
                GC.Collect();
            }
        }
    }
}
