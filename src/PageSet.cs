/*
 * Holds one page of results together with its page size, position and total counts.
 */
using System.Collections.Generic;

namespace CysaRio.Helpers.Data;

public class PageSet<T>
{
    public List<T> List { get; set; }

    public int PageSize { get; set; }

    public int Page { get; set; }

    public int PageCount { get; set; }

    public int RecordCount { get; set; }
}
