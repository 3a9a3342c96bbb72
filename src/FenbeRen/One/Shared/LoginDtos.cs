/*
 * Request and result shapes for password and card login, user creation, password change and
 * password reset; they hold no logic.
 */
namespace FenbeRen.One.Shared;

public class LoginParams
{
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
}

/// <summary>
/// ValidateCardNoAsync matches CardNo against User.Code.
/// </summary>
public class LoginByCard
{
    public string CardNo { get; set; } = "";
}

public class LoginResultDto
{
    public bool Status { get; set; }
}

public enum CreateUserRoles
{
    Root,
    PE,
    ME,
    TEC,
    OPE,
}

public class CreateUserParams
{
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string Sername { get; set; } = "";
    public string UserCode { get; set; } = "";
    /// <summary>
    /// Nullable, so a create request may leave the role out.
    /// </summary>
    public CreateUserRoles? Role { get; set; }
}

public class ChangePasswordParams
{
    public string UserName { get; set; } = "";
    public string OldPassword { get; set; } = "";
    public string NewPassword { get; set; } = "";
}

public class ResetPasswordParams
{
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
}
