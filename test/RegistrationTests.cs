/*
 * Starts the standard templates core module with no overrides and checks what it registers: the
 * solution, module and microservice sub-templates, their licence requirements and localized texts,
 * and the upgraders and upgrade-availability checkers. Keys are compared as ordered sequences, so
 * the test also fixes the order in which they were registered.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.Modularity;
using Volo.Abp.Studio.Extensions.StandardTemplates;
using Volo.Abp.Studio.Extensions.StandardTemplates.App.Upgrading;
using Volo.Abp.Studio.Extensions.StandardTemplates.AppNoLayers.Upgrading.Availability;
using Volo.Abp.Studio.Licensing;
using Volo.Abp.Studio.Modifying.Upgrading;
using Volo.Abp.Studio.SolutionTemplates;

namespace StandardTemplates.Tests;

public class RegistrationTests
{
    [Fact]
    public void Starting_the_module_registers_templates_upgraders_and_checkers()
    {
        // The using declaration disposes the provider once the test ends.
        using var services = ModuleBootstrapper.Start<AbpStudioExtensionsStandardTemplatesCoreModule>();
        var templates = services.GetRequiredService<IOptions<AbpStudioSolutionTemplateOptions>>().Value;

        // Assert.Equal compares the keys in order, so registering the templates in another order
        // fails the test.
        Assert.Equal(["app-nolayers", "app", "microservice"], templates.Templates.Keys);
        Assert.Equal(["module:ddd", "module:standard"], templates.ModuleTemplates.Keys);
        var microservice = templates.Templates["microservice"];
        Assert.Equal(["microservice:service-nolayers", "microservice:gateway", "microservice:web"], microservice.Modules.Keys);
        // The microservice template itself is added to its three sub-templates, and all four must
        // require exactly Premium and Platform, in that order.
        Assert.All(microservice.Modules.Values.Append<StudioTemplateDefinitionBase>(microservice),
            t => Assert.Equal([StudioLicenseType.Premium, StudioLicenseType.Platform], t.LicenseTypes));
        // The layered app template carries no licence requirement.
        Assert.Empty(templates.Templates["app"].LicenseTypes);

        Assert.Equal("Application (Layered)", templates.Templates["app"].DisplayName.Localize(services));
        var allTemplates = templates.Templates.Values.Concat<StudioTemplateDefinitionBase>(templates.ModuleTemplates.Values)
            .Concat(microservice.Modules.Values).ToList();
        // When localization finds no text, it returns the key name, so this check requires a real
        // text for every template name and description.
        Assert.All(allTemplates, t => Assert.NotEqual(t.DisplayName.Name, t.DisplayName.Localize(services)));
        Assert.All(allTemplates, t => Assert.NotEqual(t.Description.Name, t.Description.Localize(services)));
        Assert.NotEqual("MicroserviceLimitationWarningMessage", microservice.Modules["microservice:web"].LimitationWarningMessage!.Localize(services));

        var upgrading = services.GetRequiredService<IOptions<SolutionUpgradingOptions>>().Value;
        // Upgraders maps a template name to a type, which the provider must be able to resolve.
        Assert.IsType<AppSolutionUpgrader>(services.GetRequiredService(upgrading.Upgraders["app"]));
        Assert.IsType<AppNoLayersSolutionUpgradeAvailabilityChecker>(services.GetRequiredService(upgrading.AvailabilityCheckers["app-nolayers"]));
        // Only app and app-nolayers have availability checkers, in that order.
        Assert.Equal(["app", "app-nolayers"], upgrading.AvailabilityCheckers.Keys);
    }
}
