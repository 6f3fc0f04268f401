/*
 * Adds a DDD module to a solution. After rendering it cleans the files and converts local
 * references; after creation it registers the new module in the solution and sends analytics. The
 * base build runs inside a telemetry activity that is disposed when the build returns or throws.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;
using Volo.Abp.Internal.Telemetry;
using System.Collections.Generic;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.ModuleDdd;

public class ModuleDddTemplateSolutionBuilder : ExtensionTemplateSolutionBuilderBase
{
    public ModuleDddTemplateSolutionBuilder() : base(AbpStudioExtensionsStandardTemplatesCoreModule.ExtensionName)
    {
    }
    
    protected override void AddCustomStepsAfterTemplateRendering(List<SolutionBuildPipelineStep> steps)
    {
        // Cleanup is added before local-reference conversion, so the steps run in that order.
        steps.Add(new SolutionFileCleanStep());
        steps.Add(new LocalReferenceConverterStep());
    }
    
    protected override void AddCustomStepsAfterSolutionCreation(List<SolutionBuildPipelineStep> steps)
    {
        // Module registration comes before analytics.
        steps.Add(new AddNewAbpModuleToAbpSolutionStep());
        steps.Add(new SolutionSendAnalyticsStep());
    }

    public override async Task<string?> BuildAsync(SolutionBuilderContext context)
    {
        var telemetryService = context.ServiceProvider.GetRequiredService<ITelemetryService>();
        await using var _ = telemetryService.TrackActivityAsync("AbpStudio.Solution.Add.Module.Ddd");
        
        return await base.BuildAsync(context);
    }
}
