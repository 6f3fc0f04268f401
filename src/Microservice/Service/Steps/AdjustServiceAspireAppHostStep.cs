/*
 * Registers the new service in the target solution's Aspire AppHost configuration. ExecuteAsync
 * locates the AppHost project by the .abpsln file name plus ".AppHost". It stops if the target
 * solution path is blank or the project is missing. AdjustOrchestraterAsync then appends one
 * service entry to Resources:Services in the first appsettings.json under that project, creating
 * the section and array when absent, and marks AspireAppHostConfigurations completed. The entry
 * holds names, the project path, database settings, fixed dependencies, a reverse-proxy target and
 * the short names of the target gateways.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO.Abstractions;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Extensions.StandardTemplates;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.Packages.Modifying;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Service.Steps;

public class AdjustServiceAspireAppHostStep : ModuleIntegrationStepBase
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not ITemplateConfigWithTargetSolutionIntegration templateConfig)
        {
            return;
        }

        if (templateConfig.TargetSolutionPath.IsNullOrWhiteSpace())
        {
            return;
        }

        // For example, a target solution file MyShop.abpsln gives the package name MyShop.AppHost.
        var apphost = await FindPackageInSolutionAsync(context, templateConfig.TargetSolutionPath, GetSolutionProjectName(templateConfig) + ".AppHost");
        if (apphost == null)
        {
            return;
        }
        await AdjustOrchestraterAsync(context, templateConfig, apphost);
    }

    private async Task AdjustOrchestraterAsync(
        SolutionBuildPipelineContext context,
        ITemplateConfigWithTargetSolutionIntegration templateConfig,
        string apphost)
    {
        var fileSystem = context.ServiceProvider.GetRequiredService<IFileSystem>();
        
        // Searches the AppHost tree recursively and edits only the first appsettings.json
        // returned.
        var appSettingsFiles = fileSystem.Directory.GetFiles(Path.GetDirectoryName(apphost)!, "appsettings.json", SearchOption.AllDirectories);
        var appSettingsFile = appSettingsFiles.FirstOrDefault();
        if (appSettingsFile == null)
        {
            return;
        }
        
        var appsettings = JObject.Parse(await fileSystem.File.ReadAllTextAsync(appSettingsFile));
        // Missing sections are created so an AppHost config without them still gets the entry. An
        // existing Services array keeps its items, and each run appends one more entry.
        if (appsettings["Resources"] == null)
        {
            appsettings["Resources"] = new JObject();
        }
        
        var resources = (JObject)appsettings["Resources"]!;
        if (resources["Services"] == null)
        {
            resources["Services"] = new JArray();
        }
        
        var services = (JArray)resources["Services"]!;
        var serviceName = GetProjectNameWithoutServicePostFix(templateConfig) == (templateConfig.SolutionName.ProjectName ?? "")
            ? GetProjectNameWithoutServicePostFix(templateConfig) + "Service"
            : GetProjectNameWithoutServicePostFix(templateConfig);
        // For example, solution MyShop and service Ordering give DatabaseName MyShop_Ordering.
        // Dbms is MongoDB when the provider is mongodb; otherwise it is the configured management
        // system. ProjectPath is OutputFolder/<project name>/<project name>.csproj, with the
        // project name taken from GetProjectName.
        var service = new JObject
        {
            ["Name"] = serviceName.ToLowerInvariant(),
            ["ProjectName"] = GetProjectName(templateConfig),
            ["ProjectPath"] = Path.Combine(templateConfig.OutputFolder, GetProjectName(templateConfig), GetProjectName(templateConfig) + ".csproj"),
            ["Database"] = new JObject
            {
                ["Name"] = templateConfig.SolutionName.ProjectName ?? "",
                ["DatabaseName"] = GetSolutionProjectName(templateConfig) + "_" + GetProjectNameWithoutServicePostFix(templateConfig),
                ["Dbms"] = context.TemplateConfig.As<ITemplateConfigWithDatabaseProvider>().DatabaseProvider == "mongodb" ? "MongoDB" : context.TemplateConfig.As<ITemplateConfigWithDatabaseManagementSystem>().DatabaseManagementSystem
            },
            ["Dependencies"] = new JArray
            {
                "administration",
                "identity",
                "blobStoring",
                "auditLogging",
                "saas"
            },
            ["ReverseProxy"] = new JObject
            {
                ["Cluster"] = GetProjectNameWithoutServicePostFix(templateConfig),
                ["Destination"] = "http://" + serviceName
            },
            ["Gateways"] = new JArray()
        };

        // Each gateway package adds its last dot-separated segment, so MyShop.WebGateway becomes
        // WebGateway.
        var targetGatewayPackages = context.TemplateConfig.As<ITemplateConfigWithTargetGateway>().TargetGatewayPackages;
        foreach (var targetGatewayPackage in targetGatewayPackages)
        {
            ((JArray)service["Gateways"]!).Add(targetGatewayPackage.Split(".").LastOrDefault() ?? targetGatewayPackage);
        }
        services.Add(service);

        var content = appsettings.ToString(Formatting.Indented);
        
        await fileSystem.File.WriteAllTextAsync(appSettingsFile, content);
        
        // The flag is set only after the file is written; any early return leaves it unset.
        templateConfig.CompletedIntegrationSteps[IntegrationSteps.AspireAppHostConfigurations] = true;
    }

    private string GetProjectName(ITemplateConfigWithTargetSolution templateConfig)
    {
        // Joins the solution name and the SolutionName.FullName value with a dot, so MyShop and
        // Ordering give MyShop.Ordering.
        return GetSolutionProjectName(templateConfig) + "." + templateConfig.SolutionName.FullName;
    }

    private static string GetProjectNameWithoutServicePostFix(ITemplateConfigWithTargetSolution templateConfig)
    {
        // Trims a trailing Service, ignoring case, so OrderingService and Orderingservice both
        // give Ordering. A name without the suffix is returned unchanged.
        return templateConfig.SolutionName.ProjectName!.RemovePostFix(StringComparison.InvariantCultureIgnoreCase, "Service");
    }
    
    private string GetSolutionProjectName(ITemplateConfigWithTargetSolution templateConfig)
    {
        // Takes the target solution file name without its .abpsln ending, so /src/MyShop.abpsln
        // gives MyShop.
        return Path.GetFileName(templateConfig.TargetSolutionPath).RemovePostFix(".abpsln");
    }
}
