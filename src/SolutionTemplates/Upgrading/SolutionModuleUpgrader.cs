/*
 * Replaces a solution module's free Account, Identity and Tenant Management modules with Account
 * Pro, Identity Pro, SaaS and the optional modules chosen by SolutionUpgradeContext flags. Removal
 * and addition are two separate public steps, and this class does not enforce their order.
 * AddProModulesAsync reads a single ABP version from the first project file under the root folder
 * that reports one and passes it to every import, install and package reference. It finally adds a
 * permission-management package to the module's host or domain package when one is found.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Modifying;
using Volo.Abp.Studio.Modifying.Upgrading;
using Volo.Abp.Studio.Modules;
using Volo.Abp.Studio.Modules.Installing;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Packages;
using System.IO.Abstractions;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.SolutionTemplates.Upgrading;

public class SolutionModuleUpgrader : ITransientDependency
{
    public IFileSystem FileSystem { get; }

    private readonly IRemoteModuleManager _remoteModuleManager;
    private readonly ICsprojFileManager _csprojFileManager;
    private readonly IModuleManager _moduleManager;
    private readonly IModuleInfoLoader _moduleInfoLoader;
    private readonly IPackageInfoLoader _packageInfoLoader;
    private readonly IPackageManager _packageManager;

    public SolutionModuleUpgrader(
        IRemoteModuleManager remoteModuleManager,
        ICsprojFileManager csprojFileManager,
        IModuleManager moduleManager,
        IModuleInfoLoader moduleInfoLoader,
        IPackageInfoLoader packageInfoLoader,
        IPackageManager packageManager,
        IFileSystem fileSystem)

    {
        FileSystem = fileSystem;
        _remoteModuleManager = remoteModuleManager;
        _csprojFileManager = csprojFileManager;
        _moduleManager = moduleManager;
        _moduleInfoLoader = moduleInfoLoader;
        _packageInfoLoader = packageInfoLoader;
        _packageManager = packageManager;
    }

    /// <summary>
    /// Each free module is uninstalled first, then its import entry is removed from the module at
    /// ModulePath, in the same order for all three.
    /// </summary>
    public async Task RemoveFreeModulesAsync(SolutionUpgradeContext context)
    {
        await _remoteModuleManager.UninstallAsync(context.ModulePath, "Volo.Abp.Account", null);
        await _remoteModuleManager.UninstallAsync(context.ModulePath, "Volo.Abp.Identity", null);
        await _remoteModuleManager.UninstallAsync(context.ModulePath, "Volo.Abp.TenantManagement", null);
        await _moduleManager.RemoveImportByNameAsync(context.ModulePath, "Volo.Abp.Account");
        await _moduleManager.RemoveImportByNameAsync(context.ModulePath, "Volo.Abp.Identity");
        await _moduleManager.RemoveImportByNameAsync(context.ModulePath, "Volo.Abp.TenantManagement");
    }
    
    /// <summary>
    /// For each module the import is recorded on the module before the remote install runs, all
    /// with the same version. The version is null when no project file reports one, and it is
    /// passed on unchanged.
    /// </summary>
    public async Task AddProModulesAsync(SolutionUpgradeContext context)
    {
        var version = await GetModuleAbpVersionAsync(context);
        await _moduleManager.ImportByNameAsync(context.ModulePath, "Volo.Abp.Account.Pro", version);
        await _remoteModuleManager
                .InstallAsync("Volo.Abp.Account.Pro", context.ModulePath, null, new Dictionary<string, string>(), version, true);
        
        await _moduleManager.ImportByNameAsync(context.ModulePath, "Volo.Abp.Identity.Pro", version);
        await _remoteModuleManager
            .InstallAsync("Volo.Abp.Identity.Pro", context.ModulePath, null, new Dictionary<string, string>(), version, true);
        
        await _moduleManager.ImportByNameAsync(context.ModulePath, "Volo.Saas", version);
        await _remoteModuleManager
            .InstallAsync("Volo.Saas", context.ModulePath, null, new Dictionary<string, string>(), version, true);
        
        if (context.InstallAuditLoggingUi)
        {
            await _moduleManager.ImportByNameAsync(context.ModulePath, "Volo.Abp.AuditLogging.Pro", version);
            await _remoteModuleManager
                .InstallAsync("Volo.Abp.AuditLogging.Pro", context.ModulePath, null, new Dictionary<string, string>(), version, true);
        }

        if (context.InstallGdpr)
        {
            await _moduleManager.ImportByNameAsync(context.ModulePath, "Volo.Abp.Gdpr", version);
            await _remoteModuleManager
                .InstallAsync("Volo.Abp.Gdpr", context.ModulePath, null, new Dictionary<string, string>(), version, true);
        }

        if (context.InstallLanguageManagement)
        {
            await _moduleManager.ImportByNameAsync(context.ModulePath, "Volo.Abp.LanguageManagement", version);
            await _remoteModuleManager
                .InstallAsync("Volo.Abp.LanguageManagement", context.ModulePath, null, new Dictionary<string, string>(), version, true);
        }
        
        if (context.InstallOpenIddictPro)
        {
            await _moduleManager.ImportByNameAsync(context.ModulePath, "Volo.Abp.OpenIddict.Pro", version);
            await _remoteModuleManager
                .InstallAsync("Volo.Abp.OpenIddict.Pro", context.ModulePath, null, new Dictionary<string, string>(), version, true);
        }

        if (context.InstallTextTemplateManagement)
        {
            await _moduleManager.ImportByNameAsync(context.ModulePath, "Volo.Abp.TextTemplateManagement", version);
            await _remoteModuleManager
                .InstallAsync("Volo.Abp.TextTemplateManagement", context.ModulePath, null, new Dictionary<string, string>(), version, true);
        }

        var domainPackage = await GetDomainPackageAsync(context.ModulePath);
        // When neither a host nor a domain package is found, the permission-management reference
        // is skipped without error.
        if (domainPackage != null)
        {
            await _packageManager.AddPackageReferenceAsync(domainPackage, "Volo.Abp.PermissionManagement.Domain.Identity", version);
        }
    }
    
    /// <summary>
    /// Returns the path of the package that receives the permission-management reference, or null.
    /// Example: a module with two packages, one of them a host project, returns the host path. A
    /// module with five packages skips the host search and returns the first package whose role is
    /// "lib.domain".
    /// </summary>
    private async Task<string?> GetDomainPackageAsync(string modulePath)
    {
        var module = await _moduleInfoLoader.LoadAsync(modulePath);
        
        // We can't find this packages easily, so we are trying to find the host project if total package count is less or equal to 3.
        if (module.Packages.Values.Count <= 3)
        {
            foreach (var modulePackageInfo in module.Packages.Values)
            {
                var package = await _packageInfoLoader.LoadAsync(modulePackageInfo.Path);
                if (PackageTypes.IsHostProject(package.Role))
                {
                    return package.Path;
                }
            }
        }

        // This fallback also runs for small modules that contain no host project, so their
        // packages are loaded a second time.
        foreach (var modulePackageInfo in module.Packages.Values)
        {
            var package = await _packageInfoLoader.LoadAsync(modulePackageInfo.Path);
            if (package.Role == "lib.domain")
            {
                return package.Path;
            }
        }

        return null;
    }
    
    /// <summary>
    /// Scans RootFolder recursively, not ModulePath, and returns the first version any project file
    /// reports. Which file counts as first depends on the order GetFiles returns, and the method
    /// returns null when none reports a version.
    /// </summary>
    private async Task<string?> GetModuleAbpVersionAsync(SolutionUpgradeContext context)
    {
        var csprojFiles = FileSystem.Directory.GetFiles(context.RootFolder, "*.csproj", SearchOption.AllDirectories);
        foreach (var csprojFile in csprojFiles)
        {
            var version = await _csprojFileManager.GetAbpVersionAsync(csprojFile);
            if (version != null)
            {
                return version;
            }
        }

        return null;
    }
}
