/*
 * Builds the no-layers pipeline by appending steps, in the order shown, at three hook points of
 * the base builder, and wraps the whole build in a telemetry activity. Steps from the App
 * namespace are reused here, which works because the no-layers config implements the interfaces
 * those steps read.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Internal.Telemetry;
using Volo.Abp.Studio.Extensions.StandardTemplates.App.Steps;
using Volo.Abp.Studio.Extensions.StandardTemplates.AppNoLayers.Steps;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.AppNoLayers;

public class AppNoLayersTemplateSolutionBuilder()
    : ExtensionTemplateSolutionBuilderBase(AbpStudioExtensionsStandardTemplatesCoreModule.ExtensionName)
{
    protected override void AddCustomStepsToTheBeginning(List<SolutionBuildPipelineStep> steps)
    {
        // The connection-string test goes ahead of all other custom steps.
        steps.Add(new TestConnectionStringStep());
    }

    protected override void AddCustomStepsAfterTemplateRendering(List<SolutionBuildPipelineStep> steps)
    {
        steps.Add(new AppNoLayersSolutionProjectChangerStep());
        steps.Add(new LocalReferenceConverterStep());
        steps.Add(new AppNoLayersLocalizationFilesConfigurationStep());
    }

    protected override void AddCustomStepsAfterSolutionCreation(List<SolutionBuildPipelineStep> steps)
    {
        steps.Add(new UpdateSolutionCreationHistoryStep());
        steps.Add(new DatabaseSynchronizationStep());

        // Installing client libraries and generating the signing certificate are added only for
        // CLI builds.
        if (SolutionBuildConsts.IsBuildFromCli)
        {
            steps.Add(new SolutionInstallLibsStep());
            steps.Add(new AppGenerateCertificateStep());
        }

        steps.Add(new CreateAdditionalModulesStep());
        steps.Add(new SolutionSendAnalyticsStep());
    }

    public override async Task<string> BuildAsync(SolutionBuilderContext context)
    {
        var telemetryService = context.ServiceProvider.GetRequiredService<ITelemetryService>();

        // `await using` disposes the activity after the base build finishes or throws, so the
        // activity spans the entire build.
        await using (telemetryService.TrackActivityAsync("AbpStudio.Solution.New"))
        {
            return await base.BuildAsync(context);
        }
    }
}
