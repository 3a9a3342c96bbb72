/*
 * Tests API keys: creating a key and masking its token, claims on a key, calling with a key in the
 * Authorization header, disabling, and the policies for each key type. The last test authenticates
 * outside any request. It builds an HttpContext, calls the CallaViaApiKey.AuthScheme scheme by
 * name, and then checks policies through IAuthorizationService.
 */
using System.Net;
using FenbeRen.One.WebApi.Auth;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace FenbeRen.One.WebApi.Tests;

public class ApiKeyTests : ApiTest
{
    /// <summary>
    /// Returns the created key's data, the only reply that shows the token in full.
    /// </summary>
    private async Task<JToken> CreateKeyAsync(HttpClient root, string type) =>
        (await PostAsync(root, Admin + "ApiKey/Create", new { apiKeyType = type }))["data"]!;

    private HttpClient KeyClient(string token)
    {
        var client = App.CreateClient();
        // TryAddWithoutValidation puts the scheme name and token in as given, without the header
        // parser's checks.
        client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "SmartPack.Client.Key " + token);
        return client;
    }

    [Fact]
    public async Task A_created_key_shows_its_token_once_and_masked_after()
    {
        var root = await LoginAsync();
        var key = await CreateKeyAsync(root, "Admin");
        // Key ids start at 6 because Program sets the ApiKeys counter to 5 on a new database.
        Assert.Equal(6, (int)key["id"]!);
        Assert.Equal(64, ((string)key["token"]!).Length);
        var pages = await GetAsync(root, Admin + "ApiKey/Pages");
        // After creation the token comes back only as ****, both in the page list and in the
        // details.
        Assert.Equal("****", (string)pages["data"]!.Single()["token"]!);
        var details = await GetAsync(root, Admin + "ApiKey/Details?id=6");
        Assert.Equal("****", (string)details["data"]!["token"]!);
        // Without id, the reply's message names the missing parameter.
        var missing = await GetAsync(root, Admin + "ApiKey/Details");
        Assert.Contains("id", (string)missing["errorMessage"]!);
    }

    [Fact]
    public async Task Claims_are_added_to_and_removed_from_a_key()
    {
        var root = await LoginAsync();
        await CreateKeyAsync(root, "Admin");
        // Claim 2 is the seeded PE role.
        var added = await PostAsync(root, Admin + "ApiKey/AddClaim", new { apiKeyId = 6, claimEntityId = 2 });
        Assert.Equal("PE", (string)added["data"]!["claims"]!.Single()["claimValue"]!);
        var removed = await PostAsync(root, Admin + "ApiKey/RemoveClaim", new { apiKeyId = 6, claimEntityId = 2 });
        // Each change replies with the key and its claims as they now are.
        Assert.Empty(removed["data"]!["claims"]!);
        // Key 99 does not exist, so the reply is 404.
        var unknown = await PostAsync(root, Admin + "ApiKey/AddClaim", new { apiKeyId = 99, claimEntityId = 2 });
        Assert.Equal("404", (string)unknown["errorCode"]!);
    }

    [Fact]
    public async Task A_JALROLIA_ADMIN_key_changes_a_password_until_disabled()
    {
        await CreateUserAsync("alice", "pw");
        var root = await LoginAsync();
        // A JALROLIA_ADMIN key may change another user's password given the old one, unlike the
        // Substation key in the next test.
        var key = await CreateKeyAsync(root, "JALROLIA_ADMIN");
        var client = KeyClient((string)key["token"]!);
        var changed = await PostAsync(client, Admin + "Account/ChangePassword", new { userName = "alice", oldPassword = "pw", newPassword = "new" });
        Assert.True((bool)changed["success"]!, changed.ToString());

        // Once the key is disabled, the same token no longer authenticates, so the request gets
        // 401.
        await root.PostAsync(Admin + "ApiKey/Disable?id=6", null);
        var refused = await client.PostAsync(Admin + "Account/ChangePassword", null);
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        // Enable replies with the key, now marked enabled.
        var enabled = await PostAsync(root, Admin + "ApiKey/Enable?id=6");
        Assert.True((bool)enabled["data"]!["isEnabled"]!);
    }

    [Fact]
    public async Task A_Substation_key_cannot_change_another_users_password()
    {
        await CreateUserAsync("alice", "pw");
        var key = await CreateKeyAsync(await LoginAsync(), "Substation");
        var result = await PostAsync(KeyClient((string)key["token"]!), Admin + "Account/ChangePassword", new { userName = "alice", oldPassword = "pw", newPassword = "new" });
        Assert.Equal("403", (string)result["errorCode"]!);
    }

    [Fact]
    public async Task The_key_type_policies_grant_only_their_own_type()
    {
        var root = await LoginAsync();
        var admin = await AuthenticateAsync((string)(await CreateKeyAsync(root, "Admin"))["token"]!);
        var substation = await AuthenticateAsync((string)(await CreateKeyAsync(root, "Substation"))["token"]!);
        Assert.True(await AuthorizeAsync(admin, AuthDefines.Policy_AdminApiKeyAuth));
        Assert.False(await AuthorizeAsync(substation, AuthDefines.Policy_AdminApiKeyAuth));
        Assert.True(await AuthorizeAsync(substation, AuthDefines.Policy_SubstationApiKeyAuth));
        Assert.False(await AuthorizeAsync(admin, AuthDefines.Policy_SubstationApiKeyAuth));
        // An unknown token fails authentication.
        Assert.False((await AuthenticateResultAsync("unknown")).Succeeded);
    }

    /// <summary>
    /// One scope is made on first use and kept for the test, and it serves every policy check.
    /// </summary>
    private IServiceScope Scope => _scope ??= App.Services.CreateScope();
    private IServiceScope? _scope;

    private async Task<AuthenticateResult> AuthenticateResultAsync(string token)
    {
        // A scope a request, as the handler keeps its result for the request it was made for.
        var context = new DefaultHttpContext { RequestServices = App.Services.CreateScope().ServiceProvider };
        context.Request.Headers.Authorization = "SmartPack.Client.Key " + token;
        // Calls the API key scheme by name, as the pipeline would for this header.
        return await context.AuthenticateAsync("CallaViaApiKey.AuthScheme");
    }

    /// <summary>
    /// Principal is null when authentication fails, so this helper is only for tokens expected to
    /// work.
    /// </summary>
    private async Task<System.Security.Claims.ClaimsPrincipal> AuthenticateAsync(string token) =>
        (await AuthenticateResultAsync(token)).Principal!;

    private async Task<bool> AuthorizeAsync(System.Security.Claims.ClaimsPrincipal user, string policy) =>
        (await Scope.ServiceProvider.GetRequiredService<IAuthorizationService>().AuthorizeAsync(user, policy)).Succeeded;
}
