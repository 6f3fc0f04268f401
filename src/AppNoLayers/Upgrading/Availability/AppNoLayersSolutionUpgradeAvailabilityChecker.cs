/*
 * Decides if a no-layers solution can be upgraded: it returns false as soon as one of three
 * base-class checks returns true, and true otherwise.
 */
using System.IO.Abstractions;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Extensions.StandardTemplates.SolutionTemplates.Upgrading.Availability;
using Volo.Abp.Studio.Modifying.Upgrading;
using Volo.Abp.Studio.Modifying.Upgrading.Availability;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.AppNoLayers.Upgrading.Availability;

public class AppNoLayersSolutionUpgradeAvailabilityChecker : SolutionUpgradeAvailabilityCheckerBase, ISolutionUpgradeAvailabilityChecker, ITransientDependency
{
    public IFileSystem FileSystem { get; }

    public AppNoLayersSolutionUpgradeAvailabilityChecker(IFileSystem fileSystem)
        : base(fileSystem)
    {
        FileSystem = fileSystem;
    }

    public async Task<bool> CheckAsync(SolutionUpgradeAvailabilityContext context)
    {
        // Checks run in this order and stop at the first hit, so later checks are skipped.
        if (await CheckIfProNugetAddedAsync(context)) return false;
        if (await CheckIfSuitePackageIsUsedAsync(context)) return false;
        if (await CheckAppsettingsSecretsAsync(context)) return false;

        return true;
    }
}
