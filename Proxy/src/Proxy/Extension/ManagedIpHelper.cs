/*
 * Reads the system's IPv4 TCP connection table, including owning process ids, through IpHelper and
 * copies each native row into a managed TcpRow, returning them wrapped in a TcpTable. The native
 * call runs twice: once to learn the buffer size and once to fill an unmanaged buffer, which is
 * always freed.
 */
namespace Proxy.Extension
{
    using System;
    using System.Collections.Generic;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;

    using Proxy;

    public static class ManagedIpHelper
    {
        /// <summary>
        /// Gets the extended TCP table.
        /// </summary>
        /// <param name="sorted">if set to <c>true</c> [sorted].</param>
        /// <returns>
        /// collection of <see cref="TcpRow"/>
        /// </returns>
        public static TcpTable GetExtendedTcpTable(bool sorted)
        {
            var tcpRows = new List<TcpRow>();

            IntPtr tcpTable = IntPtr.Zero;
            int tcpTableLength = 0;

            // The first call has no buffer, and a non-zero result is taken to mean tcpTableLength
            // now holds the size to allocate. A zero result here skips all of it and returns an
            // empty table.
            if (IpHelper.GetExtendedTcpTable(tcpTable, ref tcpTableLength, sorted, (int)AddressFamily.InterNetwork, IpHelper.TcpTableType.OwnerPidAll, 0) != 0)
            {
                try
                {
                    tcpTable = Marshal.AllocHGlobal(tcpTableLength);
                    if (IpHelper.GetExtendedTcpTable(tcpTable, ref tcpTableLength, sorted, (int)AddressFamily.InterNetwork, IpHelper.TcpTableType.OwnerPidAll, 0) == 0)
                    {
                        var table = (IpHelper.TcpTable)Marshal.PtrToStructure(tcpTable, typeof(IpHelper.TcpTable));

                        // Rows start right after the leading count field, so the pointer skips
                        // that field's size, then advances by one native row size per entry.
                        IntPtr rowPtr = (IntPtr)((long)tcpTable + Marshal.SizeOf(table.length));
                        for (int i = 0; i < table.length; ++i)
                        {
                            tcpRows.Add(new TcpRow((IpHelper.TcpRow)Marshal.PtrToStructure(rowPtr, typeof(IpHelper.TcpRow))));
                            rowPtr = (IntPtr)((long)rowPtr + Marshal.SizeOf(typeof(IpHelper.TcpRow)));
                        }
                    }
                }
                finally
                {
                    if (tcpTable != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(tcpTable);
                    }
                }
            }

            return new TcpTable(tcpRows);
        }
    }
}
