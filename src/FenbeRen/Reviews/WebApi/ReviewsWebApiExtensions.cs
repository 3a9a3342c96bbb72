/*
 * Extension methods that plug the assembly holding AccountController into MVC as an application
 * part. They also serve that assembly's embedded static files.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using FenbeRen.One.WebApi.Controllers;
using FenbeRen.One.WebApi.Utils;

namespace FenbeRen.Reviews.WebApi
{
    public static class ReviewsWebApiExtensions
    {
        public static IMvcBuilder AddOneWebApi(this IMvcBuilder mvcBuilder)
        {
            mvcBuilder.AddApplicationPart(typeof(AccountController).Assembly);
            return mvcBuilder;
        }

        public static IApplicationBuilder UseOneMfeStatics(this IApplicationBuilder appBuilder)
        {
            // Served under "/mfe.fenberen.one" from the default "StaticFiles" embedded folder.
            appBuilder.ServeStaticFilesFromAssembly("/mfe.fenberen.one", typeof(AccountController).Assembly);
            return appBuilder;
        }
    }
}
