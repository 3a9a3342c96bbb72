/*
 * Drives the account endpoints end to end through the real Program. It covers listing and
 * filtering users, adding and removing claims, the choice policy's status codes, password change,
 * disabling, the local-login switch, user creation errors, profile updates and token-checked
 * password reset. Each test gets a new database from ApiTest, so every test starts from the seeded
 * state.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace FenbeRen.One.WebApi.Tests;

public class AccountTests : ApiTest
{
    [Fact]
    public async Task Root_lists_created_users_with_filters_and_sees_their_claims()
    {
        await CreateUserAsync("alice", "pw");
        await CreateUserAsync("bob", "pw");
        var root = await LoginAsync();
        var all = await GetAsync(root, Admin + "Account/Users");
        // The list holds only the two created accounts, in this order, so the seeded root does not
        // appear.
        Assert.Equal(new[] { "alice", "bob" }, all["data"]!.Select(u => (string)u["account"]!));
        // The filter account=bo matches bob by part of its account.
        var filtered = await GetAsync(root, Admin + "Account/Users?account=bo");
        Assert.Equal("bob", (string)filtered["data"]!.Single()["account"]!);

        // Claim 6 is the seeded SysAdmin claim.
        await PostAsync(root, Admin + "Account/AddClaimForUser", new { account = "bob", claimEntityId = 6 });
        var details = await GetAsync(root, Admin + "Account/Details?account=bob");
        Assert.Contains(details["data"]!["claims"]!, c => (string)c["claimValue"]! == "SysAdmin");
        // Details blanks the password field rather than sending the stored hash.
        Assert.Equal("", (string)details["data"]!["password"]!);
        await PostAsync(root, Admin + "Account/RemoveClaimForUser", new { account = "bob", claimEntityId = 6 });
        details = await GetAsync(root, Admin + "Account/Details?account=bob");
        Assert.DoesNotContain(details["data"]!["claims"]!, c => (string)c["claimValue"]! == "SysAdmin");
    }

    [Fact]
    public async Task The_choice_policy_grants_the_SysAdmin_claim_and_refuses_others_with_JSON()
    {
        await CreateUserAsync("sys", "pw");
        await CreateUserAsync("plain", "pw");
        // Only sys gets SysAdmin. The user plain keeps only the role that CreateUserAsync gives
        // it.
        await PostAsync(await LoginAsync(), Admin + "Account/AddClaimForUser", new { account = "sys", claimEntityId = 6 });

        var sys = await GetAsync(await LoginAsync("sys", "pw"), Admin + "Account/Users");
        Assert.True((bool)sys["success"]!);

        // The raw response is read here because a refusal carries both a 403 status and a JSON
        // body with errorCode 403.
        var forbidden = await (await LoginAsync("plain", "pw")).GetAsync(Admin + "Account/Users");
        Assert.Equal(HttpStatusCode.Forbidden, forbidden.StatusCode);
        Assert.Contains("\"errorCode\":\"403\"", await forbidden.Content.ReadAsStringAsync());

        // A client that never logged in gets 401 rather than 403, also with a JSON body.
        var anonymous = await App.CreateClient().GetAsync(Admin + "Account/Users");
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Contains("\"errorCode\":\"401\"", await anonymous.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_user_changes_its_own_password_but_not_another_users()
    {
        await CreateUserAsync("alice", "pw");
        var alice = await LoginAsync("alice", "pw");
        var changed = await PostAsync(alice, Admin + "Account/ChangePassword", new { userName = "alice", oldPassword = "pw", newPassword = "new" });
        Assert.True((bool)changed["success"]!, changed.ToString());
        // LoginAsync asserts success, so this line fails the test unless the new password was
        // stored.
        await LoginAsync("alice", "new");

        // The old password is now wrong, so the request gives 400 rather than 401.
        var wrongOld = await PostAsync(alice, Admin + "Account/ChangePassword", new { userName = "alice", oldPassword = "pw", newPassword = "x" });
        Assert.Equal("400", (string)wrongOld["errorCode"]!);
        // Asking to change root's password from alice's session gives 403.
        var other = await PostAsync(alice, Admin + "Account/ChangePassword", new { userName = "root", oldPassword = "x", newPassword = "y" });
        Assert.Equal("403", (string)other["errorCode"]!);
    }

    [Fact]
    public async Task A_disabled_user_cannot_log_in_until_enabled()
    {
        await CreateUserAsync("alice", "pw");
        var root = await LoginAsync();
        // This is HttpClient's own PostAsync, not the helper, so the reply is not parsed.
        await root.PostAsync(Admin + "Account/DisableAccount?account=alice", null);
        // A new client is used because LoginAsync would fail its assertion instead of returning
        // the refusal.
        var refused = await PostAsync(App.CreateClient(), "api/Login/Login", new { userName = "alice", password = "pw" });
        Assert.Equal("400", (string)refused["errorCode"]!);
        await root.PostAsync(Admin + "Account/EnableAccount?account=alice", null);
        await LoginAsync("alice", "pw");
    }

    [Fact]
    public async Task Local_login_is_refused_when_not_allowed()
    {
        // The code argument becomes the user's code, which LoginByCard below sends as cardNo.
        await CreateUserAsync("alice", "pw", code: "C-9");
        await PostAsync(await LoginAsync(), Admin + "Account/SetLocalLoginBehavior", new { account = "alice", allowed = false });
        var byPassword = await PostAsync(App.CreateClient(), "api/Login/Login", new { userName = "alice", password = "pw" });
        Assert.False((bool)byPassword["success"]!);
        // With local login off, both password login and card login are refused.
        var byCard = await PostAsync(App.CreateClient(), "api/Login/LoginByCard", new { cardNo = "C-9" });
        Assert.False((bool)byCard["success"]!);
    }

    [Fact]
    public async Task Create_user_gives_field_errors_and_refuses_a_taken_account()
    {
        var root = await LoginAsync();
        // The reply's message names the missing sername field, with a capital S.
        var noName = await PostAsync(root, Admin + "Account/CreateUser", new { userName = "alice", password = "pw" });
        Assert.Contains("Sername", (string)noName["errorMessage"]!);
        // root is seeded, so creating it again gives 400.
        var taken = await PostAsync(root, Admin + "Account/CreateUser", new { userName = "root", password = "pw", sername = "r" });
        Assert.Equal("400", (string)taken["errorCode"]!);
    }

    [Fact]
    public async Task UpdateProfile_is_for_the_same_user_or_an_admin()
    {
        await CreateUserAsync("alice", "pw");
        await CreateUserAsync("bob", "pw");
        var alice = await LoginAsync("alice", "pw");
        // The reply carries the updated user, so its name is checked directly.
        var own = await PostAsync(alice, Admin + "Account/UpdateProfile", new { account = "alice", name = "Alice A." });
        Assert.Equal("Alice A.", (string)own["data"]!["name"]!);
        var other = await PostAsync(alice, Admin + "Account/UpdateProfile", new { account = "bob", name = "B" });
        Assert.Equal("403", (string)other["errorCode"]!);
        // Root may update another user's profile, unlike alice.
        var byRoot = await PostAsync(await LoginAsync(), Admin + "Account/UpdateProfile", new { account = "bob", name = "Bob B." });
        Assert.Equal("Bob B.", (string)byRoot["data"]!["name"]!);
    }

    [Fact]
    public async Task ResetPassword_takes_only_the_token_made_from_the_key()
    {
        // The key must be set before CreateUserAsync makes the first client, because that is when
        // the host is built.
        App.Settings["OneSettings:ResetPasswordTokenKey"] = "secret";
        await CreateUserAsync("alice", "pw");
        var client = App.CreateClient();
        // The expected token is the HMAC-SHA256 of the account name under the key, written as
        // lowercase hex.
        var token = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("secret"), Encoding.UTF8.GetBytes("alice"))).ToLowerInvariant();

        // The raw client is used so that the BadRequest status of a wrong token can be read.
        var bad = await client.PostAsync(Admin + "Account/ResetPassword?token=00", Json(new { userName = "alice", password = "new" }));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        var good = await PostAsync(client, Admin + $"Account/ResetPassword?token={token}", new { userName = "alice", password = "new" });
        // This reply comes back as a serialized FSharpResult, with case Ok and the user in
        // fields[0]. That user's password and salt are empty.
        Assert.Equal("Ok", (string)good["case"]!);
        Assert.Equal("", (string)good["fields"]![0]!["password"]!);
        Assert.Equal("", (string)good["fields"]![0]!["salt"]!);
        await LoginAsync("alice", "new");
    }

    /// <summary>
    /// Encodes the body the same way as PostAsync but leaves the response unparsed.
    /// </summary>
    private static StringContent Json(object body) =>
        new(Newtonsoft.Json.JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
}
