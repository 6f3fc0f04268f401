/*
 * Renames the template's UI-specific project name placeholders in context.Files to the names a
 * no-layers solution uses. It acts only for an AppNoLayersSolutionTemplateConfig, and the UI
 * framework value picks the renames; any other value changes nothing.
 */
using System.Threading.Tasks;
using Volo.Abp.Cli.ProjectBuilding.Building.Steps;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.AppNoLayers.Steps;

public class AppNoLayersSolutionProjectChangerStep : SolutionBuildPipelineStep
{
    public override Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not AppNoLayersSolutionTemplateConfig templateConfig)
        {
            return Task.CompletedTask;
        }
        
        RenameProjectNamePlaceholder(context, templateConfig);

        return Task.CompletedTask;
    }

    private static void RenameProjectNamePlaceholder(
        SolutionBuildPipelineContext context,
        AppNoLayersSolutionTemplateConfig templateConfig)
    {
        // Within a case, each rename works on the result of the previous one, so their order
        // matters.
        switch (templateConfig.UiFramework)
        {
            case "mvc":
                RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.Mvc", "MyCompanyName.MyProjectName");
                break;
            case "blazor-server":
                RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.Blazor.Server", "MyCompanyName.MyProjectName");
                break;
            case "blazor":
                // Server is renamed to Host first, before the later Blazor.WebAssembly rename in
                // this case runs.
                RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.Blazor.WebAssembly.Server", "MyCompanyName.MyProjectName.Host");
                // Contracts becomes Shared, then Shared becomes the top-level Contracts name, so
                // both end as MyCompanyName.MyProjectName.Contracts.
                RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.Blazor.WebAssembly.Contracts", "MyCompanyName.MyProjectName.Blazor.WebAssembly.Shared");
                RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.Blazor.WebAssembly.Shared", "MyCompanyName.MyProjectName.Contracts");
                // Two steps take the client project to MyCompanyName.MyProjectName.Blazor: Client
                // becomes Blazor.WebAssembly, which then becomes Blazor.
                RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.Blazor.WebAssembly.Client", "MyCompanyName.MyProjectName.Blazor.WebAssembly");
                RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.Blazor.WebAssembly", "MyCompanyName.MyProjectName.Blazor");
                break;
            case "blazor-webapp":
                // Same two-step chain as in the blazor case, without the host and client renames.
                RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.Blazor.WebAssembly.Contracts", "MyCompanyName.MyProjectName.Blazor.WebAssembly.Shared");
                RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.Blazor.WebAssembly.Shared", "MyCompanyName.MyProjectName.Contracts");
                break;
            case "no-ui":
            // Both cases fall through to one rename that turns the Host project into the bare
            // project name.
            case "angular":
                RenameHelper.RenameAll(context.Files, "MyCompanyName.MyProjectName.Host", "MyCompanyName.MyProjectName");
                break;
        }
    }
}
