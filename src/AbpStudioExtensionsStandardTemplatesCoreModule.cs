/*
 * Registers what the standard solution templates need: an embedded file set and a JSON
 * localization resource, template definitions for the single-layer, layered and microservice
 * solutions plus two module templates, and upgrader and availability-checker types for the two
 * application templates. Each registration is an options configuration action, so nothing is built
 * here; the options are filled in when they are first resolved. Template and upgrader entries are
 * keyed by the shared StandardOpenSourceTemplates names. Titles and descriptions are localization
 * keys that resolve against the resource set up in ConfigureLocalization.
 */
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.Studio.Extensions.StandardTemplates.App;
using Volo.Abp.Studio.Extensions.StandardTemplates.App.Upgrading;
using Volo.Abp.Studio.Extensions.StandardTemplates.App.Upgrading.Availability;
using Volo.Abp.Studio.Extensions.StandardTemplates.AppNoLayers;
using Volo.Abp.Studio.Extensions.StandardTemplates.AppNoLayers.Upgrading;
using Volo.Abp.Studio.Extensions.StandardTemplates.AppNoLayers.Upgrading.Availability;
using Volo.Abp.Studio.Extensions.StandardTemplates.Localization;
using Volo.Abp.Studio.Extensions.StandardTemplates.Microservice;
using Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Gateway;
using Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Service;
using Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Web;
using Volo.Abp.Studio.Extensions.StandardTemplates.ModuleDdd;
using Volo.Abp.Studio.Extensions.StandardTemplates.ModuleStandard;
using Volo.Abp.Studio.Licensing;
using Volo.Abp.Studio.Modifying.Upgrading;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.TextTemplating;
using Volo.Abp.VirtualFileSystem;

namespace Volo.Abp.Studio.Extensions.StandardTemplates;

/// <summary>
/// ABP runs the domain module's service configuration before this module's, so whatever it
/// registers is already in place when the actions below are queued.
/// </summary>
[DependsOn(typeof(AbpStudioDomainModule))]
public class AbpStudioExtensionsStandardTemplatesCoreModule : AbpModule
{
    public const string ExtensionName = "Volo.Abp.Studio.Extensions.StandardSolutionTemplates";

