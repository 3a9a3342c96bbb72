/*
 * Handles function-resource requirements. RootAdmin passes at once. Otherwise, the resource named
 * by the requirement is loaded from a repository resolved in a fresh scope, and access is granted
 * when the user holds any of that resource's allowed claims.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using FenbeRen.One.FuncResources;

namespace FenbeRen.One.WebApi.Auth.Authorizatoin.FuncResources;

public class FuncResourceAuthorizationHandler : AuthorizationHandler<FuncResourceRequirement>
{
    private readonly IServiceScopeFactory _ssf;

    public FuncResourceAuthorizationHandler(IServiceScopeFactory ssf)
    {
        _ssf = ssf;
    }


    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, FuncResourceRequirement requirement)
    {
        // An empty name returns without Succeed or Fail. The requirement stays unmet, which denies
        // access unless another handler satisfies it.
        if (string.IsNullOrEmpty(requirement.UniqueName)) return;

        if (context.User.Claims.Any(c => c.Type == ClaimTypes.Role && c.Value == "RootAdmin"))
        {
            // 超管直接给过
            context.Succeed(requirement);
            return;
        }

        // The scope and the repository resolved from it are disposed when the method returns.
        using var scope = _ssf.CreateScope();
        var sp = scope.ServiceProvider;

        var repo = sp.GetRequiredService<IFuncResourceRepo>();

        var resource = await repo.LoadResourceByUniqueNameAsync(requirement.UniqueName);
        if (resource is null)
        {
            // An unknown unique name fails with a reason that includes the name.
            context.Fail(new AuthorizationFailureReason(this, "找不到指定的功能资源(" + requirement.UniqueName + ")"));
            return;
        }
                
        // pass, if any claim in current user is included in allowed claims
        var hasRequiredClaims = resource.AllowedClaims.Any(c =>
            context.User.Claims.Any(owned => owned.Type == c.Type && owned.Value == c.Value)
        );

        // With no match the handler neither succeeds nor fails, so the requirement stays unmet.
        if (hasRequiredClaims)
        {
            context.Succeed(requirement);
        }
    }

}
