/*
 * Exposes admin endpoints to page, read and create function resources and to change which claims
 * grant each one, all guarded by the SysAdmin-or-RootAdmin policy. Reads go straight to the
 * repository and writes go through the business service. Results and errors are wrapped in Resp or
 * PagedResp before returning.
 */
using Itminus.FSharpExtensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using FenbeRen.One.FuncResources;
using FenbeRen.One.WebApi.Auth;
using FenbeRen.Zero.Core;
using FenbeRen.Zero.Core.Repo;
using FenbeRen.Zero.Shared;

namespace FenbeRen.One.WebApi.Controllers;
#pragma warning disable CS1591

[Area("sys-admin")]
[Route("api/[area]/[controller]/[action]")]
[ApiController]
[Authorize(Policy = AuthDefines.Policy_IsSysAdminOrRootAdmin)]
public class FuncResourcesController : ControllerBase
{
    private readonly IFuncResourceRepo _resourceRepo;
    private readonly IFuncResourceBiz _funcResourceBiz;

    public FuncResourcesController(IFuncResourceRepo resourceSvc, IFuncResourceBiz funcResourceBiz)
    {
        _resourceRepo = resourceSvc;
        this._funcResourceBiz = funcResourceBiz;
    }

    [HttpGet]
    public async Task<PagedResp<FuncResource>> Pages(int current, int pageSize, string? uniqueName, int? parentId)
    {
        // Only zero is defaulted; an omitted query value binds to 0, so a bare request gets page 1
        // with 10 items.
        if (current == 0)
        {
            current = 1;
        }

        if (pageSize == 0)
        {
            pageSize = 10;
        }
        
        // The delegate narrows the base query: a substring match on UniqueName when given, a
        // ParentId filter unless it is null or 0, then ordering by Id so the page contents stay
        // stable between requests.
        var p = await this._resourceRepo.PaginateAsync(current, pageSize, q =>
        {
            IQueryable<FuncResource> _q = q;

            if (!string.IsNullOrEmpty(uniqueName))
            {
                _q = _q.Where(f => f.UniqueName.Contains(uniqueName));
            }

            if (parentId is not null and not 0)
            {
                _q = _q.Where(f => f.ParentId == parentId);
            }

            _q = _q.OrderBy(f => f.Id);
            return _q;
        });
        return p.ToPagedResp();
    }


    [HttpGet]
    public async Task<Resp<FuncResource>> Details(int id)
    {
        var p = await _resourceRepo.LoadResourceAsync(id);
        if (p is null)
        {
            // ErrorInfo converts implicitly to Resp<FuncResource>, so a missing id is reported
            // inside the response body with code 404.
            var err = ErrorInfo.MakeNew("404",$"找不到指定资源（id={id})");
            return err;
        }

        return p.ToSuccessfulResp();
    }


    [HttpPost]
    public async Task<Resp<FuncResource>> Add(Input_AddFuncResource input)
    {
        // A ParentId of 0 is stored as 1, so a resource added without a parent goes under resource
        // 1.
        if (input.ParentId == 0)
        {
            input.ParentId = 1;
        }
        
        var r = await _funcResourceBiz.AddFuncResourceAsync(input);
        return r.ToResp();
    }


    [HttpGet]
    public async Task<IList<FuncResource>> ListAllForClaim(string claimType, string claimValue)
    {
        var p = await _resourceRepo.ListFuncResourcesForClaimAsync(claimType, claimValue);
        return p;
    }
    
    /// <summary>
    /// Replaces the resource's whole claim set; the id comes from the query string and the new list
    /// from the body.
    /// </summary>
    [HttpPost]
    public async Task<Resp<FuncResource>> UpdatePermissionClaims([FromQuery] int id, [FromBody] IList<ClaimItem> claims)
    {
        var r = await _funcResourceBiz.ReplacePermissionClaimsAsync(new Input_FuncResource_ReplaceClaimPermissions(id, claims));
        // SelectError converts only the error case to ErrorInfo; on success the updated resource
        // passes through.
        return r.SelectError(e => e.ToErrorInfo());
    }
    
    /// <summary>
    /// Adds one claim, unlike UpdatePermissionClaims, which swaps the full list.
    /// </summary>
    [HttpPost]
    public async Task<Resp<FuncResource>> AllowPermissionClaim([FromBody] Input_FuncResource_ClaimPermission input)
    {
        var r = await _funcResourceBiz.AllowPermissionClaimAsync(input);
        return r.SelectError(e => e.ToErrorInfo());
    }

    [HttpPost]
    public async Task<Resp<FuncResource>> RemovePermissionClaim([FromBody] Input_FuncResource_ClaimPermission input)
    {
        var r = await _funcResourceBiz.RemovePermissionClaimAsync(input);
        return r.SelectError(e => e.ToErrorInfo());
    }
}
