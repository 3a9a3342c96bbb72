namespace FenbeRen.One.Shared;

public class OneSettings
{
    public bool DisableCardLogin { get; set; }

    /// <summary>
    /// Key of the reset-password token: the hex HMAC-SHA256 of the user name. Empty means that no
    /// token is valid.
    /// </summary>
    public string ResetPasswordTokenKey { get; set; } = "";
}
