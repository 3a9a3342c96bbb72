/*
 * Satisfies a requirement when any one of several policies passes. For each policy in turn, the
 * handler authenticates the current request with that policy's schemes through IPolicyEvaluator,
 * then authorizes against it. One success on both steps is enough.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;

namespace FenbeRen.One.WebApi.Auth.Authorizatoin.LogicalOr;

/// <summary>
/// 逻辑或授权处理程序
/// </summary>
public class LogicalOrAuthorizationHandler : AuthorizationHandler<LogicalOrRequirement>
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public LogicalOrAuthorizationHandler(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }


    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, LogicalOrRequirement requirement)
    {
        // The HttpContext is required to resolve the evaluator and to authenticate. Without it,
        // the handler throws instead of failing.
        var httpContext = _httpContextAccessor.HttpContext ?? throw new Exception("无法获取HttpContext");
        var policyEvaluator = httpContext.RequestServices.GetRequiredService<IPolicyEvaluator>();

        foreach (var policy in requirement.Policies)
        {
            // Each sub-policy is authenticated with its own schemes, not with the user already on
            // the context. A failed authentication skips that policy.
            var authenticateResult = await policyEvaluator.AuthenticateAsync(policy, httpContext);
            if (authenticateResult.Succeeded)
            {
                var result = await policyEvaluator.AuthorizeAsync(policy, authenticateResult, httpContext, resource: null);
                if (result.Succeeded)
                {
                    // The loop does not stop after a success, so later policies are still
                    // evaluated. If none pass, the requirement stays unmet.
                    context.Succeed(requirement);
                }
            }
        }
    }
}


/// <summary>
/// 逻辑或授权
/// </summary>
public class LogicalOrRequirement : IAuthorizationRequirement
{
    /// <summary>
    /// Stores the given list as is. Its order is the order of evaluation.
    /// </summary>
    public LogicalOrRequirement(IList<AuthorizationPolicy> policies)
    {
        Policies = policies;
    }

    /// <summary>
    /// 授权策略集
    /// </summary>
    public IList<AuthorizationPolicy> Policies { get; }
}
