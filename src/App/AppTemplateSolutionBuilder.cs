/*
 * Builds a solution from the app template by appending steps to the base builder's list at three
 * hook points and wrapping the whole build in a telemetry activity. Within each hook, steps are
 * queued in the order of the Add calls.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Internal.Telemetry;
using Volo.Abp.Studio.Extensions.StandardTemplates.App.Steps;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.App;

public class AppTemplateSolutionBuilder : ExtensionTemplateSolutionBuilderBase
{
    public AppTemplateSolutionBuilder()
        : base(AbpStudioExtensionsStandardTemplatesCoreModule.ExtensionName)
    {
    }

    protected override void AddCustomStepsToTheBeginning(List<SolutionBuildPipelineStep> steps)
    {
        steps.Add(new TestConnectionStringStep());
    }

    protected override void AddCustomStepsAfterTemplateRendering(List<SolutionBuildPipelineStep> steps)
    {
        steps.Add(new SolutionFileCleanStep());
        steps.Add(new LocalReferenceConverterStep());
        steps.Add(new AppSolutionProjectRenamerStep());
        steps.Add(new AppLocalizationFilesConfigurationStep());
    }

    protected override void AddCustomStepsAfterSolutionCreation(List<SolutionBuildPipelineStep> steps)
    {
        steps.Add(new UpdateSolutionCreationHistoryStep());
        steps.Add(new DatabaseSynchronizationStep());
        // Library installation, certificate generation and TLS secret creation are queued only
        // when the build was started from the command line.
        if(SolutionBuildConsts.IsBuildFromCli)
        {
            steps.Add(new SolutionInstallLibsStep());
        }
        steps.Add(new SolutionProgressiveWebAppSupportStep());
        if(SolutionBuildConsts.IsBuildFromCli)
        {
            steps.Add(new AppGenerateCertificateStep());
            steps.Add(new AppCreateTlsSecretsStep());
        }
        steps.Add(new CreateAdditionalModulesStep());
        steps.Add(new SolutionSendAnalyticsStep());
    }

    public override async Task<string> BuildAsync(SolutionBuilderContext context)
    {
        var telemetryService = context.ServiceProvider.GetRequiredService<ITelemetryService>();
        // Await using keeps the activity open until the base build finishes, including when it
        // throws, and disposes it afterwards.
        await using var _ = telemetryService.TrackActivityAsync("AbpStudio.Solution.New");
        
        return await base.BuildAsync(context);
    }
}
