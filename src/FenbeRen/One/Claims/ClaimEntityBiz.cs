/*
 * Adds, updates and soft-deletes claim entities, returning Ok with the entity or a BizError. Add
 * and Update first run CheckAsync, which rejects an empty type or value and a type-value pair
 * already held by another live claim. Update and Remove then go through ChangeAsync, which only
 * finds claims not yet deleted.
 */
using FenbeRen.Zero;
using FenbeRen.Zero.DAL;
using Microsoft.EntityFrameworkCore;
using Microsoft.FSharp.Core;

namespace FenbeRen.One.Claims;

public interface IClaimEntityBiz
{
    Task<FSharpResult<ClaimEntity, BizError>> AddAsync(Input_AddClaimEntity input);
    Task<FSharpResult<ClaimEntity, BizError>> RemoveAsync(Input_RemoveClaimEntity input);
    Task<FSharpResult<ClaimEntity, BizError>> UpdateAsync(Input_UpdateClaimEntity input);
}

public class ClaimEntityBiz : IClaimEntityBiz
{
    private readonly AsZeroDbContext _db;

    public ClaimEntityBiz(AsZeroDbContext db)
    {
        _db = db;
    }

    public async Task<FSharpResult<ClaimEntity, BizError>> AddAsync(Input_AddClaimEntity input)
    {
        // Id 0 is passed, so the duplicate check excludes no row unless one has Id 0. Deleted
        // claims never count, so a removed pair can be added again as a new row.
        var invalid = await CheckAsync(0, input.ClaimType, input.ClaimValue);
        if (invalid is not null)
            return FSharpResult<ClaimEntity, BizError>.NewError(invalid);
        var entity = new ClaimEntity { ClaimType = input.ClaimType, ClaimValue = input.ClaimValue };
        _db.ClaimEntities.Add(entity);
        await _db.SaveChangesAsync();
        return FSharpResult<ClaimEntity, BizError>.NewOk(entity);
    }

    /// <summary>
    /// Removing an already deleted claim gives 404.
    /// </summary>
    public Task<FSharpResult<ClaimEntity, BizError>> RemoveAsync(Input_RemoveClaimEntity input) =>
        ChangeAsync(input.Id, c => c.IsDeleted = true);

    public async Task<FSharpResult<ClaimEntity, BizError>> UpdateAsync(Input_UpdateClaimEntity input)
    {
        // The check runs before the lookup, so an unknown id whose values clash gives 400, not
        // 404. Passing its own id lets a claim keep its values: updating id 7 to its own pair
        // finds only row 7, which is excluded.
        var invalid = await CheckAsync(input.Id, input.ClaimType, input.ClaimValue);
        if (invalid is not null)
            return FSharpResult<ClaimEntity, BizError>.NewError(invalid);
        return await ChangeAsync(input.Id, c =>
        {
            c.ClaimType = input.ClaimType;
            c.ClaimValue = input.ClaimValue;
        });
    }

    /// <summary>
    /// Type and value must be given, and no other claim that is not deleted may have both.
    /// </summary>
    private async Task<BizError?> CheckAsync(int id, string claimType, string claimValue)
    {
        if (string.IsNullOrEmpty(claimType) || string.IsNullOrEmpty(claimValue))
            return new BizError("400", "ClaimType与ClaimValue不可为空");
        if (await _db.ClaimEntities.AnyAsync(c => c.Id != id && !c.IsDeleted && c.ClaimType == claimType && c.ClaimValue == claimValue))
            return new BizError("400", $"已存在相同的Claim({claimType}={claimValue})");
        return null;
    }

    private async Task<FSharpResult<ClaimEntity, BizError>> ChangeAsync(int id, Action<ClaimEntity> change)
    {
        var entity = await _db.ClaimEntities.FirstOrDefaultAsync(c => c.Id == id && !c.IsDeleted);
        if (entity is null)
            return FSharpResult<ClaimEntity, BizError>.NewError(new BizError("404", $"找不到相应的ClaimEntity(id={id})"));
        change(entity);
        await _db.SaveChangesAsync();
        return FSharpResult<ClaimEntity, BizError>.NewOk(entity);
    }
}
