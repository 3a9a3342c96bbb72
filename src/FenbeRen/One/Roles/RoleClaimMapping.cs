namespace FenbeRen.One.Roles;

/// <summary>
/// Makes the claim ClaimEntityId a child of the role claim RoleId: users of the role hold it.
/// </summary>
public class RoleClaimMapping
{
    public int Id { get; set; }
    public int RoleId { get; set; }
    public int ClaimEntityId { get; set; }
}

public class Input_RoleChild
{
    public int RoleId { get; set; }
    public int ClaimEntityId { get; set; }
}
