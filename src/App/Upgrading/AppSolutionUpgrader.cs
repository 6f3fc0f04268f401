/*
 * Upgrades an existing app solution. It loads the module and its packages, adds the package
 * source, license code and LeptonX theme, and swaps free modules for pro ones. It then restores,
 * patches the source code and builds. Only when the build succeeds does it create a migration,
 * update the database and bundle. Package roles such as "lib.domain" and "lib.ef" decide which
 * packages each step touches. Library installation runs last whether or not the build succeeded.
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
using Volo.Abp.Studio.Modifying;
using Volo.Abp.Studio.Modifying.Upgrading;
using Volo.Abp.Studio.Modules;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Packages;
using Volo.Abp.Studio.Services;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.App.Upgrading;

public class AppSolutionUpgrader : SolutionUpgraderBase, ISolutionUpgrader, ITransientDependency
{
    private readonly SolutionModuleUpgrader _moduleUpgrader;
    private readonly IModuleInfoLoader _moduleInfoLoader;
    private readonly IPackageInfoLoader _packageInfoLoader;
    
    public AppSolutionUpgrader(SolutionModuleUpgrader moduleUpgrader, ICmdHelper cmdHelper, SolutionAngularUpgrader angularUpgrader,
        IModuleInfoLoader moduleInfoLoader, IPackageInfoLoader packageInfoLoader, DatabaseMigrationService dbMigrationService,
        DatabaseMigratorService dbMigratorService, AbpCliManager abpCliManager, IInstallLibsService libsService, IFileSystem fileSystem)
        : base(cmdHelper, angularUpgrader, dbMigrationService, dbMigratorService, abpCliManager, libsService, fileSystem)
    {
        _moduleUpgrader = moduleUpgrader;
        _moduleInfoLoader = moduleInfoLoader;
        _packageInfoLoader = packageInfoLoader;
    }

    public async Task UpgradeAsync(SolutionUpgradeContext context)
    {
        var moduleInfo = await _moduleInfoLoader.LoadAsync(context.ModulePath);
        // Package paths come from the loaded module, so packageInfos covers exactly the module's
        // packages and is reused by every later step.
        var packageInfos = await _packageInfoLoader.LoadAsync(moduleInfo.Packages.Values.Select(x => x.Path).ToList());

        await AddNugetAbpIoSourceAsync(context, StudioModelHandler.DeveloperApiKey);
        await AddLicenseCodeAsync(context, StudioModelHandler.DeveloperApiKey);
        await ConvertToLeptonXAsync(packageInfos);
        await _moduleUpgrader.RemoveFreeModulesAsync(context);
        await _moduleUpgrader.AddProModulesAsync(context);
        // Restore runs after the module swap, so the newly added packages are available to the
        // code adjustments and the build that follow.
        await RunDotnetRestoreAsync(context);
        await AdjustDbMigrationServiceAsync(packageInfos.Where(x=>x.Role == "lib.domain").ToList());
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

    /// <summary>
    /// Uses only the first package with role "lib.ef". Without one, no migration is created and the
    /// call does nothing.
    /// </summary>
    private async Task CreateMigrationAsync(SolutionUpgradeContext context, List<PackageInfo> packages)
    {
        var efPackage = packages.FirstOrDefault(x => x.Role == "lib.ef");
        if (efPackage != null)
        {
            await CreateMigrationAsync(context, packages, efPackage);
        }
    }

    /// <summary>
    /// Selects the package the same way as CreateMigrationAsync and narrows the list to the single
    /// EF package the base overload takes; with none, it returns without changes.
    /// </summary>
    private async Task AdjustDbContextAsync(SolutionUpgradeContext context, List<PackageInfo> packages)
    {
        var efPackage = packages.FirstOrDefault(x => x.Role == "lib.ef");
        if (efPackage == null)
        {
            return;
        }

        await base.AdjustDbContextAsync(context, efPackage);
    }
}
