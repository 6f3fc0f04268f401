/*
 * Checks whether the target solution already has an Aspire AppHost project and stores the answer
 * in the template config's Aspire flag. When it does, the step also works out a path to the
 * solution's ServiceDefaults project, relative to the folder of the project being generated.
 * ExecuteAsync finds the AppHost with the inherited FindPackageInSolutionAsync, then calls
 * GetTargetAspireProjectAsync to run a second lookup for ServiceDefaults. Both lookups take the
 * solution file name without ".abpsln" as the project name prefix.
 */
using System.IO;
using System.IO.Abstractions;
using System.IO.Compression;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;
using SearchOption = System.IO.SearchOption;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Steps;

public class AspireDetectionStep : ModuleIntegrationStepBase
{
    public async override Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        // The step needs both a non-blank target solution path and a config that exposes an Aspire
        // option; otherwise it returns and leaves the Aspire flag unchanged.
        if (context.TemplateConfig is not ITemplateConfigWithTargetSolution templateConfigWithTargetSolution ||
            templateConfigWithTargetSolution.TargetSolutionPath.IsNullOrWhiteSpace())
        {
            return;
        }

        if (context.TemplateConfig is not ITemplateConfigWithAspireOption templateConfigWithAspireOption)
        {
            return;
        }

        var apphost = await FindPackageInSolutionAsync(context, templateConfigWithTargetSolution.TargetSolutionPath, GetSolutionProjectName(templateConfigWithTargetSolution) + ".AppHost");

        // Any earlier value is overwritten, so the flag becomes false when no AppHost is found.
        templateConfigWithAspireOption.Aspire = apphost != null;

        if (templateConfigWithAspireOption.Aspire)
        {
            // Always extract service defaults for Aspire solutions
            if (context.TemplateConfig is ITemplateConfigWithTargetAspireProject templateConfigWithTargetAspireProject)
            {
                // This becomes null when the solution has no ServiceDefaults project.
                templateConfigWithTargetAspireProject.ServiceDefaultsRelativePath = await GetTargetAspireProjectAsync(context, templateConfigWithTargetSolution);
            }
        }
    }

    private async Task<string?> GetTargetAspireProjectAsync(SolutionBuildPipelineContext context, ITemplateConfigWithTargetSolution templateConfig)
    {
        string serviceDefaults = await FindPackageInSolutionAsync(context, templateConfig.TargetSolutionPath, GetSolutionProjectName(templateConfig) + ".ServiceDefaults");
        if (serviceDefaults == null)
        {
            return null;
        }

        // This is the folder that will hold the new project file. For example, with "Acme.abpsln"
        // and SolutionName.FullName "Shop", it is OutputFolder/Acme.Shop.
        var basePath = Path.GetDirectoryName(Path.Combine(templateConfig.OutputFolder, GetProjectName(templateConfig),
            GetProjectName(templateConfig) + ".csproj"));
        // The file name is rebuilt from the solution name rather than taken from the found path.
        // For example, basePath root/apps/Acme.Shop and ServiceDefaults under
        // root/aspire/Acme.ServiceDefaults give
        // ../../aspire/Acme.ServiceDefaults/Acme.ServiceDefaults.csproj.
        var targetAspireProject = Path.Combine(Path.GetRelativePath(basePath!, Path.GetDirectoryName(serviceDefaults)!), $"{GetSolutionProjectName(templateConfig)}.ServiceDefaults.csproj");
        return targetAspireProject;
    }

    private string GetSolutionProjectName(ITemplateConfigWithTargetSolution templateConfig)
    {
        // "C:/src/Acme.abpsln" gives "Acme"; a name without the suffix is returned unchanged.
        return Path.GetFileName(templateConfig.TargetSolutionPath).RemovePostFix(".abpsln");
    }

    private string GetProjectName(ITemplateConfigWithTargetSolution templateConfig)
    {
        return $"{GetSolutionProjectName(templateConfig)}.{templateConfig.SolutionName.FullName}";
    }
}
