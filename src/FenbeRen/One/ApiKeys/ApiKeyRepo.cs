/*
 * Read-only queries over API keys; results are untracked, so edits to them are not saved by this
 * context.
 */
using FenbeRen.Zero.Core.Repo;
using FenbeRen.Zero.DAL;
using FenbeRen.Zero.Shared;
using Microsoft.EntityFrameworkCore;

namespace FenbeRen.One.ApiKeys;

public interface IApiKeyRepo
{
    Task<PagedList<ApiKey>> PaginateAsync(int current, int pageSize, Func<IQueryable<ApiKey>, IQueryable<ApiKey>> filter);

    /// <summary>
    /// The key with its claims, or null.
    /// </summary>
    Task<ApiKey?> FindAsync(int id);
}

public class ApiKeyRepo : IApiKeyRepo
{
    private readonly AsZeroDbContext _db;

    public ApiKeyRepo(AsZeroDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// filter receives the untracked key query, so a caller can add Where or OrderBy before paging.
    /// </summary>
    public Task<PagedList<ApiKey>> PaginateAsync(int current, int pageSize, Func<IQueryable<ApiKey>, IQueryable<ApiKey>> filter) =>
        _db.ApiKeys.AsNoTracking().PaginateAsync(current, pageSize, filter);

    public Task<ApiKey?> FindAsync(int id) =>
        _db.ApiKeys.AsNoTracking().Include(k => k.Claims).FirstOrDefaultAsync(k => k.Id == id);
}
