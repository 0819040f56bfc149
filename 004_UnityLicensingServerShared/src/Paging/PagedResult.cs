/*
 * Wraps one page of items with its page index; Total and PageSize are set after construction, and
 * Empty is one shared instance with no items.
 */
using System;
using System.Collections.Generic;

namespace Unity.Licensing.Server.Shared.Paging
{
    public class PagedResult<T>
    {
        public static readonly PagedResult<T> Empty = new PagedResult<T>(0, Array.Empty<T>());

        public PagedResult(int pageIndex, IEnumerable<T> items)
        {
            PageIndex = pageIndex;
            Items = items;
        }

        public int Total { get; set; }
        public int PageSize { get; set; }
        public int PageIndex { get; }
        public IEnumerable<T> Items { get; }
        /// <summary>
        /// With PageSize 10 and Total 25, page 1 gives 20 &lt; 25, so true; page 2 gives 30, so
        /// false.
        /// </summary>
        public bool HasMore => (PageIndex + 1) * PageSize < Total;
    }
}
