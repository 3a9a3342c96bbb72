/*
 * Grants and withdraws claims held directly by a user. Both paths load the user with its claims,
 * then load the claim by id, edit the user's claim list through a delegate and save. An unknown
 * account or a missing or deleted claim gives a 404 BizError, checked in that order.
 */
using FenbeRen.One.Claims;
using FenbeRen.Zero;
using FenbeRen.Zero.DAL;
using Microsoft.FSharp.Core;

namespace FenbeRen.One.Users;

public interface IUserClaimsMgmtBiz
{
    Task<FSharpResult<User, BizError>> AddClaimForUserAsync(Input_User_ChangeClaimForUser input);
    Task<FSharpResult<User, BizError>> RemoveClaimForUserAsync(Input_User_ChangeClaimForUser input);
}

public class UserClaimsMgmtBiz : IUserClaimsMgmtBiz
{
    private readonly AsZeroDbContext _db;
    private readonly IUserRepo _userRepo;

    public UserClaimsMgmtBiz(AsZeroDbContext db, IUserRepo userRepo)
    {
        _db = db;
        _userRepo = userRepo;
    }

    /// <summary>
    /// A claim the user already holds is not added twice; the call still returns Ok.
    /// </summary>
    public Task<FSharpResult<User, BizError>> AddClaimForUserAsync(Input_User_ChangeClaimForUser input) =>
        ChangeClaimsAsync(input, (claims, claim) => { if (!claims.Contains(claim)) claims.Add(claim); });

    /// <summary>
    /// Withdrawing a claim the user does not hold also returns Ok.
    /// </summary>
    public Task<FSharpResult<User, BizError>> RemoveClaimForUserAsync(Input_User_ChangeClaimForUser input) =>
        ChangeClaimsAsync(input, (claims, claim) => claims.Remove(claim));

    private async Task<FSharpResult<User, BizError>> ChangeClaimsAsync(Input_User_ChangeClaimForUser input, Action<IList<ClaimEntity>, ClaimEntity> change)
    {
        var user = await _userRepo.LoadUserWithClaimsAsync(input.Account, true);
        if (user is null)
            return FSharpResult<User, BizError>.NewError(new BizError("404", $"找不到账号{input.Account}"));
        var claim = await _db.ClaimEntities.FindAsync(input.ClaimEntityId);
        if (claim is null || claim.IsDeleted)
            return FSharpResult<User, BizError>.NewError(new BizError("404", $"找不到相应的ClaimEntity(id={input.ClaimEntityId})"));
        change(user.Claims, claim);
        await _db.SaveChangesAsync();
        return FSharpResult<User, BizError>.NewOk(user);
    }
}
