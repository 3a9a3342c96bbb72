/*
 * Creates API keys and changes their enabled flag and claim list, returning the saved key as Ok or
 * a 404 ErrorInfo. Every change goes through ChangeAsync, which loads the key tracked with its
 * claims, applies a delegate and saves. Claim changes load the claim first, so a missing or
 * deleted claim is reported before a missing key.
 */
using System.Security.Cryptography;
using FenbeRen.One.Claims;
using FenbeRen.Zero.DAL;
using FenbeRen.Zero.Shared;
using Microsoft.EntityFrameworkCore;
using Microsoft.FSharp.Core;

namespace FenbeRen.One.ApiKeys;

public interface IApiKeyBiz
{
    /// <summary>
    /// A new enabled key with a random token.
    /// </summary>
    Task<FSharpResult<ApiKey, ErrorInfo>> CreateAsync(Input_ApiKey_Create input);
    Task<FSharpResult<ApiKey, ErrorInfo>> EnableAsync(int id);
    Task<FSharpResult<ApiKey, ErrorInfo>> DisableAsync(int id);
    Task<FSharpResult<ApiKey, ErrorInfo>> AddClaimAsync(Input_ApiKey_ChangeClaim input);
    Task<FSharpResult<ApiKey, ErrorInfo>> RemoveClaimAsync(Input_ApiKey_ChangeClaim input);
}

public class ApiKeyBiz : IApiKeyBiz
{
    private readonly AsZeroDbContext _db;

    public ApiKeyBiz(AsZeroDbContext db)
    {
        _db = db;
    }

    public async Task<FSharpResult<ApiKey, ErrorInfo>> CreateAsync(Input_ApiKey_Create input)
    {
        // 32 random bytes give a 64-character uppercase hex token, and IsEnabled defaults to true,
        // so the new key authenticates at once.
        var apiKey = new ApiKey { ApiKeyType = input.ApiKeyType, Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)) };
        _db.ApiKeys.Add(apiKey);
        await _db.SaveChangesAsync();
        return FSharpResult<ApiKey, ErrorInfo>.NewOk(apiKey);
    }

    public Task<FSharpResult<ApiKey, ErrorInfo>> EnableAsync(int id) => ChangeAsync(id, k => k.IsEnabled = true);

    public Task<FSharpResult<ApiKey, ErrorInfo>> DisableAsync(int id) => ChangeAsync(id, k => k.IsEnabled = false);

    /// <summary>
    /// ClaimEntity does not override Equals, so Contains compares references. It still finds a held
    /// claim because both queries run on the same tracked context, which returns one instance per
    /// row. Adding a claim the key already holds changes nothing and still returns Ok.
    /// </summary>
    public Task<FSharpResult<ApiKey, ErrorInfo>> AddClaimAsync(Input_ApiKey_ChangeClaim input) =>
        ChangeClaimsAsync(input, (claims, claim) => { if (!claims.Contains(claim)) claims.Add(claim); });

    /// <summary>
    /// Removing a claim the key does not hold still returns Ok.
    /// </summary>
    public Task<FSharpResult<ApiKey, ErrorInfo>> RemoveClaimAsync(Input_ApiKey_ChangeClaim input) =>
        ChangeClaimsAsync(input, (claims, claim) => claims.Remove(claim));

    private async Task<FSharpResult<ApiKey, ErrorInfo>> ChangeClaimsAsync(Input_ApiKey_ChangeClaim input, Action<IList<ClaimEntity>, ClaimEntity> change)
    {
        var claim = await _db.ClaimEntities.FirstOrDefaultAsync(c => c.Id == input.ClaimEntityId && !c.IsDeleted);
        if (claim is null)
            return FSharpResult<ApiKey, ErrorInfo>.NewError(ErrorInfo.MakeNew("404", $"找不到相应的ClaimEntity(id={input.ClaimEntityId})"));
        return await ChangeAsync(input.ApiKeyId, k => change(k.Claims, claim));
    }

    private async Task<FSharpResult<ApiKey, ErrorInfo>> ChangeAsync(int id, Action<ApiKey> change)
    {
        var apiKey = await _db.ApiKeys.Include(k => k.Claims).FirstOrDefaultAsync(k => k.Id == id);
        if (apiKey is null)
            return FSharpResult<ApiKey, ErrorInfo>.NewError(ErrorInfo.MakeNew("404", $"找不到指定条件的ApiKey(id={id})"));
        change(apiKey);
        await _db.SaveChangesAsync();
        return FSharpResult<ApiKey, ErrorInfo>.NewOk(apiKey);
    }
}
