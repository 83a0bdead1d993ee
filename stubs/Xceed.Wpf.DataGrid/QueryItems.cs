// Stand-in for the commercial WPF data grid (assembly Xceed.Wpf.DataGrid.v7.0): the arguments of
// a virtualizing source's requests for its item count and for a range of items. Only what the
// program uses is here.
using System;

namespace Xceed.Wpf.DataGrid
{
    public class QueryItemCountEventArgs : EventArgs
    {
        /// <summary>
        /// The number of items, set by the handler.
        /// </summary>
        public int Count { get; set; }
    }

    public class QueryItemsEventArgs : EventArgs
    {
        public QueryItemsEventArgs(AsyncQueryInfo asyncQueryInfo)
        {
            AsyncQueryInfo = asyncQueryInfo;
        }

        public AsyncQueryInfo AsyncQueryInfo { get; }
    }

    /// <summary>
    /// A request for RequestedItemCount items from StartIndex. EndQuery hands the items to the
    /// requester.
    /// </summary>
    public class AsyncQueryInfo
    {
        private readonly Action<object[]> endQuery;

        public AsyncQueryInfo(int startIndex, int requestedItemCount, Action<object[]> endQuery)
        {
            StartIndex = startIndex;
            RequestedItemCount = requestedItemCount;
            this.endQuery = endQuery;
        }

        public int StartIndex { get; }

        public int RequestedItemCount { get; }

        public void EndQuery(object[] items)
        {
            endQuery(items);
        }
    }
}
