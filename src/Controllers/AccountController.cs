/*
 * Exposes user account administration over HTTP: paged listing, details, enabling and disabling,
 * creation, password change and reset, profile updates, local-login switching and claim
 * assignment. Each action checks its required inputs first and returns a field error early, then
 * delegates to the user manager, the user repository or the claims service. It maps their result
 * or error values into Resp wrappers. Policies on the attributes gate most actions; ChangePassword
 * and UpdateProfile also authorise against the target account, and ResetPassword is anonymous,
 * relying on a reset token.
 */
using Itminus.FSharpExtensions;
using FenbeRen.One.Shared;
using FenbeRen.One.Users;
using FenbeRen.One.WebApi.Auth;
using FenbeRen.One.WebApi.Auth.Authorizatoin.AdminOrSameUser;
using FenbeRen.Zero.Core;
using FenbeRen.Zero.Shared;
using static FenbeRen.One.Shared.ResetPasswordParams;
using static FenbeRen.One.Users.WrappedPassword;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

using Logger = Microsoft.Extensions.Logging.ILogger<FenbeRen.One.WebApi.Controllers.AccountController>;
using UserManager = FenbeRen.One.Users.IUserManager;
using UserRepo = FenbeRen.One.Users.IUserRepo;

namespace FenbeRen.One.WebApi.Controllers;

/// <summary>
/// The route puts the action name last, so Users is served at api/sys-admin/Account/Users; the
/// class-level Authorize requires an authenticated caller unless an action opts out with
/// AllowAnonymous.
/// </summary>
[ApiController]
[Authorize]
[Area("sys-admin")]
[Route("api/[area]/[controller]/[action]")]
public class AccountController : ControllerBase
{

    private readonly UserManager _userMgr;
    private readonly UserRepo _userRepo;
    private readonly IUserClaimsMgmtBiz _userClaimsMgntBiz;
    private readonly IAuthorizationService _authZService;
    private readonly Logger _logger;

