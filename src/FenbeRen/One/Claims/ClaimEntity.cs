namespace FenbeRen.One.Claims;

/// <summary>
/// A claim that users, roles, API keys and function resources refer to. A role is a ClaimEntity
/// of the role claim type. Removing one only sets IsDeleted.
/// </summary>
public class ClaimEntity
{
    public int Id { get; set; }
    public string ClaimType { get; set; } = "";
    public string ClaimValue { get; set; } = "";
    public bool IsDeleted { get; set; }
}

public class Input_AddClaimEntity
{
    public string ClaimType { get; set; } = "";
    public string ClaimValue { get; set; } = "";
}

public class Input_UpdateClaimEntity
{
    public int Id { get; set; }
    public string ClaimType { get; set; } = "";
    public string ClaimValue { get; set; } = "";
}

public class Input_RemoveClaimEntity
{
    public int Id { get; set; }
}
