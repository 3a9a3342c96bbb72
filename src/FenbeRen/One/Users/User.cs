using FenbeRen.One.Claims;

namespace FenbeRen.One.Users;

public class User
{
    public int Id { get; set; }
    public string Account { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>
    /// The card number that LoginByCard takes.
    /// </summary>
    public string Code { get; set; } = "";

    /// <summary>
    /// The salted hash that WrappedPassword makes, never the password itself.
    /// </summary>
    public string Password { get; set; } = "";
    public string Salt { get; set; } = "";
    public bool IsEnabled { get; set; } = true;
    public bool IsLocalLoginAllowed { get; set; } = true;

    /// <summary>
    /// The claims given to the user, its roles among them.
    /// </summary>
    public IList<ClaimEntity> Claims { get; set; } = new List<ClaimEntity>();
}

public class Input_UpdateUserProfile
{
    public string Account { get; set; } = "";
    public string Name { get; set; } = "";
}

public class Input_SetLocalLoginBehavior
{
    public string Account { get; set; } = "";
    public bool Allowed { get; set; }
}

public class Input_User_ChangeClaimForUser
{
    public string Account { get; set; } = "";
    public int ClaimEntityId { get; set; }
}
