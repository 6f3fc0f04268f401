/*
 * Builds a no-layers service into an existing microservice solution by adding custom steps to the
 * base pipeline at three points. The steps at the start confirm the solution type, detect the UI
 * framework and modules, check port availability and detect Aspire. The steps after template
 * rendering clean the output and fill in connection strings, local references, encryption values
 * and service URLs. The steps after solution creation add migrations, register the module and
 * adjust the identity service, auth server, gateway, UI, Docker, Helm, Aspire host and readme,
 * then send analytics. BuildAsync wraps the whole base build in a telemetry activity.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Internal.Telemetry;
using Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Steps;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Service;

public class ServiceNoLayersTemplateSolutionBuilder : ExtensionTemplateSolutionBuilderBase
{
    public ServiceNoLayersTemplateSolutionBuilder()
        : base(AbpStudioExtensionsStandardTemplatesCoreModule.ExtensionName)
    {
    }

    protected override void AddCustomStepsToTheBeginning(List<SolutionBuildPipelineStep> steps)
    {
        steps.Add(new SolutionTypeConfirmStep("microservice"));
        // Sits in the starting group so that UiFramework is detected and set on the config before
        // any later step reads it.
        steps.Add(new MicroserviceUiFrameworkDetectionStep());
        steps.Add(new Steps.MicroserviceModulesDetectionStep());
        steps.Add(new MicroserviceCheckPortAvailableStep());
        steps.Add(new AspireDetectionStep());
    }

    protected override void AddCustomStepsAfterTemplateRendering(List<SolutionBuildPipelineStep> steps)
    {
        steps.Add(new SolutionFileCleanStep());
        steps.Add(new FillDatabaseConnectionStringsStep());
        steps.Add(new LocalReferenceConverterStep());
        steps.Add(new FillStringEncryptionStep());
        steps.Add(new Steps.AdjustRelatedServiceUrlsStep());
    }

    protected override void AddCustomStepsAfterSolutionCreation(List<SolutionBuildPipelineStep> steps)
    {
        steps.Add(new Steps.CreateInitialMigrationsStep());
        steps.Add(new AddNewAbpModuleToAbpSolutionStep());
        steps.Add(new Steps.AdjustIdentityServiceStep());
        steps.Add(new Steps.AdjustAuthServerStep());
        steps.Add(new Steps.AdjustGatewayStep());
        steps.Add(new Steps.AdjustUiApplicationStep());
        steps.Add(new Steps.AdjustDockerConfigStep());
        steps.Add(new Steps.AdjustHelmConfigStep());
        steps.Add(new Steps.AdjustServiceAspireAppHostStep());
        steps.Add(new Steps.AdjustReadMeStep());
        steps.Add(new SolutionSendAnalyticsStep());
    }

    public override async Task<string> BuildAsync(SolutionBuilderContext context)
    {
        var telemetryService = context.ServiceProvider.GetRequiredService<ITelemetryService>();
        // Because of await using, the activity is disposed after the base build returns or throws,
        // so the tracked span covers the whole build, including builds that fail.
        await using var _ = telemetryService.TrackActivityAsync("AbpStudio.Solution.Add.Microservice");
        return await base.BuildAsync(context);
    }
}
