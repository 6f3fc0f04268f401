// Stand-in for the studio's core: its exception type, its domain module (which registers the host
// services), the sign-in state (licence and developer key) and its path helper.
using System.IO.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli.Licensing;
using Volo.Abp.Modularity;

namespace Volo.Abp.Studio
{
    public class AbpStudioException(string? code = null, string? message = null, LogLevel logLevel = LogLevel.Error)
        : Exception(message ?? code)
    {
        public AbpStudioException WithData(string name, object value)
        {
            Data[name] = value;
            return this;
        }
    }

    /// <summary>The studio's domain module: its host services are the ITransientDependency classes of this assembly, plus the real file system.</summary>
    public class AbpStudioDomainModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddSingleton<IFileSystem, FileSystem>();
        }
    }
}

namespace Volo.Abp.Studio.Licensing
{
    /// <summary>Free and Community are the same unpaid licence.</summary>
    public enum StudioLicenseType
    {
        Free = 0,
        Community = Free,
        Starter = 1,
        Premium = 2,
        Platform = 3
    }

    /// <summary>
    /// Stand-in for the signed-in user's state. Sign-in is not rebuilt: the licence is always the
    /// unpaid one and the developer key is empty. Nothing in the program sets them; only a test's
    /// own call may.
    /// </summary>
    public static class StudioModelHandler
    {
        public static StudioLicenseType LicenseType { get; set; } = StudioLicenseType.Free;

        public static DeveloperApiKeyResult DeveloperApiKey { get; set; } = new();
    }
}

namespace Volo.Abp.Studio.Helpers
{
    public static class PathHelper
    {
        public static string EnsureForwardSlash(this string path) => path.Replace('\\', '/');

        /// <summary>The path of <paramref name="to"/> relative to <paramref name="from"/>, or to its folder when <paramref name="from"/> is a file.</summary>
        public static string GetRelativePath(string from, string to)
        {
            var basePath = File.Exists(from) ? Path.GetDirectoryName(from)! : from;
            return Path.GetRelativePath(basePath, to).EnsureForwardSlash();
        }
    }
}
