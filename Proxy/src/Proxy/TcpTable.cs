namespace Proxy
{
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// The TCP connections of this machine.
    /// </summary>
    public class TcpTable : IEnumerable<TcpRow>
    {
        /// <summary>
        /// The rows.
        /// </summary>
        private IEnumerable<TcpRow> tcpRows;

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpTable"/> class.
        /// </summary>
        /// <param name="tcpRows">The rows.</param>
        public TcpTable(IEnumerable<TcpRow> tcpRows)
        {
            this.tcpRows = tcpRows;
        }

        /// <inheritdoc />
        public IEnumerator<TcpRow> GetEnumerator()
        {
            return this.tcpRows.GetEnumerator();
        }

        /// <inheritdoc />
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
