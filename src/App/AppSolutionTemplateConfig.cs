/*
 * Holds every option the "app" solution template is built from: output location and name,
 * database, UI, theme, mobile, module toggles, secrets and launch ports. Most properties are plain
 * settings filled in before a build, and a few members derive answers from them, so order matters.
 * Theme must be set before the style and menu placement lists are read, and UiFramework, Tiered
 * and LaunchPorts must be set before ApiPort or AuthPort. The GetValid* methods supply the allowed
 * choices for each option, and the theme defaults follow Pro and Theme.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Localization;
using Volo.Abp.Studio.Licensing;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates.Common.Helpers;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.App;

public class AppSolutionTemplateConfig : SolutionBuilderTemplateConfig,
        ITemplateConfigWithOutputFolderAndSolutionName,
        ITemplateConfigWithDatabaseProvider,
        ITemplateConfigWithDatabaseManagementSystem,
        ITemplateConfigWithDatabaseMigrator,
        ITemplateConfigWithUiFramework,
        ITemplateConfigWithThemeSelection,
        ITemplateConfigWithThemeStyleSelection,
        ITemplateConfigWithThemeMenuPlacementSelection,
        ITemplateConfigWithGdprOption,
        ITemplateConfigWithMultiTenancyOption,
        ITemplateConfigWithChatModuleOption,
        ITemplateConfigWithDistributedEventBusOption,
        ITemplateConfigWithFileManagementModuleOption,
        ITemplateConfigWithOpenIddictAdminUiOption,
        ITemplateConfigWithTextTemplateManagementOption,
        ITemplateConfigWithLanguageManagementOption,
        ITemplateConfigWithAuditLoggingOption,
        ITemplateConfigWithMobileFramework,
        ITemplateConfigWithProgressiveWebApp,
        ITemplateConfigWithPublicWebsite,
        ITemplateConfigWithProVersion,
        ITemplateConfigWithCmsKitOption,
        ITemplateConfigWithConnectionString,
        ITemplateConfigWithTieredOption,
        ITemplateConfigWithLocalReferenceOption,
        ITemplateConfigWithSeparateTenantSchema,
        ITemplateConfigWithInstallLibsOption,
        ITemplateConfigWithBundlingOption,
        ITemplateConfigWithRandomLaunchPorts,
        ITemplateConfigWithStringEncryption,
        ITemplateConfigWithBooksSample,
        ITemplateConfigWithKubernetesConfiguration,
        ITemplateConfigWithAuthServerStringEncryption,
        ITemplateConfigWithKestrelCertificatesDefaultPassword,
        ITemplateConfigWithSocialLoginOption,
        ITemplateConfigWithTestProjectsOption,
        ITemplateConfigWithModularityOption,
        ITemplateConfigWithLanguageSelection
{
    // Declared with new so this class exposes its own "app" value in place of the base class's
    // TemplateName.
    public new const string TemplateName = "app";

    public string OutputFolder { get; set; } = null!;
    public SolutionName SolutionName { get; set; } = null!;

    // Evaluated once per instance at construction: any license type other than Free makes it true.
    // Setting it later still changes what GetDefaultTheme returns.
    public bool Pro { get; set; } = StudioModelHandler.LicenseType != StudioLicenseType.Free;

    public bool UseOpenSourceTemplate { get; set; }

    public bool BooksSample { get; set; }

    // This default and DefaultUiFramework, DefaultMobileFramework and
    // DefaultDatabaseManagementSystem each appear in the matching GetValid* list below.
    public string DefaultDatabaseProvider { get; } = "ef";

    public string DatabaseProvider { get; set; } = null!;
    public bool CreateInitialMigration { get; set; }
    public bool RunDbMigrator { get; set; } = true;
    public string DefaultUiFramework { get; } = "mvc";

    public string UiFramework { get; set; } = null!;
    public string Theme { get; set; } = null!;
    public string ThemeStyle { get; set; } = null!;
    public string ThemeMenuPlacement { get; set; } = null!;
    public string DefaultMobileFramework { get; } = "none";

    public string MobileFramework { get; set; } = null!;
    public string DefaultDatabaseManagementSystem { get; } = "sqlserver";

    public string DatabaseManagementSystem { get; set; } = null!;
    public string? DatabaseManagementSystemBuilderExtensionMethod { get; set; }
    public string? ConnectionString { get; set; } = null!;
    public bool ConnectionSucceeded { get; set; } = true;
    public bool ConnectionTested { get; set; } = true;
    public bool Tiered { get; set; }
    public bool PublicWebsite { get; set; }
    public bool Cmskit { get; set; }
    public bool PublicRedis { get; set; }
    public bool SeparateTenantSchema { get; set; }
    public bool ProgressiveWebApp { get; set; }
    public bool RunProgressiveWebAppSupport { get; set; }
    public bool RunInstallLibs { get; set; }
    public bool RunBundling { get; set; }
    public bool UseLocalReferences { get; set; }
    public string LocalAbpFrameworkRepositoryPath { get; set; } = null!;
    public string LocalAbpCommercialRepositoryPath { get; set; } = null!;
    public string LocalAbpStudioRepositoryPath { get; set; } = null!;
    // Each new instance generates its own secrets, so configurations differ unless these are set
    // explicitly; the GUID-based values use the hyphenated 36-character form.
    public string DefaultPassPhrase { get; set; } = RandomPassPhraseGenerator.Generate(16);
    public string AuthServerDefaultPassPhrase { get; set; } = $"{Guid.NewGuid()}";
    public string KestrelCertificatesDefaultPassword { get; set; } = $"{Guid.NewGuid()}";
    // Get-only, so the identifier is fixed when the instance is created and every read returns the
    // same value.
    public string MauiBlazorApplicationIdGuid { get; } = Guid.NewGuid().ToString();
    // Keyed by the names from GetLaunchPortNames. GetApiPort and GetAuthPort index it directly, so
    // a missing key throws KeyNotFoundException rather than falling back.
    public Dictionary<string, int> LaunchPorts { get; set; } = new();
    public bool KubernetesConfiguration { get; set; }

    #region ITemplateConfigWithRandomLaunchPorts

    public int ApiPort => GetApiPort();

    public int AuthPort => GetAuthPort();

    // In a tiered layout the auth server has its own "auth" port. Otherwise auth shares the port
    // of the project that hosts it: with Tiered false, "angular" gives
    // LaunchPorts["host-with-ids"] and "mvc" gives LaunchPorts["web"]. A UI value outside the
    // seven handled cases throws AbpStudioException.
    protected virtual int GetAuthPort()
    {
        if (Tiered)
        {
            return LaunchPorts["auth"];
        }

        return UiFramework switch
        {
            "no-ui" => LaunchPorts["host-with-ids"],
            "blazor" => LaunchPorts["host-with-ids"],
            "blazor-server" => LaunchPorts["blazor-server"],
            "blazor-webapp" => LaunchPorts["blazor-webapp"],
            "angular" => LaunchPorts["host-with-ids"],
            "maui-blazor" => LaunchPorts["host-with-ids"],
            "mvc" => LaunchPorts["web"],
            _ => throw new AbpStudioException(message: "Unknown UI framework: " + UiFramework)
        };
    }

    // Uses the same mapping as GetAuthPort except that a tiered layout reads "host", so when
    // Tiered is false ApiPort and AuthPort always return the same number.
    protected virtual int GetApiPort()
    {
        if (Tiered)
        {
            return LaunchPorts["host"];
        }

        return UiFramework switch
        {
            "no-ui" => LaunchPorts["host-with-ids"],
            "blazor" => LaunchPorts["host-with-ids"],
            "blazor-server" => LaunchPorts["blazor-server"],
            "blazor-webapp" => LaunchPorts["blazor-webapp"],
            "angular" => LaunchPorts["host-with-ids"],
            "maui-blazor" => LaunchPorts["host-with-ids"],
            "mvc" => LaunchPorts["web"],
            _ => throw new AbpStudioException(message: "Unknown UI framework: " + UiFramework)
        };
    }

    #endregion

    #region ITemplateConfigWithDatabaseProvider

    public string[] GetValidDatabaseProviders()
    {
        return new[] { "ef", "mongodb" };
    }

    #endregion

    #region ITemplateConfigWithUiFramework

    // These seven values are exactly the cases GetApiPort and GetAuthPort map. A value added here
    // needs a matching arm there, or port lookup throws.
    public string[] GetValidUiFrameworks()
    {
        return new[] { "no-ui", "mvc", "blazor", "blazor-server", "blazor-webapp", "angular", "maui-blazor" };
    }

    #endregion

    #region ITemplateConfigWithTheme

    // With Pro true the default is "leptonx", which unlocks the style and menu placement choices.
    // Otherwise it is "leptonx-lite", which offers neither.
    public string GetDefaultTheme()
    {
        return Pro ? "leptonx" : "leptonx-lite";
    }

    public string[] GetValidThemes()
    {
        return new[] { "basic", "leptonx-lite", "leptonx" };
    }

    #endregion

    #region ITemplateConfigWithThemeStyleSelection

    // Only "leptonx" has styles; any other theme, null included, gives an empty array, and
    // GetDefaultThemeStyle returns an empty string to match.
    public string[] GetValidThemeStyles()
    {
        if (Theme != "leptonx")
        {
            return [];
        }
        
        return new[] { "system", "dim", "light", "dark" };
    }

    public string GetDefaultThemeStyle()
    {
        return Theme == "leptonx" ? "system" : string.Empty;
    }
    #endregion
    
    #region ITemplateConfigWithThemeMenuPlacementSelection
    
    // Follows the same rule as the styles: "side" or "top" only under "leptonx", with default
    // "side". For example, Theme "basic" gives no choices and an empty default.
    public string[] GetValidThemeMenuPlacements()
    {
        if (Theme != "leptonx")
        {
            return [];
        }

        return new[] { "side", "top" };
    }

    public string GetDefaultThemeMenuPlacement()
    {
        return Theme == "leptonx" ? "side" : string.Empty;
    }
    #endregion
    

    #region ITemplateConfigWithDatabaseManagementSystem

    public string[] GetValidDatabaseManagementSystems()
    {
        return new[]
        {
            "sqlserver", "mysql", "postgresql", "oracle", "oracle-devart", "sqlite"
        };
    }

    // Reads DatabaseProvider and DatabaseManagementSystem at call time, so both must be set first.
    public string GetDefaultConnectionString() =>
        GenericConnectionStrings.GetConnectionString(DatabaseProvider, DatabaseManagementSystem, false);

    #endregion
    
    #region ITemplateConfigWithLaunchPorts
    
    // Lists twelve names, and every key the port getters read ("web", "blazor-server",
    // "blazor-webapp", "host", "auth", "host-with-ids") is among them.
    public List<string> GetLaunchPortNames()
    {
        return new List<string>
        {
            "web",
            "web-host",
            "web-public",
            "web-public-host",
            "blazor",
            "blazor-client",
            "blazor-server",
            "blazor-webapp",
            "blazor-server-tiered",
            "host",
            "auth",
            "host-with-ids"
        };
    }
    #endregion

    #region ITemplateConfigWithMobileFramework

    public string[] GetValidMobileFrameworks()
    {
        return new[] { "none", "react-native", "maui" };
    }

    #endregion

    #region AppSpecific
    
    // Every module option defaults to on, the event bus to "none" and both lists to empty, so a
    // caller sets only what differs.
    public bool OpenIddictAdmin { get; set; } = true;
    public bool LanguageManagement { get; set; } = true;
    public bool TextTemplateManagement { get; set; } = true;
    public bool MultiTenancy { get; set; } = true;
    public bool AuditLogging { get; set; } = true;
    public bool Gdpr { get; set; } = true;
    public bool Chat { get; set; } = true;
    public bool FileManagement { get; set; } = true;
    public bool SocialLogins { get; set; } = true;
    public bool IncludeTests { get; set; } = true;
    public string DistributedEventBus { get; set; } = "none";
    public List<AdditionalModuleDefinition> AdditionalModules { get; set; } = new ();
    public List<LanguageInfo> SelectedLanguages { get; set; } = new ();
    public bool IsModularSolution { get; set; }

    #endregion
}
