/*
 * Runs single solution-building steps and config properties in memory, with no template files on
 * disk: the app project renamer across tier, licence, UI and schema choices, the localization
 * steps of the app, app-nolayers and microservice templates, and the app's auth and API port
 * choice. Each step is given a context holding only file names with marker contents, so the result
 * can be read straight from context.Files.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Cli.ProjectBuilding.Files;
using Volo.Abp.Localization;
using Volo.Abp.Studio;
using Volo.Abp.Studio.Extensions.StandardTemplates.App;
using Volo.Abp.Studio.Extensions.StandardTemplates.App.Steps;
using Volo.Abp.Studio.Extensions.StandardTemplates.AppNoLayers;
using Volo.Abp.Studio.Extensions.StandardTemplates.AppNoLayers.Steps;
using Volo.Abp.Studio.Extensions.StandardTemplates.Microservice;
using Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Steps;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace StandardTemplates.Tests;

public class StepRuleTests
{
    /// <summary>
    /// Builds a context with an empty service provider; any file ending in Localization/en.json
    /// gets English JSON as its content, and every other file gets the marker "kept", so tests can
    /// tell untouched files from copied ones.
    /// </summary>
    private static SolutionBuildPipelineContext Context(SolutionBuilderTemplateConfig config, params string[] files)
    {
        var context = new SolutionBuildPipelineContext(new ServiceCollection().BuildServiceProvider(), config);
        context.Files.AddRange(files.Select(f => new FileEntry(f, Encoding.UTF8.GetBytes(f.EndsWith("Localization/en.json") ? "{ \"culture\": \"en\" }" : "kept"))));
        return context;
    }

    /// <summary>
    /// Columns are tiered, pro, ui, public website, separate schema, source project and expected
    /// project; for example, the last two rows show that mvc renames
    /// EntityFrameworkCoreWithSeparateDbContext only when the separate schema is chosen.
    /// </summary>
    [Theory]
    [InlineData(true, true, "blazor-server", false, false, "P.Blazor.Server.Tiered", "P.Blazor")]
    [InlineData(true, true, "angular", true, false, "P.Web.Public.Host", "P.Web.Public")]
    [InlineData(true, false, "angular", false, false, "P.HttpApi.HostWithIds", "P.HttpApi.Host")]
    [InlineData(false, false, "blazor-server", false, false, "P.Blazor.Server", "P.Blazor")]
    [InlineData(false, false, "blazor-webapp", false, false, "P.Blazor.WebApp.Client", "P.Blazor.Client")]
    [InlineData(false, false, "mvc", false, true, "P.EntityFrameworkCoreWithSeparateDbContext", "P.EntityFrameworkCore")]
    [InlineData(false, false, "mvc", false, false, "P.EntityFrameworkCoreWithSeparateDbContext", "P.EntityFrameworkCoreWithSeparateDbContext")]
    public async Task App_renamer_follows_tier_licence_ui_and_schema(bool tiered, bool pro, string ui, bool publicWebsite, bool separateSchema, string from, string to)
    {
        var config = new AppSolutionTemplateConfig { Tiered = tiered, Pro = pro, UiFramework = ui, PublicWebsite = publicWebsite, SeparateTenantSchema = separateSchema, DatabaseProvider = "ef" };
        // P. expands to the placeholder prefix, so the single file sits in the folder of the
        // project being renamed.
        var context = Context(config, from.Replace("P.", "MyCompanyName.MyProjectName.") + "/x.csproj");

        await new AppSolutionProjectRenamerStep().ExecuteAsync(context);

        // Single also checks that the renamer neither adds nor removes files.
        Assert.Equal(to.Replace("P.", "MyCompanyName.MyProjectName.") + "/x.csproj", context.Files.Single().Name);
    }

    /// <summary>
    /// Pairs each of the three localization steps with a config of the matching template type,
    /// sharing one language list.
    /// </summary>
    public static TheoryData<SolutionBuildPipelineStep, SolutionBuilderTemplateConfig> LocalizationSteps(List<LanguageInfo> languages) => new()
    {
        { new AppLocalizationFilesConfigurationStep(), new AppSolutionTemplateConfig { SelectedLanguages = languages } },
        { new AppNoLayersLocalizationFilesConfigurationStep(), new AppNoLayersSolutionTemplateConfig { SelectedLanguages = languages } },
        { new MicroserviceLocalizationFilesConfigurationStep(), new MicroserviceSolutionTemplateConfig { SelectedLanguages = languages } }
    };

    public static TheoryData<SolutionBuildPipelineStep, SolutionBuilderTemplateConfig> TurkishAndGerman => LocalizationSteps([new("tr"), new("de")]);

    public static TheoryData<SolutionBuildPipelineStep, SolutionBuilderTemplateConfig> NoLanguages => LocalizationSteps([]);

    [Theory]
    [MemberData(nameof(TurkishAndGerman))]
    public async Task Localization_steps_copy_english_keep_existing_and_remove_unselected(SolutionBuildPipelineStep step, SolutionBuilderTemplateConfig config)
    {
        // With tr and de chosen: fr and en are removed, de is kept unchanged, tr is created from
        // en, and Other/en.json is left alone because it is not under Localization.
        var context = Context(config, "Localization/en.json", "Localization/de.json", "Localization/fr.json", "Other/en.json");

        await step.ExecuteAsync(context);

        Assert.Equal(["Localization/de.json", "Localization/tr.json", "Other/en.json"], context.Files.Select(f => f.Name).Order());
        Assert.Equal("kept", context.Files.Single(f => f.Name == "Localization/de.json").Content);
        Assert.Equal("{ \"Culture\": \"tr\" }", context.Files.Single(f => f.Name == "Localization/tr.json").Content);
    }

    [Theory]
    [MemberData(nameof(NoLanguages))]
    public async Task Localization_steps_leave_the_files_without_a_selection(SolutionBuildPipelineStep step, SolutionBuilderTemplateConfig config)
    {
        // With no language chosen, every localization file is expected to stay.
        var context = Context(config, "Localization/en.json", "Localization/fr.json");

        await step.ExecuteAsync(context);

        // Compared without sorting, so the step must also keep the original order.
        Assert.Equal(["Localization/en.json", "Localization/fr.json"], context.Files.Select(f => f.Name));
    }

    [Fact]
    public void App_ports_follow_the_tier_and_the_ui_framework()
    {
        // Each port name gets its index as its port number, so every name maps to a different
        // value and an assertion shows which name was chosen.
        var config = new AppSolutionTemplateConfig { LaunchPorts = new AppSolutionTemplateConfig().GetLaunchPortNames().Select((n, i) => (n, i)).ToDictionary(p => p.n, p => p.i) };
        config.Tiered = true;
        // Tiered apps take the auth port from "auth" and the API port from "host".
        Assert.Equal((config.LaunchPorts["auth"], config.LaunchPorts["host"]), (config.AuthPort, config.ApiPort));

        config.Tiered = false;
        var expected = new Dictionary<string, string>
        {
            ["no-ui"] = "host-with-ids", ["blazor"] = "host-with-ids", ["angular"] = "host-with-ids", ["maui-blazor"] = "host-with-ids",
            ["blazor-server"] = "blazor-server", ["blazor-webapp"] = "blazor-webapp", ["mvc"] = "web"
        };
        // Without tiers, both ports come from the same entry; for example, mvc uses "web" for
        // both.
        foreach (var (ui, port) in expected)
        {
            config.UiFramework = ui;
            Assert.Equal((config.LaunchPorts[port], config.LaunchPorts[port]), (config.AuthPort, config.ApiPort));
        }

        // A UI framework missing from the mapping makes both getters throw.
        config.UiFramework = "vue";
        Assert.Throws<AbpStudioException>(() => config.AuthPort);
        Assert.Throws<AbpStudioException>(() => config.ApiPort);
    }
}
