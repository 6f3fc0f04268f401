/*
 * Gives upgrade-availability checkers three probes. Each scans every matching file below the
 * solution root and reports whether any of them contains a given text: the AbpLicenseCode key in
 * secrets files, the suite templates package name in project files, or the package feed address
 * that the upgrader's source registration uses in NuGet.Config files. Each probe stops at the
 * first hit and returns false when no file matches. The test is an ordinal, case-sensitive
 * substring search, so a mention in a comment counts as well.
 */
using System.IO;
using System.IO.Abstractions;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Modifying.Upgrading;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.SolutionTemplates.Upgrading.Availability;

public class SolutionUpgradeAvailabilityCheckerBase
{
    public IFileSystem FileSystem { get; }

    public SolutionUpgradeAvailabilityCheckerBase(IFileSystem fileSystem)
    {
        FileSystem = fileSystem;
    }

    protected async Task<bool> CheckAppsettingsSecretsAsync(SolutionUpgradeAvailabilityContext context)
    {
        // SearchOption.AllDirectories walks every subfolder of the root, so copies in build output
        // or nested solutions are read too.
        var files = FileSystem.Directory.GetFiles(context.RootFolder, "appsettings.secrets.json", searchOption:SearchOption.AllDirectories);
        
        foreach (var file in files)
        {
            var content = await FileSystem.File.ReadAllTextAsync(file);

            if (content.Contains("AbpLicenseCode"))
            {
                return true;
            }
        }

        return false;
    }
    
    protected async Task<bool> CheckIfSuitePackageIsUsedAsync(SolutionUpgradeAvailabilityContext context)
    {
        var files = FileSystem.Directory.GetFiles(context.RootFolder, "*.csproj", searchOption:SearchOption.AllDirectories);
        
        foreach (var file in files)
        {
            var content = await FileSystem.File.ReadAllTextAsync(file);

            if (content.Contains("Volo.Abp.Commercial.SuiteTemplates"))
            {
                return true;
            }
        }

        return false;
    }
    
    protected async Task<bool> CheckIfProNugetAddedAsync(SolutionUpgradeAvailabilityContext context)
    {
        var files = FileSystem.Directory.GetFiles(context.RootFolder, "NuGet.Config", searchOption:SearchOption.AllDirectories);
        
        foreach (var file in files)
        {
            var content = await FileSystem.File.ReadAllTextAsync(file);

            if (content.Contains("https://nuget.abp.io/"))
            {
                return true;
            }
        }

        return false;
    }
}
