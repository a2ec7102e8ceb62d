/*
 * Checks that ManagedIpHelper.GetExtendedTcpTable lists this machine's TCP connections with their
 * owning process. It opens a loopback listener and a client connected to it, and both belong to
 * the current process.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Proxy.Extension;
using Xunit;

namespace Proxy.Tests
{
    public class IpHelperTests
    {
        [Fact]
        public void ListsTheConnectionsOfThisMachineWithTheirProcess()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint, so
            // the test never depends on a fixed port.
            var server = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            server.Start();
            try
            {
                var port = ((IPEndPoint)server.LocalEndpoint).Port;
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    var pid = Process.GetCurrentProcess().Id;
                    var rows = ManagedIpHelper.GetExtendedTcpTable(true).ToList();

                    Assert.Contains(rows, r => r.State == TcpState.Listen && r.LocalEndPoint.Port == port && r.ProcessId == pid);
                    // The client's row is matched on both ends: its remote end is the listener's
                    // port, and its local end is the client's own ephemeral endpoint.
                    Assert.Contains(rows, r => r.State == TcpState.Established && r.RemoteEndPoint.Equals(new IPEndPoint(IPAddress.Loopback, port))
                        && r.LocalEndPoint.Equals(client.Client.LocalEndPoint) && r.ProcessId == pid);
                }
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
