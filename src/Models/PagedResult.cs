/*
 * One page of T items with its page number, page size and total item count.
 */
using System.Collections.Generic;

namespace obviLor.Models
{
    public class PagedResult<T>
    {
        public int TotalNumItems { get; set; }
        public int PageNum { get; set; }
        public int PageSize { get; set; }
        public IEnumerable<T> Data { get; set; }
    }
}
