/*
 * Builds the app, app-nolayers, module:ddd and module:standard templates from small template files
 * written into a temporary folder, then checks project renaming, localization output, version
 * placeholders and registration in an existing .abpsln. No test here sets the licence, and each
 * owns its TestFolder through a using declaration, so the folder is deleted when the test ends.
 * The templates hold only the files a rule acts on, so each assertion ties one input file to one
 * expected output path or content.
 */
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Localization;
using Volo.Abp.Studio.Extensions.StandardTemplates.App;
using Volo.Abp.Studio.Extensions.StandardTemplates.AppNoLayers;
using Volo.Abp.Studio.Extensions.StandardTemplates.ModuleDdd;
using Volo.Abp.Studio.Extensions.StandardTemplates.ModuleStandard;
using Newtonsoft.Json.Linq;

namespace StandardTemplates.Tests;

public class NewSolutionTests
{
    /// <summary>
    /// This path is relative to a template folder and still uses the placeholder names, so in the
    /// output it becomes Acme.BookStore.Domain.Shared/Localization/BookStore.
    /// </summary>
    private const string Localization = "MyCompanyName.MyProjectName.Domain.Shared/Localization/MyProjectName";

    [Fact]
    public async Task New_app_renames_variants_writes_languages_and_sets_versions()
    {
        using var folder = new TestFolder();
        // Tiered, Pro and mvc with a separate tenant schema rename Web.Host to Web and
        // EntityFrameworkCoreWithSeparateDbContext to EntityFrameworkCore, while
        // HttpApi.HostWithIds keeps its name.
        foreach (var project in new[] { "Web.Host", "HttpApi.HostWithIds", "EntityFrameworkCoreWithSeparateDbContext" })
        {
            // The project name is also written inside the file, so the assertion below shows that
            // placeholders are replaced in content as well as in paths.
            folder.Write($"templates/app/MyCompanyName.MyProjectName.{project}/MyCompanyName.MyProjectName.{project}.csproj", $"<Project><!-- MyCompanyName.MyProjectName.{project} --></Project>");
        }

        // Only en.json has texts: tr.json is copied from it with the culture changed, en.json
        // stays because it is selected, and de.json is dropped because it is not.
        folder.Write($"templates/app/{Localization}/en.json", "{ \"culture\": \"en\", \"texts\": { \"Welcome\": \"Welcome\" } }");
        folder.Write($"templates/app/{Localization}/de.json", "{ \"culture\": \"de\", \"texts\": {} }");
        // The README placeholders are filled from the solution name, the framework version and the
        // target .NET framework.
        folder.Write("templates/app/README.md", "{{ SolutionName.FullName }} {{ AbpFrameworkVersion }} {{ TargetDotnetFramework }}");

        // BuildAsync returns the output folder path, which is checked first.
        var output = await folder.BuildAsync("app", new AppSolutionTemplateConfig
        {
            OutputFolder = folder.PathOf("out"), SolutionName = SolutionName.Parse("Acme.BookStore"), UiFramework = "mvc",
            Tiered = true, Pro = true, DatabaseProvider = "ef", SeparateTenantSchema = true,
            SelectedLanguages = [new LanguageInfo("en"), new LanguageInfo("tr")]
        });

        Assert.Equal(folder.PathOf("out"), output);
        Assert.Equal("<Project><!-- Acme.BookStore.Web --></Project>", folder.Read("out/Acme.BookStore.Web/Acme.BookStore.Web.csproj"));
        Assert.True(folder.Exists("out/Acme.BookStore.EntityFrameworkCore/Acme.BookStore.EntityFrameworkCore.csproj"));
        Assert.True(folder.Exists("out/Acme.BookStore.HttpApi.HostWithIds/Acme.BookStore.HttpApi.HostWithIds.csproj"));
        // The copied file keeps the English texts but writes the key as "Culture" with the new
        // language code.
        Assert.Equal("{ \"Culture\": \"tr\", \"texts\": { \"Welcome\": \"Welcome\" } }", folder.Read("out/Acme.BookStore.Domain.Shared/Localization/BookStore/tr.json"));
        Assert.True(folder.Exists("out/Acme.BookStore.Domain.Shared/Localization/BookStore/en.json"));
        Assert.False(folder.Exists("out/Acme.BookStore.Domain.Shared/Localization/BookStore/de.json"));
        // A new app gets the framework version 9.3.6 and net9.0 written into its README.
        Assert.Equal("Acme.BookStore 9.3.6 net9.0", folder.Read("out/README.md"));
    }

