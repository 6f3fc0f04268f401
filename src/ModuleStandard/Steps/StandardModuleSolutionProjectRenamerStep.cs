/*
 * A solution build pipeline step that, for the standard module template only, has
 * RenameHelper.RenameAll replace the UI project name tied to the chosen UI framework with one
 * shared UI name across the context's files.
 */
using System.Threading.Tasks;
using Volo.Abp.Cli.ProjectBuilding.Building.Steps;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.ModuleStandard.Steps;

public class StandardModuleSolutionProjectRenamerStep : SolutionBuildPipelineStep
{
    public override Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        // Other template configs pass through unchanged, and the step finishes synchronously with
        // a completed task.
        if (context.TemplateConfig is not ModuleStandardSolutionTemplateConfig templateConfig)
        {
            return Task.CompletedTask;
        }

        RenameProjects(context,templateConfig);

        return Task.CompletedTask;
    }

    private static void RenameProjects(SolutionBuildPipelineContext context, ModuleStandardSolutionTemplateConfig templateConfig)
    {
        // Matching is exact and case-sensitive, so any other value, including null, matches no
        // case and leaves the files untouched.
        switch (templateConfig.UiFramework)
        {
            case "mvc":
                RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.Web", "MyCompanyName.MyProjectName.UI");
                break;
            case "blazor":
                RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.Blazor.WebAssembly", "MyCompanyName.MyProjectName.UI");
                break;
            case "blazor-server":
                RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.Blazor.Server", "MyCompanyName.MyProjectName.UI");
                break;
        }
    }
}
