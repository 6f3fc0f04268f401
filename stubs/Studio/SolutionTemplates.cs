// Stand-in for the studio's solution template model: template definitions and their options, the
// template config base and the ITemplateConfigWith... interfaces that configs implement or steps
// cast to, the solution builder that finds a definition and runs its builder, and the helpers that
// draw ports, pass phrases and default connection strings.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Localization;
using Volo.Abp.Studio.Licensing;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.SolutionTemplates
{
    public abstract class SolutionBuilderTemplateConfig
    {
    }

    /// <summary>A template that the studio offers; with licence types, only those licences may use it.</summary>
    public abstract class StudioTemplateDefinitionBase
    {
        public string Name { get; }
        public LocalizableString DisplayName { get; }
        public LocalizableString Description { get; }
        public Type BuilderType { get; }
        public string Icon { get; }
        public List<StudioLicenseType> LicenseTypes { get; } = [];
        public LocalizableString? LimitationWarningMessage { get; }

        protected StudioTemplateDefinitionBase(string name, LocalizableString displayName, LocalizableString description,
            Type builderType, string icon, StudioLicenseType? licenseType, StudioLicenseType? otherLicenseType,
            LocalizableString? limitationWarningMessage)
        {
            Name = name;
            DisplayName = displayName;
            Description = description;
            BuilderType = builderType;
            Icon = icon;
            LicenseTypes.AddRange(new[] { licenseType, otherLicenseType }.OfType<StudioLicenseType>());
            LimitationWarningMessage = limitationWarningMessage;
        }
    }

    public class SolutionTemplateDefinition(string name, LocalizableString displayName, LocalizableString description,
        Type builderType, string icon, StudioLicenseType? licenseType = null, StudioLicenseType? otherLicenseType = null,
        LocalizableString? limitationWarningMessage = null)
        : StudioTemplateDefinitionBase(name, displayName, description, builderType, icon, licenseType, otherLicenseType, limitationWarningMessage)
    {
        public Dictionary<string, ModuleTemplateDefinition> Modules { get; } = new();
    }

    public class ModuleTemplateDefinition(string name, LocalizableString displayName, LocalizableString description,
        Type builderType, string icon, StudioLicenseType? licenseType = null, StudioLicenseType? otherLicenseType = null,
        LocalizableString? limitationWarningMessage = null, bool isOptional = false)
        : StudioTemplateDefinitionBase(name, displayName, description, builderType, icon, licenseType, otherLicenseType, limitationWarningMessage);

    public class AbpStudioSolutionTemplateOptions
    {
        public Dictionary<string, SolutionTemplateDefinition> Templates { get; } = new();

        public Dictionary<string, ModuleTemplateDefinition> ModuleTemplates { get; } = new();

        /// <summary>Set by the host: the files of a template are read from "{TemplatesRootFolder}/{template name}".</summary>
        public string TemplatesRootFolder { get; set; } = "templates";
    }

    public static class SolutionBuildConsts
    {
        /// <summary>True when the host builds from its command line rather than from its window.</summary>
        public static bool IsBuildFromCli { get; set; }
    }

    public class SolutionBuilderContext(IServiceProvider serviceProvider, string templateName, SolutionBuilderTemplateConfig templateConfig)
    {
        public IServiceProvider ServiceProvider { get; } = serviceProvider;
        public string TemplateName { get; } = templateName;
        public SolutionBuilderTemplateConfig TemplateConfig { get; } = templateConfig;
    }

    public interface ISolutionBuilder
    {
        Task<string?> BuildAsync(SolutionBuilderContext context);
    }

    /// <summary>
    /// Finds the definition by template name (a child template under its parent's Modules),
    /// refuses it with its limitation warning when the licence is not one of its licence types, and
    /// runs its builder.
    /// </summary>
    public class SolutionBuilder(IOptions<AbpStudioSolutionTemplateOptions> options) : ISolutionBuilder, ITransientDependency
    {
        public async Task<string?> BuildAsync(SolutionBuilderContext context)
        {
            var templates = options.Value;
            var definition = (StudioTemplateDefinitionBase?)templates.Templates.GetValueOrDefault(context.TemplateName)
                ?? templates.ModuleTemplates.GetValueOrDefault(context.TemplateName)
                ?? templates.Templates.Values.Select(t => t.Modules.GetValueOrDefault(context.TemplateName)).FirstOrDefault(m => m != null);
            if (definition == null)
            {
                throw new AbpStudioException("AbpStudio:UnknownTemplate", "Unknown template: " + context.TemplateName);
            }

            if (definition.LicenseTypes.Count > 0 && !definition.LicenseTypes.Contains(StudioModelHandler.LicenseType))
            {
                throw new AbpStudioException("AbpStudio:TemplateNotAvailableForLicense",
                    definition.LimitationWarningMessage?.Localize(context.ServiceProvider) ?? "The template is not available for this licence.");
            }

            var builder = (PipelinedTemplateSolutionBuilderBase)ActivatorUtilities.CreateInstance(context.ServiceProvider, definition.BuilderType);
            return await builder.BuildAsync(context);
        }
    }

    /// <summary>A module that the host adds to a new solution after it is created.</summary>
    public class AdditionalModuleDefinition
    {
    }
}

