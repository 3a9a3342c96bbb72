using System.Security.Claims;
using FenbeRen.One.Claims;
using FenbeRen.Zero.Core.Repo;
using FenbeRen.Zero.DAL;
using FenbeRen.Zero.Shared;
using Microsoft.EntityFrameworkCore;

namespace FenbeRen.One.Roles;

public interface IRoleQry
{
    /// <summary>
    /// Role claims that are not deleted, filtered by id and by part of the value when given.
    /// </summary>
    Task<PagedList<ClaimEntity>> PageAsync(int current, int pageSize, int? id, string? claimValue);

    /// <summary>
    /// The claims, not deleted, that the role brings.
    /// </summary>
    Task<IList<ClaimEntity>> ListChildrenAsync(int roleId);
}

public class RoleQry : IRoleQry
{
    private readonly AsZeroDbContext _db;

    public RoleQry(AsZeroDbContext db)
    {
        _db = db;
    }

    public Task<PagedList<ClaimEntity>> PageAsync(int current, int pageSize, int? id, string? claimValue) =>
        _db.ClaimEntities.AsNoTracking().PaginateAsync(current, pageSize, q =>
        {
            q = q.Where(c => c.ClaimType == ClaimTypes.Role && !c.IsDeleted);
            if (id is not null) q = q.Where(c => c.Id == id);
            if (!string.IsNullOrEmpty(claimValue)) q = q.Where(c => c.ClaimValue.Contains(claimValue));
            return q.OrderBy(c => c.Id);
        });

    public async Task<IList<ClaimEntity>> ListChildrenAsync(int roleId) =>
        await (from m in _db.RoleClaimMappings
               join c in _db.ClaimEntities on m.ClaimEntityId equals c.Id
               where m.RoleId == roleId && !c.IsDeleted
               orderby c.Id
               select c).AsNoTracking().ToListAsync();
}
