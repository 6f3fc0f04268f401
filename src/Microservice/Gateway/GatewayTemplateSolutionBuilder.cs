/*
 * Builds a gateway project by adding extra steps at three hooks of the base pipeline and running
 * the base build inside a telemetry activity. Before rendering, the steps confirm the target is a
 * microservice solution, check port availability and detect Aspire. After rendering, the solution
 * file is cleaned. After creation, the new module is added to the solution, the Aspire app host is
 * adjusted and analytics are sent. Within each hook, steps run in the order they are added.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Internal.Telemetry;
using Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Gateway.Steps;
using Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Steps;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Gateway;

public class GatewayTemplateSolutionBuilder : ExtensionTemplateSolutionBuilderBase
{
    public GatewayTemplateSolutionBuilder() : base(AbpStudioExtensionsStandardTemplatesCoreModule.ExtensionName)
    {
    }

    protected override void AddCustomStepsToTheBeginning(List<SolutionBuildPipelineStep> steps)
    {
        steps.Add(new SolutionTypeConfirmStep("microservice"));
        steps.Add(new MicroserviceCheckPortAvailableStep());
        steps.Add(new AspireDetectionStep());
    }

    protected override void AddCustomStepsAfterTemplateRendering(List<SolutionBuildPipelineStep> steps)
    {
        steps.Add(new SolutionFileCleanStep());
    }

    protected override void AddCustomStepsAfterSolutionCreation(List<SolutionBuildPipelineStep> steps)
    {
        steps.Add(new AddNewAbpModuleToAbpSolutionStep());
        steps.Add(new AdjustGatewayAspireAppHostStep());
        steps.Add(new SolutionSendAnalyticsStep());
    }

    public async override Task<string> BuildAsync(SolutionBuilderContext context)
    {
        var telemetryService = context.ServiceProvider.GetRequiredService<ITelemetryService>();
        // The activity is disposed when the base build returns or throws, so it covers the whole
        // build.
        await using var _ = telemetryService.TrackActivityAsync("AbpStudio.Solution.Add.Gateway");
        return await base.BuildAsync(context);
    }
}