namespace Volo.Abp.Studio.SolutionTemplates.Common
{
    public class RunnableApplicationContribution
    {
        public string Name { get; set; } = null!;
        public string Path { get; set; } = null!;
        public string Type { get; set; } = null!;
        public string? BaseUrl { get; set; }
        public string? Folder { get; set; }
        public string? HealthStatusEndpoint { get; set; }
        public string? HealthUiEndpoint { get; set; }
        public string? KubernetesService { get; set; }
    }

    public interface ITemplateConfigWithOutputFolderAndSolutionName
    {
        string OutputFolder { get; set; }
        SolutionName SolutionName { get; set; }
    }

    public interface ITemplateConfigWithTargetSolution : ITemplateConfigWithOutputFolderAndSolutionName
    {
        string TargetSolutionPath { get; set; }
    }

    public interface ITemplateConfigWithTargetSolutionIntegration : ITemplateConfigWithTargetSolution
    {
        Dictionary<string, bool> CompletedIntegrationSteps { get; }
    }

    public interface ITemplateConfigWithRandomLaunchPorts
    {
        Dictionary<string, int> LaunchPorts { get; set; }
        List<string> GetLaunchPortNames();
    }

    public interface ITemplateConfigWithTargetGateway : ITemplateConfigWithTargetSolutionIntegration, ITemplateConfigWithRandomLaunchPorts
    {
        HashSet<string> TargetGatewayPackages { get; }
    }

    public interface ITemplateConfigWithTargetAuthServer : ITemplateConfigWithTargetSolutionIntegration, ITemplateConfigWithRandomLaunchPorts
    {
        string? TargetAuthServerPackage { get; }
    }

    public interface ITemplateConfigWithTargetIdentityService : ITemplateConfigWithTargetSolutionIntegration, ITemplateConfigWithRandomLaunchPorts
    {
        string? TargetIdentityServicePackage { get; }
    }

    public interface ITemplateConfigWithTargetDockerConfig : ITemplateConfigWithTargetSolutionIntegration, ITemplateConfigWithRandomLaunchPorts
    {
        string? TargetDockerDirectory { get; }
    }

    public interface ITemplateConfigWithTargetHelmConfig : ITemplateConfigWithTargetSolutionIntegration
    {
        string? TargetHelmDirectory { get; }
    }

    public interface ITemplateConfigWithTargetUiApplication : ITemplateConfigWithTargetSolutionIntegration
    {
        HashSet<string> TargetUiApplicationPackages { get; }
        string? TargetAngularProjectFolder { get; }
    }

    public interface ITemplateConfigWithAspireOption
    {
        bool Aspire { get; set; }
    }

    public interface ITemplateConfigWithTargetAspireProject
    {
        string? ServiceDefaultsRelativePath { get; set; }
    }

    public interface ITemplateConfigWithDatabaseProvider
    {
        string DatabaseProvider { get; }
    }

    public interface ITemplateConfigWithDatabaseManagementSystem
    {
        string DatabaseManagementSystem { get; }
    }

    public interface ITemplateConfigWithRunnableApplicationContribution
    {
        Task<List<RunnableApplicationContribution>> GetRunnableApplicationsAsync();
    }

    public interface ITemplateConfigWithCustomPlaceholders
    {
        SolutionName CompanyAndProjectNamePlaceholder { get; }
    }

    public interface ITemplateConfigWithSolutionFolder
    {
        string? SolutionFolder { get; }
    }

    public interface ITemplateConfigWithAuthServerStringEncryption
    {
        string AuthServerDefaultPassPhrase { get; }
    }

    public interface ITemplateConfigWithInstallLibsOption
    {
        bool RunInstallLibs { get; }
    }

