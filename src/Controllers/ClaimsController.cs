/*
 * Serves admin endpoints for reading and maintaining claim entities. All, Pages and Details query
 * the repository directly, while Add, Remove and Update delegate to the business service. Every
 * action requires the sys-admin-or-root-admin policy. Service failures are converted to ErrorInfo,
 * so each change returns a Resp<ClaimEntity>.
 */
using System.Security.Claims;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using Itminus.FSharpExtensions;
using FenbeRen.One.Claims;
using FenbeRen.One.WebApi.Auth;
using FenbeRen.Zero;
using FenbeRen.Zero.Core;
using FenbeRen.Zero.Shared;

namespace FenbeRen.One.WebApi.Controllers;


[Area("sys-admin")]
[Route("api/[area]/[controller]/[action]")]
[ApiController]
public class ClaimsController : ControllerBase
{
    private readonly IClaimEntityRepo _claimsRepo;
    private readonly IClaimEntityBiz _claimsBiz;
    public ClaimsController(IClaimEntityRepo claimsRepo, IClaimEntityBiz biz)
    {
        _claimsRepo = claimsRepo;
        _claimsBiz = biz;
    }

    [HttpGet]
    [Authorize(AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<IList<Claim>> All()
    {
        var y = await _claimsRepo.ListAllClaimsAsync();
        return y;
    }

    [HttpGet]
    [Authorize(AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<PagedResp<ClaimEntity>> Pages(int current, int pageSize, bool nonRole, string claimType, string claimValue)
    {
        // Unlike the API key listing, current and pageSize are passed on as given, so zeros are
        // not replaced by defaults.
        var p = await _claimsRepo.PaginateAsync(current, pageSize, q =>
        {
            // Soft-deleted entities are always excluded. nonRole also drops entries of the
            // standard role claim type, and claimType and claimValue act as substring filters only
            // when non-empty, so all active filters combine with AND.
            var qq = q.Where(c => !c.IsDeleted);
            if (nonRole) qq = qq.Where(c => c.ClaimType != ClaimTypes.Role);
            if (!string.IsNullOrEmpty(claimType)) qq = qq.Where(c => c.ClaimType.Contains(claimType));
            if (!string.IsNullOrEmpty(claimValue)) qq = qq.Where(c => c.ClaimValue.Contains(claimValue));
            qq = qq.OrderBy(c => c.Id);
            return qq;
        });
        return p.ToPagedResp();
    }

    [HttpGet]
    [Authorize(AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<Resp<ClaimEntity>> Details(int id)
    {
        var y = await _claimsRepo.FindAsync(id);
        if (y is null)
        {
            // A missing entity yields code "404" inside the envelope rather than an HTTP status.
            return ErrorInfo.MakeNew("404", $"找不到相应的ClaimEntity(id={id})");
        }
        return y.ToSuccessfulResp();
    }

    /// <summary>
    /// Both attributes apply, so a request must be authenticated and must also pass the admin
    /// policy.
    /// </summary>
    [HttpPost]
    [Authorize]
    [Authorize(AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<Resp<ClaimEntity>> Add([FromBody] Input_AddClaimEntity input)
    {
        var y = await _claimsBiz.AddAsync(input);
        // SelectError maps only the error branch to ErrorInfo; a successful entity passes through
        // unchanged into the response.
        return y.SelectError(e => e.ToErrorInfo());
    }

    [HttpPost]
    [Authorize]
    [Authorize(AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<Resp<ClaimEntity>> Remove([FromBody] Input_RemoveClaimEntity input)
    {
        var y = await _claimsBiz.RemoveAsync(input);
        return y.SelectError(e => e.ToErrorInfo());
    }

    [HttpPost]
    [Authorize(AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<Resp<ClaimEntity>> Update([FromBody] Input_UpdateClaimEntity input)
    {
        var y = await _claimsBiz.UpdateAsync(input);
        return y.SelectError(e => e.ToErrorInfo());
    }
}
