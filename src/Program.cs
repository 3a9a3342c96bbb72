/*
 * Starts the web application. It registers MVC with Newtonsoft JSON, the program's authentication
 * and authorization, its settings, the SQLite context, and a scoped repository and business
 * service for each area. It then creates the database on first run and maps the controllers behind
 * authentication and authorization.
 */
using FenbeRen.One.ApiKeys;
using FenbeRen.One.Claims;
using FenbeRen.One.FuncResources;
using FenbeRen.One.Roles;
using FenbeRen.One.Shared;
using FenbeRen.One.Users;
using FenbeRen.One.WebApi.Auth;
using FenbeRen.Reviews.WebApi;
using FenbeRen.Zero.DAL;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);

// The actions check their own empty inputs, so MVC must not reject them first.
builder.Services.AddControllers(o => o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true)
    .AddNewtonsoftJson()
    .AddOneWebApi();
builder.Services.AddOneAuth(_ => { });
builder.Services.Configure<OneSettings>(builder.Configuration.GetSection(nameof(OneSettings)));
// The connection string is the one named Default. The tests replace it with a temporary file.
builder.Services.AddDbContext<AsZeroDbContext>(o => o.UseSqlite(builder.Configuration.GetConnectionString("Default")));
builder.Services.AddScoped<IUserRepo, UserRepo>();
builder.Services.AddScoped<IUserManager, UserManager>();
builder.Services.AddScoped<IUserClaimsMgmtBiz, UserClaimsMgmtBiz>();
builder.Services.AddScoped<IApiKeyRepo, ApiKeyRepo>();
builder.Services.AddScoped<IApiKeyBiz, ApiKeyBiz>();
builder.Services.AddScoped<IClaimEntityRepo, ClaimEntityRepo>();
builder.Services.AddScoped<IClaimEntityBiz, ClaimEntityBiz>();
builder.Services.AddScoped<IRoleQry, RoleQry>();
builder.Services.AddScoped<IRoleClaimMappingBiz, RoleClaimMappingBiz>();
builder.Services.AddScoped<IFuncResourceRepo, FuncResourceRepo>();
builder.Services.AddScoped<IFuncResourceBiz, FuncResourceBiz>();

var app = builder.Build();

// The context is registered per scope, so one scope is made for this start-up work and disposed
// after it.
using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<AsZeroDbContext>();
    // Users and API keys with Id 1 to 5 are built in, so the ones the program creates start at 6.
    if (db.Database.EnsureCreated())
        db.Database.ExecuteSqlRaw("UPDATE sqlite_sequence SET seq = 5 WHERE name = 'Users'; INSERT INTO sqlite_sequence (name, seq) VALUES ('ApiKeys', 5);");
}

// Authentication runs before authorization so that the policies see the signed-in user.
app.UseAuthentication();
app.UseAuthorization();
app.UseOneMfeStatics();
app.MapControllers();
app.Run();

public partial class Program
{
}
