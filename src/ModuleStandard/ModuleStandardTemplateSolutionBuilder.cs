/*
 * Adds a standard module to a solution. After rendering it cleans the files, converts local
 * references and renames projects with StandardModuleSolutionProjectRenamerStep. After creation it
 * adds only the module-registration step, with no analytics step, unlike the DDD builder. The base
 * build runs inside a telemetry activity that lasts until the build returns or throws.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;
using Volo.Abp.Internal.Telemetry;
using Volo.Abp.Studio.Extensions.StandardTemplates.ModuleStandard.Steps;
using System.Collections.Generic;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.ModuleStandard;

public class ModuleStandardTemplateSolutionBuilder : ExtensionTemplateSolutionBuilderBase
{
    public ModuleStandardTemplateSolutionBuilder() : base(AbpStudioExtensionsStandardTemplatesCoreModule.ExtensionName)
    {
    }
    
    protected override void AddCustomStepsAfterTemplateRendering(List<SolutionBuildPipelineStep> steps)
    {
        steps.Add(new SolutionFileCleanStep());
        steps.Add(new LocalReferenceConverterStep());
        // Renaming runs after cleanup and reference conversion because steps run in list order.
        steps.Add(new StandardModuleSolutionProjectRenamerStep());
    }
    
    protected override void AddCustomStepsAfterSolutionCreation(List<SolutionBuildPipelineStep> steps)
    {
        steps.Add(new AddNewAbpModuleToAbpSolutionStep());
    }

    public override async Task<string?> BuildAsync(SolutionBuilderContext context)
    {
        var telemetryService = context.ServiceProvider.GetRequiredService<ITelemetryService>();
        await using var _ = telemetryService.TrackActivityAsync("AbpStudio.Solution.Add.Module.Standard");
        return await base.BuildAsync(context);
    }
}
