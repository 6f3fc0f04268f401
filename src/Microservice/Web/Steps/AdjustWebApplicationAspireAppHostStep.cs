/*
 * Registers the newly generated project as a custom application in the appsettings.json of the
 * target solution's Aspire AppHost. ExecuteAsync finds the AppHost project, and
 * AdjustOrchestraterAsync edits the first appsettings.json found under its folder. It creates
 * CustomResources.Applications when missing, inserts or replaces the entry with the same Name, and
 * writes the file back indented. Nothing happens when there is no target solution, no AppHost, or
 * no appsettings file.
 */
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Web.Steps;

public class AdjustWebApplicationAspireAppHostStep : ModuleIntegrationStepBase
{
    public async override Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not ITemplateConfigWithTargetSolution templateConfig ||
            templateConfig.TargetSolutionPath.IsNullOrWhiteSpace())
        {
            return;
        }

        var apphost = await FindPackageInSolutionAsync(context, templateConfig.TargetSolutionPath, GetSolutionProjectName(templateConfig) + ".AppHost");

        if (apphost == null)
        {
            return;
        }

        await AdjustOrchestraterAsync(context, templateConfig, apphost);
    }

    private async Task AdjustOrchestraterAsync(SolutionBuildPipelineContext context, ITemplateConfigWithTargetSolution templateConfig, string apphost)
    {
        var fileSystem = context.ServiceProvider.GetRequiredService<IFileSystem>();

        // The search is recursive, and only the first file returned is edited.
        var appSettingsFile = fileSystem.Directory.GetFiles(Path.GetDirectoryName(apphost)!, "appsettings.json", SearchOption.AllDirectories).FirstOrDefault();

        if (appSettingsFile == null)
        {
            return;
        }

        var appSettings = JObject.Parse(await fileSystem.File.ReadAllTextAsync(appSettingsFile));
        // Missing containers are created so that both fresh and previously edited files end up
        // with the same structure.
        if (appSettings["CustomResources"] == null)
        {
            appSettings["CustomResources"] = new JObject();
        }

        // The cast throws if CustomResources exists but is not a JSON object; the same applies to
        // Applications as an array below.
        var customResources = (JObject)appSettings["CustomResources"]!;
        if (customResources["Applications"] == null)
        {
            customResources["Applications"] = new JArray();
        }

        var applications = (JArray)customResources["Applications"]!;

        // With solution "Acme.abpsln" and FullName "Shop", ProjectName is "Acme.Shop" and
        // ProjectPath is OutputFolder/Acme.Shop/Acme.Shop.csproj.
        var newApplication = new JObject()
        {
            ["Name"] = templateConfig.SolutionName.ProjectName,
            ["ProjectName"] = GetProjectName(templateConfig),
            ["ProjectPath"] = Path.Combine(templateConfig.OutputFolder, GetProjectName(templateConfig), GetProjectName(templateConfig) + ".csproj")
        };

        // Entries are matched by an exact string comparison of Name. Replacing the entry in place
        // keeps only one entry per name when the step runs again.
        var existingApplication = applications.FirstOrDefault(a => a["Name"]?.ToString() == newApplication["Name"]?.ToString());

        if (existingApplication != null)
        {
            var index = applications.IndexOf(existingApplication);
            applications[index] = newApplication;
        }
        else
        {
            applications.Add(newApplication);
        }

        var json = appSettings.ToString(Formatting.Indented);

        // The whole file is rewritten with indented formatting.
        await fileSystem.File.WriteAllTextAsync(appSettingsFile, json);
    }

    private string GetProjectName(ITemplateConfigWithTargetSolution templateConfig)
    {
        return $"{GetSolutionProjectName(templateConfig)}.{templateConfig.SolutionName.FullName}";
    }

    private string GetSolutionProjectName(ITemplateConfigWithTargetSolution templateConfig)
    {
        return Path.GetFileName(templateConfig.TargetSolutionPath).RemovePostFix(".abpsln");
    }
}
