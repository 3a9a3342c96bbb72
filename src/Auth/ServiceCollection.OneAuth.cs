/*
 * Registers the application's authentication and authorization: a default cookie scheme that
 * answers unauthenticated and forbidden requests with JSON instead of redirects, an API-key
 * scheme, and a set of named policies built on claims from either scheme. Callers pass a delegate
 * that fills a OneAuthBuilder with extra configuration. Those delegates are only queued at first.
 * They are replayed after the built-in schemes and policies are registered, so they can build on
 * them. IUserManagerEx turns an account's stored claims into a principal tagged with the cookie
 * scheme.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using FenbeRen.One.ApiKeys;
using FenbeRen.One.Users;
using FenbeRen.One.WebApi.Auth.ApiKeyAuthentication;
using FenbeRen.One.WebApi.Auth.Authorizatoin.AdminOrSameUser;
using FenbeRen.One.WebApi.Auth.Authorizatoin.FuncResources;
using FenbeRen.One.WebApi.Auth.Authorizatoin.LogicalOr;
using FenbeRen.Zero.DAL;
using FenbeRen.Zero.Shared;

namespace FenbeRen.One.WebApi.Auth
{
    static class IUserManagerEx
    {
        /// <summary>
        /// Returns null when the loaded claim list is null or empty; otherwise it wraps all the
        /// claims in a single identity and principal.
        /// </summary>
        public static async Task<ClaimsPrincipal?> LoadClaimsPrincipalAsync(this IUserManager userMgr, string account)
        {
            var claimsList = await userMgr.LoadUserClaimsAsync(account);
            if (claimsList is null || claimsList.Count == 0)
            {
                return null;
            }

            // Giving the identity a non-null authentication type makes IsAuthenticated true;
            // without it the principal would count as anonymous.
            ClaimsIdentity identity = new ClaimsIdentity(claimsList,
                CookieAuthenticationDefaults.AuthenticationScheme);
            var principal = new ClaimsPrincipal(identity);
            return principal;
        }
    }
    /// <summary>
    /// Collects authentication and authorization delegates in call order; nothing runs until
    /// AddOneAuth replays them through the two Apply methods.
    /// </summary>
    public class OneAuthBuilder
    {
        private IList<Action<AuthenticationBuilder>> AuthenticationBuilderConfigs { get; } = new List<Action<AuthenticationBuilder>>();
        private IList<Action<AuthorizationOptions>> AuthorizationOptionsConfigs { get; } = new List<Action<AuthorizationOptions>>();
        public OneAuthBuilder(IServiceCollection services)
        {
            this.Services = services;
        }

        public IServiceCollection Services { get; }

        /// <summary>
        /// Only stores the action and returns the same builder so calls can be chained.
        /// </summary>
        public virtual OneAuthBuilder ConfigAuthentication(Action<AuthenticationBuilder> action)
        {
            this.AuthenticationBuilderConfigs.Add(action);
            return this;
        }

        public virtual OneAuthBuilder ConfigAuthorization(Action<AuthorizationOptions> action)
        {
            this.AuthorizationOptionsConfigs.Add(action);
            return this;
        }

        /// <summary>
        /// Replays the queued actions in the order they were added; a null entry is skipped instead
        /// of throwing.
        /// </summary>
        internal virtual void ApplyConfigForAuthenticationBuilder(AuthenticationBuilder builder)
        {
            foreach (var cfg in this.AuthenticationBuilderConfigs)
            {
                cfg?.Invoke(builder);
            }
        }

        internal virtual void ApplyConfigForAuthorizationOptions(AuthorizationOptions builder)
        {
            foreach (var cfg in this.AuthorizationOptionsConfigs)
            {
                cfg?.Invoke(builder);
            }
        }
    }

    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddOneAuthInternals(this IServiceCollection services)
        {
            // All three handlers share the IAuthorizationHandler service type, so the
            // authorization service offers every requirement to each of them; the
            // AdminApiKeyOrSameUser handler is scoped, the other two are singletons.
            services.AddSingleton<IAuthorizationPolicyProvider, LogicalOrPolicyProvider>();
            services.AddScoped<IAuthorizationHandler, AdminApiKeyOrSameUserAuthorizationHandler>();
            services.AddSingleton<IAuthorizationHandler, LogicalOrAuthorizationHandler>();
            services.AddSingleton<IAuthorizationHandler, FuncResourceAuthorizationHandler>();
            // TryAdd keeps any IHttpContextAccessor that is already registered.
            services.TryAddSingleton<IHttpContextAccessor, HttpContextAccessor>();
            return services;
        }
        public static IServiceCollection AddOneAuth<TDbContext>(this IServiceCollection services, Action<OneAuthBuilder> oneAuthBuilderAction) where TDbContext : Microsoft.EntityFrameworkCore.DbContext
        {
            services.AddOneAuthInternals();
            // Camel-case serializer settings, captured by both cookie event handlers so their
            // error bodies use camelCase property names.
            var camelCaseResolver = new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy()
            };
            var serializerSettings = new JsonSerializerSettings
            {
                ContractResolver = camelCaseResolver
            };
            OneAuthBuilder oneAuthBuilder = new OneAuthBuilder(services);
            // The caller's delegate runs before any scheme exists, but it only queues actions;
            // they are applied below.
            oneAuthBuilderAction?.Invoke(oneAuthBuilder);
            // Cookie is the default scheme, so requests authenticated without naming a scheme use
            // the cookie.
            var authBuilder = services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(opts =>
            {
                opts.LogoutPath = "/api/sys-admin/Account/logout";
                // Replaces the login redirect with a 401 and a JSON error body on every request,
                // so clients get a status code instead of a redirect.
                opts.Events.OnRedirectToLogin = async (ctx) =>
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    ctx.Response.ContentType = "application/json";
                    // Cast to Resp<object> so the body has the same Resp shape the controllers
                    // return.
                    var err = (Resp<object>)ErrorInfo.MakeNew("401", "无操作权限");
                    var payload =
                        JsonConvert.SerializeObject(err, serializerSettings);
                    await ctx.Response.WriteAsync(payload);
                };
                // Always sets 403, but writes the JSON body only for paths under /api; other paths
                // get an empty 403.
                opts.Events.OnRedirectToAccessDenied = async (ctx) =>
                {
                    ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                    if (ctx.Request.Path.StartsWithSegments("/api"))
                    {
                        var err = (Resp<object>)ErrorInfo.MakeNew("403", "无操作权限");
                        var payload = JsonConvert.SerializeObject(err, serializerSettings);
                        await ctx.Response.WriteAsync(payload);
                    }
                };
            }).AddScheme<ApiKeyAuthOpts, ApiKeyAuthencationHandler>("CallaViaApiKey.AuthScheme", opts =>
            {
                // do nothing
            });
            // Applied after both schemes are registered, so queued actions can add further schemes
            // on the same builder.
            oneAuthBuilder.ApplyConfigForAuthenticationBuilder(authBuilder);
            
            // This delegate runs when AuthorizationOptions are first built, not here, so queued
            // authorization actions are replayed at that time too.
            services.AddAuthorization(opts =>
            {
                // Cookie only; passes when a Role claim equals RootAdmin exactly.
                opts.AddPolicy(AuthDefines.Policy_CookieAuthAndAdmin, pb =>
                {
                    pb.AddAuthenticationSchemes(CookieAuthenticationDefaults.AuthenticationScheme);
                    pb.RequireAuthenticatedUser();
                    pb.RequireClaim(ClaimTypes.Role,
                        "RootAdmin");
                });
                
                // Lists both schemes, so a user authenticated by either the cookie or the API key
                // satisfies the policy.
                opts.AddPolicy(AuthDefines.Policy_CookieAuthOrApiKeyAuth, pb =>
                {
                    pb.AddAuthenticationSchemes(CookieAuthenticationDefaults.AuthenticationScheme);
                    pb.AddAuthenticationSchemes("CallaViaApiKey.AuthScheme");
                    pb.RequireAuthenticatedUser();
                });
                
                opts.AddPolicy(AuthDefines.Policy_AdminApiKeyAuth, 
                    pb =>
                    {
                        pb.AddAuthenticationSchemes("CallaViaApiKey.AuthScheme");
                        pb.RequireAuthenticatedUser();
                        // The required value is the enum member's name, e.g. ApiKeyType.Admin
                        // gives "Admin", so the API-key handler must issue the ApiKeyType claim
                        // with that same text.
                        pb.RequireClaim("ApiKeyType", Enum.GetName(typeof(ApiKeyType), ApiKeyType.Admin)!);
                    });

                opts.AddPolicy(AuthDefines.Policy_SubstationApiKeyAuth, pb =>
                {
                    pb.AddAuthenticationSchemes("CallaViaApiKey.AuthScheme");
                    pb.RequireAuthenticatedUser();
                    pb.RequireClaim("ApiKeyType",
                        Enum.GetName(typeof(ApiKeyType), ApiKeyType.Substation)!);
                });

                // Checks ClaimTypes.System for SysAdmin, a different claim from the RootAdmin role
                // used above.
                opts.AddPolicy(AuthDefines.Policy_IsSysAdmin, pb =>
                {
                    pb.AddAuthenticationSchemes(CookieAuthenticationDefaults.AuthenticationScheme);
                    pb.RequireAuthenticatedUser();
                    pb.RequireClaim(ClaimTypes.System,
                        "SysAdmin");
                });
                
                // No scheme is listed, so the user comes from default cookie authentication; the
                // custom requirement's handler makes the admin-key or same-user decision.
                opts.AddPolicy(AuthDefines.Policy_AdminApiKeyAuthOrSameUserCookieAuth, pb =>
                {
                    pb.RequireAuthenticatedUser();
                    pb.AddRequirements(new AdminApiKeyOrSameUserAuthRequirement());
                });

                // Runs after the built-in policies, so a queued action can see them and add more.
                oneAuthBuilder.ApplyConfigForAuthorizationOptions(opts);
            });

            return services;
        }
        
        /// <summary>
        /// Uses AsZeroDbContext as the DbContext type argument.
        /// </summary>
        public static IServiceCollection AddOneAuth(this IServiceCollection services, Action<OneAuthBuilder> oneAuthBuilderAction)
        {
            return services.AddOneAuth<AsZeroDbContext>(oneAuthBuilderAction);
        }
    }
}
