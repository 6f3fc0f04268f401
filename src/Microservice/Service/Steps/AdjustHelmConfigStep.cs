/*
 * Wires a newly added microservice into an existing solution's Helm deployment by editing files
 * under the target Helm directory and the solution file. ExecuteAsync runs a fixed, awaited
 * sequence: append a build-image line to build-all-images.ps1, add a connection string to the
 * local values file, add the service to each gateway, auth server and identity chart, render a new
 * chart from templates, and register that chart in the solution's JSON. Gateway, auth server and
 * identity chart names come from the image names in build-all-images.ps1. A step that finds no
 * matching file, marker line or value returns quietly. Each step that writes its file records its
 * flag in CompletedIntegrationSteps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.IO.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Extensions.StandardTemplates.TextTemplates;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;
using Volo.Abp.TextTemplating;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Service.Steps;

public class AdjustHelmConfigStep :  ModuleIntegrationStepBase
{
    /// <summary>
    /// Does nothing unless the config implements the Helm interface, names a target Helm directory
    /// and that directory exists. The sub-steps run one after another, so an exception in one stops
    /// every later step.
    /// </summary>
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not ITemplateConfigWithTargetHelmConfig templateConfig ||
            templateConfig.TargetHelmDirectory is null)
        {
            return;
        }
        
        var fileSystem = context.ServiceProvider.GetRequiredService<IFileSystem>();
        
        if(!fileSystem.Directory.Exists(templateConfig.TargetHelmDirectory))
        {
            return;
        }
        
        await AdjustBuildAllImagesAsync(context, templateConfig);
        await AdjustValuesLocalYamlAsync(context, templateConfig);
        await AdjustGatewaysYamlAsync(context, templateConfig);
        await AdjustAuthServerYamlAsync(context, templateConfig);
        await AdjustIdentityYamlAsync(context, templateConfig);
        await CreateHelmChartsAsync(context, templateConfig);
        await AddHelmChartsToSolutionAsync(context, templateConfig);
    }

    /// <summary>
    /// Registers the new chart under helm.charts.&lt;lowercased solution name&gt;.charts in the
    /// solution's JSON file. If that path is absent, it returns without writing anything.
    /// </summary>
    private async Task AddHelmChartsToSolutionAsync(
        SolutionBuildPipelineContext context,
        ITemplateConfigWithTargetHelmConfig templateConfig)
    {
        var fileSystem = context.ServiceProvider.GetRequiredService<IFileSystem>();
        var solutionName = GetSolutionProjectName(templateConfig);
        var solution = JObject.Parse(await fileSystem.File.ReadAllTextAsync(templateConfig.TargetSolutionPath));

        var existingCharts = solution["helm"]?["charts"]?[solutionName.ToLowerInvariant()]?["charts"];
        if (existingCharts == null)
        {
            return;
        }

        JObject servicesCharts = (JObject)existingCharts;

        // The leading wildcard matches any project file whose name ends with the project name,
        // searched recursively under OutputFolder. For ProjectName "OrderingService" the pattern
        // is "*OrderingService.csproj". Only the first hit is used.
        var csProj = fileSystem.Directory.GetFiles(
            templateConfig.OutputFolder,
            "*" + templateConfig.SolutionName.ProjectName + ".csproj",
            SearchOption.AllDirectories
        ).FirstOrDefault();
        if (csProj == null)
        {
            return;
        }

        // Lowercases the project name, then strips a trailing "service". For example,
        // "OrderingService" becomes "ordering". A name without that ending is left as it is.
        var myProjectName = templateConfig.SolutionName.ProjectName.ToLowerInvariant().RemovePostFix("service");

        // projectPath is relative to <helm dir>/<solution>, and path is relative to the solution
        // file. Both are computed with PathHelper.GetRelativePath.
        var projectPathRelativeToHelm = PathHelper.GetRelativePath(Path.Combine(templateConfig.TargetHelmDirectory, solutionName.ToLowerInvariant()), csProj);
        
        var helmFilesRootDirectory = GetHelmFilesOutputRootDirectory(templateConfig, solutionName);

        var helmFilesOutputRootRelativePath = PathHelper.GetRelativePath(templateConfig.TargetSolutionPath, helmFilesRootDirectory);
        
        // The entry is keyed by the stripped name, so running this again replaces the existing
        // entry instead of adding a second one. The services pattern ".*-ordering$" matches
        // service names ending in "-ordering", and the image name takes the form "shop/ordering".
        servicesCharts[myProjectName] = new JObject
        {
            ["name"] = myProjectName,
            ["path"] = helmFilesOutputRootRelativePath,
            ["metadata"] = new JObject
            {
                ["projectPath"] = projectPathRelativeToHelm,
                ["imageName"] = $"{solutionName.ToLowerInvariant()}/{myProjectName}",
                ["projectType"] = "dotnet"
            },
            ["services"] = new JArray { $".*-{myProjectName}$" }
        };
        
        // Sort the charts by name
        JObject orderedCharts = new JObject(servicesCharts.Properties().OrderBy(p => p.Name));

        // Assign the ordered charts back to the solution
        solution["helm"]["charts"][solutionName.ToLowerInvariant()]["charts"] = orderedCharts;
        
        // JObject.ToString writes indented JSON, so the whole solution file is reformatted on
        // save.
        await fileSystem.File.WriteAllTextAsync(templateConfig.TargetSolutionPath, solution.ToString());

        // Only reached when the chart section and the project file were both found.
        templateConfig.CompletedIntegrationSteps[IntegrationSteps.HelmAddCharts] = true;
    }

    /// <summary>
    /// Renders four templates into &lt;helm dir&gt;/&lt;solution&gt;/charts/&lt;service&gt;:
    /// values.yaml and Chart.yaml at the chart root, and two manifests in its templates subfolder.
    /// </summary>
    private async Task CreateHelmChartsAsync(SolutionBuildPipelineContext context,
        ITemplateConfigWithTargetHelmConfig templateConfig)
    {
        var fileSystem =
            context.ServiceProvider.GetRequiredService<IFileSystem>();
        var templateRenderer =
            context.ServiceProvider.GetRequiredService<ITemplateRenderer>();
        
        var solutionName = GetSolutionProjectName(templateConfig);
        var outputDirectory = GetHelmFilesOutputRootDirectory(
            templateConfig,
            solutionName);

        var outputChartsDirectory = Path.Combine(outputDirectory, "templates");
        // CreateDirectory also creates missing parent folders and does nothing if the folder
        // exists. Later writes overwrite any files already there.
        fileSystem.Directory.CreateDirectory(outputChartsDirectory);
        
        // Stays empty when the config has no gateways. It becomes null when gateways exist but
        // none of their names can be resolved. The two cases reach the templates as different
        // values.
        var gatewaysCorsUrls = string.Empty;
        // Here the lowercased solution name is used, not the service name. For
        // "MyCompany.Shop.abpsln" it is "shop", which serves as the include prefix and as
        // MicroserviceName in the model.
        var myProjectName = GetSolutionProjectName(templateConfig).ToLowerInvariant();
        if (templateConfig is ITemplateConfigWithTargetGateway gatewayTemplateConfig &&
            gatewayTemplateConfig.TargetGatewayPackages is { Count: > 0 })
        {
            var gateways = new List<string>();
            
            foreach(var gateway in gatewayTemplateConfig.TargetGatewayPackages)
            {
                var helmName = await FindHelmNameFromBuildImagesFile(templateConfig, fileSystem, gateway);
                if (string.IsNullOrWhiteSpace(helmName))
                {
                    continue;
                }
                // Each resolved gateway adds a Helm include expression such as {{ include
                // "shop.hosts.webgateway" . }}. These are joined with commas into a single CORS
                // value.
                gateways.Add("{{ include \"" + myProjectName + ".hosts." + helmName + "\" . }}");
            }
            gatewaysCorsUrls = gateways.Count > 0 ? gateways.JoinAsString(",") : null;
        }
        
        var authServerHelmName = string.Empty;
        // Stays empty without an auth server package. It is null when the package has no line in
        // the build script.
        if (templateConfig is ITemplateConfigWithTargetAuthServer authServerTemplateConfig &&
            authServerTemplateConfig.TargetAuthServerPackage != null)
        {
            authServerHelmName = await FindHelmNameFromBuildImagesFile(templateConfig, fileSystem, authServerTemplateConfig.TargetAuthServerPackage);
        }

        // MicroserviceNameWithoutPostfix keeps the original casing and drops a trailing "Service"
        // with a case-sensitive match. TemplateConfig is passed whole so the templates can read
        // any setting.
        var model = new
        {
            AuthServerHelmName = authServerHelmName,
            GatewaysCorsUrls = gatewaysCorsUrls,
            SolutionName = GetSolutionProjectName(templateConfig),
            templateConfig.SolutionName.ProjectName,
            MicroserviceNameWithoutPostfix = templateConfig.SolutionName.ProjectName.RemovePostFix(StringComparison.InvariantCulture, "Service"),
            MicroserviceName = myProjectName,
            TemplateConfig = templateConfig
        };
        
        // Render values.yaml
        var valuesYamlContent = await templateRenderer.RenderAsync(
            StandardSolutionTemplateNames.Microservice.Service.NewHelmChart.Values,
            model: model);
        var valuesYamlPath = Path.Combine(outputDirectory, "values.yaml");
        await fileSystem.File.WriteAllTextAsync(valuesYamlPath, valuesYamlContent);
        
        var chartYamlContent = await templateRenderer.RenderAsync(
            StandardSolutionTemplateNames.Microservice.Service.NewHelmChart.Chart,
            model: model);
        
        var chartYamlPath = Path.Combine(outputDirectory, "Chart.yaml");
        await fileSystem.File.WriteAllTextAsync(chartYamlPath, chartYamlContent);

        var microserviceYamlContent = await templateRenderer.RenderAsync(
            StandardSolutionTemplateNames.Microservice.Service.NewHelmChart.MyMicroserviceName,
            model: model);
        
        // For "OrderingService" this writes templates/ordering.yaml, and below it
        // templates/ordering-service.yaml. A name ending in lowercase "service" keeps that ending,
        // because the strip is case-sensitive.
        var microserviceYamlPath = Path.Combine(outputChartsDirectory, model.MicroserviceNameWithoutPostfix.ToLowerInvariant() + ".yaml");
        await fileSystem.File.WriteAllTextAsync(microserviceYamlPath, microserviceYamlContent);
        
        var microserviceServiceYamlContent = await templateRenderer.RenderAsync(
            StandardSolutionTemplateNames.Microservice.Service.NewHelmChart.MyMicroserviceNameService,
            model: model);
        
        var microserviceServiceYamlPath = Path.Combine(outputChartsDirectory, model.MicroserviceNameWithoutPostfix.ToLowerInvariant() + "-service.yaml");
        await fileSystem.File.WriteAllTextAsync(microserviceServiceYamlPath, microserviceServiceYamlContent);

        templateConfig.CompletedIntegrationSteps[IntegrationSteps.HelmCreateCharts] = true;
    }

    /// <summary>
    /// Same shape AddHelmChartsToSolutionAsync records. For solution "Shop" and project
    /// "OrderingService" the result is &lt;helm dir&gt;/shop/charts/ordering.
    /// </summary>
    private static string GetHelmFilesOutputRootDirectory(ITemplateConfigWithTargetHelmConfig templateConfig, string targetSolutionName)
    {
        return Path.Combine(templateConfig.TargetHelmDirectory, targetSolutionName.ToLowerInvariant(), "charts", templateConfig.SolutionName.ProjectName.ToLowerInvariant().RemovePostFix("service"));
    }

    /// <summary>
    /// Appends one build-image command for the new project to build-all-images.ps1. A script at the
    /// top level of the Helm directory is preferred, with a recursive search as the fallback.
    /// Running this twice appends the line twice.
    /// </summary>
    private async Task AdjustBuildAllImagesAsync(SolutionBuildPipelineContext context, ITemplateConfigWithTargetHelmConfig templateConfig)
    {
        var fileSystem =
            context.ServiceProvider.GetRequiredService<IFileSystem>();

        var buildImagesFile = fileSystem.Directory.GetFiles(templateConfig.TargetHelmDirectory, "build-all-images.ps1", SearchOption.TopDirectoryOnly).FirstOrDefault() ??
                              fileSystem.Directory.GetFiles(templateConfig.TargetHelmDirectory, "build-all-images.ps1", SearchOption.AllDirectories).FirstOrDefault();
        
        if(buildImagesFile == null)
        {
            return;
        }

        var csProj = fileSystem.Directory.GetFiles(
            templateConfig.OutputFolder,
            "*" + templateConfig.SolutionName.ProjectName + ".csproj",
            SearchOption.AllDirectories).FirstOrDefault();
        
        if(csProj == null)
        {
            return;
        }
        
        var csprojRelativePath = PathHelper.GetRelativePath(buildImagesFile, csProj);
        var solutionProjectName = GetSolutionProjectName(templateConfig);

        var lines = (await fileSystem.File.ReadAllLinesAsync(buildImagesFile)).ToList();
        // Produces a line like ./build-image.ps1 -ProjectPath "<relative csproj>" -ImageName
        // shop/ordering. FindHelmNameFromBuildImagesFile parses this format: the last token after
        // its last slash, "ordering".
        lines.Add($"./build-image.ps1 -ProjectPath \"{csprojRelativePath}\" -ImageName {solutionProjectName.ToLowerInvariant()}/{templateConfig.SolutionName.ProjectName.RemovePostFix(StringComparison.InvariantCulture, "Service").ToLowerInvariant()}");
        
        // Rejoining with Environment.NewLine drops the file's trailing newline and sets every line
        // ending to the platform's.
        await fileSystem.File.WriteAllTextAsync(buildImagesFile, lines.JoinAsString(Environment.NewLine));
        
        templateConfig.CompletedIntegrationSteps[IntegrationSteps.BuildImages] = true;
    }

    /// <summary>
    /// Adds the service's connection string to values.&lt;solution&gt;-local.yaml, the first match
    /// found anywhere under the Helm directory.
    /// </summary>
    private async Task AdjustValuesLocalYamlAsync(SolutionBuildPipelineContext context, ITemplateConfigWithTargetHelmConfig templateConfig)
    {
        var fileSystem =
            context.ServiceProvider.GetRequiredService<IFileSystem>();

        var solutionName = GetSolutionProjectName(templateConfig);
        
        var valuesFile = fileSystem.Directory.GetFiles(templateConfig.TargetHelmDirectory, $"values.{solutionName.ToLowerInvariant()}-local.yaml", SearchOption.AllDirectories).FirstOrDefault();
        
        if(valuesFile == null)
        {
            return;
        }
        
        var content = (await fileSystem.File.ReadAllLinesAsync(valuesFile)).ToList();
        // Only the first line containing "connectionStrings:" counts. The new entry goes directly
        // below it.
        var index = content.FindIndex(x => x.Contains("connectionStrings:"));

        if (index == -1)
        {
            return;
        }

        // The whole file is passed, not only the connectionStrings block. The service name has
        // "Service" removed with a case-sensitive match.
        var connectionString = await GetConnectionStringAsync(content.JoinAsString(Environment.NewLine), templateConfig.SolutionName.ProjectName.RemovePostFix(StringComparison.InvariantCulture, "Service"));
        if (connectionString == null)
        {
            return;
        }
        
        // The new key is indented two spaces deeper than "connectionStrings:". With two leading
        // spaces, the inserted line is four spaces followed by ordering: "<connection string>".
        var spaceCount =  content[index].Length - content[index].TrimStart().Length;
        var prefix = "".PadRight(spaceCount);
        content.Insert(index + 1, $"{prefix}  {templateConfig.SolutionName.ProjectName.RemovePostFix(StringComparison.InvariantCulture, "Service").ToLowerInvariant()}: \"{connectionString}\"");
        
        await fileSystem.File.WriteAllTextAsync(valuesFile, content.JoinAsString(Environment.NewLine));

        templateConfig.CompletedIntegrationSteps[IntegrationSteps.HelmConnectionString] = true;
    }

    /// <summary>
    /// Adds the service's root URL as an environment variable in the identity service's chart YAML.
    /// The file is found by the Helm name that build-all-images.ps1 gives the identity package.
    /// </summary>
    private async Task AdjustIdentityYamlAsync(SolutionBuildPipelineContext context, ITemplateConfigWithTargetHelmConfig templateConfig)
    {
        if (templateConfig is not ITemplateConfigWithTargetIdentityService  identityServiceTemplateConfig)
        {
            return;
        }

        if (identityServiceTemplateConfig.TargetIdentityServicePackage is null)
        {
            return;
        }
        
        var fileSystem =
            context.ServiceProvider.GetRequiredService<IFileSystem>();

        var identityHelmName = await FindHelmNameFromBuildImagesFile(
                templateConfig,
                fileSystem,
                identityServiceTemplateConfig.TargetIdentityServicePackage);

        if (identityHelmName == null)
        {
            return;
        }

        var yamlFile = fileSystem.Directory.GetFiles(
            templateConfig.TargetHelmDirectory,
            $"{identityHelmName}.yaml",
            SearchOption.AllDirectories).FirstOrDefault();
        
        if(yamlFile == null)
        {
            return;
        }
        
        var yamlFileContent = (await fileSystem.File.ReadAllLinesAsync(yamlFile)).ToList();
        
        // The first OpenIddict__Resources__ line marks where the new pair is inserted, just above
        // the existing entries.
        var urlIndex = yamlFileContent.FindIndex(x => x.Contains("OpenIddict__Resources__"));

        if (urlIndex == -1)
        {
            return;
        }
        
        var spaceCount =  yamlFileContent[urlIndex].Length - yamlFileContent[urlIndex].TrimStart().Length;
        var prefix = "".PadRight(spaceCount);
        
        yamlFileContent.Insert(urlIndex, $"{prefix}  value: \"http://{{{{ .Release.Name }}}}-{templateConfig.SolutionName.ProjectName.ToLowerInvariant().RemovePostFix("service")}\"");
        yamlFileContent.Insert(urlIndex, $"{prefix}- name: \"OpenIddict__Resources__{templateConfig.SolutionName.ProjectName}__RootUrl\"");
        
        await fileSystem.File.WriteAllTextAsync(yamlFile, yamlFileContent.JoinAsString(Environment.NewLine));

        templateConfig.CompletedIntegrationSteps[IntegrationSteps.HelmIdentity] = true;
    }
    
    /// <summary>
    /// Appends the service's in-cluster URL to the auth server chart's CORS origins. The file is
    /// found through the auth server package's Helm name.
    /// </summary>
    private async Task AdjustAuthServerYamlAsync(SolutionBuildPipelineContext context, ITemplateConfigWithTargetHelmConfig templateConfig)
    {
        if (templateConfig is not ITemplateConfigWithTargetAuthServer authServerTemplateConfig)
        {
            return;
        }

        if (authServerTemplateConfig.TargetAuthServerPackage is null)
        {
            return;
        }
        
        var fileSystem =
            context.ServiceProvider.GetRequiredService<IFileSystem>();

        var authServerHelmName = await FindHelmNameFromBuildImagesFile(
                templateConfig,
                fileSystem,
                authServerTemplateConfig.TargetAuthServerPackage);
        
        if (authServerHelmName == null)
        {
            return;
        }

        var yamlFile = fileSystem.Directory.GetFiles(
            templateConfig.TargetHelmDirectory,
            $"{authServerHelmName}.yaml",
            SearchOption.AllDirectories).FirstOrDefault();
        
        if(yamlFile == null)
        {
            return;
        }
        
        var yamlFileContent = (await fileSystem.File.ReadAllLinesAsync(yamlFile)).ToList();
        
        var urlIndex = yamlFileContent.FindIndex(x => x.Contains("App__CorsOrigins"));

        if (urlIndex == -1)
        {
            return;
        }
        
        yamlFileContent[urlIndex + 1] = yamlFileContent[urlIndex + 1].TrimEnd().TrimEnd('"') + ",http://{{ .Release.Name }}-" + templateConfig.SolutionName.ProjectName.ToLowerInvariant().RemovePostFix("service") + "\"";
        await fileSystem.File.WriteAllTextAsync(yamlFile, yamlFileContent.JoinAsString(Environment.NewLine));

        templateConfig.CompletedIntegrationSteps[IntegrationSteps.HelmAuthServer] = true;
    }

    /// <summary>
    /// Visits every gateway package in order. Packages whose Helm name cannot be resolved from the
    /// build script are skipped, and the rest are edited one by one.
    /// </summary>
    private async Task AdjustGatewaysYamlAsync(SolutionBuildPipelineContext context, ITemplateConfigWithTargetHelmConfig templateConfig)
    {
        if (templateConfig is not ITemplateConfigWithTargetGateway gatewayTemplateConfig)
        {
            return;
        }

        if (gatewayTemplateConfig.TargetGatewayPackages.Count == 0)
        {
            return;
        }
        
        var fileSystem =
            context.ServiceProvider.GetRequiredService<IFileSystem>();

        foreach (var gatewayPackage in gatewayTemplateConfig.TargetGatewayPackages)
        {
            var gateway = await FindHelmNameFromBuildImagesFile(
                templateConfig,
                fileSystem,
                gatewayPackage);

            if (gateway != null)
            {
                await AdjustGatewayYamlAsync(fileSystem, gateway, templateConfig);
            }
        }
    }

    /// <summary>
    /// Adds a reverse-proxy destination for the service to one gateway chart, found by its Helm
    /// name.
    /// </summary>
    private async Task AdjustGatewayYamlAsync(IFileSystem fileSystem, string yamlFileName, ITemplateConfigWithTargetHelmConfig templateConfig)
    {
        var yamlFile = fileSystem.Directory.GetFiles(
            templateConfig.TargetHelmDirectory,
            $"{yamlFileName}.yaml",
            SearchOption.AllDirectories).FirstOrDefault();
        
        if (yamlFile == null && yamlFileName == "webgateway")
        {
            //In old templates, it was webapigateway instead of webgateway
            yamlFile = fileSystem.Directory.GetFiles(
                templateConfig.TargetHelmDirectory,
                "webapigateway.yaml",
                SearchOption.AllDirectories).FirstOrDefault();
        }

        if (yamlFile == null)
        {
            return;
        }

        var yamlFileContent = (await fileSystem.File.ReadAllLinesAsync(yamlFile)).ToList();
        
        //ReverseProxy__Clusters__{ServiceName}__Destinations__{ServiceName}__Address
        var bffServiceNamePlaceholderIndex = yamlFileContent.FindIndex(x => x.Contains("ReverseProxy__Clusters__"));

        if (bffServiceNamePlaceholderIndex == -1)
        {
            return;
        }
        
        // The new pair goes just above the first ReverseProxy__Clusters__ line, at that line's
        // indentation. Because both inserts use the same index, the name line ends up above the
        // value line.
        var spaceCount = yamlFileContent[bffServiceNamePlaceholderIndex].Length - yamlFileContent[bffServiceNamePlaceholderIndex].TrimStart().Length;
        var prefix = "".PadRight(spaceCount);
        
        yamlFileContent.Insert(bffServiceNamePlaceholderIndex, $"{prefix}  value: \"http://{{{{ .Release.Name }}}}-{templateConfig.SolutionName.ProjectName.ToLowerInvariant().RemovePostFix("service")}\"");
        // The cluster and destination keys keep the project's casing without "Service":
        // ReverseProxy__Clusters__Ordering__Destinations__Ordering__Address. The value line uses
        // the lowercased form, "-ordering".
        yamlFileContent.Insert(bffServiceNamePlaceholderIndex, $"{prefix}- name: \"ReverseProxy__Clusters__{templateConfig.SolutionName.ProjectName.RemovePostFix("Service")}__Destinations__{templateConfig.SolutionName.ProjectName.RemovePostFix("Service")}__Address\"");

        await fileSystem.File.WriteAllTextAsync(yamlFile, yamlFileContent.JoinAsString(Environment.NewLine));
        
        // Set inside the per-gateway method, so one edited gateway is enough to record the flag.
        templateConfig.CompletedIntegrationSteps[IntegrationSteps.HelmGateway] = true;
    }

    /// <summary>
    /// Maps a package name to its Helm name through the image name on the build script line that
    /// mentions "&lt;package&gt;.csproj". Returns null when the script or that line is missing.
    /// </summary>
    private async Task<string?> FindHelmNameFromBuildImagesFile(ITemplateConfigWithTargetHelmConfig templateConfig, IFileSystem fileSystem, string packageName)
    {
        var buildImagesFile = fileSystem.Directory.GetFiles(templateConfig.TargetHelmDirectory, "build-all-images.ps1", SearchOption.TopDirectoryOnly).FirstOrDefault() ??
                              fileSystem.Directory.GetFiles(templateConfig.TargetHelmDirectory, "build-all-images.ps1", SearchOption.AllDirectories).FirstOrDefault();
        
        if(buildImagesFile == null)
        {
            return null;
        }

        var buildImagesFileContent = (await fileSystem.File.ReadAllLinesAsync(buildImagesFile)).ToList();
        
        // This is a substring match, and the first line containing the text wins.
        var gatewayLine = buildImagesFileContent.FirstOrDefault(x => x.Contains(packageName + ".csproj"));

        // Split() with no arguments splits on whitespace. The last token is the image name, for
        // example "shop/webgateway", and the part after its last slash gives "webgateway".
        return gatewayLine?.Split().Last().Split('/').Last().Trim();
    }

    /// <summary>
    /// Derives the new service's connection string from the administration one in the values file.
    /// Returns null when there is no content, no match, or no database name in the expected form.
    /// </summary>
    private async Task<string?> GetConnectionStringAsync(string globalValuesContent, string serviceName)
    {
        if (string.IsNullOrWhiteSpace(globalValuesContent))
        {
            return null;
        }

        // "(?:.|\n)" lets the lazy match cross line breaks, because "." alone stops at \n. The
        // capture is the quoted value of the first "administration:" key after
        // "connectionStrings:", matched case-insensitively.
        var regex = new Regex(@"connectionStrings:\s*(?:.|\n)*?administration:\s*""([^""]+)""",  RegexOptions.IgnoreCase);
        Match match = regex.Match(globalValuesContent);
        if (!match.Success)
        {
            return null;
        }

        var connectionString = match.Groups[1].Value;

        // The database name must end in "_Administration" and contain only letters, digits and
        // underscores before that suffix.
        var dbNameRegex = new Regex(@"Database=([A-Za-z0-9_]+)_Administration",  RegexOptions.IgnoreCase);
        
        var dbNameRegexMatch = dbNameRegex.Match(connectionString);
        if (!dbNameRegexMatch.Success)
        {
            return null;
        }
        
        // Replaces only the first occurrence. "Server=db;Database=Shop_Administration;" with
        // serviceName "Ordering" becomes "Server=db;Database=Shop_Ordering;". Task.FromResult
        // wraps a value that is computed synchronously.
        return await Task.FromResult(dbNameRegex.Replace(connectionString, "Database=${1}_" + serviceName, 1));
    }
    
    /// <summary>
    /// Takes the solution file name, drops ".abpsln", and keeps the last dot-separated segment.
    /// "MyCompany.Shop.abpsln" gives "Shop".
    /// </summary>
    private string GetSolutionProjectName(ITemplateConfigWithTargetSolution templateConfig)
    {
        return Path.GetFileName(templateConfig.TargetSolutionPath).RemovePostFix(".abpsln").Split(".").Last();
    }
}
