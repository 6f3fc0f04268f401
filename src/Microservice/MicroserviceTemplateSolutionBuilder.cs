/*
 * Creates a new microservice solution by appending its own steps to the pipeline of the base
 * builder and wrapping the whole build in a telemetry activity. After rendering, the steps clean
 * the files, convert references, rename projects and set up localization. After creation, the
 * steps handle history, hosts, submodules, extra microservices, migrations and analytics. Three
 * further steps are added only for command-line builds.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Internal.Telemetry;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;
using Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Steps;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice;

public class MicroserviceTemplateSolutionBuilder : ExtensionTemplateSolutionBuilderBase
{
    public MicroserviceTemplateSolutionBuilder() : base(AbpStudioExtensionsStandardTemplatesCoreModule.ExtensionName)
    {
    }

    protected override void AddCustomStepsAfterTemplateRendering(List<SolutionBuildPipelineStep> steps)
    {
        // Steps run in the order they are added, so cleanup and local-reference conversion come
        // before renaming and the localization setup.
        steps.Add(new SolutionFileCleanStep());
        steps.Add(new LocalReferenceConverterStep());
        steps.Add(new MicroserviceProjectRenamerStep());
        steps.Add(new MicroserviceLocalizationFilesConfigurationStep());
    }

    protected override void AddCustomStepsAfterSolutionCreation(List<SolutionBuildPipelineStep> steps)
    {
        steps.Add(new UpdateSolutionCreationHistoryStep());
        // Library install, certificate generation and TLS secrets are added only when the build
        // comes from the CLI; other builds skip all three.
        if (SolutionBuildConsts.IsBuildFromCli)
        {
            steps.Add(new SolutionInstallLibsStep());
            steps.Add(new MicroserviceGenerateCertificateStep());
            steps.Add(new MicroserviceCreateTlsSecretsStep());
        }
        // Added in every case, after the CLI-only steps when those are present.
        steps.Add(new MicroserviceModifyHostsFileStep());
        steps.Add(new ZipSubModulesStep());
        steps.Add(new CreateAdditionalMicroservicesStep());
        // Placed after CreateAdditionalMicroservicesStep in the list, with analytics last.
        steps.Add(new MicroserviceCreateInitialMigrationsStep());
        steps.Add(new SolutionSendAnalyticsStep());
    }

    public override async Task<string?> BuildAsync(SolutionBuilderContext context)
    {
        var telemetryService = context.ServiceProvider.GetRequiredService<ITelemetryService>();
        // await using disposes the activity when BuildAsync returns or throws, so the tracked
        // activity spans the entire base build.
        await using var _ = telemetryService.TrackActivityAsync("AbpStudio.Solution.New.Microservice");
        
        return await base.BuildAsync(context);
    }
}
