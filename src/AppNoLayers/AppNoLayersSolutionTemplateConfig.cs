/*
 * Holds every option for the no-layers application template and implements the template-config
 * interfaces, so generic steps can read it through them. For example, `AppGenerateCertificateStep`
 * reads `OutputFolder` and `AuthServerDefaultPassPhrase` this way. Some defaults depend on the
 * Studio license type, and passphrases are generated fresh for each instance. The methods in the
 * region supply valid choices and defaults. The theme-related ones depend on the current `Theme`,
 * and the default connection string depends on the database settings, so those values should be
 * set before asking.
 */
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Localization;
using Volo.Abp.Studio.Licensing;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates.Common.Helpers;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.AppNoLayers;

public class AppNoLayersSolutionTemplateConfig : SolutionBuilderTemplateConfig,
    ITemplateConfigWithOutputFolderAndSolutionName,
    ITemplateConfigWithDatabaseProvider,
    ITemplateConfigWithDatabaseManagementSystem,
    ITemplateConfigWithDatabaseMigrator,
    ITemplateConfigWithProVersion,
    ITemplateConfigWithUiFramework,
    ITemplateConfigWithThemeSelection,
    ITemplateConfigWithThemeStyleSelection,
    ITemplateConfigWithThemeMenuPlacementSelection,
    ITemplateConfigWithSocialLoginOption,
    ITemplateConfigWithGdprOption,
    ITemplateConfigWithMultiTenancyOption,
    ITemplateConfigWithChatModuleOption,
    ITemplateConfigWithFileManagementModuleOption,
    ITemplateConfigWithOpenIddictAdminUiOption,
    ITemplateConfigWithTextTemplateManagementOption,
    ITemplateConfigWithLanguageManagementOption,
    ITemplateConfigWithAuditLoggingOption,
    ITemplateConfigWithLocalReferenceOption,
    ITemplateConfigWithConnectionString,
    ITemplateConfigWithStringEncryption,
    ITemplateConfigWithInstallLibsOption,
    ITemplateConfigWithBundlingOption,
    ITemplateConfigWithBooksSample,
    ITemplateConfigWithTestProjectsOption,
    ITemplateConfigWithRandomLaunchPorts,
    ITemplateConfigWithAuthServerStringEncryption,
    ITemplateConfigWithModularityOption,
    ITemplateConfigWithLanguageSelection
{
    /// <summary>
    /// This constant is the template's identifier string.
    /// </summary>
    public const string TemplateName = "app-nolayers";

    public string OutputFolder { get; set; }

    public SolutionName SolutionName { get; set; }

    public bool UseOpenSourceTemplate { get; set; }

    public bool BooksSample { get; set; }

    public string DatabaseProvider { get; set; }

    public bool CreateInitialMigration { get; set; }

    public bool RunDbMigrator { get; set; }

    public string UiFramework { get; set; }

    /// <summary>
    /// Defaults to true for any license except Community; it is evaluated once, when the instance
    /// is created.
    /// </summary>
    public bool Pro { get; set; } = StudioModelHandler.LicenseType != StudioLicenseType.Community;

    public string Theme { get; set; }

    public string ThemeStyle { get; set; }

    public string ThemeMenuPlacement { get; set; }

    public string DatabaseManagementSystem { get; set; }

    public string DatabaseManagementSystemBuilderExtensionMethod { get; set; }

    /// <summary>
    /// True only when the license is neither Community nor Starter.
    /// </summary>
    public bool TextTemplateManagement { get; set; } =
        StudioModelHandler.LicenseType != StudioLicenseType.Community &&
        StudioModelHandler.LicenseType != StudioLicenseType.Starter;

    /// <summary>
    /// These module options default to enabled whatever the license.
    /// </summary>
    public bool OpenIddictAdmin { get; set; } = true;

    public bool LanguageManagement { get; set; } = true;

    public bool MultiTenancy { get; set; } = true;

    public bool AuditLogging { get; set; } = true;

    public bool Gdpr { get; set; } = true;

    public bool Chat { get; set; } = true;

    public bool FileManagement { get; set; } = true;

    public bool SocialLogins { get; set; } = true;

    public string ConnectionString { get; set; }

    /// <summary>
    /// Each of the three defaults below appears in its matching valid-values list.
    /// </summary>
    public string DefaultDatabaseProvider { get; } = "ef";

    public string DefaultUiFramework { get; } = "mvc";

    public string DefaultDatabaseManagementSystem { get; } = "sqlserver";

    public bool ConnectionSucceeded { get; set; } = true;

    public bool ConnectionTested { get; set; } = true;

    public bool IncludeTests { get; set; }

    /// <summary>
    /// A new random passphrase is generated for each config instance.
    /// </summary>
    public string DefaultPassPhrase { get; set; } = RandomPassPhraseGenerator.Generate(16);

    public bool RunInstallLibs { get; set; }

    public bool RunBundling { get; set; }

    /// <summary>
    /// A new GUID string per instance gives each solution its own certificate passphrase. Because
    /// it is never null by default, the certificate step's null check passes unless this is
    /// cleared.
    /// </summary>
    public string AuthServerDefaultPassPhrase { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Has no initializer, so it stays null until assigned.
    /// </summary>
    public Dictionary<string, int> LaunchPorts { get; set; }

    public bool UseLocalReferences { get; set; }

    public string LocalAbpFrameworkRepositoryPath { get; set; }

    public string LocalAbpCommercialRepositoryPath { get; set; }

    public string LocalAbpStudioRepositoryPath { get; set; }

    public bool IsModularSolution { get; set; }

    public List<AdditionalModuleDefinition> AdditionalModules { get; set; } = [];


    public List<LanguageInfo> SelectedLanguages { get; set; } = [];

    #region

    public string[] GetValidDatabaseProviders() =>
    [
        "ef",
        "mongodb"
    ];

    public string[] GetValidUiFrameworks() =>
    [
        "no-ui",
        "mvc",
        "blazor",
        "blazor-webapp",
        "blazor-server",
        "angular"
    ];

    public string[] GetValidThemes() =>
    [
        "basic",
        "leptonx-lite",
        "leptonx",
    ];

    public string GetDefaultTheme()
    {
        // The default theme follows the Pro flag: `leptonx` for Pro, `leptonx-lite` otherwise.
        return Pro ? "leptonx" : "leptonx-lite";
    }

    public string[] GetValidThemeStyles()
    {
        // Only `leptonx` has styles; any other theme yields an empty list, matching the empty
        // default style below.
        return Theme == "leptonx"
            ? ["system", "dim", "light", "dark"]
            : [];
    }

    public string GetDefaultThemeStyle()
    {
        return Theme == "leptonx" ? "system" : string.Empty;
    }

    public string[] GetValidThemeMenuPlacements()
    {
        // Menu placements follow the same rule: two choices for `leptonx`, none otherwise.
        return Theme == "leptonx" ? ["side", "top"] : [];
    }

    public string GetDefaultThemeMenuPlacement()
    {
        return Theme == "leptonx" ? "side" : string.Empty;
    }

    public string[] GetValidDatabaseManagementSystems() =>
    [
        "sqlserver",
        "mysql",
        "postgresql",
        "oracle",
        "oracle-devart",
        "sqlite"
    ];

    /// <summary>
    /// Built from the current `DatabaseProvider` and `DatabaseManagementSystem`, so an unset
    /// provider or system feeds unset values into the lookup.
    /// </summary>
    public string GetDefaultConnectionString()
    {
        return GenericConnectionStrings.GetConnectionString(
            DatabaseProvider,
            DatabaseManagementSystem,
            false);
    }

    /// <summary>
    /// These names are the keys `LaunchPorts` is expected to cover.
    /// </summary>
    public List<string> GetLaunchPortNames()
    {
        return ["mvc", "blazor", "blazor-server", "blazor-webapp", "host"];
    }

    #endregion
}
