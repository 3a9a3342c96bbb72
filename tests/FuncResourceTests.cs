/*
 * Tests function resources, which are named entries that list the claims allowed to use them. The
 * HTTP tests add a resource, grant or replace its allowed claims, and check how Details,
 * ListAllForClaim and CurrentUser show it. The last test skips HTTP: it takes
 * IAuthorizationService from a DI scope and checks the FuncRes:<uniqueName> policies against
 * hand-built principals.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace FenbeRen.One.WebApi.Tests;

public class FuncResourceTests : ApiTest
{
    [Fact]
    public async Task A_resource_allowed_to_PE_is_listed_for_PE_users_only()
    {
        await CreateUserAsync("pe", "pw", role: 1);
        await CreateUserAsync("ope", "pw");
        var root = await LoginAsync();
        var added = await PostAsync(root, Admin + "FuncResources/Add", new { uniqueName = "Orders" });
        // A resource added without a parent is expected to get parentId 1.
        Assert.Equal(1, (int)added["data"]!["parentId"]!);
        var id = (int)added["data"]!["id"]!;
        await PostAsync(root, Admin + "FuncResources/AllowPermissionClaim", new { funcResourceId = id, claimType = ClaimTypes.Role, claimValue = "PE" });

        Assert.Equal("PE", (string)(await GetAsync(root, Admin + $"FuncResources/Details?id={id}"))["data"]!["allowedClaims"]!.Single()["value"]!);
        Assert.Single(await GetAsync(root, Admin + $"FuncResources/ListAllForClaim?claimType={ClaimTypes.Role}&claimValue=PE"));
        var pe = await GetAsync(await LoginAsync("pe", "pw"), "api/Login/CurrentUser");
        // Only the pe user, which holds the PE role, gets the Orders resource in CurrentUser; the
        // plain user gets an empty list.
        Assert.Equal("Orders", (string)pe["data"]!["funcResources"]!.Single()["uniqueName"]!);
        var ope = await GetAsync(await LoginAsync("ope", "pw"), "api/Login/CurrentUser");
        Assert.Empty(ope["data"]!["funcResources"]!);
        Assert.Equal("404", (string)(await GetAsync(root, Admin + "FuncResources/Details?id=99"))["errorCode"]!);
    }

    [Fact]
    public async Task Permission_claims_are_replaced_and_removed()
    {
        var root = await LoginAsync();
        await PostAsync(root, Admin + "FuncResources/Add", new { uniqueName = "Orders" });
        // The id 2 in the query relies on Orders being the first resource added in a fresh store.
        // UpdatePermissionClaims replaces the whole allowed set with the posted list, which keeps
        // its order a, b.
        var replaced = await PostAsync(root, Admin + "FuncResources/UpdatePermissionClaims?id=2", new[] { new { claimType = "perm", claimValue = "a" }, new { claimType = "perm", claimValue = "b" } });
        Assert.Equal(new[] { "a", "b" }, replaced["data"]!["allowedClaims"]!.Select(c => (string)c["value"]!));
        var removed = await PostAsync(root, Admin + "FuncResources/RemovePermissionClaim", new { funcResourceId = 2, claimType = "perm", claimValue = "a" });
        Assert.Equal("b", (string)removed["data"]!["allowedClaims"]!.Single()["value"]!);
        // An unknown resource id gives 404 and not an empty result.
        var unknown = await PostAsync(root, Admin + "FuncResources/RemovePermissionClaim", new { funcResourceId = 99, claimType = "perm", claimValue = "a" });
        Assert.Equal("404", (string)unknown["errorCode"]!);
    }

    [Fact]
    public async Task A_FuncRes_policy_grants_holders_of_an_allowed_claim_only()
    {
        var root = await LoginAsync();
        await PostAsync(root, Admin + "FuncResources/Add", new { uniqueName = "Orders" });
        await PostAsync(root, Admin + "FuncResources/AllowPermissionClaim", new { funcResourceId = 2, claimType = ClaimTypes.Role, claimValue = "PE" });
        // The policy name is built as FuncRes: plus the resource's uniqueName.
        var authZ = App.Services.CreateScope().ServiceProvider.GetRequiredService<IAuthorizationService>();
        // The identity is given the authentication type "Cookies" so that it counts as
        // authenticated; it carries one role claim.
        ClaimsPrincipal User(string role) => new(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Role, role) }, "Cookies"));

        Assert.True((await authZ.AuthorizeAsync(User("PE"), "FuncRes:Orders")).Succeeded);
        Assert.False((await authZ.AuthorizeAsync(User("Ope"), "FuncRes:Orders")).Succeeded);
        // A name with no matching resource denies PE.
        Assert.False((await authZ.AuthorizeAsync(User("PE"), "FuncRes:Unknown")).Succeeded);
        // RootAdmin is granted even a resource that does not exist.
        Assert.True((await authZ.AuthorizeAsync(User("RootAdmin"), "FuncRes:Unknown")).Succeeded);
    }
}
