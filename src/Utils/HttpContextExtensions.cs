/*
 * Reads the standard NameIdentifier and Name claims of the request's user. Each returns null when
 * the claim is absent.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace FenbeRen.One.WebApi.Utils
{
    public static class HttpContextExtensions
    {
        public static string GetStdUserId(this HttpContext context)
        {
            return context.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        }

        public static string GetStdUserName(this HttpContext context)
        {
            return context.User.FindFirst(ClaimTypes.Name)?.Value;
        }
    }
}
