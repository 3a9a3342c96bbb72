/*
 * Test harness shared by the test classes. Each instance owns its own AppFactory, so each test
 * runs the real Program against a new SQLite file that is deleted on dispose. The helpers log in
 * through api/Login/Login, create users as root, and send JSON, parsing each reply with
 * Newtonsoft.
 */
using System.Text;
using FenbeRen.Zero.DAL;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FenbeRen.One.WebApi.Tests;

/// <summary>
/// The real Program on a temporary SQLite file of its own, with settings a test may add.
/// </summary>
public class AppFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// A new Guid for each factory keeps test classes running in parallel off each other's
    /// database.
    /// </summary>
    private readonly string _dbFile = Path.Combine(Path.GetTempPath(), $"fenberen-one-{Guid.NewGuid():N}.db");
    public Dictionary<string, string> Settings { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Default", $"Data Source={_dbFile}");
        // Settings is read here, when the host is built, so a test must fill it before its first
        // client or service use.
        foreach (var (key, value) in Settings) builder.UseSetting(key, value);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Pooled connections can keep the file open, so the pools are cleared before the file is
        // deleted.
        SqliteConnection.ClearAllPools();
        File.Delete(_dbFile);
    }
}

public abstract class ApiTest : IDisposable
{
    protected const string Admin = "api/sys-admin/";
    protected AppFactory App { get; } = new();

    public void Dispose() => App.Dispose();

    /// <summary>
    /// Defaults to root with its seeded password. The returned client is then used for later
    /// requests as that user.
    /// </summary>
    protected async Task<HttpClient> LoginAsync(string account = "root", string password = AsZeroDbContext.RootInitialPassword)
    {
        var client = App.CreateClient();
        var result = await PostAsync(client, "api/Login/Login", new { userName = account, password });
        Assert.True((bool)result["success"]!, result.ToString());
        return client;
    }

    /// <summary>
    /// Root creates the user; the role is a CreateUserRoles value (4 is Ope).
    /// </summary>
    protected async Task CreateUserAsync(string account, string password, int role = 4, string code = "")
    {
        var root = await LoginAsync();
        var result = await PostAsync(root, Admin + "Account/CreateUser", new { userName = account, password, sername = account, userCode = code, role });
        Assert.True((bool)result["success"]!, result.ToString());
    }

    protected static async Task<JToken> PostAsync(HttpClient client, string url, object? body = null)
    {
        // A null body is sent as {} so the endpoint still gets valid JSON.
        var content = new StringContent(JsonConvert.SerializeObject(body ?? new { }), Encoding.UTF8, "application/json");
        var response = await client.PostAsync(url, content);
        // The body is parsed whatever the status, so error replies come back as JSON too. A body
        // that is not JSON makes Parse throw.
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// GetStringAsync throws on a status that is not a success, unlike the PostAsync helper.
    /// </summary>
    protected static async Task<JToken> GetAsync(HttpClient client, string url) =>
        JToken.Parse(await client.GetStringAsync(url));
}
