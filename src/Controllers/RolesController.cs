/*
 * Serves admin endpoints to page role claims, list a role's child claims and add or remove a child
 * claim. Each action carries the SysAdmin-or-RootAdmin policy itself, since the class has none.
 * After a successful change, add and remove return the role's refreshed child list; otherwise they
 * return the business error converted to ErrorInfo.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using FenbeRen.One.Claims;
using FenbeRen.One.Roles;
using FenbeRen.One.WebApi.Auth;
using FenbeRen.Zero.Core;
using FenbeRen.Zero.Shared;

namespace FenbeRen.One.WebApi.Controllers;
#pragma warning disable CS1591
#pragma warning disable CA1822

[Area("sys-admin")]
[Route("api/[area]/[controller]/[action]")]
[ApiController]
public class RolesController : ControllerBase
{
    private readonly IRoleQry _roleQry;
    private readonly IRoleClaimMappingBiz _biz;

    public RolesController(IRoleQry roleQry, IRoleClaimMappingBiz biz)
    {
        _roleQry = roleQry;
        _biz = biz;
    }

    [HttpGet]
    [Authorize(Policy = AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<PagedResp<ClaimEntity>> Pages(int current, int pageSize, int? id, string? claimValue)
    {
        // Any page below 1 becomes 1, while only a page size of exactly 0 becomes 10.
        if (current < 1)
        {
            current = 1;
        }

        if (pageSize == 0)
        {
            pageSize = 10;
        }

        var r = await _roleQry.PageAsync(current, pageSize, id, claimValue);
        return r.ToPagedResp();
    }

    [HttpGet]
    [Authorize(Policy = AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<Resp<IList<ClaimEntity>>> Children(int id)
    {
        var r = await _roleQry.ListChildrenAsync(id);
        return r.ToSuccessfulResp();
    }

    /// <summary>
    /// Both attributes apply, so the caller must be authenticated and must also pass the policy.
    /// </summary>
    [HttpPost]
    [Authorize]
    [Authorize(Policy = AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<Resp<IList<ClaimEntity>>> AddChild([FromBody] Input_RoleChild input)
    {
        var r = await _biz.AddRoleClaimAsync(input);
        if (r.IsError)
        {
            return r.ErrorValue.ToErrorInfo();
        }

        // The children are read for the role id that the business result names.
        var children = await _roleQry.ListChildrenAsync(r.ResultValue.RoleId);
        return children.ToSuccessfulResp();
    }

    [HttpPost]
    [Authorize]
    [Authorize(Policy = AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<Resp<IList<ClaimEntity>>> RemoveChild([FromBody] Input_RoleChild input)
    {
        var r = await _biz.RemoveRoleClaimAsync(input);
        if (r.IsError)
        {
            return r.ErrorValue.ToErrorInfo();
        }

        // Here the role id comes from the input, because only the error side of the removal result
        // is used.
        var children = await _roleQry.ListChildrenAsync(input.RoleId);
        return children.ToSuccessfulResp();
    }
}
