/*
 * A resource-based authorization handler that receives a list of owner user ids as the resource.
 * It grants access through a chain of checks that stop at the first match: an admin-type API key,
 * a RootAdmin role, a caller whose NameIdentifier is in the owners list, or an empty owners list.
 * Otherwise it fails explicitly.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using FenbeRen.One.ApiKeys;
using FenbeRen.One.WebApi.Auth.ApiKeyAuthentication;

namespace FenbeRen.One.WebApi.Auth.Authorizatoin.AdminOrSameUser;


/// <summary>
/// 要求当前用户满足以下任意条件
/// 1. 用户为Admin 
/// 2. 当前登录者为此账户owner, 并且提供了超级管理员用户的key
/// 3. owners未传入，则通过
/// </summary>
internal class AdminApiKeyOrSameUserAuthorizationHandler : AuthorizationHandler<AdminApiKeyOrSameUserAuthRequirement, IList<string>>
{
    /// <summary>
    /// The framework calls this only when the authorized resource is an IList&lt;string&gt;. Each
    /// branch returns right after Succeed or Fail, so the order of the checks decides which rule
    /// applies.
    /// </summary>
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, AdminApiKeyOrSameUserAuthRequirement requirement, IList<string> owners)
    {
        var user = context.User;
        if (user is null)
        {
            context.Fail();
            return Task.CompletedTask;
        }

        var authType = user.Identity?.AuthenticationType;
        // Both conditions are needed. The identity must come from the API key scheme, and it must
        // carry an ApiKeyType claim whose value is the enum member name JALROLIA_ADMIN.
        if (authType == ApiKeyAuthOpts.DefaultAuthenticationSchemeName && user.HasClaim("ApiKeyType", Enum.GetName(typeof(ApiKeyType), ApiKeyType.JALROLIA_ADMIN)!))
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        if (user.HasClaim(ClaimTypes.Role, "RootAdmin"))
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        var uidInClaim = user.FindFirst(ClaimTypes.NameIdentifier)?.Value;

        // The same-user case. For example, owners ["17","42"] and a NameIdentifier of "42"
        // succeed. An empty or missing NameIdentifier skips this check.
        if (!string.IsNullOrEmpty(uidInClaim) && owners.Contains(uidInClaim))
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        // Reached only after the earlier checks miss. An empty owners list lets any remaining
        // caller through.
        if (owners is null || owners.Count == 0)
        {
            // pass if no owner is specified
            context.Succeed(requirement);
            return Task.CompletedTask;
        }
        // Fail marks the whole authorization as failed, even if another handler succeeds for the
        // same requirement.
        context.Fail();
        return Task.CompletedTask;
    }
}

/// <summary>
/// Marker requirement with no data. The owner ids come from the resource passed at authorization
/// time.
/// </summary>
public class AdminApiKeyOrSameUserAuthRequirement : IAuthorizationRequirement
{
}
