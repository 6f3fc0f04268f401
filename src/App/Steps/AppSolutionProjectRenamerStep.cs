/*
 * Collapses template project variants in `context.Files` to their final project names for
 * application solutions, and leaves other template configs untouched. The set of renames depends
 * on the Tiered and Pro combination, the UI framework, the public website option, and EF with a
 * separate tenant schema. Each rename goes through `RenameHelper.RenameAll` over the full file
 * list, and several renames can apply in one run.
 */
using Volo.Abp.Cli.ProjectBuilding.Building.Steps;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.App.Steps;

public class AppSolutionProjectRenamerStep : SolutionBuildPipelineStep
{
    public override Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not AppSolutionTemplateConfig templateConfig)
        {
            return Task.CompletedTask;
        }

        RenameProjects(context, templateConfig);

        return Task.CompletedTask;
    }

    private static void RenameProjects(SolutionBuildPipelineContext context, AppSolutionTemplateConfig templateConfig)
    {
        // Both flags must be true; any other combination takes the else branch.
        if (templateConfig is { Tiered: true, Pro: true })
        {
            // Other UI values in the tiered Pro case, such as `angular`, get no rename from this
            // switch.
            switch (templateConfig.UiFramework)
            {
                case "mvc":
                    RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.Web.Host",
                        "MyCompanyName.MyProjectName.Web");
                    break;
                case "blazor-server":
                    RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.Blazor.Server.Tiered",
                        "MyCompanyName.MyProjectName.Blazor");
                    break;
            }

            // The public website host rename applies only in the tiered Pro case.
            if (templateConfig.PublicWebsite)
            {
                RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.Web.Public.Host",
                    "MyCompanyName.MyProjectName.Web.Public");
            }
        }
        else
        {
            // `mvc` has no case here, so non-tiered or non-Pro MVC projects keep their names.
            switch (templateConfig.UiFramework)
            {
                case "blazor-server":
                    RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.Blazor.Server",
                        "MyCompanyName.MyProjectName.Blazor");
                    break;
                case "no-ui":
                case "angular":
                case "blazor":
                case "maui-blazor":
                    RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.HttpApi.HostWithIds",
                        "MyCompanyName.MyProjectName.HttpApi.Host");
                    break;
            }
        }

        // This applies regardless of the Tiered and Pro flags.
        if (templateConfig.UiFramework == "blazor-webapp")
        {
            RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.Blazor.WebApp",
                "MyCompanyName.MyProjectName.Blazor");
            RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.Blazor.WebApp.Client",
                "MyCompanyName.MyProjectName.Blazor.Client");
        }

        // Both conditions are required, so MongoDB solutions never get this rename.
        if (templateConfig.DatabaseProvider == "ef" && templateConfig.SeparateTenantSchema)
        {
            RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.EntityFrameworkCoreWithSeparateDbContext",
                "MyCompanyName.MyProjectName.EntityFrameworkCore");
        }
    }
}
