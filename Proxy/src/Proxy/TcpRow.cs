namespace Proxy
{
    using System.Net;
    using System.Net.NetworkInformation;

    /// <summary>
    /// A TCP connection of this machine with its owner process.
    /// </summary>
    public class TcpRow
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TcpRow"/> class.
        /// </summary>
        /// <param name="tcpRow">The native row.</param>
        public TcpRow(IpHelper.TcpRow tcpRow)
        {
            this.State = (TcpState)tcpRow.state;
            this.ProcessId = tcpRow.owningPid;
            this.LocalEndPoint = new IPEndPoint(tcpRow.localAddr, (tcpRow.localPort1 << 8) + tcpRow.localPort2);
            this.RemoteEndPoint = new IPEndPoint(tcpRow.remoteAddr, (tcpRow.remotePort1 << 8) + tcpRow.remotePort2);
        }

        /// <summary>
        /// Gets the local end point.
        /// </summary>
        public IPEndPoint LocalEndPoint { get; private set; }

        /// <summary>
        /// Gets the remote end point.
        /// </summary>
        public IPEndPoint RemoteEndPoint { get; private set; }

        /// <summary>
        /// Gets the connection state.
        /// </summary>
        public TcpState State { get; private set; }

        /// <summary>
        /// Gets the id of the owner process.
        /// </summary>
        public int ProcessId { get; private set; }
    }
}
