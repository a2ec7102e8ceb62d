/*
 * Holds one search request: the query, its type, the sites to search, the starting result index
 * and the explorer that shows the results. ToString renders a one-line summary for logs.
 */
using VD.Core.Video.Search;
using System.Collections.Generic;
using System.Text;
using NLog;

namespace TelmeLin.UI
{
    class SearchParameters
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        public SearchType Type { get; set; }
        public string Keywords { get; set; }
        public IList<string> Sites { get; set; }
        public int SearchStartIndex { get; set; }
        public VideoItemsExplorer ResultBrowser { get; set; }

        public override string ToString()
        {
			logger.Trace("SearchParameters.ToString");
            // Sites must be set before calling, since the loop enumerates it. For example,
            // Keywords "cats" with sites a and b gives "SearchParameters: Keywords=cats Type=…
            // Sites=a;b;".
            StringBuilder str = new StringBuilder();
            str.Append("SearchParameters: ");
            str.AppendFormat("Keywords={0} ", Keywords);
            str.AppendFormat("Type={0} ", System.Enum.GetName(typeof(SearchType), Type));
            str.Append("Sites=");
            foreach (var s in Sites) str.AppendFormat("{0};", s);
            return str.ToString();
        }
    }
}
