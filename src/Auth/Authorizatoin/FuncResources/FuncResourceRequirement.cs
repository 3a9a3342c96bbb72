/*
 * Requirement holding the function-resource unique name checked by
 * FuncResourceAuthorizationHandler.
 */
using Microsoft.AspNetCore.Authorization;

namespace FenbeRen.One.WebApi.Auth.Authorizatoin.FuncResources;

public class FuncResourceRequirement : IAuthorizationRequirement
{
    public string UniqueName { get; set; } = string.Empty;
}
