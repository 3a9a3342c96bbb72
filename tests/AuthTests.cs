/*
 * Tests the authorization set-up. It covers the provider that builds an or-policy from a name
 * starting with "Choice:", the callbacks of the AddOneAuth builder, and
 * AugmentSchemesPolicyProvider, which adds authentication schemes to a named policy. Policies are
 * taken from the test host's services, except in the builder test, which uses a bare collection.
 */
using FenbeRen.One.WebApi.Auth;
using FenbeRen.One.WebApi.Auth.Authorizatoin;
using FenbeRen.One.WebApi.Auth.Authorizatoin.LogicalOr;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace FenbeRen.One.WebApi.Tests;

public class AuthTests : ApiTest
{
    private IAuthorizationPolicyProvider Policies => App.Services.GetRequiredService<IAuthorizationPolicyProvider>();

    [Fact]
    public async Task Choice_names_resolve_each_part_or_give_no_policy()
    {
        var choice = await Policies.GetPolicyAsync(AuthDefines.Policy_IsSysAdminOrRootAdmin);
        // The SysAdmin-or-RootAdmin name yields one LogicalOrRequirement holding two policies.
        Assert.Equal(2, choice!.Requirements.OfType<LogicalOrRequirement>().Single().Policies.Count);
        // An unknown part such as user gives no policy, and so does a policy name that does not
        // exist, even beside a valid role part.
        Assert.Null(await Policies.GetPolicyAsync("Choice: user='x'"));
        Assert.Null(await Policies.GetPolicyAsync("Choice: policy='Nope' | role='PE'"));
    }

    [Fact]
    public async Task OneAuthBuilder_callbacks_add_schemes_and_policies()
    {
        // The collection holds only logging, so the test checks just what AddOneAuth and its
        // callbacks register.
        var services = new ServiceCollection().AddLogging();
        services.AddOneAuth(b => b
            .ConfigAuthentication(a => a.AddCookie("Extra"))
            .ConfigAuthorization(o => o.AddPolicy("Custom", p => p.RequireRole("PE"))));
        var provider = services.BuildServiceProvider();
        Assert.NotNull(await provider.GetRequiredService<IAuthorizationPolicyProvider>().GetPolicyAsync("Custom"));
        Assert.NotNull(await provider.GetRequiredService<IAuthenticationSchemeProvider>().GetSchemeAsync("Extra"));
    }

    [Fact]
    public async Task AugmentSchemesPolicyProvider_adds_the_registered_schemes_once()
    {
        var augmented = new AugmentSchemesPolicyProvider(Policies).Register(AuthDefines.Policy_IsSysAdmin, "CallaViaApiKey.AuthScheme", "Cookies");
        var policy = await augmented.GetPolicyAsync(AuthDefines.Policy_IsSysAdmin);
        // Order() sorts the names, so the check holds whatever order the schemes come in, and the
        // count shows that each was added once.
        Assert.Equal(new[] { "CallaViaApiKey.AuthScheme", "Cookies" }, policy!.AuthenticationSchemes.Order());
        // The requirements stay those of the unwrapped policy.
        Assert.Equal((await Policies.GetPolicyAsync(AuthDefines.Policy_IsSysAdmin))!.Requirements, policy.Requirements);
    }
}
