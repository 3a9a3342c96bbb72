/*
 * Constant policy-name strings shared by authorization attributes and policy registration. Each
 * value is the exact key a policy is registered and looked up under, so changing one means
 * changing both sides.
 */
namespace FenbeRen.One.WebApi.Auth;

public static class AuthDefines
{
    public const string Policy_CookieAuthOrApiKeyAuth = "Policy_CookieAuth_Or_ApiKeyAuth";

    /// <summary>
    /// 允许变电站调用
    /// </summary>
    public const string Policy_SubstationApiKeyAuth = "Policy_Substation_ApiKeyAuth";

    /// <summary>
    /// 需要管理员Key, 切通过APIKey登录
    /// </summary>
    public const string Policy_AdminApiKeyAuth = "Policy_Admin_ApiKeyAuth";

    /// <summary>
    /// 需要管理员Key, 和/或用户(和用户为同一个用户在其他客户端的登录)取决于Action
    /// 约定: 当提供User Role,时，表示只有该User可访问，当未提供User Role时，表示不限制用户
    /// </summary>
    public const string Policy_AdminApiKeyAuthOrSameUserCookieAuth = "Policy_Admin_ApiKeyAuth_Or_SameUser_CookieAuth";

    /// <summary>
    /// 站点系统管理员/运维人员
    /// 试用一个系统
    /// </summary>
    public const string Policy_IsSysAdmin = "Policy_SysAdmin";

    /// <summary>
    /// Built by concatenation at compile time, so the name is the literal text Choice:
    /// policy='Policy_SysAdmin' |  role='RootAdmin' with its quotes and spaces. A lookup must match
    /// that text exactly.
    /// </summary>
    public const string Policy_IsSysAdminOrRootAdmin = "Choice: policy='" + Policy_IsSysAdmin + "' |  role='RootAdmin' ";


    /// <summary>
    /// The value strings differ from the constant names, so always reference the constants rather
    /// than retyping the text.
    /// </summary>
    public const string Policy_CookieAuthAndAdmin = "Policy_CookieAuth_AndAdmin";
    public const string Policy_CookieAuthAndPE = "Policy_CookieAuth_AndPE";
    public const string Policy_CookieAuthAndME = "Policy_CookieAuth_AndME";
    public const string Policy_CookieAuthAndTec = "Policy_CookieAuth_AndTec";
    public const string Policy_CookieAuthAndOpe = "Policy_CookieAuth_AndOpc";



}
