/*
 * Holds every option for creating a new microservice solution. Its properties carry the defaults
 * that the builder reads, and its Get methods return fixed lists of allowed choices. The style and
 * menu-placement getters read Theme, so Theme must be set before they are called; for any theme
 * other than "leptonx" they return an empty string or empty array. Both passphrases are generated
 * when the instance is constructed, so each config gets its own values unless the caller
 * overwrites them.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates.Common.Helpers;
using Volo.Abp.Localization;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice;

public class MicroserviceSolutionTemplateConfig : SolutionBuilderTemplateConfig,
    ITemplateConfigWithOutputFolderAndSolutionName,
    ITemplateConfigWithUiFramework,
    ITemplateConfigWithThemeSelection,
    ITemplateConfigWithThemeMenuPlacementSelection,
    ITemplateConfigWithThemeStyleSelection,
    ITemplateConfigWithKubernetesConfiguration,
    ITemplateConfigWithOpenIddictAdminUiOption,
    ITemplateConfigWithTextTemplateManagementOption,
    ITemplateConfigWithAuditLoggingOption,
    ITemplateConfigWithGdprOption,
    ITemplateConfigWithMobileFramework,
    ITemplateConfigWithPublicWebsite,
    ITemplateConfigWithFileManagementModuleOption,
    ITemplateConfigWithMultiTenancyOption,
    ITemplateConfigWithChatModuleOption,
    ITemplateConfigWithDatabaseProvider,
    ITemplateConfigWithDatabaseManagementSystem,
    ITemplateConfigWithInstallLibsOption,
    ITemplateConfigWithBundlingOption,
    ITemplateConfigWithRandomLaunchPorts,
    ITemplateConfigWithLocalReferenceOption,
    ITemplateConfigWithAuthServerStringEncryption,
    ITemplateConfigWithStringEncryption,
    ITemplateConfigWithSocialLoginOption,
    ITemplateConfigWithDynamicLocalization,
    ITemplateConfigWithTestProjectsOption,
    ITemplateConfigWithGrafanaDashboardOption,
    ITemplateConfigWithAdditionalMicroservicesOption,
    ITemplateConfigWithLanguageSelection,
    ITemplateConfigWithAspireOption
{
    public const string TemplateName = "microservice";
    /// <summary>
    /// Assigned by the caller; null! only silences nullable warnings, so reading it before
    /// assignment yields null.
    /// </summary>
    public string OutputFolder { get; set; } = null!;
    public SolutionName SolutionName { get; set; } = null!;
    public bool Pro { get; set; } = true;
    /// <summary>
    /// Read-only default; "mvc" appears in GetValidUiFrameworks, as each Default value here appears
    /// in its matching Get list.
    /// </summary>
    public string DefaultUiFramework { get; } = "mvc";
    public string UiFramework { get; set; } = null!;
    public string Theme { get; set; } = null!;
    public string ThemeStyle { get; set; } = null!;
    public string ThemeMenuPlacement { get; set; } = null!;
    /// <summary>
    /// Generated in the initializer, so every new config instance gets a different passphrase.
    /// </summary>
    public string DefaultPassPhrase { get; set; } = RandomPassPhraseGenerator.Generate(16);
    /// <summary>
    /// Guid.ToString() gives the 36-character hyphenated form, for example
    /// "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx", new for each instance.
    /// </summary>
    public string AuthServerDefaultPassPhrase { get; set; } = Guid.NewGuid().ToString();
    public bool CreateInitialMigration { get; set; } = true;
    public string DefaultDatabaseProvider { get; } = "ef";
    public string DatabaseProvider { get; set; } = null!;
    public string DefaultDatabaseManagementSystem { get; } = "sqlserver";
    public string DatabaseManagementSystem { get; set; } = null!;
    public string DatabaseManagementSystemBuilderExtensionMethod { get; set; } = null!;
    public bool KubernetesConfiguration { get; set; } = true;
    public bool OpenIddictAdmin { get; set; } = true;
    public bool TextTemplateManagement { get; set; } = true;
    public bool MultiTenancy { get; set; } = true;
    public bool Chat { get; set; } = true;
    public bool AuditLogging { get; set; } = true;
    public bool Gdpr { get; set; } = true;
    public bool FileManagement { get; set; } = true;
    public bool PublicWebsite { get; set; } = true;
    /// <summary>
    /// UseLocalReferences, RunInstallLibs and RunBundling default to false, unlike most module
    /// flags above, which default to true.
    /// </summary>
    public bool UseLocalReferences { get; set; }
    public bool RunInstallLibs { get; set; }
    public bool RunBundling { get; set; }
    public string LocalAbpFrameworkRepositoryPath { get; set; } = null!;
    public string LocalAbpCommercialRepositoryPath { get; set; } = null!;
    public string LocalAbpStudioRepositoryPath { get; set; } = null!;
    public string DefaultMobileFramework { get; } = "none";
    public string MobileFramework { get; set; } = null!;
    /// <summary>
    /// Starts as an empty dictionary, where the Web config leaves LaunchPorts null until assigned.
    /// </summary>
    public Dictionary<string, int> LaunchPorts { get; set; } = new ();
    public bool SocialLogins { get; set; } = true;
    public bool DynamicLocalization { get; set; } = true;
    /// <summary>
    /// GrafanaDashboard and Aspire are opt-in (false), while IncludeTests is on by default.
    /// </summary>
    public bool GrafanaDashboard { get; set; }
    public bool IncludeTests { get; set; } = true;
    public bool Aspire { get; set; }
    /// <summary>
    /// Services and SelectedLanguages start empty rather than null, so callers can add to them
    /// without a null check.
    /// </summary>
    public List<string> Services { get; set; } = new();
    public List<LanguageInfo> SelectedLanguages { get; set; } = new();

    /// <summary>
    /// Builds a new 17-name list on each call, so a caller that changes the returned list does not
    /// affect later calls.
    /// </summary>
    public List<string> GetLaunchPortNames()
    {
        return new List<string>
        {
            "web", "web-public", "blazor", "blazor-server", "blazor-webapp", "auth-server", "web-gateway",
            "public-gateway", "mobile-gateway", "administration", "audit-logging", "chat", "gdpr", "identity",
            "file-management", "saas", "language"
        };
    }

    /// <summary>
    /// Seven choices, including "no-ui" and "maui-blazor", which the DDD module config does not
    /// offer.
    /// </summary>
    public string[] GetValidUiFrameworks()
    {
        return ["no-ui", "mvc", "blazor", "blazor-server", "blazor-webapp", "angular", "maui-blazor"];
    }

    public string GetDefaultTheme()
    {
        return "leptonx";
    }

    public string[] GetValidThemes()
    {
        return ["basic", "leptonx"];
    }

    /// <summary>
    /// Example: Theme "leptonx" gives "system"; Theme "basic" gives an empty string, meaning no
    /// style applies.
    /// </summary>
    public string GetDefaultThemeStyle()
    {
        return Theme == "leptonx" ? "system" : string.Empty;
    }

    /// <summary>
    /// With "basic" the empty array leaves no style to choose; with "leptonx" the default "system"
    /// is the first entry.
    /// </summary>
    public string[] GetValidThemeStyles()
    {
        return Theme == "leptonx" ? ["system", "dim", "light", "dark"] : [];
    }

    /// <summary>
    /// Same rule as the style list: only "leptonx" has menu placements, and its default "side" is
    /// the first entry.
    /// </summary>
    public string[] GetValidThemeMenuPlacements()
    {
        return Theme == "leptonx" ? ["side", "top"] : [];
    }

    public string GetDefaultThemeMenuPlacement()
    {
        return Theme == "leptonx" ? "side" : string.Empty;
    }

    public string[] GetValidDatabaseProviders()
    {
        return ["ef", "mongodb"];
    }

    /// <summary>
    /// Six systems; these only matter with the "ef" provider, whose default is "sqlserver".
    /// </summary>
    public string[] GetValidDatabaseManagementSystems()
    {
        return ["sqlserver", "mysql", "postgresql", "oracle", "oracle-devart", "sqlite"];
    }

    public string[] GetValidMobileFrameworks()
    {
        return ["none", "react-native", "maui"];
    }
}
