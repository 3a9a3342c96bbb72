/*
 * Wraps another policy provider and widens the authentication schemes of chosen policies. Register
 * adds schemes per policy name. GetPolicyAsync takes the inner policy, merges its schemes with the
 * registered ones and caches the result per name. Policies with no registration, and the default
 * and fallback policies, are returned unchanged.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Authorization;

namespace FenbeRen.One.WebApi.Auth.Authorizatoin;

/// <summary>
/// 某些情况下请求可能携带多个授权信息（比如Cookie Authentication与ApikeyAuthentication），开发者需要
/// 自行在对应的action上写成[Authorize(Policies="...", AuthenticationSchemes="SchemeA,SchemeB""）。
/// 可能的情况下让程序自动完成Schemes的配置。
/// 这里采用AOP, 标记有 IWithAugmentSchemesPolicy 的Policy 都被完成了SchemeAugmenting
/// </summary>
public class AugmentSchemesPolicyProvider : IAuthorizationPolicyProvider
{
    private readonly IAuthorizationPolicyProvider _inner;
    /// <summary>
    /// Maps a policy name to the extra schemes added to it. It is written only by Register and read
    /// on every lookup.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _schemesMap = [];
    private readonly ConcurrentDictionary<string, AuthorizationPolicy> _cache = new();

    public AugmentSchemesPolicyProvider(IAuthorizationPolicyProvider inner)
    {
        _inner = inner;
    }

    /// <summary>
    /// Schemes merge into a set, so registering the same scheme twice has no effect. The cache is
    /// cleared so that later lookups rebuild using the new set. It returns this so calls can be
    /// chained.
    /// </summary>
    public AugmentSchemesPolicyProvider Register(string policyName, params string[] schemes)
    {
        if (!_schemesMap.TryGetValue(policyName, out var existing))
        {
            existing = [];
            _schemesMap[policyName] = existing;
        }

        foreach (var scheme in schemes)
        {
            existing.Add(scheme);
        }

        // 去掉旧的缓存
        _cache.Clear();
        return this;
    }

    // 包装后的 Policy
    public async Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
    {
        // A null from the inner provider is passed through, so unknown policies stay unknown.
        var basePolicy = await _inner.GetPolicyAsync(policyName);
        if (basePolicy == null) return null;

        if (!_schemesMap.TryGetValue(policyName, out var schemes))
            return basePolicy;

        // The built policy is cached per name. Requirements are copied from the inner policy on
        // the first build only, until the next Register clears the cache.
        return _cache.GetOrAdd(policyName, _ =>
        {
            var builder = new AuthorizationPolicyBuilder();
            builder.AddRequirements(basePolicy.Requirements.ToArray());
            // A union of the inner and registered schemes. For example, inner ["Cookies"] plus
            // registered ["Cookies","ApiKey"] gives {Cookies, ApiKey}.
            var allSchemes = new HashSet<string>(basePolicy.AuthenticationSchemes.Concat(schemes));
            foreach (var scheme in allSchemes)
            {
                builder.AddAuthenticationSchemes(scheme);
            }
            return builder.Build();
        });
    }

    public Task<AuthorizationPolicy> GetDefaultPolicyAsync() => _inner.GetDefaultPolicyAsync();
    public Task<AuthorizationPolicy?> GetFallbackPolicyAsync() => _inner.GetFallbackPolicyAsync();
}
