/*
 * Entity and inputs for API keys: ApiKeyBiz creates and changes them, and the authentication
 * handler turns an enabled key into its ApiKeyType claim plus its not-deleted claims.
 */
using FenbeRen.One.Claims;

namespace FenbeRen.One.ApiKeys;

public enum ApiKeyType
{
    Admin,
    Substation,
    JALROLIA_ADMIN,
}

/// <summary>
/// A key that a client sends as "Authorization: SmartPack.Client.Key &lt;Token&gt;".
/// </summary>
public class ApiKey
{
    public int Id { get; set; }
    public string Token { get; set; } = "";
    public ApiKeyType ApiKeyType { get; set; }
    public bool IsEnabled { get; set; } = true;
    public IList<ClaimEntity> Claims { get; set; } = new List<ClaimEntity>();
}

public class Input_ApiKey_Create
{
    public ApiKeyType ApiKeyType { get; set; }
}

public class Input_ApiKey_ChangeClaim
{
    public int ApiKeyId { get; set; }
    public int ClaimEntityId { get; set; }
}