    /// <summary>
    /// Each step only queues actions for its own option types, which are separate from each other,
    /// so swapping these three calls does not change the outcome.
    /// </summary>
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        ConfigureLocalization();
        ConfigureTemplates();
        ConfigureUpgraders();
    }

    private void ConfigureLocalization()
    {
        // Exposes the files embedded in this module's assembly through the virtual file system,
        // which is where the /Localization JSON below is read from.
        Configure<AbpVirtualFileSystemOptions>(options =>
        {
            options.FileSets.AddEmbedded<AbpStudioExtensionsStandardTemplatesCoreModule>();
        });

        // Registers the resource with English as its default culture. Its texts come from JSON
        // files under the virtual /Localization folder, which has to contain every key passed to
        // LocalizableString.Create in ConfigureTemplates.
        Configure<AbpLocalizationOptions>(options =>
        {
            options.Resources
                .Add<StandardSolutionTemplatesResource>("en")
                .AddVirtualJson("/Localization");
        });
    }

    private void ConfigureUpgraders()
    {
        // Maps each application template name to a solution upgrader type and to a separate
        // availability-checker type. Only the layered app and the single-layer app are mapped
        // here, so the microservice and module templates get no upgrader from this module.
        Configure<SolutionUpgradingOptions>(options =>
        {
            //app
            options.Upgraders.Add(StandardOpenSourceTemplates.AppTemplate, typeof(AppSolutionUpgrader));
            options.AvailabilityCheckers.Add(StandardOpenSourceTemplates.AppTemplate, typeof(AppSolutionUpgradeAvailabilityChecker));
            
            //app-nolayers
            options.Upgraders.Add(StandardOpenSourceTemplates.AppNoLayersTemplate, typeof(AppNoLayersSolutionUpgrader));
            options.AvailabilityCheckers.Add(StandardOpenSourceTemplates.AppNoLayersTemplate, typeof(AppNoLayersSolutionUpgradeAvailabilityChecker));
        });
    }

    /// <summary>
    /// Solution templates go into Templates and standalone module templates into ModuleTemplates.
    /// Each definition repeats its key as its own name and carries a localized title and
    /// description, the builder type that generates it, and an icon given as Font Awesome class
    /// names.
    /// </summary>
    private void ConfigureTemplates()
    {
        // Each template gets its own Configure call, and all of them act on the same options
        // instance in the order they are registered.
        Configure<AbpStudioSolutionTemplateOptions>(options =>
        {
            options.Templates.Add(
                StandardOpenSourceTemplates.AppNoLayersTemplate,
                new SolutionTemplateDefinition(
                    StandardOpenSourceTemplates.AppNoLayersTemplate,
                    LocalizableString.Create<StandardSolutionTemplatesResource>("ApplicationSingleLayerSolutionTitle"),
                    LocalizableString.Create<StandardSolutionTemplatesResource>("ApplicationSingleLayerSolutionDescription"),
                    typeof(AppNoLayersTemplateSolutionBuilder),
                    "fa-solid fa-cube")
            );
        });
        
        Configure<AbpStudioSolutionTemplateOptions>(options =>
        {
            options.Templates.Add(
                StandardOpenSourceTemplates.AppTemplate,
                new SolutionTemplateDefinition(
                    StandardOpenSourceTemplates.AppTemplate,
                    LocalizableString.Create<StandardSolutionTemplatesResource>("ApplicationSolutionTitle"),
                    LocalizableString.Create<StandardSolutionTemplatesResource>("ApplicationSolutionDescription"),
                    typeof(AppTemplateSolutionBuilder),
                    "fa-solid fa-cubes")
            );
        });
        
        Configure<AbpStudioSolutionTemplateOptions>(options =>
        {
            // The microservice definition is built and filled with its module templates before it
            // is added, because those modules belong to this definition rather than to
            // ModuleTemplates. Unlike the two application templates, it also passes two
            // StudioLicenseType values and a limitation warning message key.
            var definition = new SolutionTemplateDefinition(
                StandardOpenSourceTemplates.MicroserviceTemplate,
                LocalizableString.Create<StandardSolutionTemplatesResource>("MicroserviceSolutionTitle"),
                LocalizableString.Create<StandardSolutionTemplatesResource>("MicroserviceSolutionDescription"),
                typeof(MicroserviceTemplateSolutionBuilder),
                "fa-solid fa-atom",
                StudioLicenseType.Premium,
                StudioLicenseType.Platform,
                LocalizableString.Create<StandardSolutionTemplatesResource>("MicroserviceSolutionLimitationWarningMessage"));
            
            // The three parts (layer-less service, gateway, web) are all marked optional and use
            // the same two license values, icon and shared warning key. They differ only in name,
            // texts and builder type.
            definition.Modules.Add(StandardOpenSourceTemplates.MicroserviceServiceNoLayersTemplate,
                new ModuleTemplateDefinition(
                    StandardOpenSourceTemplates.MicroserviceServiceNoLayersTemplate,
                    LocalizableString.Create<StandardSolutionTemplatesResource>("Microservice:ServiceNoLayersSolutionTitle"),
                    LocalizableString.Create<StandardSolutionTemplatesResource>("Microservice:ServiceNoLayersSolutionDescription"),
                    typeof(ServiceNoLayersTemplateSolutionBuilder),
                    "fa-regular fa-file-code",
                    StudioLicenseType.Premium,
                    StudioLicenseType.Platform,
                    LocalizableString.Create<StandardSolutionTemplatesResource>("MicroserviceLimitationWarningMessage"),
                    isOptional: true));
            
            definition.Modules.Add(StandardOpenSourceTemplates.MicroserviceGatewayTemplate,
                new ModuleTemplateDefinition(
                    StandardOpenSourceTemplates.MicroserviceGatewayTemplate,
                    LocalizableString.Create<StandardSolutionTemplatesResource>("Microservice:GatewaySolutionTitle"),
                    LocalizableString.Create<StandardSolutionTemplatesResource>("Microservice:GatewaySolutionDescription"),
                    typeof(GatewayTemplateSolutionBuilder),
                    "fa-regular fa-file-code",
                    StudioLicenseType.Premium,
                    StudioLicenseType.Platform,
                    LocalizableString.Create<StandardSolutionTemplatesResource>("MicroserviceLimitationWarningMessage"),
                    isOptional: true));
            
            definition.Modules.Add(StandardOpenSourceTemplates.MicroserviceWebTemplate,
                new ModuleTemplateDefinition(
                    StandardOpenSourceTemplates.MicroserviceWebTemplate,
                    LocalizableString.Create<StandardSolutionTemplatesResource>("Microservice:WebSolutionTitle"),
                    LocalizableString.Create<StandardSolutionTemplatesResource>("Microservice:WebSolutionDescription"),
                    typeof(WebTemplateSolutionBuilder),
                    "fa-regular fa-file-code",
                    StudioLicenseType.Premium,
                    StudioLicenseType.Platform,
                    LocalizableString.Create<StandardSolutionTemplatesResource>("MicroserviceLimitationWarningMessage"),
                    isOptional: true));
            
            
            // Added under the same key it was built with, after all three modules have been
            // attached.
            options.Templates.Add(
                StandardOpenSourceTemplates.MicroserviceTemplate,
                definition
            );
        });

        Configure<AbpStudioSolutionTemplateOptions>(options =>
        {
            // The DDD and standard module templates go into ModuleTemplates with no license values
            // or warning, unlike the microservice parts.
            options.ModuleTemplates.Add(
                StandardOpenSourceTemplates.ModuleDddTemplate,
                new ModuleTemplateDefinition(
                    StandardOpenSourceTemplates.ModuleDddTemplate,
                    LocalizableString.Create<StandardSolutionTemplatesResource>("Module:DddSolutionTitle"),
                    LocalizableString.Create<StandardSolutionTemplatesResource>("Module:DddSolutionDescription"),
                    typeof(ModuleDddTemplateSolutionBuilder),
                    "fa-regular fa-file-code")
            );
        });
        
        Configure<AbpStudioSolutionTemplateOptions>(options =>
        {
            options.ModuleTemplates.Add(
                StandardOpenSourceTemplates.ModuleStandardTemplate,
                new ModuleTemplateDefinition(
                    StandardOpenSourceTemplates.ModuleStandardTemplate,
                    LocalizableString.Create<StandardSolutionTemplatesResource>("Module:StandardSolutionTitle"),
                    LocalizableString.Create<StandardSolutionTemplatesResource>("Module:StandardSolutionDescription"),
                    typeof(ModuleStandardTemplateSolutionBuilder),
                    "fa-regular fa-file-code")
            );
        });
    }
}
