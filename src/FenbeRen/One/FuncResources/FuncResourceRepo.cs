/*
 * Read-only, untracked lookups of function resources: a caller-filtered page, loads by id or by
 * unique name, and the resources that a set of claims unlocks.
 */
using FenbeRen.Zero.Core.Repo;
using FenbeRen.Zero.DAL;
using FenbeRen.Zero.Shared;
using Microsoft.EntityFrameworkCore;

namespace FenbeRen.One.FuncResources;

public interface IFuncResourceRepo
{
    Task<PagedList<FuncResource>> PaginateAsync(int current, int pageSize, Func<IQueryable<FuncResource>, IQueryable<FuncResource>> filter);
    Task<FuncResource?> LoadResourceAsync(int id);
    Task<FuncResource?> LoadResourceByUniqueNameAsync(string uniqueName);

    /// <summary>
    /// The resources that allow any one of the claims.
    /// </summary>
    Task<IList<FuncResource>> ListFuncResourcesForClaimAsync(IList<ClaimItem> claims);
    Task<IList<FuncResource>> ListFuncResourcesForClaimAsync(string claimType, string claimValue);
}

public class FuncResourceRepo : IFuncResourceRepo
{
    private readonly AsZeroDbContext _db;

    public FuncResourceRepo(AsZeroDbContext db)
    {
        _db = db;
    }

    public Task<PagedList<FuncResource>> PaginateAsync(int current, int pageSize, Func<IQueryable<FuncResource>, IQueryable<FuncResource>> filter) =>
        _db.FuncResources.AsNoTracking().PaginateAsync(current, pageSize, filter);

    public Task<FuncResource?> LoadResourceAsync(int id) =>
        _db.FuncResources.AsNoTracking().FirstOrDefaultAsync(f => f.Id == id);

    public Task<FuncResource?> LoadResourceByUniqueNameAsync(string uniqueName) =>
        _db.FuncResources.AsNoTracking().FirstOrDefaultAsync(f => f.UniqueName == uniqueName);

    public async Task<IList<FuncResource>> ListFuncResourcesForClaimAsync(IList<ClaimItem> claims)
    {
        // Every resource is loaded in Id order and matched in memory. A resource qualifies when
        // any of its allowed claims equals some input claim in both type and value: input [(role,
        // PE)] picks a resource allowing (role, PE) but not one allowing only (role, ME). An empty
        // input list gives an empty result.
        var resources = await _db.FuncResources.AsNoTracking().OrderBy(f => f.Id).ToListAsync();
        return resources
            .Where(f => f.AllowedClaims.Any(a => claims.Any(c => c.ClaimType == a.Type && c.ClaimValue == a.Value)))
            .ToList();
    }

    /// <summary>
    /// Wraps the single pair in a list for the overload above.
    /// </summary>
    public Task<IList<FuncResource>> ListFuncResourcesForClaimAsync(string claimType, string claimValue) =>
        ListFuncResourcesForClaimAsync(new List<ClaimItem> { new() { ClaimType = claimType, ClaimValue = claimValue } });
}
