/*
 * Serves admin HTTP endpoints for listing, viewing, enabling, disabling and creating API keys, and
 * for adding or removing their claims. Each action needs an authenticated caller who also passes
 * the sys-admin-or-root-admin policy. Reads go straight to the repository, while changes go
 * through the business service, whose result is mapped into a response envelope. Every endpoint
 * except Create passes returned keys through HideToken, so tokens are masked before serialisation.
 * A zero id is rejected as a field error before any call is made.
 */
using FenbeRen.One.ApiKeys;
using FenbeRen.One.WebApi.Auth;
using FenbeRen.Zero.Shared;
using FenbeRen.Zero;
using FenbeRen.Zero.Core;
using Itminus.FSharpExtensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace FenbeRen.One.WebApi.Controllers;

[ApiController]
[Area("sys-admin")]
[Authorize]
[Route("api/[area]/[controller]/[action]")]
public class ApiKeyController : ControllerBase
{
    public ApiKeyController(IApiKeyRepo apikeyRepo,IApiKeyBiz apikeyBiz, IAuthorizationService authZService, ILogger<ApiKeyController> logger)
    {
        _apikeyRepo = apikeyRepo;
        _apikeyBiz = apikeyBiz;
        _authZService = authZService;
        _logger = logger;
    }

    private readonly IApiKeyRepo _apikeyRepo;
    private readonly IApiKeyBiz _apikeyBiz;
    private readonly IAuthorizationService _authZService;
    private readonly ILogger<ApiKeyController> _logger;

    [HttpGet]
    [Authorize(AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<PagedResp<ApiKey>> Pages(int current, int pageSize, int? id)
    {
        // A missing query value binds to 0 and counts as unset, so current falls back to page 1
        // and pageSize to 100; negative values pass through unchanged.
        current = current == 0 ? 1 : current;
        pageSize = pageSize == 0 ? 100 : pageSize;
        var p = await _apikeyRepo.PaginateAsync(current, pageSize, q =>
        {
            // Keys whose Id is 5 or less are never listed, whatever the other filters are.
            var qq = q.Where(user => user.Id > 5);

            // An id of null or 0 means no id filter; any other value narrows the page to at most
            // one key.
            if (id is not null && id != 0)
            {
                qq = qq.Where(u => u.Id == id);
            }

            // Ordering by Id keeps page boundaries stable between requests.
            qq = qq.OrderBy(u => u.Id);
            return qq;
        });
        var c = p.ToPagedResp();
        // If Data is null it stays null; otherwise each key is masked and the list is replaced
        // with the masked results.
        c.Data = c.Data?.Select(HideToken).ToList();
        return c;
    }

    /// <summary>
    /// Overwrites Token on the instance it is given and returns that same instance, so it works
    /// both as a plain call and inside Select.
    /// </summary>
    [NonAction]
    private ApiKey HideToken(ApiKey apikey)
    {
        apikey.Token = "****";
        return apikey;
    }

    [HttpGet]
    [Authorize(AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<Resp<ApiKey>> Details(int id)
    {
        if (id == 0) return ErrorInfo.MakeFieldError(nameof(id), "不可为空");
        var apikey = await _apikeyRepo.FindAsync(id);
        if (apikey is null)
        {
            // A missing key is reported as an error with code "404" inside the envelope, not as an
            // HTTP status set here.
            return ErrorInfo.MakeNew("404", $"找不到指定条件的{nameof(ApiKey)}(id={id})");
        }
        HideToken(apikey);
        return apikey.ToSuccessfulResp();
    }

    [HttpPost]
    [Authorize(AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<Resp<ApiKey>> Enable(int id)
    {
        if (id == 0) return ErrorInfo.MakeFieldError(nameof(id), "不可为空");
        var y = await _apikeyBiz.EnableAsync(id);
        // Select applies HideToken only on success; an error from the service reaches ToResp
        // unchanged.
        return y.Select(HideToken).ToResp();
    }

    [HttpPost]
    [Authorize(AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<Resp<ApiKey>> Disable(int id)
    {
        if (id == 0) return ErrorInfo.MakeFieldError(nameof(id), "不可为空");
        var y = await _apikeyBiz.DisableAsync(id);
        return y.Select(HideToken).ToResp();
    }

    [HttpPost]
    [Authorize(AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<Resp<ApiKey>> Create([FromBody]Input_ApiKey_Create input)
    {
        var y = await _apikeyBiz.CreateAsync(input);
        return y.ToResp();
    }

    [HttpPost]
    [Authorize(AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<Resp<ApiKey>> AddClaim([FromBody]Input_ApiKey_ChangeClaim input)
    {
        // Both ids must be non-zero; the first zero found is reported and the service is not
        // called.
        if (input.ApiKeyId == 0) return ErrorInfo.MakeFieldError(nameof(input.ApiKeyId), "不可为空");
        if (input.ClaimEntityId == 0) return ErrorInfo.MakeFieldError(nameof(input.ClaimEntityId), "不可为空");
        var y = await _apikeyBiz.AddClaimAsync(input);
        return y.Select(HideToken).ToResp();
    }

    [HttpPost]
    [Authorize(AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<Resp<ApiKey>> RemoveClaim([FromBody]Input_ApiKey_ChangeClaim input)
    {
        if (input.ApiKeyId == 0) return ErrorInfo.MakeFieldError(nameof(input.ApiKeyId), "不可为空");
        if (input.ClaimEntityId == 0) return ErrorInfo.MakeFieldError(nameof(input.ClaimEntityId), "不可为空");
        var y = await _apikeyBiz.RemoveClaimAsync(input);
        return y.Select(HideToken).ToResp();
    }
}
