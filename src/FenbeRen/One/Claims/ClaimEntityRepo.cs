/*
 * Read-only, untracked queries over claim entities: the live claims as
 * System.Security.Claims.Claim objects, a caller-filtered page, and a lookup by id.
 */
using System.Security.Claims;
using FenbeRen.Zero.Core.Repo;
using FenbeRen.Zero.DAL;
using FenbeRen.Zero.Shared;
using Microsoft.EntityFrameworkCore;

namespace FenbeRen.One.Claims;

public interface IClaimEntityRepo
{
    /// <summary>
    /// Every claim that is not deleted.
    /// </summary>
    Task<IList<Claim>> ListAllClaimsAsync();
    Task<PagedList<ClaimEntity>> PaginateAsync(int current, int pageSize, Func<IQueryable<ClaimEntity>, IQueryable<ClaimEntity>> filter);
    Task<ClaimEntity?> FindAsync(int id);
}

public class ClaimEntityRepo : IClaimEntityRepo
{
    private readonly AsZeroDbContext _db;

    public ClaimEntityRepo(AsZeroDbContext db)
    {
        _db = db;
    }

    public async Task<IList<Claim>> ListAllClaimsAsync()
    {
        // The rows are fetched first and mapped to Claim objects in memory, in Id order; with no
        // live claim the list is empty.
        var entities = await _db.ClaimEntities.AsNoTracking().Where(c => !c.IsDeleted).OrderBy(c => c.Id).ToListAsync();
        return entities.Select(c => new Claim(c.ClaimType, c.ClaimValue)).ToList();
    }

    public Task<PagedList<ClaimEntity>> PaginateAsync(int current, int pageSize, Func<IQueryable<ClaimEntity>, IQueryable<ClaimEntity>> filter) =>
        _db.ClaimEntities.AsNoTracking().PaginateAsync(current, pageSize, filter);

    /// <summary>
    /// Unlike ListAllClaimsAsync, this also finds deleted claims.
    /// </summary>
    public Task<ClaimEntity?> FindAsync(int id) => _db.ClaimEntities.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id);
}
