/*
 * Registers static-file middleware over a file provider. The provider can come from a physical
 * directory or from an assembly's embedded resources, with the embedded resource root derived from
 * the manifest resource names.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

namespace FenbeRen.One.WebApi.Utils
{
    public static class ApplicationBuilderServiceExtensions
    {
        /// [requestPath]: 如 /xxx/, 不需要是个带root的绝对路径
        public static void ServeStaticAssets(this IApplicationBuilder app, string requestPath, IFileProvider fileprovider)
        {
            // UseDefaultFiles must be registered before UseStaticFiles. It only rewrites a folder
            // request to its default document, which the static file middleware then serves from
            // the same provider and path.
            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = fileprovider, RequestPath = requestPath });
            app.UseStaticFiles(new StaticFileOptions { RequestPath = requestPath, FileProvider = fileprovider });
        }

        /// [requestPath]: 如 /xxx/, 不需要是个带root的绝对路径
        /// [rootPath]: 物理硬盘路径
        public static void ServeStaticAssets(this IApplicationBuilder app, string requestPath, string rootPath)
        {
            var fileprovider = new PhysicalFileProvider(rootPath);
            app.ServeStaticAssets(requestPath, fileprovider);
        }

        /// [assembly]: 目标包含静态文件存放在嵌入资源的程序集
        public static IFileProvider CreateEmbeddedFileProvider(Assembly assembly, string staticFilesFolderName = "StaticFiles")
        {
            // A null assembly falls back to the executing assembly, which is the one containing
            // this utility class.
            if (assembly == null)
            {
                assembly = Assembly.GetExecutingAssembly();
            }
            // 一般在 dotnet 构建中， EmbeddedResource 就是 WorkspaceRoot, this robost solution support remaping the assembly's source code folder
            var resourceNames = assembly.GetManifestResourceNames();
            // Only the first matching resource name decides the root. If no name matches, an
            // InvalidOperationException is thrown.
            var folderResourceName = resourceNames
                .FirstOrDefault(res => res.Contains($"{staticFilesFolderName}/") || res.Contains($"{staticFilesFolderName}."))
                ?? throw new InvalidOperationException($"无法在程序集({assembly.FullName})中找到嵌入资源中包含'{staticFilesFolderName}'文件夹的路径");
            // For example, "Lib.StaticFiles.index.html" gives the index of "StaticFiles" plus 11,
            // so embRoot is "Lib.StaticFiles", used as the provider's base namespace.
            var indexAfterFolderName = folderResourceName.IndexOf(staticFilesFolderName) + staticFilesFolderName.Length;
            var embRoot = folderResourceName.Substring(0, indexAfterFolderName);
            var webResourceProvider = new EmbeddedFileProvider(assembly, embRoot);
            return webResourceProvider;
        }

        public static void ServeStaticFilesFromAssembly(this IApplicationBuilder app, string requestPath, Assembly assembly, string embedRoot = "StaticFiles")
        {
            IFileProvider fileprovider = CreateEmbeddedFileProvider(assembly, embedRoot);
            app.ServeStaticAssets(requestPath, fileprovider);
        }
    }
}
