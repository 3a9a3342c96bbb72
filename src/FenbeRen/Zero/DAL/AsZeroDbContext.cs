/*
 * Maps the program's entities to the SQLite database and seeds it. The seed holds six claims, five
 * of them roles, a root user holding the RootAdmin claim, and a function resource named root. The
 * seed rows go in when the database is created, which Program does with EnsureCreated on start.
 */
using System.Security.Claims;
using FenbeRen.One.ApiKeys;
using FenbeRen.One.Claims;
using FenbeRen.One.FuncResources;
using FenbeRen.One.Roles;
using FenbeRen.One.Users;
using Microsoft.EntityFrameworkCore;

namespace FenbeRen.Zero.DAL;

public class AsZeroDbContext : DbContext
{
    /// <summary>
    /// The root account's password until it is changed.
    /// </summary>
    public const string RootInitialPassword = "Root@123456";

    public AsZeroDbContext(DbContextOptions<AsZeroDbContext> options) : base(options)
    {
    }

    public DbSet<User> Users => Set<User>();
    public DbSet<ClaimEntity> ClaimEntities => Set<ClaimEntity>();
    public DbSet<RoleClaimMapping> RoleClaimMappings => Set<RoleClaimMapping>();
    public DbSet<ApiKey> ApiKeys => Set<ApiKey>();
    public DbSet<FuncResource> FuncResources => Set<FuncResource>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ClaimEntity>().HasData(
            new ClaimEntity { Id = 1, ClaimType = ClaimTypes.Role, ClaimValue = "RootAdmin" },
            new ClaimEntity { Id = 2, ClaimType = ClaimTypes.Role, ClaimValue = "PE" },
            new ClaimEntity { Id = 3, ClaimType = ClaimTypes.Role, ClaimValue = "ME" },
            new ClaimEntity { Id = 4, ClaimType = ClaimTypes.Role, ClaimValue = "Tec" },
            new ClaimEntity { Id = 5, ClaimType = ClaimTypes.Role, ClaimValue = "Ope" },
            new ClaimEntity { Id = 6, ClaimType = ClaimTypes.System, ClaimValue = "SysAdmin" });

        // A fixed salt gives the same hash each time the model is built, unlike Create(plain),
        // which draws a random salt. The seeded root can therefore log in with
        // RootInitialPassword.
        var rootPassword = WrappedPassword.Create(RootInitialPassword, "FenbeRen.One.root");
        modelBuilder.Entity<User>().HasData(new User { Id = 1, Account = "root", Name = "root", Password = rootPassword.Password, Salt = rootPassword.Salt });
        // The many-to-many link has no class of its own, so the seed row is an anonymous object.
        // Its property names must match the join table's keys. The row pairs user 1 (root) with
        // claim 1 (RootAdmin).
        modelBuilder.Entity<User>().HasMany(u => u.Claims).WithMany()
            .UsingEntity(j => j.HasData(new { UserId = 1, ClaimsId = 1 }));

        // API keys get their own join table to claims, again with no navigation back from
        // ClaimEntity.
        modelBuilder.Entity<ApiKey>().HasMany(k => k.Claims).WithMany();

        // A key of its own, so that SQLite numbers the rows.
        modelBuilder.Entity<FuncResource>().OwnsMany(f => f.AllowedClaims, a => a.HasKey("Id"));
        // The seeded resource has no allowed claims.
        modelBuilder.Entity<FuncResource>().HasData(new FuncResource { Id = 1, UniqueName = "root" });
    }
}
