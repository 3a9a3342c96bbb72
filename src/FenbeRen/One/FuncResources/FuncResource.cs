namespace FenbeRen.One.FuncResources;

/// <summary>
/// A function of the program that users may use when they hold one of its AllowedClaims. The
/// resource with Id 1 is the root of all others.
/// </summary>
public class FuncResource
{
    public int Id { get; set; }
    public string UniqueName { get; set; } = "";
    public int? ParentId { get; set; }
    public IList<AllowedClaim> AllowedClaims { get; set; } = new List<AllowedClaim>();
}

public class AllowedClaim
{
    public string Type { get; set; } = "";
    public string Value { get; set; } = "";
}

public class ClaimItem
{
    public string ClaimType { get; set; } = "";
    public string ClaimValue { get; set; } = "";
}

public class Input_AddFuncResource
{
    public string UniqueName { get; set; } = "";
    public int ParentId { get; set; }
}

public record Input_FuncResource_ReplaceClaimPermissions(int Id, IList<ClaimItem> Claims);

public class Input_FuncResource_ClaimPermission
{
    public int FuncResourceId { get; set; }
    public string ClaimType { get; set; } = "";
    public string ClaimValue { get; set; } = "";
}
