/*
 * Adds a web application to an existing microservice solution. Before rendering, its steps confirm
 * that the target is a "microservice" solution, check ports and detect Aspire. After rendering
 * they clean the files and fill the encryption passphrase. After creation they register the
 * module, adjust the Aspire app host and send analytics. The base build runs inside a telemetry
 * activity.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;
using Volo.Abp.Internal.Telemetry;
using Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Steps;
using Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Web.Steps;
using System.Collections.Generic;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Web;

public class WebTemplateSolutionBuilder : ExtensionTemplateSolutionBuilderBase
{
    public WebTemplateSolutionBuilder() : base(AbpStudioExtensionsStandardTemplatesCoreModule.ExtensionName)
    {
    }

    protected override void AddCustomStepsToTheBeginning(List<SolutionBuildPipelineStep> steps)
    {
        // Added first, so the solution-type check runs before the port check and Aspire detection.
        steps.Add(new SolutionTypeConfirmStep("microservice"));
        steps.Add(new MicroserviceCheckPortAvailableStep());
        steps.Add(new AspireDetectionStep());
    }

    protected override void AddCustomStepsAfterTemplateRendering(List<SolutionBuildPipelineStep> steps)
    {
        steps.Add(new SolutionFileCleanStep());
        // Follows the file cleanup in the list.
        steps.Add(new FillStringEncryptionStep());
    }

    protected override void AddCustomStepsAfterSolutionCreation(List<SolutionBuildPipelineStep> steps)
    {
        steps.Add(new AddNewAbpModuleToAbpSolutionStep());
        steps.Add(new AdjustWebApplicationAspireAppHostStep());
        steps.Add(new SolutionSendAnalyticsStep());
    }

    public override async Task<string?> BuildAsync(
         SolutionBuilderContext context)
    {
        var telemetryService = context.ServiceProvider.GetRequiredService<ITelemetryService>();
        // Disposed when the build ends or throws; the activity name separates adding a web app
        // from creating a solution.
        await using var _ = telemetryService.TrackActivityAsync("AbpStudio.Solution.Add.Web");
        
        return await base.BuildAsync(context);
    }
}
