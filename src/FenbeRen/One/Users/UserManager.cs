/*
 * Handles user accounts: login by password or card, building the claim list for a signed-in
 * account, creating users with one role, editing account fields, and checking reset-password
 * tokens. Every edit goes through ChangeUserAsync, which loads the tracked user by account,
 * applies a delegate and saves, and returns a string error for an unknown account. Both login
 * checks end in CheckEnabled, so they return Ok only for an enabled user.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using FenbeRen.One.Roles;
using FenbeRen.One.Shared;
using FenbeRen.Zero.DAL;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.FSharp.Core;

namespace FenbeRen.One.Users;

public interface IUserManager
{
    /// <summary>
    /// Ok when the account exists, is enabled and the password matches.
    /// </summary>
    Task<FSharpResult<User, string>> ValidateUserAsync(string account, string password);

    /// <summary>
    /// Ok when an enabled user has this card number as its Code.
    /// </summary>
    Task<FSharpResult<User, string>> ValidateCardNoAsync(string cardNo);

    /// <summary>
    /// The account, the display name, the user's own claims and the children of its roles; empty
    /// for an unknown account.
    /// </summary>
    Task<IList<Claim>> LoadUserClaimsAsync(string account);
    Task<User?> GetUserMainAsync(string account);
    Task<FSharpResult<User, string>> CreateUserAsync(string account, string password, string name, string code, string role);
    Task<FSharpResult<User, string>> EnableUserAsync(string account);
    Task<FSharpResult<User, string>> DisableUserAsync(string account);
    Task<FSharpResult<User, string>> ChangePasswordAsync(string account, string newPassword);
    Task<FSharpResult<User, string>> UpdateProfileAsync(Input_UpdateUserProfile input);
    Task<FSharpResult<User, string>> SetLocalLoginBehavior(string account, bool allowed);

    /// <summary>
    /// The token is the hex HMAC-SHA256 of the account keyed by OneSettings.ResetPasswordTokenKey.
    /// </summary>
    bool ValidateResetPasswordToken(string account, string token);
}

public class UserManager : IUserManager
{
    private readonly AsZeroDbContext _db;
    private readonly IUserRepo _userRepo;
    private readonly IRoleQry _roleQry;
    private readonly OneSettings _settings;

    public UserManager(AsZeroDbContext db, IUserRepo userRepo, IRoleQry roleQry, IOptions<OneSettings> settings)
    {
        _db = db;
        _userRepo = userRepo;
        _roleQry = roleQry;
        _settings = settings.Value;
    }

    public async Task<FSharpResult<User, string>> ValidateUserAsync(string account, string password)
    {
        // An unknown account and a wrong password give the same message. The disabled message is
        // reached only after the password has matched.
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Account == account);
        if (user is null || !WrappedPassword.Verify(password, user.Password, user.Salt))
            return FSharpResult<User, string>.NewError("用户名或密码错误");
        return CheckEnabled(user);
    }

    public async Task<FSharpResult<User, string>> ValidateCardNoAsync(string cardNo)
    {
        // The first user whose Code equals the card number is taken; if that user is disabled, the
        // error names its account.
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Code == cardNo);
        if (user is null)
            return FSharpResult<User, string>.NewError("卡号无效");
        return CheckEnabled(user);
    }

    private static FSharpResult<User, string> CheckEnabled(User user) =>
        user.IsEnabled ? FSharpResult<User, string>.NewOk(user) : FSharpResult<User, string>.NewError($"用户{user.Account}已被禁用");

    public async Task<IList<Claim>> LoadUserClaimsAsync(string account)
    {
        // Only claims that are not deleted are kept. Role children come one level deep: each owned
        // role adds its children, but a child that is itself a role does not add its own. Nothing
        // is deduplicated. Example: a user holding role PE (id 5) and claim X, with role 5 mapped
        // to Y and Z, gets NameIdentifier, Name, PE, X, Y and Z.
        var user = await _userRepo.LoadUserWithClaimsAsync(account, false);
        if (user is null)
            return new List<Claim>();
        var owned = user.Claims.Where(c => !c.IsDeleted).ToList();
        var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, user.Account), new(ClaimTypes.Name, user.Name) };
        claims.AddRange(owned.Select(c => new Claim(c.ClaimType, c.ClaimValue)));
        foreach (var role in owned.Where(c => c.ClaimType == ClaimTypes.Role))
        {
            var children = await _roleQry.ListChildrenAsync(role.Id);
            claims.AddRange(children.Select(c => new Claim(c.ClaimType, c.ClaimValue)));
        }
        return claims;
    }

    public Task<User?> GetUserMainAsync(string account) =>
        _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Account == account);

    public async Task<FSharpResult<User, string>> CreateUserAsync(string account, string password, string name, string code, string role)
    {
        if (await _db.Users.AnyAsync(u => u.Account == account))
            return FSharpResult<User, string>.NewError($"账号{account}已存在");
        // role must equal the ClaimValue of a live role-type claim, and the new user starts with
        // that one claim.
        var roleClaim = await _db.ClaimEntities.FirstOrDefaultAsync(c => c.ClaimType == ClaimTypes.Role && c.ClaimValue == role && !c.IsDeleted);
        if (roleClaim is null)
            return FSharpResult<User, string>.NewError($"找不到角色{role}");
        // A null password or code becomes an empty string before saving.
        var wrapped = WrappedPassword.Create(password ?? "");
        var user = new User { Account = account, Name = name, Code = code ?? "", Password = wrapped.Password, Salt = wrapped.Salt, Claims = { roleClaim } };
        _db.Users.Add(user);
        await _db.SaveChangesAsync();
        return FSharpResult<User, string>.NewOk(user);
    }

    public Task<FSharpResult<User, string>> EnableUserAsync(string account) => ChangeUserAsync(account, u => u.IsEnabled = true);

    public Task<FSharpResult<User, string>> DisableUserAsync(string account) => ChangeUserAsync(account, u => u.IsEnabled = false);

    public Task<FSharpResult<User, string>> ChangePasswordAsync(string account, string newPassword) => ChangeUserAsync(account, u =>
    {
        // A new salt and hash replace both stored values; the old password is not checked here.
        var wrapped = WrappedPassword.Create(newPassword);
        u.Password = wrapped.Password;
        u.Salt = wrapped.Salt;
    });

    public Task<FSharpResult<User, string>> UpdateProfileAsync(Input_UpdateUserProfile input) => ChangeUserAsync(input.Account, u =>
    {
        // An empty Name keeps the current one. Account is only used to find the user and is never
        // changed.
        if (!string.IsNullOrEmpty(input.Name)) u.Name = input.Name;
    });

    public Task<FSharpResult<User, string>> SetLocalLoginBehavior(string account, bool allowed) =>
        ChangeUserAsync(account, u => u.IsLocalLoginAllowed = allowed);

    private async Task<FSharpResult<User, string>> ChangeUserAsync(string account, Action<User> change)
    {
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Account == account);
        if (user is null)
            return FSharpResult<User, string>.NewError($"找不到账号{account}");
        change(user);
        await _db.SaveChangesAsync();
        return FSharpResult<User, string>.NewOk(user);
    }

    public bool ValidateResetPasswordToken(string account, string token)
    {
        if (string.IsNullOrEmpty(_settings.ResetPasswordTokenKey))
            return false;
        // ToHexString gives uppercase hex, so the token is upper-cased first and the match ignores
        // case. FixedTimeEquals returns false when the lengths differ; a valid token has 64
        // characters, from the 32-byte HMAC.
        var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(_settings.ResetPasswordTokenKey), Encoding.UTF8.GetBytes(account));
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Convert.ToHexString(expected)), Encoding.ASCII.GetBytes(token.ToUpperInvariant()));
    }
}
