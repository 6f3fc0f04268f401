/*
 * For the full microservice template, renames project-name patterns across the in-memory files so
 * that each Blazor variant ends up under the plain Blazor project names. When Aspire is enabled
 * and there is no company name, it also removes the company placeholder segment from names.
 */
using System.Threading.Tasks;
using Volo.Abp.Cli.ProjectBuilding.Building.Steps;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Steps;

public class MicroserviceProjectRenamerStep : SolutionBuildPipelineStep
{
    public override Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        // The as cast gives null for any other config type, and the step then does nothing.
        var templateConfig = context.TemplateConfig as MicroserviceSolutionTemplateConfig;
        
        if (templateConfig == null)
        {
            return Task.CompletedTask;
        }

        switch (templateConfig.UiFramework)
        {
            case "blazor-server":
                RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.Blazor.Server", "MyCompanyName.MyProjectName.Blazor");
                break;
            case "maui-blazor":
                RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.MauiBlazor", "MyCompanyName.MyProjectName.Blazor");
                break;
            // This variant renames two names, the WebApp project and its WebApp.Client project.
            case "blazor-webapp":
                RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.Blazor.WebApp", "MyCompanyName.MyProjectName.Blazor");
                RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.Blazor.WebApp.Client", "MyCompanyName.MyProjectName.Blazor.Client");
                break;
        }
        
        // A null, empty or whitespace CompanyName triggers this rename, so
        // ".MyCompanyName_MyProjectName" becomes ".MyProjectName".
        if (templateConfig.Aspire && templateConfig.SolutionName.CompanyName.IsNullOrWhiteSpace())
        {
            RenameHelper.RenameAll(context.Files, ".MyCompanyName_MyProjectName", ".MyProjectName");
        }

        return Task.CompletedTask;
    }
}
