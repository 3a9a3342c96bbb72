/*
 * Options for the API key authentication scheme: its registered scheme name and a key prefix.
 */
using Microsoft.AspNetCore.Authentication;

namespace FenbeRen.One.WebApi.Auth.ApiKeyAuthentication;

public class ApiKeyAuthOpts : AuthenticationSchemeOptions
{
    public const string DefaultAuthenticationSchemeName = "SmartPackApiKey.AuthScheme";
    public string KeyPrefix = "SmartPack.Client.Key";
}
