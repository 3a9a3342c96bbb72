using System.Security.Claims;
using System.Text.Encodings.Web;
using FenbeRen.Zero.DAL;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace FenbeRen.One.WebApi.Auth.ApiKeyAuthentication;

/// <summary>
/// Reads "Authorization: &lt;KeyPrefix&gt; &lt;token&gt;". No such header gives no result; an
/// unknown or disabled key fails. The identity holds the key's type as the "ApiKeyType" claim and
/// the key's claims.
/// </summary>
public class ApiKeyAuthencationHandler : AuthenticationHandler<ApiKeyAuthOpts>
{
    public ApiKeyAuthencationHandler(IOptionsMonitor<ApiKeyAuthOpts> options, ILoggerFactory logger, UrlEncoder encoder)
        : base(options, logger, encoder)
    {
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        string? header = Request.Headers.Authorization;
        var prefix = Options.KeyPrefix + " ";
        if (header is null || !header.StartsWith(prefix, StringComparison.Ordinal))
            return AuthenticateResult.NoResult();
        var token = header[prefix.Length..].Trim();
        var db = Context.RequestServices.GetRequiredService<AsZeroDbContext>();
        var apiKey = await db.ApiKeys.AsNoTracking().Include(k => k.Claims).FirstOrDefaultAsync(k => k.Token == token);
        if (apiKey is null || !apiKey.IsEnabled)
            return AuthenticateResult.Fail("ApiKey无效或已被禁用");
        var claims = new List<Claim> { new("ApiKeyType", apiKey.ApiKeyType.ToString()) };
        claims.AddRange(apiKey.Claims.Where(c => !c.IsDeleted).Select(c => new Claim(c.ClaimType, c.ClaimValue)));
        var identity = new ClaimsIdentity(claims, ApiKeyAuthOpts.DefaultAuthenticationSchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name));
    }

    /// <summary>
    /// Where the cookie scheme has already written its JSON 401, the reply stays as it is.
    /// </summary>
    protected override Task HandleChallengeAsync(AuthenticationProperties properties) =>
        Response.HasStarted ? Task.CompletedTask : base.HandleChallengeAsync(properties);
}