    public AccountController(UserManager userMgr, UserRepo userRepo, IUserClaimsMgmtBiz userClaimsMgntBiz, IAuthorizationService authZService, Logger logger)
    {
        _userMgr = userMgr;
        _userRepo = userRepo;
        _userClaimsMgntBiz = userClaimsMgntBiz;
        _authZService = authZService;
        _logger = logger;


    }
    [HttpGet]
    [Authorize(Policy=AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<PagedResp<User>> Users(int current, int pageSize, string account, string code, string name){
        // Query parameters left unbound arrive as 0, so they fall back to page 1 and 100 rows;
        // negative values are passed through unchanged.
        if(current == 0){
            current = 1;
        }
        if(pageSize == 0){
            pageSize = 100;
        }
       var result = await
            _userRepo.PaginateAsync(current, pageSize, 
                q => {
                    // Users with Id 5 or lower are never listed; each non-empty filter adds a
                    // further substring condition, so filters combine with AND.
                    var query = 
                        q.Where(user => user.Id > 5);
                    if(!string.IsNullOrEmpty( account ))
                        query = query.Where( u => u.Account.Contains(account));
                    if(!string.IsNullOrEmpty(code))
                        query = query.Where( u => u.Code.Contains(code));
                    if(!string.IsNullOrEmpty(name))
                        query = query.Where(u => u.Name.Contains(name));
                     // A fixed order by Id keeps page boundaries stable, e.g. current=0,
                     // pageSize=0, name="li" yields the first 100 users with Id above 5 whose Name
                     // contains "li".
                     query = query.OrderBy(u => u.Id);      

                    return query;   
                });
        return result.ToPagedResp();
    }

    [HttpGet]
    [Authorize(Policy=AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<Resp<User>> Details(string account){
        if(string.IsNullOrEmpty(account)){
            return ErrorInfo.MakeFieldError("account", "不可为空");
        }
        var user = 
            await _userRepo.LoadUserWithClaimsAsync(account, false);
        if(user is null){
            return ErrorInfo.MakeFieldError("account", "找不到相关账号");
        }
        // Hash and salt are blanked on the loaded entity before it is serialised to the caller.
        user.Password = ""; 
        user.Salt = "";
        return user.ToSuccessfulResp();
    }


    [HttpPost]
    [Authorize(Policy=AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<Resp<User>> EnableAccount(string account){
        if(string.IsNullOrEmpty(account))
            return ErrorInfo.MakeFieldError("account", "不可为空"); 
        var res = 
            await _userMgr.EnableUserAsync(account);
        // A string error becomes an ErrorInfo with an empty code, while a successful User passes
        // through unchanged.
        return res.SelectError( e => new ErrorInfo(){
            Code = "", 
            Message = e
        });
    }

    [HttpPost]
    [Authorize(Policy=AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<Resp<User>> DisableAccount(string account){
        if(string.IsNullOrEmpty(account))
            return ErrorInfo.MakeFieldError("account", "不可为空");
        var res = 
            await _userMgr.DisableUserAsync(account);
        // Same error mapping as EnableAccount.
        return res.SelectError( e => new ErrorInfo(){
            Code = "", 
            Message = e
        });
    }



    [HttpPost]
    [Authorize(Policy=AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<Resp<User>> CreateUser([FromBody] CreateUserParams input){
        if(string.IsNullOrEmpty(input.UserName))
            return ErrorInfo.MakeFieldError(nameof(input.UserName), "不可为空");
        // Password may be empty only when a UserCode is supplied; the error is then reported
        // against Password.
        if(string.IsNullOrEmpty(input.Password) && string.IsNullOrEmpty(input.UserCode))
            return ErrorInfo.MakeFieldError(nameof(input.Password), "不可为空");
        if(string.IsNullOrEmpty(input.Sername))
            return ErrorInfo.MakeFieldError(nameof(input.Sername), "不可为空");
        // Unrecognised role values fall back to "Ope", the same as OPE.
        var role = input.Role switch {
            CreateUserRoles.Root => "RootAdmin", 
            CreateUserRoles.PE => "PE", 
            CreateUserRoles.ME => "ME", 
            CreateUserRoles.TEC => "Tec", 
            CreateUserRoles.OPE => "Ope", 
            _ => "Ope" 
        }; 

        var createRes = 
            await _userMgr.CreateUserAsync(input.UserName, input.Password, input.Sername, input.UserCode, role);



        if(createRes.IsError)
        {
            // Creation failures are reported with code "400"; on success hash and salt are blanked
            // below.
            return createRes.ToResp("400");
        }
        else
        {   var user = 
                createRes.ResultValue;
            user.Password = "";
            user.Salt = "";
            return user.ToSuccessfulResp();
        }
    }

    [HttpPost]
    [Authorize(Policy=AuthDefines.Policy_CookieAuthOrApiKeyAuth)]
    public async Task<Resp<User>> ChangePassword([FromBody] ChangePasswordParams input){
        if(string.IsNullOrEmpty(input.UserName)){
            return ErrorInfo.MakeFieldError(nameof(input.UserName), "不可为空");    
        };
        if(string.IsNullOrEmpty(input.OldPassword)){
            return ErrorInfo.MakeFieldError(nameof(input.OldPassword), "不可为空");    
        }
        if(string.IsNullOrEmpty(input.NewPassword)){
            return ErrorInfo.MakeFieldError(nameof(input.NewPassword), "不可为空");
        }
        // The target user name is passed as the resource, so the requirement's handler decides
        // whether this caller may act on that account.
        var authZRes = await _authZService.AuthorizeAsync(User, new List<string>{input.UserName}, new AdminApiKeyOrSameUserAuthRequirement() );
        if(!authZRes.Succeeded){
            return ErrorInfo.MakeNew("403", "无此权限");
        }

        // The old password is validated first and its failure is tagged "400". The change runs
        // only if validation succeeded, and its failure is tagged "500". The later Selects blank
        // Password and Salt through assignments inside anonymous objects, then unwrap to the user.
        var result = 
            await _userMgr.ValidateUserAsync(input.UserName, input.OldPassword)
                .SelectError(msg => new ErrorInfo(){ Message = msg, Code="400"})
                .SelectMany( _valid => 
                    _userMgr.ChangePasswordAsync(input.UserName, input.NewPassword)
                        .SelectError(msg => new ErrorInfo(){ Message = msg, Code = "500"}), 
                    (valid, user) => (valid, user) 
                ).Select( c => new { c, cn = c.user.Password = ""})
                .Select(c => new { c, cn = c.c.user.Salt = ""})
                .Select(c => c.c.c.user)
                ;

        return result.ToResp();
    }

    [HttpPost]
    [AllowAnonymous]
    public async Task<IActionResult> ResetPassword([FromQuery] string? token, [FromBody] ResetPasswordParams input){
        #region Pre Conditions
        // Both field errors are collected before returning, so a request missing name and password
        // reports the two together as a plain BadRequest.
        if (string.IsNullOrEmpty(input.UserName)){
            ModelState.AddModelError(nameof(input.UserName), "不可为空");
        }
        if (string.IsNullOrEmpty(input.Password)){
            ModelState.AddModelError(nameof(input.Password), "不可为空");
        }
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }
        // Token problems are returned as a ValidationProblem response, unlike the field errors
        // above.
        if (string.IsNullOrEmpty(token))
        {
            ModelState.AddModelError(nameof(token), "Token不得为空！");
            _logger.LogDebug("当前无Token，无法重置用户密码");
            return ValidationProblem(ModelState);
        }

        // The token is checked against the submitted user name before any password change is
        // attempted.
        if (!_userMgr.ValidateResetPasswordToken(input.UserName, token)){
            ModelState.AddModelError(nameof(token), "当前Token无效！");
            _logger.LogDebug("当前Token无效，无法重置用户密码");
            return ValidationProblem(ModelState);
        }

        #endregion
        var modifyResult = 
            await _userMgr.ChangePasswordAsync(input.UserName, input.Password);
        // The raw result is serialised, unlike the Resp wrappers the other actions return, with
        // hash and salt blanked as ChangePassword does.
        if (modifyResult.IsOk){
            modifyResult.ResultValue.Password = "";
            modifyResult.ResultValue.Salt = "";
        }
        return new JsonResult(modifyResult);

    }


    [HttpPost]
    [Authorize]
    public async Task<Resp<User>> UpdateProfile([FromBody] Input_UpdateUserProfile input){
        if(string.IsNullOrEmpty(input.Account)){
            return ErrorInfo.MakeFieldError(nameof(input.Account), "不可为空");    
        };
        
        // The same-user requirement is tried first; if it fails, the admin policy is evaluated as
        // a fallback, and only when both fail is 403 returned.
        var authZRes = await _authZService.AuthorizeAsync(User, new List<string>{input.Account}, new AdminApiKeyOrSameUserAuthRequirement() );
        if(!authZRes.Succeeded){
            var adminCheck = await _authZService.AuthorizeAsync(User, AuthDefines.Policy_IsSysAdminOrRootAdmin); 
            if(!adminCheck.Succeeded)
                return ErrorInfo.MakeNew("403", "无此权限");
        }

        var updateResult = await _userMgr.UpdateProfileAsync(input);
        // Update failures are reported with code "400".
        return updateResult.ToResp("400"); 
    }

    [HttpPost]
    [Authorize(Policy=AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<Resp<User>> SetLocalLoginBehavior([FromBody] Input_SetLocalLoginBehavior input){
        if(string.IsNullOrEmpty(input.Account)){
            return ErrorInfo.MakeFieldError(nameof(input.Account), "不可为空");
        }
        // Input_SetLocalLoginBehavior's Allowed flag is passed through as-is; failures get code
        // "400".
        var result = 
            await _userMgr.SetLocalLoginBehavior(input.Account, input.Allowed); 
        return result.ToResp("400");
    }


    [HttpPost]
    [Authorize(Policy=AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<Resp<User>> AddClaimForUser([FromBody] Input_User_ChangeClaimForUser input){
        if(string.IsNullOrEmpty(input.Account)){
            return ErrorInfo.MakeFieldError(nameof(input.Account), "账号名不可为空");
        }
        // An id of 0, which is what an omitted ClaimEntityId binds to, is treated as missing.
        if(input.ClaimEntityId == 0){
            return ErrorInfo.MakeFieldError(nameof(input.ClaimEntityId), "ClaimEntityId不可为空");
        }
        var result = 
            await _userClaimsMgntBiz.AddClaimForUserAsync(input);
        // The claims service's error type converts itself through ToErrorInfo rather than the
        // string mapping used by the enable and disable actions.
        return result.SelectError(e => e.ToErrorInfo());
    }

    [HttpPost]
    [Authorize(Policy=AuthDefines.Policy_IsSysAdminOrRootAdmin)]
    public async Task<Resp<User>> RemoveClaimForUser([FromBody] Input_User_ChangeClaimForUser input){
         // Validation is identical to AddClaimForUser.
         if(string.IsNullOrEmpty(input.Account)){
            return ErrorInfo.MakeFieldError(nameof(input.Account), "账号名不可为空");
        }
        if(input.ClaimEntityId == 0){
            return ErrorInfo.MakeFieldError(nameof(input.ClaimEntityId), "ClaimEntityId不可为空");
        }
        var result = 
            await _userClaimsMgntBiz.RemoveClaimForUserAsync(input);
        return result.SelectError(e => e.ToErrorInfo());
    }
}
