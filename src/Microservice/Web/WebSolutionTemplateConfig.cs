/*
 * Holds the options for adding a web application to an existing microservice solution, with a
 * "MicroserviceName" placeholder set in the constructor. GetRunnableApplicationsAsync combines
 * TargetSolutionPath, OutputFolder, SolutionName, LaunchPorts and UiFramework into one
 * runnable-application entry, so the caller must assign all of them first. The theme getters
 * follow the same "leptonx" rule as the microservice config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates.Common.Helpers;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Web;

public class WebSolutionTemplateConfig : SolutionBuilderTemplateConfig,
    ITemplateConfigWithRandomLaunchPorts,
    ITemplateConfigWithStringEncryption,
    ITemplateConfigWithUiFramework,
    ITemplateConfigWithOutputFolderAndSolutionName,
    ITemplateConfigWithEmptyStringEncryptionString,
    ITemplateConfigWithTargetSolution,
    ITemplateConfigWithSolutionFolder,
    ITemplateConfigWithThemeSelection,
    ITemplateConfigWithRunnableApplicationContribution,
    ITemplateConfigWithThemeStyleSelection,
    ITemplateConfigWithCustomPlaceholders,
    ITemplateConfigWithTargetAspireProject,
    ITemplateConfigWithAspireOption
{
    public const string TemplateName = "microservice:web";

    /// <summary>
    /// Settable here, but "mvc" is the only value GetValidUiFrameworks accepts.
    /// </summary>
    public string DefaultUiFramework { get; set; } = "mvc";
    public string DefaultPassPhrase { get; set; } = RandomPassPhraseGenerator.Generate(16);
    
    public WebSolutionTemplateConfig()
    {
        CompanyAndProjectNamePlaceholder = SolutionName.Parse("MicroserviceName");
    }

    public string OutputFolder { get; set; } = null!;
    public string SolutionFolder { get; set; } = null!;
    public SolutionName SolutionName { get; set; } = null!;
    public SolutionName CompanyAndProjectNamePlaceholder { get; }
    public string TargetSolutionPath { get; set; } = null!;
    public string UiFramework { get; set; } = null!;
    public string Theme { get; set; } = null!;
    public string ThemeStyle { get; set; } = null!;
    /// <summary>
    /// Left null until assigned, and it must contain a "web" key before
    /// GetRunnableApplicationsAsync runs, or the indexer lookup throws.
    /// </summary>
    public Dictionary<string, int> LaunchPorts { get; set; } = null!;
    public bool Aspire { get; set; }
    public string ServiceDefaultsRelativePath { get; set; } = null!;

    /// <summary>
    /// Does no awaiting and always returns a list with exactly one entry.
    /// </summary>
    public async Task<List<RunnableApplicationContribution>> GetRunnableApplicationsAsync()
    {
        var list = new List<RunnableApplicationContribution>();

        // Example: TargetSolutionPath "/repo/Shop.abpsln" gives "Shop"; with ProjectName "Web" the
        // name becomes "Shop.Web" and the path becomes OutputFolder/Shop.Web/Shop.Web.csproj.
        var solutionName = Path.GetFileName(TargetSolutionPath).RemovePostFix(".abpsln");

        var runnableApplicationContribution = new RunnableApplicationContribution
        {
            Name = solutionName + "." + SolutionName.ProjectName,
            Path = Path.Combine(
                OutputFolder,
                solutionName + "." + SolutionName.ProjectName,
                solutionName + "." + SolutionName.ProjectName + ".csproj"),
            Type = "dotnet-project",
            BaseUrl = "http://localhost:" + LaunchPorts["web"],
            Folder = "apps",
            KubernetesService = $".*-{SolutionName.ProjectName.ToLowerInvariant()}$"
        };

        // Health endpoints are set only for "mvc" or "blazor-server"; for any other UI they stay
        // unset.
        if (UiFramework is "mvc" or "blazor-server")
        {
            runnableApplicationContribution.HealthStatusEndpoint = "/health-status";
            runnableApplicationContribution.HealthUiEndpoint =  "/health-ui";
        }

        list.Add(runnableApplicationContribution);

        return list;
    }

    /// <summary>
    /// Only "web", which matches the one LaunchPorts key read above.
    /// </summary>
    public List<string> GetLaunchPortNames()
    {
        return new List<string> { "web" };
    }
    
    public string GetDefaultTheme()
    {
        return "leptonx";
    }

    public string[] GetValidUiFrameworks()
    {
        return ["mvc"];
    }

    public string[] GetValidThemes()
    {
        return ["basic", "leptonx"];
    }
    
    public string GetDefaultThemeStyle()
    {
        return Theme == "leptonx" ? "system" : string.Empty;
    }

    public string[] GetValidThemeStyles()
    {
        return Theme == "leptonx" ? ["system", "dim", "light", "dark"] : [];
    }
}
