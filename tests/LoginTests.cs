/*
 * Covers sign-in and sign-out through api/Login. Root is logged in by password, a user by card
 * number, and a card login is refused when the DisableCardLogin setting is on. Most checks read
 * CurrentUser on the same client, so a session opened or ended by an earlier call shows up there.
 */
namespace FenbeRen.One.WebApi.Tests;

public class LoginTests : ApiTest
{
    [Fact]
    public async Task Root_logs_in_and_CurrentUser_names_root_with_its_role()
    {
        var root = await LoginAsync();
        var current = await GetAsync(root, "api/Login/CurrentUser");
        Assert.Equal("root", (string)current["data"]!["userId"]!);
        Assert.Equal(new[] { "RootAdmin" }, current["data"]!["roleNames"]!.ToObject<string[]>());
        var claims = await GetAsync(root, "api/Login/Claims");
        Assert.Contains(claims, c => (string)c["claimValue"]! == "RootAdmin");

        var anonymous = await GetAsync(App.CreateClient(), "api/Login/CurrentUser");
        // An anonymous call to CurrentUser still succeeds; it reports an empty userId and no
        // error.
        Assert.Equal("", (string)anonymous["data"]!["userId"]!);
    }

    [Fact]
    public async Task Wrong_password_gives_the_400_error()
    {
        var result = await PostAsync(App.CreateClient(), "api/Login/Login", new { userName = "root", password = "wrong" });
        Assert.False((bool)result["success"]!);
        Assert.Equal("400", (string)result["errorCode"]!);
    }

    [Fact]
    public async Task LoginByCard_signs_in_the_user_with_that_code()
    {
        // The code given at creation is the value that LoginByCard matches against cardNo.
        await CreateUserAsync("carl", "pw", code: "C-1");
        var client = App.CreateClient();
        var result = await PostAsync(client, "api/Login/LoginByCard", new { cardNo = "C-1" });
        Assert.True((bool)result["success"]!, result.ToString());
        Assert.Equal("carl", (string)(await GetAsync(client, "api/Login/CurrentUser"))["data"]!["userId"]!);
        // An unknown card number gives 400, the same code as a wrong password.
        Assert.Equal("400", (string)(await PostAsync(client, "api/Login/LoginByCard", new { cardNo = "nobody" }))["errorCode"]!);
    }

    [Fact]
    public async Task LoginByCard_is_refused_when_DisableCardLogin_is_set()
    {
        // The setting is written before the user and client are created. When it is on, a card
        // that exists is refused with 401.
        App.Settings["OneSettings:DisableCardLogin"] = "true";
        await CreateUserAsync("carl", "pw", code: "C-1");
        var result = await PostAsync(App.CreateClient(), "api/Login/LoginByCard", new { cardNo = "C-1" });
        Assert.Equal("401", (string)result["errorCode"]!);
    }

    [Fact]
    public async Task Logout_ends_the_session()
    {
        var root = await LoginAsync();
        (await root.PostAsync("api/Login/Logout", null)).EnsureSuccessStatusCode();
        // After Logout, the same client gets an empty userId from CurrentUser.
        Assert.Equal("", (string)(await GetAsync(root, "api/Login/CurrentUser"))["data"]!["userId"]!);
    }

    [Fact]
    public async Task The_micro_frontend_folder_serves_its_page()
    {
        // The micro frontend folder is served as a static page, so the test only checks for the
        // html tag.
        var page = await App.CreateClient().GetStringAsync("/mfe.fenberen.one/");
        Assert.Contains("<html>", page);
    }
}
