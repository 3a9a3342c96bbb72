/*
 * Handles cookie sign-in for the web API. Card-number and username/password logins check the
 * input, validate the user through IUserManager, reject users without local login, load a claims
 * principal and issue a cookie under the cookie authentication scheme. Other actions sign out,
 * list the current principal's claims, and build a profile of the current user with function
 * resources looked up from its claims. Failures return ErrorInfo values with string codes such as
 * "400" and "401", which convert to the Resp result type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Itminus.FSharpExtensions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using FenbeRen.One.Claims;
using FenbeRen.One.FuncResources;
using FenbeRen.One.Shared;
using FenbeRen.One.Users;
using FenbeRen.One.WebApi.Auth;
using FenbeRen.Zero.Shared;

namespace FenbeRen.One.WebApi.Controllers
{
    /// <summary>
    /// Actions are routed by their action name under api/Login/. The class-level Authorize means
    /// only actions marked AllowAnonymous are reachable without a cookie.
    /// </summary>
    [ApiController]
    [Route("api/[controller]/[action]")]
    [Authorize] // 由于一般是通过前端页面组织调用， 所以需要开启cookie的授权， 后端自行负责权限验证
    public class LoginController : ControllerBase
    {
        /// <summary>
        /// Settings snapshot taken once at construction; DisableCardLogin gates the card login
        /// action.
        /// </summary>
        private readonly OneSettings _opts;
        private readonly IUserManager _userMgr;
        private readonly IFuncResourceRepo _resourceRepo;

        public LoginController(IOptions<OneSettings> opts, IUserManager userMgr, IFuncResourceRepo resourceRepo)
        {
            _opts = opts.Value;
            _userMgr = userMgr;
            _resourceRepo = resourceRepo;
        }

        [AllowAnonymous]
        [HttpPost]
        public async Task<Resp<LoginResultDto>> LoginByCardAsync([FromBody] LoginByCard input)
        {
            // Checked before the input, so a disabled feature answers "401" even when the card
            // number is empty.
            if (_opts.DisableCardLogin)
            {
                return ErrorInfo.MakeNew("401", "卡号登录被禁用");
            }
            if (string.IsNullOrEmpty(input.CardNo))
            {
                return ErrorInfo.MakeFieldError("CardNo", "卡号不可为空");
            }
            // The result holds the message in ErrorValue on failure and the user in ResultValue on
            // success.
            var validated = await _userMgr.ValidateCardNoAsync(input.CardNo);
            if (validated.IsError)
            {
                return ErrorInfo.MakeNew("400", validated.ErrorValue);
            }
            var user = validated.ResultValue;
            var account = user.Account;
            if (!user.IsLocalLoginAllowed)
            {
                return ErrorInfo.MakeNew("400", "用户被禁止本地登录");
            }
            // The principal is loaded by the user's account, not the card number, so card and
            // password logins produce the same claims.
            var principal = await _userMgr.LoadClaimsPrincipalAsync(account);
            if (principal == null)
            {
                return ErrorInfo.MakeNew("400", "加载用户凭据错误");
            }
            // The ticket expires 99 years from now. AllowRefresh lets the cookie handler renew it.
            var authprop = new AuthenticationProperties { AllowRefresh = true, ExpiresUtc = DateTimeOffset.UtcNow.AddYears(99) };
            // Writes the authentication cookie onto the response. It must run before the success
            // result is returned.
            await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal, authprop);
            var result = new LoginResultDto { Status = true };
            return result.ToSuccessfulResp();
        }

        [AllowAnonymous]
        [HttpPost]
        public async Task<Resp<LoginResultDto>> LoginAsync([FromBody] LoginParams input)
        {
            if (string.IsNullOrEmpty(input.UserName))
            {
                return ErrorInfo.MakeFieldError("UserName", "不可为空");
            }
            if (string.IsNullOrEmpty(input.Password))
            {
                return ErrorInfo.MakeFieldError("Password", "不可为空");
            }
            // The query chains validation, the local-login check, claims loading and sign-in. When
            // loginResult is an error, its message is returned below with code "400".
            var loginResult = await (
                from validateUser in _userMgr.ValidateUserAsync(input.UserName, input.Password)
                from checkLocalLoginAllowed in validateUser.IsLocalLoginAllowed.MustTrue($"用户{input.UserName}不允许本地登录").ToTask()
                from principal in _userMgr.LoadClaimsPrincipalAsync(input.UserName).MapNullableToResult("无法加载用户凭证")
                let authprop = new AuthenticationProperties { AllowRefresh = true, ExpiresUtc = DateTimeOffset.UtcNow.AddYears(99) }
                from _ in HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal, authprop).WithOkResult<ValueTuple, string>(default(ValueTuple))
                select (principal, authprop));
            if (loginResult.IsError)
            {
                return ErrorInfo.MakeNew("400", loginResult.ErrorValue);
            }
            var result = new LoginResultDto { Status = true };
            return result.ToSuccessfulResp();
        }

        [HttpGet]
        [HttpPost]
        [Authorize]
        public async Task<IActionResult> LogoutAsync()
        {
            // RedirectUri "/" travels in the sign-out properties. The action itself answers with
            // 200 Ok.
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme, new AuthenticationProperties { RedirectUri = "/" });
            return Ok();
        }

        [Authorize]
        [HttpGet]
        public IEnumerable<ClaimEntity> Claims()
        {
            // The Select is lazy, so claims are projected only when the response is serialized.
            var claims = HttpContext.User.Claims
                .Select(c => new ClaimEntity { ClaimType = c.Type, ClaimValue = c.Value });
            return claims;
        }

        [HttpGet]
        [AllowAnonymous]
        public async Task<Resp<CurrentUserDto>> CurrentUser()
        {
            // Null-conditional because this action allows anonymous callers.
            var userId = User?.FindFirst(c => c.Type == ClaimTypes.NameIdentifier)?.Value;
            // Anonymous callers get a success response with empty Name and UserId rather than an
            // error.
            if (User == null || string.IsNullOrEmpty(userId))
            {
                return Resp<CurrentUserDto>.MakeSuccess(new CurrentUserDto { Name = "", UserId = "" });
            }
            // For example, two Role claims "admin" and "ops" give RoleNames ["admin","ops"].
            var roles = User.Claims.Where(c => c.Type == ClaimTypes.Role).Select(c => c.Value).ToList();
            var claims = User.Claims.Select(c => new ClaimItem { ClaimType = c.Type, ClaimValue = c.Value }).ToList();
            // The user is looked up by the NameIdentifier claim value.
            var user = await _userMgr.GetUserMainAsync(userId);
            if (user == null)
            {
                // CurrentUserDto.Empty has UserId "" and a null Name.
                return Resp<CurrentUserDto>.MakeSuccess(CurrentUserDto.Empty);
            }
            // Resources are resolved from every claim of the principal, not only from role claims.
            var funcs = await _resourceRepo.ListFuncResourcesForClaimAsync(claims);
            var ret = new CurrentUserDto
            {
                Name = user.Name,
                UserId = user.Account,
                RoleNames = roles ?? new List<string>(),
                Claims = claims ?? new List<ClaimItem>(),
                FuncResources = funcs
            };
            return ret.ToSuccessfulResp();
        }

        // FAKE IMPL: 
        [HttpGet]
        [Authorize(AuthenticationSchemes = CookieAuthenticationDefaults.AuthenticationScheme)]
        public PagedResp<NoticeItem> Notices()
        {
            var userId = User.FindFirst(c => c.Type == ClaimTypes.NameIdentifier)?.Value;
            var ret = new PagedList<NoticeItem>(new List<NoticeItem>(), 0, 1, 10);
            return ret.ToPagedResp();
        }

        /// <summary>
        /// Avatar, Email, Title and Group are not set by CurrentUser and serialize as null.
        /// </summary>
        public class CurrentUserDto
        {
            public string Name { get; set; }
            public string Avatar { get; set; }
            public string Email { get; set; }
            public string Title { get; set; }
            public string Group { get; set; }
            public string UserId { get; set; } = "";
            public IList<string> RoleNames { get; set; } = new List<string>();
            public IList<ClaimItem> Claims { get; set; } = new List<ClaimItem>();
            public IList<FuncResource> FuncResources { get; set; } = new List<FuncResource>();

            /// <summary>
            /// One instance shared by all requests, so mutating it changes every later response
            /// that returns it.
            /// </summary>
            public static readonly CurrentUserDto Empty = new CurrentUserDto();
        }

        public class NoticeItem
        {
            public string Id { get; set; } = "";
            public string Key { get; set; }
            public string Avatar { get; set; }
            public string Title { get; set; }
            public string Description { get; set; }
            public string Extra { get; set; }
            public string Status { get; set; }
            public DateTime Datetime { get; set; }
            public bool? Read { get; set; }
            /// <summary>
            /// Nullable, so an unset type is distinguishable from Notification (0).
            /// </summary>
            public NoticeItemType? Type { get; set; }

            /// <summary>
            /// Explicit values keep the numeric mapping stable if members are reordered.
            /// </summary>
            public enum NoticeItemType
            {
                Notification = 0,
                Message = 1,
                Event = 2,
            }
        }
    }
}
