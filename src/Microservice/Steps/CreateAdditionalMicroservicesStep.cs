/*
 * Turns each extra service name listed in a microservice solution config into its own
 * ServiceNoLayers solution build, so each one is generated under the main solution's services
 * folder. ExecuteAsync stores the config in a field, and every helper reads that field, so the
 * helpers are only valid once that assignment has run. For every service,
 * CreateServiceNoLayersSolutionTemplateConfig builds a child config. That child config points back
 * at the main solution's .abpsln file, web gateway, auth server, identity service, UI packages,
 * docker folder and helm folder. It also copies the test, database and local-reference settings.
 * The child configs are then built one by one, in list order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Service;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Common.Helpers;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Steps;

public class CreateAdditionalMicroservicesStep : SolutionBuildPipelineStep
{
    /// <summary>
    /// This field is reassigned at the start of each ExecuteAsync call and then read by all the
    /// helper methods.
    /// </summary>
    private MicroserviceSolutionTemplateConfig _microserviceSolutionTemplateConfig;

    public async override Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        _microserviceSolutionTemplateConfig = context.TemplateConfig as MicroserviceSolutionTemplateConfig;

        // There is nothing to do when the config is a different template type or lists no extra
        // services.
        if (_microserviceSolutionTemplateConfig == null ||
            !_microserviceSolutionTemplateConfig.Services.Any())
        {
            return;
        }

        var solutionBuilder = context.ServiceProvider.GetRequiredService<ISolutionBuilder>();

        foreach (var service in _microserviceSolutionTemplateConfig.Services)
        {
            var solutionBuilderContext = new SolutionBuilderContext(
                context.ServiceProvider,
                ServiceNoLayersSolutionTemplateConfig.TemplateName,
                CreateServiceNoLayersSolutionTemplateConfig(service)
            );

            // Each build is awaited before the next one starts, so the services are generated
            // sequentially in the order they are listed.
            await solutionBuilder.BuildAsync(solutionBuilderContext);
        }
    }

    private ServiceNoLayersSolutionTemplateConfig CreateServiceNoLayersSolutionTemplateConfig(string service)
    {
        var basePath = GetBasePath();

        var normalizedServiceFolderName = NormalizeServiceNameForOutputFolder(service);

        // For example, basePath "/work/Acme" and service "OrderingService" give the output folder
        // /work/Acme/services/ordering. Helm is targeted only when Kubernetes configuration is on.
        // The local repository paths are copied only when UseLocalReferences is set. Initial
        // migrations are turned off for the child build.
        var serviceNoLayersSolutionTemplateConfig = new ServiceNoLayersSolutionTemplateConfig()
        {
            SolutionFolder = "services",
            SolutionName = SolutionName.Parse(service),
            OutputFolder = $"{basePath}{Path.DirectorySeparatorChar}services{Path.DirectorySeparatorChar}{normalizedServiceFolderName}",
            TargetSolutionPath = $"{basePath}{Path.DirectorySeparatorChar}{_microserviceSolutionTemplateConfig.SolutionName.FullName + ".abpsln"}",
            TargetGatewayPackages = new HashSet<string>()
            {
                _microserviceSolutionTemplateConfig.SolutionName.FullName + ".WebGateway"
            },
            TargetUiApplicationPackages = GetUiApplicationPackages(),
            TargetAngularProjectFolder = GetTargetAngularProjectFolder(),
            TargetDockerDirectory = Path.Combine(basePath, $"etc{Path.DirectorySeparatorChar}docker"),
            TargetHelmDirectory = _microserviceSolutionTemplateConfig.KubernetesConfiguration ? Path.Combine(basePath, $"etc{Path.DirectorySeparatorChar}helm") : null,
            TargetAuthServerPackage = _microserviceSolutionTemplateConfig.SolutionName.FullName + ".AuthServer",
            TargetIdentityServicePackage = _microserviceSolutionTemplateConfig.SolutionName.FullName + ".IdentityService",
            IncludeTests = _microserviceSolutionTemplateConfig.IncludeTests,
            DatabaseProvider = _microserviceSolutionTemplateConfig.DatabaseProvider,
            DatabaseManagementSystem = _microserviceSolutionTemplateConfig.DatabaseManagementSystem,
            CreateInitialMigration = false,
            DatabaseManagementSystemBuilderExtensionMethod = _microserviceSolutionTemplateConfig.DatabaseManagementSystemBuilderExtensionMethod,
            UseLocalReferences = _microserviceSolutionTemplateConfig.UseLocalReferences,
            LocalAbpFrameworkRepositoryPath = _microserviceSolutionTemplateConfig.UseLocalReferences ? _microserviceSolutionTemplateConfig.LocalAbpFrameworkRepositoryPath : null,
            LocalAbpCommercialRepositoryPath = _microserviceSolutionTemplateConfig.UseLocalReferences ? _microserviceSolutionTemplateConfig.LocalAbpCommercialRepositoryPath : null,
            LocalAbpStudioRepositoryPath = _microserviceSolutionTemplateConfig.UseLocalReferences ? _microserviceSolutionTemplateConfig.LocalAbpStudioRepositoryPath : null,
        };

        // Ports are assigned only after the config object exists, because the port names come from
        // that config. The numbers are random and are not checked against the solution here.
        serviceNoLayersSolutionTemplateConfig.LaunchPorts = RandomPortGenerator.GeneratePortsWithName(
            serviceNoLayersSolutionTemplateConfig.GetLaunchPortNames());

        return serviceNoLayersSolutionTemplateConfig;
    }

    /// <summary>
    /// The path OutputFolder/FullName loses its last segment again, so the result is the output
    /// folder itself: "/work/Acme" with FullName "Acme" gives "/work/Acme".
    /// </summary>
    private string GetBasePath()
    {
        return Path.GetDirectoryName(
            $"{_microserviceSolutionTemplateConfig.OutputFolder}{Path.DirectorySeparatorChar}{_microserviceSolutionTemplateConfig.SolutionName.FullName}");
    }

    private string? GetTargetAngularProjectFolder()
    {
        // This is only set for the "angular" UI; every other framework gives null.
        return _microserviceSolutionTemplateConfig.UiFramework != "angular" ? null :
            Path.Combine(_microserviceSolutionTemplateConfig.OutputFolder, "apps", "angular");
    }

    private HashSet<string> GetUiApplicationPackages()
    {
        // "blazor-server" and "blazor-webapp" both map to the .Blazor project, while "blazor" maps
        // to .Blazor.Client. An unrecognized framework gives an empty set rather than null.
        return _microserviceSolutionTemplateConfig.UiFramework switch
        {
            "blazor-server" => new HashSet<string>()
            {
                _microserviceSolutionTemplateConfig.SolutionName.FullName + ".Blazor",
            },
            "blazor" => new HashSet<string>()
            {
                _microserviceSolutionTemplateConfig.SolutionName.FullName + ".Blazor.Client",
            },
            "blazor-webapp" => new HashSet<string>()
            {
                _microserviceSolutionTemplateConfig.SolutionName.FullName + ".Blazor",
            },
            "mvc" => new HashSet<string>()
            {
                _microserviceSolutionTemplateConfig.SolutionName.FullName + ".Web",
            },
            _ => new HashSet<string>(),
        };
    }
    
    private static string NormalizeServiceNameForOutputFolder(string serviceName)
    {
        // The "service" suffix is removed without regard to case, and the rest is kebab-cased. For
        // example, "ProductCatalogService" becomes "product-catalog".
        // MicroserviceCreateInitialMigrationsStep uses the same normalization to find the folder.
        return serviceName.RemovePostFix(StringComparison.InvariantCultureIgnoreCase, "service")
            .ToKebabCase();
    }
}
