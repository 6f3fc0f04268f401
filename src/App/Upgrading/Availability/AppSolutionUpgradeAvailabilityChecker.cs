/*
 * Decides whether an app solution can be upgraded. If any of the three checks finds its condition,
 * the answer is false; only when none does is it true.
 */
using System.IO.Abstractions;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Extensions.StandardTemplates.SolutionTemplates.Upgrading.Availability;
using Volo.Abp.Studio.Modifying.Upgrading;
using Volo.Abp.Studio.Modifying.Upgrading.Availability;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.App.Upgrading.Availability;

public class AppSolutionUpgradeAvailabilityChecker: SolutionUpgradeAvailabilityCheckerBase, ISolutionUpgradeAvailabilityChecker, ITransientDependency
{
    public IFileSystem FileSystem { get; }
    
    public AppSolutionUpgradeAvailabilityChecker(IFileSystem fileSystem) : base(fileSystem)
    {
        FileSystem = fileSystem;
    }
    
    /// <summary>
    /// Checks run in order and stop at the first one that returns true, so the later checks are
    /// skipped.
    /// </summary>
    public async Task<bool> CheckAsync(SolutionUpgradeAvailabilityContext context)
    {
        if (await CheckIfProNugetAddedAsync(context))
        {
            return false;
        }
        
        if (await CheckIfSuitePackageIsUsedAsync(context))
        {
            return false;
        }

        if (await CheckAppsettingsSecretsAsync(context))
        {
            return false;
        }

        return true;
    }
}
