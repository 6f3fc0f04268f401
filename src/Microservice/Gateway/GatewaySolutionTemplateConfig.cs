/*
 * Describes the settings for adding a gateway project to an existing microservice solution, and
 * reports that gateway as a runnable application. The solution builder fills the properties from
 * the chosen output folder, solution name, target solution and generated launch ports. A random
 * 16-character pass phrase is created once for each instance. `GetLaunchPortNames` asks for a
 * single port named "gateway", and `GetRunnableApplicationsAsync` later reads that same key from
 * `LaunchPorts`. If the key is missing, the dictionary lookup throws `KeyNotFoundException`.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates.Common.Helpers;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Gateway;

public class GatewaySolutionTemplateConfig : SolutionBuilderTemplateConfig,
    ITemplateConfigWithRandomLaunchPorts,
    ITemplateConfigWithStringEncryption,
    ITemplateConfigWithTargetSolution,
    ITemplateConfigWithOutputFolderAndSolutionName,
    ITemplateConfigWithSolutionFolder,
    ITemplateConfigWithRunnableApplicationContribution,
    ITemplateConfigWithCustomPlaceholders,
    ITemplateConfigWithTargetAspireProject,
    ITemplateConfigWithAspireOption
{
    public const string TemplateName = "microservice:gateway";

    public string DefaultPassPhrase { get; set; } = RandomPassPhraseGenerator.Generate(16);
    
    public GatewaySolutionTemplateConfig()
    {
        // Template files use "MicroserviceName" as the text to be replaced by the real project
        // name.
        CompanyAndProjectNamePlaceholder = SolutionName.Parse("MicroserviceName");
    }

    public string OutputFolder { get; set; }
    
    public string? SolutionFolder { get; set; }
    public SolutionName SolutionName { get; set; }
    
    public SolutionName CompanyAndProjectNamePlaceholder { get; }
    
    public string TargetSolutionPath { get; set; }
    
    public Dictionary<string, int> LaunchPorts { get; set; }
    
    public bool Aspire { get; set; }
    
    public string? ServiceDefaultsRelativePath { get; set; }

    public async Task<List<RunnableApplicationContribution>> GetRunnableApplicationsAsync()
    {
        var result = new List<RunnableApplicationContribution>();
        // The solution name comes from the target file name with its ".abpsln" suffix removed. For
        // example, "Acme.abpsln" with project "WebGateway" gives the name "Acme.WebGateway", the
        // project file OutputFolder/Acme.WebGateway/Acme.WebGateway.csproj and the service pattern
        // ".*-webgateway$".
        var solutionName = Path.GetFileName(TargetSolutionPath).RemovePostFix(".abpsln");
        result.Add(new RunnableApplicationContribution
        {
            Name = $"{solutionName}.{SolutionName.ProjectName}",
            Path = Path.Combine(OutputFolder, $"{solutionName}.{SolutionName.ProjectName}",$"{solutionName}.{SolutionName.ProjectName}.csproj"),
            Type = "dotnet-project",
            BaseUrl = $"http://localhost:{LaunchPorts["gateway"]}",
            Folder = "gateways",
            HealthStatusEndpoint = "/health-status",
            HealthUiEndpoint = "/health-ui",
            KubernetesService = $".*-{SolutionName.ProjectName.ToLowerInvariant()}$"
        });

        return result;
    }

    public List<string> GetLaunchPortNames()
    {
        // This name must match the key read from `LaunchPorts` when building the base URL.
        return ["gateway"];
    }
}
