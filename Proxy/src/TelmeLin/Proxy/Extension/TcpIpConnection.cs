/*
 * Identifies a TCP conversation by the IPv4 addresses and ports taken from a captured packet. It
 * compares equal to the same conversation seen in either direction, so both directions share one
 * dictionary key.
 */
namespace TelmeLin.Proxy.Extension
{
    using System.Net;

    using PacketDotNet;
    using SharpPcap;
    using SharpPcap.LibPcap;

    public class TcpIpConnection
    {
        public IPAddress SourceIp { get; private set; }

        public ushort SourcePort { get; private set; }

        public IPAddress DestinationIp { get; private set; }

        public ushort DestinationPort { get; private set; }

        public PcapDevice Device { get; private set; }

        public TcpIpConnection(IPPacket packet, PcapDevice device)
        {
            SourceIp = packet.SourceAddress;
            DestinationIp = packet.DestinationAddress;
            // Throws if the packet does not carry TCP; the listener builds it only from TCP
            // packets.
            TcpPacket payload = (TcpPacket)packet.PayloadPacket;
            SourcePort = payload.SourcePort;
            DestinationPort = payload.DestinationPort;
            Device = device;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is TcpIpConnection))
            {
                return false;
            }

            var con = (TcpIpConnection)obj;
            return (con.SourceIp.Equals(SourceIp) && con.SourcePort == SourcePort && con.DestinationIp.Equals(DestinationIp) && con.DestinationPort == DestinationPort) || (con.SourceIp.Equals(DestinationIp) && con.SourcePort == DestinationPort && con.DestinationIp.Equals(SourceIp) && con.DestinationPort == SourcePort);
        }

        public override int GetHashCode()
        {
            // XOR ignores order, so swapping source and destination gives the same hash, as the
            // two-way Equals requires. Device takes no part in equality or hashing.
            return (SourceIp.GetHashCode() ^ SourcePort.GetHashCode()).GetHashCode() ^ (DestinationIp.GetHashCode() ^ DestinationPort.GetHashCode()).GetHashCode();
        }
    }
}