    [Fact]
    public async Task New_app_nolayers_with_blazor_renames_the_web_assembly_projects()
    {
        using var folder = new TestFolder();
        // The three Blazor WebAssembly projects should come out as Host, Contracts and Blazor.
        foreach (var project in new[] { "Blazor.WebAssembly.Server", "Blazor.WebAssembly.Contracts", "Blazor.WebAssembly.Client" })
        {
            folder.Write($"templates/app-nolayers/MyCompanyName.MyProjectName.{project}/MyCompanyName.MyProjectName.{project}.csproj", "<Project />");
        }

        await folder.BuildAsync("app-nolayers", new AppNoLayersSolutionTemplateConfig
        {
            OutputFolder = folder.PathOf("out"), SolutionName = SolutionName.Parse("Acme.Notes"), UiFramework = "blazor", DatabaseProvider = "ef"
        });

        // Order() sorts the folder names, so the check does not depend on the order in which the
        // file system lists them, and it requires exactly these three.
        Assert.Equal(["Acme.Notes.Blazor", "Acme.Notes.Contracts", "Acme.Notes.Host"],
            Directory.GetDirectories(folder.PathOf("out")).Select(Path.GetFileName).Order());
        Assert.True(folder.Exists("out/Acme.Notes.Host/Acme.Notes.Host.csproj"));
    }

    [Fact]
    public async Task New_ddd_module_is_added_to_the_solution_with_its_versions()
    {
        using var folder = new TestFolder();
        // The target solution pins AbpFramework at 8.1.0; Write returns the full path that is
        // passed as TargetSolutionPath.
        var solution = folder.Write("Acme.Shop.abpsln", "{ \"name\": \"Acme.Shop\", \"template\": \"app\", \"versions\": { \"AbpFramework\": \"8.1.0\" }, \"modules\": {} }");
        folder.Write("templates/module:ddd/MyCompanyName.MyProjectName.abpmdl", "{ \"packages\": {} }");
        folder.Write("templates/module:ddd/README.md", "{{ AbpFrameworkVersion }} {{ LeptonXVersion }}");

        await folder.BuildAsync("module:ddd", new ModuleDddSolutionTemplateConfig
        {
            OutputFolder = folder.PathOf("modules/Acme.Ordering"), SolutionName = SolutionName.Parse("Acme.Ordering"), TargetSolutionPath = solution,
            SolutionFolder = "modules", UiFrameworks = ["mvc"], DatabaseProviders = ["ef"]
        });

        // The module's README takes 8.1.0 from the target solution, not the 9.3.6 a new app gets.
        Assert.Equal("8.1.0 4.3.6", folder.Read("modules/Acme.Ordering/README.md"));
        var module = JObject.Parse(folder.Read("Acme.Shop.abpsln"))["modules"]!["Acme.Ordering"]!;
        // The module path is stored relative to the solution folder, and the entry's folder is the
        // SolutionFolder given.
        Assert.Equal("modules/Acme.Ordering/Acme.Ordering.abpmdl", module["path"]!.ToString());
        Assert.Equal("modules", module["folder"]!.ToString());
    }

    [Fact]
    public async Task New_standard_module_with_mvc_renames_the_web_project_to_ui()
    {
        using var folder = new TestFolder();
        // This solution has no modules key at all, yet the build still adds the module entry
        // checked below.
        var solution = folder.Write("Acme.Shop.abpsln", "{ \"name\": \"Acme.Shop\", \"template\": \"app\" }");
        folder.Write("templates/module:standard/MyCompanyName.MyProjectName.abpmdl", "{ \"packages\": {} }");
        folder.Write("templates/module:standard/MyCompanyName.MyProjectName.Web/MyCompanyName.MyProjectName.Web.csproj", "<Project />");

        await folder.BuildAsync("module:standard", new ModuleStandardSolutionTemplateConfig
        {
            OutputFolder = folder.PathOf("modules/Acme.Catalog"), SolutionName = SolutionName.Parse("Acme.Catalog"), TargetSolutionPath = solution,
            UiFramework = "mvc", DatabaseProvider = "ef"
        });

        // With mvc the Web project is renamed to UI, in both the folder and the project file name.
        Assert.True(folder.Exists("modules/Acme.Catalog/Acme.Catalog.UI/Acme.Catalog.UI.csproj"));
        Assert.Equal("modules/Acme.Catalog/Acme.Catalog.abpmdl", JObject.Parse(folder.Read("Acme.Shop.abpsln"))["modules"]!["Acme.Catalog"]!["path"]!.ToString());
    }
}
