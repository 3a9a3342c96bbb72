/*
 * Adds function resources and edits the allowed claims that grant them. Adding checks the name and
 * the parent and returns ErrorInfo. The three claim edits go through ChangeAsync, which loads the
 * resource tracked, lets a delegate change its AllowedClaims list and saves, and returns a 404
 * BizError for an unknown id.
 */
using FenbeRen.Zero;
using FenbeRen.Zero.DAL;
using FenbeRen.Zero.Shared;
using Microsoft.EntityFrameworkCore;
using Microsoft.FSharp.Core;

namespace FenbeRen.One.FuncResources;

public interface IFuncResourceBiz
{
    Task<FSharpResult<FuncResource, ErrorInfo>> AddFuncResourceAsync(Input_AddFuncResource input);
    Task<FSharpResult<FuncResource, BizError>> ReplacePermissionClaimsAsync(Input_FuncResource_ReplaceClaimPermissions input);
    Task<FSharpResult<FuncResource, BizError>> AllowPermissionClaimAsync(Input_FuncResource_ClaimPermission input);
    Task<FSharpResult<FuncResource, BizError>> RemovePermissionClaimAsync(Input_FuncResource_ClaimPermission input);
}

public class FuncResourceBiz : IFuncResourceBiz
{
    private readonly AsZeroDbContext _db;

    public FuncResourceBiz(AsZeroDbContext db)
    {
        _db = db;
    }

    public async Task<FSharpResult<FuncResource, ErrorInfo>> AddFuncResourceAsync(Input_AddFuncResource input)
    {
        // The checks run in order: empty name, then a name already taken, then a missing parent.
        // ParentId is a plain int, so every resource created here gets a non-null ParentId that
        // pointed at an existing resource.
        if (string.IsNullOrEmpty(input.UniqueName))
            return FSharpResult<FuncResource, ErrorInfo>.NewError(ErrorInfo.MakeFieldError(nameof(input.UniqueName), "不可为空"));
        if (await _db.FuncResources.AnyAsync(f => f.UniqueName == input.UniqueName))
            return FSharpResult<FuncResource, ErrorInfo>.NewError(ErrorInfo.MakeNew("400", $"已存在功能资源({input.UniqueName})"));
        if (!await _db.FuncResources.AnyAsync(f => f.Id == input.ParentId))
            return FSharpResult<FuncResource, ErrorInfo>.NewError(ErrorInfo.MakeNew("404", $"找不到指定资源（id={input.ParentId})"));
        var resource = new FuncResource { UniqueName = input.UniqueName, ParentId = input.ParentId };
        _db.FuncResources.Add(resource);
        await _db.SaveChangesAsync();
        return FSharpResult<FuncResource, ErrorInfo>.NewOk(resource);
    }

    public Task<FSharpResult<FuncResource, BizError>> ReplacePermissionClaimsAsync(Input_FuncResource_ReplaceClaimPermissions input) =>
        ChangeAsync(input.Id, allowed =>
        {
            // The list is replaced exactly as given: an empty Claims list removes every allowed
            // claim, and duplicates in the input are kept.
            allowed.Clear();
            foreach (var c in input.Claims) allowed.Add(new AllowedClaim { Type = c.ClaimType, Value = c.ClaimValue });
        });

    public Task<FSharpResult<FuncResource, BizError>> AllowPermissionClaimAsync(Input_FuncResource_ClaimPermission input) =>
        ChangeAsync(input.FuncResourceId, allowed =>
        {
            // A pair that is already allowed is not added again; the call still returns Ok.
            if (!allowed.Any(a => a.Type == input.ClaimType && a.Value == input.ClaimValue))
                allowed.Add(new AllowedClaim { Type = input.ClaimType, Value = input.ClaimValue });
        });

    public Task<FSharpResult<FuncResource, BizError>> RemovePermissionClaimAsync(Input_FuncResource_ClaimPermission input) =>
        ChangeAsync(input.FuncResourceId, allowed =>
        {
            // ToList copies the matches first, because removing from the list while Where
            // enumerates it would throw. Every copy of the pair is removed, and finding none still
            // returns Ok.
            foreach (var a in allowed.Where(a => a.Type == input.ClaimType && a.Value == input.ClaimValue).ToList()) allowed.Remove(a);
        });

    private async Task<FSharpResult<FuncResource, BizError>> ChangeAsync(int id, Action<IList<AllowedClaim>> change)
    {
        var resource = await _db.FuncResources.FirstOrDefaultAsync(f => f.Id == id);
        if (resource is null)
            return FSharpResult<FuncResource, BizError>.NewError(new BizError("404", $"找不到指定资源（id={id})"));
        change(resource.AllowedClaims);
        await _db.SaveChangesAsync();
        return FSharpResult<FuncResource, BizError>.NewOk(resource);
    }
}
