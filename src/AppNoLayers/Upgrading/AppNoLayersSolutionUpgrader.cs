/*
 * Upgrades a no-layers solution in place through a fixed sequence of steps. UpgradeAsync loads the
 * module and its packages, adds the NuGet source and license code, converts to LeptonX, swaps free
 * modules for pro ones, restores, adjusts the migration service, DbContext and menu, then upgrades
 * Angular. Migration, database update and bundling run only if the build succeeds; the libs
 * install runs either way. DbContext adjustment and migration use the first host package and are
 * skipped unless its project file mentions EntityFrameworkCore.
 */
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Cli.LIbs;
using Volo.Abp.Cli.Utils;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Cmd;
using Volo.Abp.Studio.Extensions.StandardTemplates.SolutionTemplates.Upgrading;
using Volo.Abp.Studio.Licensing;
using Volo.Abp.Studio.Modifying.Upgrading;
using Volo.Abp.Studio.Modules;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Packages;
using Volo.Abp.Studio.Services;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.AppNoLayers.Upgrading;

public class AppNoLayersSolutionUpgrader : SolutionUpgraderBase, ISolutionUpgrader, ITransientDependency
{
    private readonly SolutionModuleUpgrader _moduleUpgrader;
    private readonly IModuleInfoLoader _moduleInfoLoader;
    private readonly IPackageInfoLoader _packageInfoLoader;

    public AppNoLayersSolutionUpgrader(
        SolutionModuleUpgrader moduleUpgrader,
        ICmdHelper cmdHelper,
        SolutionAngularUpgrader angularUpgrader,
        IModuleInfoLoader moduleInfoLoader,
        IPackageInfoLoader packageInfoLoader,
        DatabaseMigrationService dbMigrationService,
        DatabaseMigratorService dbMigratorService,
        AbpCliManager abpCliManager,
        IInstallLibsService libsService,
        IFileSystem fileSystem)
        : base(cmdHelper, angularUpgrader, dbMigrationService, dbMigratorService, abpCliManager, libsService, fileSystem)
    {
        _moduleUpgrader = moduleUpgrader;
        _moduleInfoLoader = moduleInfoLoader;
        _packageInfoLoader = packageInfoLoader;
    }

    public async Task UpgradeAsync(SolutionUpgradeContext context)
    {
        // Package paths come from the module info, and the resulting list is handed to every later
        // adjustment step.
        var moduleInfo = await _moduleInfoLoader.LoadAsync(context.ModulePath);
        var packageInfos = await _packageInfoLoader.LoadAsync(
            moduleInfo.Packages.Values.Select(x => x.Path).ToList());

        await AddNugetAbpIoSourceAsync(context, StudioModelHandler.DeveloperApiKey);
        await AddLicenseCodeAsync(context, StudioModelHandler.DeveloperApiKey);
        await ConvertToLeptonXAsync(packageInfos);
        // Free modules are removed before pro modules are added, and the restore runs only after
        // both.
        await _moduleUpgrader.RemoveFreeModulesAsync(context);
        await _moduleUpgrader.AddProModulesAsync(context);
        await RunDotnetRestoreAsync(context);
        await AdjustDbMigrationServiceAsync(packageInfos);
        await AdjustDbContextAsync(context, packageInfos);
        await AdjustMenuAsync(packageInfos);
        await UpgradeAngularAsync(context);

        if (await BuildProjectAsync(context))
        {
            await CreateMigrationAsync(context, packageInfos);
            await UpdateDatabaseAsync(context, packageInfos);
            await RunBundleCommand(packageInfos);
        }

        await RunInstallLibsCommand(context.RootFolder);
    }

    private async Task CreateMigrationAsync(SolutionUpgradeContext context, List<PackageInfo> packages)
    {
        // The first package whose role is the HTTP API, Blazor Server or MVC host wins; list order
        // decides when several match.
        var targetPackage = packages.FirstOrDefault(x => x.Role is "host.http-api" or "host.blazor-server" or "host.mvc");
        if (targetPackage == null || !await IsEfCoreProjectAsync(targetPackage))
        {
            return;
        }

        // Delegates to the three-argument base overload with the chosen host package.
        await CreateMigrationAsync(context, packages, targetPackage);
    }

    private async Task AdjustDbContextAsync(SolutionUpgradeContext context, List<PackageInfo> packages)
    {
        // Uses the same host selection and EF Core test as migration creation, so both steps act
        // on one package.
        var targetPackage = packages.FirstOrDefault(x => x.Role is "host.http-api" or "host.blazor-server" or "host.mvc");
        if (targetPackage == null || !await IsEfCoreProjectAsync(targetPackage))
        {
            return;
        }

        await base.AdjustDbContextAsync(context, targetPackage);
    }

    private async Task<bool> IsEfCoreProjectAsync(PackageInfo targetPackage)
    {
        // Swaps the package file's extension, e.g. src/App/App.abppkg becomes src/App/App.csproj.
        var csprojPath = targetPackage.Path.RemovePostFix(".abppkg") + ".csproj";
        // A missing project file counts as non-EF Core; otherwise a plain text search for
        // EntityFrameworkCore anywhere in it decides.
        return FileSystem.File.Exists(csprojPath) &&
               (await FileSystem.File.ReadAllTextAsync(csprojPath)).Contains("EntityFrameworkCore");
    }
}
