namespace Proxy
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// P/Invoke of the IP Helper API (iphlpapi.dll).
    /// </summary>
    public static class IpHelper
    {
        /// <summary>
        /// Gets the table of TCP endpoints.
        /// </summary>
        /// <param name="table">The buffer for the table, or <see cref="IntPtr.Zero"/> to ask for its size.</param>
        /// <param name="length">The buffer size; on return, the size needed.</param>
        /// <param name="sort">if set to <c>true</c> the rows are sorted.</param>
        /// <param name="ipVersion">The address family (2 = AF_INET).</param>
        /// <param name="tableClass">The table class.</param>
        /// <param name="reserved">Must be 0.</param>
        /// <returns>0 on success, else a Windows error code.</returns>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        public static extern uint GetExtendedTcpTable(IntPtr table, ref int length, bool sort, int ipVersion, TcpTableType tableClass, int reserved);

        /// <summary>
        /// TCP_TABLE_CLASS.
        /// </summary>
        public enum TcpTableType
        {
            BasicListener,
            BasicConnections,
            BasicAll,
            OwnerPidListener,
            OwnerPidConnections,
            OwnerPidAll,
            OwnerModuleListener,
            OwnerModuleConnections,
            OwnerModuleAll,
        }

        /// <summary>
        /// MIB_TCPTABLE_OWNER_PID header: the row count, followed by the rows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TcpTable
        {
            public uint length;

            public TcpRow row;
        }

        /// <summary>
        /// MIB_TCPROW_OWNER_PID: addresses and ports in network byte order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TcpRow
        {
            public uint state;

            public uint localAddr;

            public byte localPort1;

            public byte localPort2;

            public byte localPort3;

            public byte localPort4;

            public uint remoteAddr;

            public byte remotePort1;

            public byte remotePort2;

            public byte remotePort3;

            public byte remotePort4;

            public int owningPid;
        }
    }
}
