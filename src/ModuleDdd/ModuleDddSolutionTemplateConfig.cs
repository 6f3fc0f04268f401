/*
 * Holds the options for adding a DDD-layered module to a solution. UI frameworks and database
 * providers are sets, so a module can target several of each, with "ef" preselected and no UI
 * preselected. Pro defaults from the current license, and tests and local references are off
 * unless enabled.
 */
using System.Collections.Generic;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.Licensing;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.ModuleDdd;

public class ModuleDddSolutionTemplateConfig : SolutionBuilderTemplateConfig,
    ITemplateConfigIndependentModule,
    ITemplateConfigWithTargetSolution,
    ITemplateConfigWithOutputFolderAndSolutionName,
    ITemplateConfigWithSolutionFolder,
    ITemplateConfigWithUiFrameworks,
    ITemplateConfigWithDatabaseProviders,
    ITemplateConfigWithLocalReferenceOption,
    ITemplateConfigWithTestProjectsOption,
    ITemplateConfigWithProVersion
{
    public const string TemplateName = "module:ddd";
    
    public string OutputFolder { get; set; } = null!;
    public SolutionName SolutionName { get; set; } = null!;
    public string SolutionFolder { get; set; } = null!;
    public string TargetSolutionPath { get; set; } = null!;
    /// <summary>
    /// Starts empty, so no UI framework is chosen by default; the UiFrameworks property itself
    /// stays null until the caller assigns it.
    /// </summary>
    public HashSet<string> DefaultUiFrameworks { get; set; } = [];
    public HashSet<string> UiFrameworks { get; set; } = null!;
    /// <summary>
    /// The one default provider, "ef", also appears in GetValidDatabaseProviders.
    /// </summary>
    public HashSet<string> DefaultDatabaseProviders { get; set; } = ["ef"];
    public HashSet<string> DatabaseProviders { get; set; } = null!;
    public bool UseLocalReferences { get; set; } = false;
    public string LocalAbpFrameworkRepositoryPath { get; set; } = null!;
    public string LocalAbpCommercialRepositoryPath { get; set; } = null!;
    public string LocalAbpStudioRepositoryPath { get; set; } = null!;
    public bool UseOpenSourceTemplate { get; set; } = false;
    /// <summary>
    /// Evaluated once per instance from the license type at construction: true for any license
    /// other than Free.
    /// </summary>
    public bool Pro { get; set; } = StudioModelHandler.LicenseType != StudioLicenseType.Free;
    public bool IncludeTests { get; set; } = false;
    
    public string[] GetValidUiFrameworks()
    {
        // Five frameworks; unlike the microservice config there is no "no-ui" or "maui-blazor".
        return ["mvc", "blazor", "blazor-server", "blazor-webapp", "angular"];
    }

    public string[] GetValidDatabaseProviders()
    {
        return ["ef", "mongodb"];
    }
}