    // Options that the host shows to the user; no step reads them through these interfaces.
    public interface ITemplateConfigIndependentModule;
    public interface ITemplateConfigWithAdditionalMicroservicesOption;
    public interface ITemplateConfigWithAuditLoggingOption;
    public interface ITemplateConfigWithBooksSample;
    public interface ITemplateConfigWithBundlingOption;
    public interface ITemplateConfigWithChatModuleOption;
    public interface ITemplateConfigWithCmsKitOption;
    public interface ITemplateConfigWithConnectionString;
    public interface ITemplateConfigWithDatabaseMigrator;
    public interface ITemplateConfigWithDatabaseProviders;
    public interface ITemplateConfigWithDistributedEventBusOption;
    public interface ITemplateConfigWithDynamicLocalization;
    public interface ITemplateConfigWithEmptyDatabaseConnectionString;
    public interface ITemplateConfigWithEmptyStringEncryptionString;
    public interface ITemplateConfigWithFileManagementModuleOption;
    public interface ITemplateConfigWithGdprOption;
    public interface ITemplateConfigWithGrafanaDashboardOption;
    public interface ITemplateConfigWithKestrelCertificatesDefaultPassword;
    public interface ITemplateConfigWithKubernetesConfiguration;
    public interface ITemplateConfigWithLanguageManagementOption;
    public interface ITemplateConfigWithLanguageSelection;
    public interface ITemplateConfigWithLocalReferenceOption;
    public interface ITemplateConfigWithMobileFramework;
    public interface ITemplateConfigWithModularityOption;
    public interface ITemplateConfigWithMultiTenancyOption;
    public interface ITemplateConfigWithOpenIddictAdminUiOption;
    public interface ITemplateConfigWithProgressiveWebApp;
    public interface ITemplateConfigWithProVersion;
    public interface ITemplateConfigWithPublicWebsite;
    public interface ITemplateConfigWithSeparateTenantSchema;
    public interface ITemplateConfigWithSocialLoginOption;
    public interface ITemplateConfigWithStringEncryption;
    public interface ITemplateConfigWithTestProjectsOption;
    public interface ITemplateConfigWithTextTemplateManagementOption;
    public interface ITemplateConfigWithThemeMenuPlacementSelection;
    public interface ITemplateConfigWithThemeSelection;
    public interface ITemplateConfigWithThemeStyleSelection;
    public interface ITemplateConfigWithTieredOption;
    public interface ITemplateConfigWithUiFramework;
    public interface ITemplateConfigWithUiFrameworks;
}

namespace Volo.Abp.Studio.SolutionTemplates.Common.Helpers
{
    public static class RandomPassPhraseGenerator
    {
        private const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        public static string Generate(int length) => System.Security.Cryptography.RandomNumberGenerator.GetString(Characters, length);
    }

    public static class RandomPortGenerator
    {
        /// <summary>One distinct random port between 10000 and 59999 for each name.</summary>
        public static Dictionary<string, int> GeneratePortsWithName(List<string> names)
        {
            var ports = new Dictionary<string, int>();
            foreach (var name in names)
            {
                int port;
                do
                {
                    port = Random.Shared.Next(10000, 60000);
                } while (ports.ContainsValue(port));

                ports[name] = port;
            }

            return ports;
        }
    }

    public static class GenericConnectionStrings
    {
        /// <summary>
        /// A local development connection string for the provider ("ef" or "mongodb") and, for EF
        /// Core, the database management system; the database is named "MyProjectName", which the
        /// build then replaces with the project name. The stand-in gives the same string whatever
        /// <paramref name="forMicroservice"/> says.
        /// </summary>
        public static string GetConnectionString(string databaseProvider, string databaseManagementSystem, bool forMicroservice)
        {
            if (databaseProvider == "mongodb")
            {
                return "mongodb://localhost:27017/MyProjectName";
            }

            return databaseManagementSystem switch
            {
                "mysql" => "Server=localhost;Port=3306;Database=MyProjectName;Uid=root;Pwd=myPassword;",
                "postgresql" => "Host=localhost;Port=5432;Database=MyProjectName;User ID=root;Password=myPassword;",
                "oracle" or "oracle-devart" => "Data Source=localhost;User Id=myUsername;Password=myPassword;",
                "sqlite" => "Data Source=MyProjectName.db;",
                _ => "Server=(LocalDb)\\MSSQLLocalDB;Database=MyProjectName;Trusted_Connection=True;TrustServerCertificate=true"
            };
        }
    }
}
