/*
 * Adds and removes the mappings that make a claim a child of a role. Add checks, in this order,
 * that the role is a live role-type claim, that the child is live, and that the pair is not mapped
 * yet; each failure returns a BizError.
 */
using System.Security.Claims;
using FenbeRen.Zero;
using FenbeRen.Zero.DAL;
using Microsoft.EntityFrameworkCore;
using Microsoft.FSharp.Core;

namespace FenbeRen.One.Roles;

public interface IRoleClaimMappingBiz
{
    Task<FSharpResult<RoleClaimMapping, BizError>> AddRoleClaimAsync(Input_RoleChild input);
    Task<FSharpResult<RoleClaimMapping, BizError>> RemoveRoleClaimAsync(Input_RoleChild input);
}

public class RoleClaimMappingBiz : IRoleClaimMappingBiz
{
    private readonly AsZeroDbContext _db;

    public RoleClaimMappingBiz(AsZeroDbContext db)
    {
        _db = db;
    }

    public async Task<FSharpResult<RoleClaimMapping, BizError>> AddRoleClaimAsync(Input_RoleChild input)
    {
        if (!await _db.ClaimEntities.AnyAsync(c => c.Id == input.RoleId && c.ClaimType == ClaimTypes.Role && !c.IsDeleted))
            return FSharpResult<RoleClaimMapping, BizError>.NewError(new BizError("404", $"找不到角色(id={input.RoleId})"));
        if (!await _db.ClaimEntities.AnyAsync(c => c.Id == input.ClaimEntityId && !c.IsDeleted))
            return FSharpResult<RoleClaimMapping, BizError>.NewError(new BizError("404", $"找不到相应的ClaimEntity(id={input.ClaimEntityId})"));
        // Mapping the same pair a second time gives 400 instead of a duplicate row. The child may
        // itself be a role claim; nothing here prevents that.
        if (await FindAsync(input) is not null)
            return FSharpResult<RoleClaimMapping, BizError>.NewError(new BizError("400", "角色已包含该Claim"));
        var mapping = new RoleClaimMapping { RoleId = input.RoleId, ClaimEntityId = input.ClaimEntityId };
        _db.RoleClaimMappings.Add(mapping);
        await _db.SaveChangesAsync();
        return FSharpResult<RoleClaimMapping, BizError>.NewOk(mapping);
    }

    public async Task<FSharpResult<RoleClaimMapping, BizError>> RemoveRoleClaimAsync(Input_RoleChild input)
    {
        // Removal looks only at the mapping row and not at whether the role or child is deleted,
        // so a mapping to a deleted claim can still be removed.
        var mapping = await FindAsync(input);
        if (mapping is null)
            return FSharpResult<RoleClaimMapping, BizError>.NewError(new BizError("404", "角色不包含该Claim"));
        _db.RoleClaimMappings.Remove(mapping);
        await _db.SaveChangesAsync();
        return FSharpResult<RoleClaimMapping, BizError>.NewOk(mapping);
    }

    private Task<RoleClaimMapping?> FindAsync(Input_RoleChild input) =>
        _db.RoleClaimMappings.FirstOrDefaultAsync(m => m.RoleId == input.RoleId && m.ClaimEntityId == input.ClaimEntityId);
}
