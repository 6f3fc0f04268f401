/*
 * Holds the options for creating a standalone module solution from the "module:standard" template:
 * output location and solution name, target solution, UI framework, database provider, local
 * reference paths, edition and test projects. The settable properties are plain state filled in by
 * the caller, while the two Get methods and the two Default properties give the allowed and
 * default choices for UI and database.
 */
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Studio.Licensing;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Common;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.ModuleStandard;

public class ModuleStandardSolutionTemplateConfig : 
    SolutionBuilderTemplateConfig, 
    ITemplateConfigIndependentModule,
    ITemplateConfigWithTargetSolution,
    ITemplateConfigWithOutputFolderAndSolutionName,
    ITemplateConfigWithSolutionFolder,
    ITemplateConfigWithUiFramework,
    ITemplateConfigWithDatabaseProvider,
    ITemplateConfigWithLocalReferenceOption,
    ITemplateConfigWithProVersion,
    ITemplateConfigWithTestProjectsOption
{
    public const string TemplateName = "module:standard";
    
    public string OutputFolder { get; set; }
    public SolutionName SolutionName { get; set; }
    public string SolutionFolder { get; set; }
    public string TargetSolutionPath { get; set; }
    public string UiFramework { get; set; }
    public string DatabaseProvider { get; set; }
    public bool CreateInitialMigration { get; set; }
    public bool UseLocalReferences { get; set; }
    public string LocalAbpFrameworkRepositoryPath { get; set; }
    public string LocalAbpCommercialRepositoryPath { get; set; }
    public string LocalAbpStudioRepositoryPath { get; set; }
    public bool UseOpenSourceTemplate { get; set; }
    /// <summary>
    /// Starts true for every license type other than Community, so only Community users begin
    /// without Pro; callers can still overwrite it.
    /// </summary>
    public bool Pro { get; set; } = StudioModelHandler.LicenseType != StudioLicenseType.Community;
    public bool IncludeTests { get; set; } = true;
    
    public string[] GetValidDatabaseProviders()
    {
        return
        [
            "ef",
            "mongodb",
        ];
    }

    public string[] GetValidUiFrameworks()
    {
        return
        [
            "no-ui",
            "mvc",
            "blazor",
            "blazor-webapp",
            "blazor-server"
        ];
    }

    /// <summary>
    /// Both defaults appear in the lists above: "no-ui" among the UI frameworks and "ef" among the
    /// database providers.
    /// </summary>
    public string DefaultUiFramework { get; } = "no-ui";
    public string DefaultDatabaseProvider { get; } = "ef";
}
