/*
 * Reads users for the rest of the program through the AsZeroDbContext given by dependency
 * injection. It can return one filtered page of users through the shared paging extension, or one
 * user found by account together with its claims.
 */
using FenbeRen.Zero.Core.Repo;
using FenbeRen.Zero.DAL;
using FenbeRen.Zero.Shared;
using Microsoft.EntityFrameworkCore;

namespace FenbeRen.One.Users;

public interface IUserRepo
{
    Task<PagedList<User>> PaginateAsync(int current, int pageSize, Func<IQueryable<User>, IQueryable<User>> filter);
    Task<User?> LoadUserWithClaimsAsync(string account, bool tracking);
}

public class UserRepo : IUserRepo
{
    private readonly AsZeroDbContext _db;

    public UserRepo(AsZeroDbContext db)
    {
        _db = db;
    }

    public Task<PagedList<User>> PaginateAsync(int current, int pageSize, Func<IQueryable<User>, IQueryable<User>> filter) =>
        _db.Users.AsNoTracking().PaginateAsync(current, pageSize, filter);

    public Task<User?> LoadUserWithClaimsAsync(string account, bool tracking)
    {
        // A tracked user can be changed and saved through the same context. The untracked query is
        // for reading only.
        var users = tracking ? _db.Users : _db.Users.AsNoTracking();
        // FirstOrDefaultAsync gives null when no user has that account.
        return users.Include(u => u.Claims).FirstOrDefaultAsync(u => u.Account == account);
    }
}
