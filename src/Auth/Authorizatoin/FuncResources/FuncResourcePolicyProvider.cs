/*
 * Builds policies on demand for names of the form FuncRes:<UniqueName>. Each such policy has a
 * single FuncResourceRequirement, which FuncResourceAuthorizationHandler then evaluates. All other
 * names, and the default and fallback policies, go to a DefaultAuthorizationPolicyProvider built
 * from the same options.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

namespace FenbeRen.One.WebApi.Auth.Authorizatoin.FuncResources;

public class FuncResourcePolicyProvider : IAuthorizationPolicyProvider
{
    const string POLICY_PREFIX = "FuncRes:";
    public const string Format = POLICY_PREFIX + "<UniqueName>";
    private AuthorizationOptions _authZOpts { get; }
    public DefaultAuthorizationPolicyProvider FallbackPolicyProvider { get; }

    public FuncResourcePolicyProvider(IOptions<AuthorizationOptions> options)
    {
        _authZOpts = options.Value;
        FallbackPolicyProvider = new DefaultAuthorizationPolicyProvider(options);
    }

    public Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
    {
        // The prefix match ignores case and the remainder is trimmed. For example, "funcres:
        // Report.Export " gives the unique name "Report.Export".
        if (policyName.StartsWith(POLICY_PREFIX, StringComparison.OrdinalIgnoreCase))
        {
            var uniqueName = policyName.Substring(POLICY_PREFIX.Length).Trim();
            // A new policy is built on every call. It names no authentication schemes of its own.
            AuthorizationPolicyBuilder policy = new();
            policy.AddRequirements([
                new FuncResourceRequirement() { UniqueName = uniqueName }
            ]);
            var builtPolicy = policy.Build();
            return Task.FromResult<AuthorizationPolicy?>(builtPolicy);
        }
        return FallbackPolicyProvider.GetPolicyAsync(policyName);
    }

    public Task<AuthorizationPolicy> GetDefaultPolicyAsync() => FallbackPolicyProvider.GetDefaultPolicyAsync();
    public Task<AuthorizationPolicy?> GetFallbackPolicyAsync() => FallbackPolicyProvider.GetFallbackPolicyAsync();

}
