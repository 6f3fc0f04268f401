/*
 * Holds the settings for adding one no-layers service to an existing microservice solution. It
 * supplies defaults (mvc UI, ef provider, sqlserver database, a fresh random pass phrase) and the
 * lists of accepted UI frameworks, database providers and database systems. Pipeline steps read
 * and write its mutable properties while the build runs; for example, the UI detection step sets
 * UiFramework to one of the values returned by GetValidUiFrameworks. GetRunnableApplicationsAsync
 * builds its single entry from TargetSolutionPath, OutputFolder, SolutionName and LaunchPorts, so
 * all four must be set before it is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates.Common.Helpers;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Service;

public class ServiceNoLayersSolutionTemplateConfig : SolutionBuilderTemplateConfig,
    ITemplateConfigWithUiFramework,
    ITemplateConfigWithOutputFolderAndSolutionName,
    ITemplateConfigWithRandomLaunchPorts,
    ITemplateConfigWithStringEncryption,
    ITemplateConfigWithDatabaseProvider,
    ITemplateConfigWithRunnableApplicationContribution,
    ITemplateConfigWithTargetSolution,
    ITemplateConfigWithSolutionFolder,
    ITemplateConfigWithEmptyStringEncryptionString,
    ITemplateConfigWithDatabaseManagementSystem,
    ITemplateConfigWithEmptyDatabaseConnectionString,
    ITemplateConfigWithTargetDockerConfig,
    ITemplateConfigWithTargetSolutionIntegration,
    ITemplateConfigWithTargetHelmConfig,
    ITemplateConfigWithTargetAspireProject,
    ITemplateConfigWithAspireOption,
    ITemplateConfigWithTargetGateway,
    ITemplateConfigWithTargetUiApplication,
    ITemplateConfigWithTargetAuthServer,
    ITemplateConfigWithTargetIdentityService,
    ITemplateConfigWithTestProjectsOption,
    ITemplateConfigWithCustomPlaceholders,
    ITemplateConfigWithLocalReferenceOption,
    ITemplateConfigWithAuditLoggingOption,
    ITemplateConfigWithLanguageManagementOption
{
    /// <summary>
    /// Template identifier string, exposed as a compile-time constant.
    /// </summary>
    public const string TemplateName = "microservice:service-nolayers";

    public string DefaultUiFramework { get; } = "mvc";
    
    public bool CreateInitialMigration { get; set; } = true;
    
    public string DefaultDatabaseProvider { get; } = "ef";
    
    public string DefaultDatabaseManagementSystem { get; } = "sqlserver";

    public HashSet<string> TargetGatewayPackages { get; set; } = new();
    
    public Dictionary<string, bool> CompletedIntegrationSteps { get; set; } = new();
    
    /// <summary>
    /// The initializer runs when the object is constructed, so every config instance starts with
    /// its own generated pass phrase unless a caller overwrites it.
    /// </summary>
    public string DefaultPassPhrase { get; set; } = RandomPassPhraseGenerator.Generate(16);

    public ServiceNoLayersSolutionTemplateConfig()
    {
        // This property has no setter, so the name parsed here is fixed for the lifetime of the
        // instance.
        CompanyAndProjectNamePlaceholder = SolutionName.Parse("MicroserviceName");
        // IntegrationSteps is typed as object, so code that reads it has to cast it back to the
        // Steps.IntegrationSteps type created here.
        IntegrationSteps = new Steps.IntegrationSteps();
    }

    public string OutputFolder { get; set; }
    
    public string SolutionFolder { get; set; }

    public SolutionName SolutionName { get; set; }
    public SolutionName CompanyAndProjectNamePlaceholder { get; }
    
    public string TargetSolutionPath { get; set; }
    
    public string UiFramework { get; set; }

    public string DatabaseProvider { get; set; }
    public string DatabaseManagementSystem { get; set; }
    
    public string DatabaseManagementSystemBuilderExtensionMethod { get; set; }

    public string TargetAuthServerPackage { get; set; }

    public string TargetIdentityServicePackage { get; set; }
    
    public HashSet<string> TargetUiApplicationPackages { get; set; }
    
    public string TargetAngularProjectFolder { get; set; }
    
    public string TargetDockerDirectory { get; set; }
    
    public string TargetHelmDirectory { get; set; }
    
    public object IntegrationSteps { get; set; }
    
    /// <summary>
    /// GetRunnableApplicationsAsync indexes this dictionary with "service", so that key must be
    /// present; it is the only name returned by GetLaunchPortNames.
    /// </summary>
    public Dictionary<string, int> LaunchPorts { get; set; }

    public bool IncludeTests { get; set; }
    
    public bool MultiTenancy { get; set; }

    public bool AuditLogging { get; set; }

    public bool LanguageManagement { get; set; }

    public bool UseLocalReferences { get; set; }
    
    public string LocalAbpFrameworkRepositoryPath { get; set; }
    
    public string LocalAbpCommercialRepositoryPath { get; set; }

    public string LocalAbpStudioRepositoryPath { get; set; }

    public bool Aspire { get; set; }
    
    public string ServiceDefaultsRelativePath { get; set; }
    
    /// <summary>
    /// Returns a list with exactly one entry, the new service project. The method awaits nothing,
    /// so it completes synchronously.
    /// </summary>
    public async Task<List<RunnableApplicationContribution>> GetRunnableApplicationsAsync()
    {
        var applications = new List<RunnableApplicationContribution>();

        // Takes the solution file name and strips its extension; for example, "/work/Acme.abpsln"
        // gives "Acme".
        var solutionName = Path.GetFileName(TargetSolutionPath).RemovePostFix(".abpsln");

        applications.Add(new RunnableApplicationContribution
        {
            Name = solutionName + "." + SolutionName.ProjectName,
            Path = Path.Combine(OutputFolder, solutionName + "." + SolutionName.ProjectName, solutionName + "." + SolutionName.ProjectName + ".csproj"),
            Type = "dotnet-project",
            BaseUrl = "http://localhost:" + LaunchPorts["service"],
            Folder = "services",
            HealthStatusEndpoint = "/health-status",
            HealthUiEndpoint = "/health-ui",
            KubernetesService = ".*-" + SolutionName.FullName.RemovePostFix(StringComparison.OrdinalIgnoreCase, "Service").ToLowerInvariant() + "$"
        });

        return applications;
    }

    /// <summary>
    /// These are the only values that MicroserviceUiFrameworkDetectionStep assigns to UiFramework.
    /// </summary>
    public string[] GetValidUiFrameworks()
    {
        return ["no-ui", "mvc", "blazor"];
    }

    public string[] GetValidDatabaseProviders()
    {
        return ["ef", "mongodb"];
    }

    public string[] GetValidDatabaseManagementSystems()
    {
        return ["sqlserver", "mysql", "postgresql", "oracle", "oracle-devart", "sqlite"];
    }
    
    /// <summary>
    /// The single port name here matches the key read in GetRunnableApplicationsAsync.
    /// </summary>
    public List<string> GetLaunchPortNames()
    {
        return new List<string>
        {
            "service"
        };
    }
}
