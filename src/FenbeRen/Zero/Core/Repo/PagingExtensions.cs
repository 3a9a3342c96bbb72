using FenbeRen.Zero.Shared;
using Microsoft.EntityFrameworkCore;

namespace FenbeRen.Zero.Core.Repo;

public static class PagingExtensions
{
    /// <summary>
    /// Applies the caller's filter and order, then reads one page. A page number below 1 reads
    /// the first page, and a page size below 1 reads 10 rows.
    /// </summary>
    public static async Task<PagedList<T>> PaginateAsync<T>(this IQueryable<T> source, int current, int pageSize, Func<IQueryable<T>, IQueryable<T>> filter)
    {
        current = Math.Max(current, 1);
        pageSize = pageSize < 1 ? 10 : pageSize;
        var query = filter(source);
        var total = await query.CountAsync();
        var items = await query.Skip((current - 1) * pageSize).Take(pageSize).ToListAsync();
        return new PagedList<T>(items, total, current, pageSize);
    }
}
