using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;
using FenbeRen.One.WebApi.Auth.Authorizatoin.FuncResources;

namespace FenbeRen.One.WebApi.Auth.Authorizatoin.LogicalOr;

/// <summary>
/// Answers "Choice: policy='X' | role='Y' ..." with a policy holding one LogicalOrRequirement: a
/// policy part is the named policy, a role part a policy requiring that role. A part of another
/// form, or a policy part naming no policy, gives no policy. All other names go to
/// FuncResourcePolicyProvider.
/// </summary>
public class LogicalOrPolicyProvider : IAuthorizationPolicyProvider
{
    const string POLICY_PREFIX = "Choice:";
    private static readonly Regex PartPattern = new(@"^(policy|role)\s*=\s*'([^']*)'$");
    public FuncResourcePolicyProvider FallbackPolicyProvider { get; }

    public LogicalOrPolicyProvider(IOptions<AuthorizationOptions> options)
    {
        FallbackPolicyProvider = new FuncResourcePolicyProvider(options);
    }

    public async Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
    {
        if (!policyName.StartsWith(POLICY_PREFIX, StringComparison.OrdinalIgnoreCase))
        {
            return await FallbackPolicyProvider.GetPolicyAsync(policyName);
        }
        var policies = new List<AuthorizationPolicy>();
        foreach (var part in policyName[POLICY_PREFIX.Length..].Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var match = PartPattern.Match(part);
            if (!match.Success) return null;
            var name = match.Groups[2].Value;
            var policy = match.Groups[1].Value == "role"
                ? new AuthorizationPolicyBuilder().RequireRole(name).Build()
                : await FallbackPolicyProvider.GetPolicyAsync(name);
            if (policy is null) return null;
            policies.Add(policy);
        }
        return new AuthorizationPolicyBuilder().AddRequirements(new LogicalOrRequirement(policies)).Build();
    }

    public Task<AuthorizationPolicy> GetDefaultPolicyAsync() => FallbackPolicyProvider.GetDefaultPolicyAsync();
    public Task<AuthorizationPolicy?> GetFallbackPolicyAsync() => FallbackPolicyProvider.GetFallbackPolicyAsync();
}
