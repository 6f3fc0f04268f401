/*
 * Registers a newly created gateway in the target solution's AppHost settings. ExecuteAsync finds
 * the target solution's AppHost package, then the first appsettings.json under its folder. It then
 * adds or replaces an entry in CustomResources.Gateways with the gateway's name, project name and
 * project path. Nothing happens when no target solution is configured or when no AppHost or
 * settings file is found.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.Packages;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Gateway.Steps;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class AdjustGatewayAspireAppHostStep : ModuleIntegrationStepBase
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        var templateConfig = context.TemplateConfig as ITemplateConfigWithTargetSolution;
        if (templateConfig == null ||
            templateConfig.TargetSolutionPath.IsNullOrWhiteSpace())
        {
            return;
        }
        // The AppHost package name is the solution file name without ".abpsln", plus ".AppHost";
        // for example, "/work/Shop.abpsln" gives "Shop.AppHost".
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
        
        // Searches every subfolder of the AppHost's directory and takes the first appsettings.json
        // returned.
        var appSettingsFile = fileSystem.Directory.GetFiles(Path.GetDirectoryName(apphost), "appsettings.json", SearchOption.AllDirectories)
            .FirstOrDefault();
        if (appSettingsFile == null)
        {
            return;
        }

        var jsonContent = JObject.Parse(await fileSystem.File.ReadAllTextAsync(appSettingsFile));
        // Missing sections are created. An existing CustomResources must be an object and Gateways
        // an array, or the casts below throw.
        if (jsonContent["CustomResources"] == null)
        {
            jsonContent["CustomResources"] = new JObject();
        }
        var customResources = (JObject)jsonContent["CustomResources"];
        if (customResources["Gateways"] == null)
        {
            customResources["Gateways"] = new JArray();
        }
        var gateways = (JArray)customResources["Gateways"];
        
        // With solution file "Shop.abpsln" and FullName "WebGateway", ProjectName is
        // "Shop.WebGateway" and ProjectPath is
        // OutputFolder/Shop.WebGateway/Shop.WebGateway.csproj. Services starts empty.
        var newGateway = new JObject
        {
            ["Name"] = templateConfig.SolutionName.ProjectName,
            ["ProjectName"] = GetProjectName(templateConfig),
            ["ProjectPath"] = Path.Combine(templateConfig.OutputFolder, GetProjectName(templateConfig),
                GetProjectName(templateConfig) + ".csproj"),
            ["Services"] = new JArray()
        };
        // Entries are matched by Name. A match is replaced at its position, so its old fields such
        // as Services are not kept; otherwise the entry is appended, so reruns add no duplicates.
        var existingGateway = gateways.FirstOrDefault(g =>
            g["Name"]?.ToString() == newGateway["Name"]?.ToString());
        if (existingGateway != null)
        {
            var index = gateways.IndexOf(existingGateway);
            gateways[index] = newGateway;
        }
        else
        {
            gateways.Add(newGateway);
        }
        // The whole file is rewritten with indented formatting.
        var updatedJson = jsonContent.ToString(Formatting.Indented);
        await fileSystem.File.WriteAllTextAsync(appSettingsFile, updatedJson);
    }

    private string GetProjectName(ITemplateConfigWithTargetSolution templateConfig)
    {
        return GetSolutionProjectName(templateConfig) + "." + templateConfig.SolutionName.FullName;
    }

    private string GetSolutionProjectName(ITemplateConfigWithTargetSolution templateConfig)
    {
        return Path.GetFileName(templateConfig.TargetSolutionPath).RemovePostFix(".abpsln");
    }
}
