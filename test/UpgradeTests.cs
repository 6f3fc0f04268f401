/*
 * Exercises the solution upgrade availability checkers and upgraders, which are looked up by
 * template name in SolutionUpgradingOptions and resolved from a fresh service provider for every
 * call. Each test writes a free solution into a temporary folder, then runs a check or an upgrade
 * on it. It then asserts on the rewritten files and on the shell commands captured by the
 * recording command helper. The static developer API key in StudioModelHandler is shared state:
 * the constructor sets it before each test and Dispose clears it.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Volo.Abp.Cli.Licensing;
using Volo.Abp.Cli.Utils;
using Volo.Abp.Studio.Licensing;
using Volo.Abp.Studio.Modifying.Upgrading;
using Volo.Abp.Studio.Modifying.Upgrading.Availability;

namespace StandardTemplates.Tests;

public sealed class UpgradeTests : IDisposable
{
    /// <summary>
    /// A config that already has a packageSourceMapping section. The upgrader is expected to append
    /// a mapping for the new source to it, or to leave it byte-for-byte unchanged when no source is
    /// added.
    /// </summary>
    private const string NuGetConfigWithMapping = """
        <?xml version="1.0" encoding="utf-8"?>
        <configuration>
          <packageSources>
            <add key="nuget.org" value="https://api.nuget.org/v3/index.json" />
          </packageSources>
          <packageSourceMapping>
            <packageSource key="nuget.org">
              <package pattern="*" />
            </packageSource>
          </packageSourceMapping>
        </configuration>
        """;

    private readonly TestFolder _folder = new();
    /// <summary>
    /// One recorder per test instance, reused by every UpgradeAsync call, so commands pile up
    /// across calls until cleared.
    /// </summary>
    private readonly RecordingCmdHelper _cmdHelper = new();

    /// <summary>
    /// The upgraders take the license code and the NuGet source key from this static value, which
    /// is why the assertions below expect LICENSE-1 and key-1.
    /// </summary>
    public UpgradeTests() => StudioModelHandler.DeveloperApiKey = new DeveloperApiKeyResult { ApiKey = "key-1", LicenseCode = "LICENSE-1" };

    public void Dispose()
    {
        // Replaced with an empty result so that a key set by one test does not carry over into the
        // next.
        StudioModelHandler.DeveloperApiKey = new DeveloperApiKeyResult();
        _folder.Dispose();
    }

    /// <summary>
    /// Builds a provider without the recorder, maps the template name to a checker type through the
    /// options, resolves that type and casts it to the checker interface, always against the app
    /// folder.
    /// </summary>
    private async Task<bool> CheckAsync(string templateName)
    {
        using var services = _folder.Start();
        var checker = services.GetRequiredService(services.GetRequiredService<IOptions<SolutionUpgradingOptions>>().Value.AvailabilityCheckers[templateName]);
        return await ((ISolutionUpgradeAvailabilityChecker)checker).CheckAsync(new SolutionUpgradeAvailabilityContext { RootFolder = _folder.PathOf("app") });
    }

    /// <summary>
    /// Registers the recorder as the ICmdHelper so that every command the upgrader issues is
    /// captured. It overwrites RootFolder and ModulePath on the context the caller passes in.
    /// </summary>
    private async Task UpgradeAsync(string templateName, string modulePath, SolutionUpgradeContext context)
    {
        using var services = _folder.Start(s => s.AddSingleton<ICmdHelper>(_cmdHelper));
        var upgrader = services.GetRequiredService(services.GetRequiredService<IOptions<SolutionUpgradingOptions>>().Value.Upgraders[templateName]);
        context.RootFolder = _folder.PathOf("app");
        context.ModulePath = modulePath;
        await ((ISolutionUpgrader)upgrader).UpgradeAsync(context);
    }

    /// <summary>
    /// Keeps recorded commands whose folder exactly equals the resolved path, in issue order, so
    /// assertions can check both the sequence and the place where each command ran.
    /// </summary>
    private List<string> CommandsIn(string folder) => _cmdHelper.Commands.Where(c => c.Folder == _folder.PathOf(folder)).Select(c => c.Command).ToList();

    [Fact]
    public async Task Upgrade_is_available_until_the_solution_shows_the_paid_edition()
    {
        foreach (var templateName in new[] { "app", "app-nolayers" })
        {
            // The single-layer solution is rewritten on each pass, so the second template starts
            // from the same free files.
            FreeAppSolution.WriteSingleLayer(_folder);
            Assert.True(await CheckAsync(templateName));

            var signs = new[]
            {
                ("app/NuGet.Config", "<add key=\"paid\" value=\"https://nuget.abp.io/key/v3/index.json\" />"),
                ("app/Acme.Notes/Acme.Notes.csproj", "<PackageReference Include=\"Volo.Abp.Commercial.SuiteTemplates\" />"),
                ("app/Acme.Notes/appsettings.secrets.json", "{ \"AbpLicenseCode\": \"x\" }")
            };
            // Each sign is applied alone and then undone, so any one of them must be enough to
            // make the checker report the upgrade as unavailable.
            foreach (var (path, content) in signs)
            {
                var original = _folder.Exists(path) ? _folder.Read(path) : null;
                _folder.Write(path, content);
                Assert.False(await CheckAsync(templateName));
                // A file that did not exist before is deleted rather than emptied, so the next
                // sign is tested against a clean solution.
                if (original == null) File.Delete(_folder.PathOf(path)); else _folder.Write(path, original);
            }
        }
    }

    [Fact]
    public async Task App_upgrade_swaps_modules_rewrites_the_code_and_runs_the_tools()
    {
        var module = FreeAppSolution.WriteLayered(_folder);

        await UpgradeAsync("app", module, new SolutionUpgradeContext { InstallGdpr = true });

        var dbContext = _folder.Read("app/src/Acme.BookStore.EntityFrameworkCore/EntityFrameworkCore/BookStoreDbContext.cs");
        Assert.Contains("using Volo.Saas.Tenants;", dbContext);
        Assert.Contains("IIdentityProDbContext, ISaasDbContext", dbContext);
        Assert.Contains("public DbSet<Edition> Editions  { get; set; }", dbContext);
        // Exactly one match shows that the upgrader edits the existing override instead of adding
        // a second one.
        Assert.Single(Regex.Matches(dbContext, "void OnModelCreating"));
        // Line endings are normalized so the exact order of the configure calls, right after the
        // base call, can be compared on any platform.
        Assert.Contains("base.OnModelCreating(builder);\n\n        builder.ConfigureIdentityPro();\n        builder.ConfigureSaas();\n        builder.ConfigureGdpr();\n        builder.ConfigureOpenIddict();\n    }",
            dbContext.ReplaceLineEndings("\n"));
        Assert.DoesNotContain("TenantManagement", dbContext);
        Assert.Contains("using Volo.Saas.Tenants;", _folder.Read("app/src/Acme.BookStore.Domain/Data/BookStoreDbMigrationService.cs"));

        var menu = _folder.Read("app/src/Acme.BookStore.Web/Menus/BookStoreMenuContributor.cs");
        Assert.DoesNotContain("TenantManagement", menu);
        Assert.DoesNotContain("MultiTenancyConsts", menu);
        Assert.Contains("AbpAspNetCoreMvcUiLeptonXThemeModule", _folder.Read("app/src/Acme.BookStore.Web/BookStoreWebModule.cs"));
        Assert.Contains("Volo.Abp.AspNetCore.Mvc.UI.Theme.LeptonX\"", _folder.Read("app/src/Acme.BookStore.Web/Acme.BookStore.Web.csproj"));
        Assert.True(_folder.Exists("app/src/Acme.BookStore.Web/wwwroot/images/logo/leptonx/logo.svg"));
        var routes = _folder.Read("app/src/Acme.BookStore.Web/Components/Routes.razor");
        Assert.StartsWith("@using Volo.Abp.AspNetCore.Components.Web.LeptonXTheme.Components.ApplicationLayout", routes);
        Assert.Contains("DefaultLayout=\"@LayoutOptions.Value.Layout\"", routes);

        var imports = ((JObject)JObject.Parse(_folder.Read("app/Acme.BookStore.abpmdl"))["imports"]!).Properties().Select(p => p.Name);
        // Assert.Equal compares sequences, so the import order in the module file is part of the
        // contract.
        Assert.Equal(["Volo.Abp.BlobStoring.Database", "Volo.Abp.Account.Pro", "Volo.Abp.Identity.Pro", "Volo.Saas", "Volo.Abp.Gdpr"], imports);
        Assert.Contains("Volo.Abp.PermissionManagement.Domain.Identity", _folder.Read("app/src/Acme.BookStore.Domain/Acme.BookStore.Domain.csproj"));
        // An existing license code in the Web project is left in place, while the DbMigrator
        // secrets get the code from the developer API key.
        Assert.Contains("\"AbpLicenseCode\": \"KEPT\"", _folder.Read("app/src/Acme.BookStore.Web/appsettings.secrets.json"));
        Assert.Contains("\"AbpLicenseCode\": \"LICENSE-1\"", _folder.Read("app/src/Acme.BookStore.DbMigrator/appsettings.secrets.json"));

        Assert.Contains("\"@volo/abp.ng.saas\": \"~9.3.6\"", _folder.Read("app/angular/package.json"));
        Assert.Contains("provideSaasConfig(),", _folder.Read("app/angular/src/app/app.config.ts"));
        Assert.Contains("path: 'saas'", _folder.Read("app/angular/src/app/app-routing.module.ts"));

        Assert.Equal(["dotnet restore", "dotnet build"], CommandsIn("app"));
        Assert.Equal(["dotnet ef migrations add Upgraded_To_Pro_Modules"], CommandsIn("app/src/Acme.BookStore.EntityFrameworkCore"));
        Assert.Equal(["dotnet run"], CommandsIn("app/src/Acme.BookStore.DbMigrator"));
        // The angular commands are expected in this order: an install, the theme change for the
        // BookStore project, then two more installs.
        Assert.Equal(["npm install", "npx yarn ng g @abp/ng.schematics:change-theme --name 4 --target-project BookStore", "npm install", "npm install"], CommandsIn("app/angular"));
    }

    [Fact]
    public async Task App_nolayers_upgrade_after_a_failed_build_still_installs_libs()
    {
        var module = FreeAppSolution.WriteSingleLayer(_folder);
        _folder.Write("app/NuGet.Config", NuGetConfigWithMapping);
        // Only the build fails, with exit code 1. The assertions below show that later steps, such
        // as the npm install in the project folder, still run.
        _cmdHelper.ExitCode = command => command == "dotnet build" ? 1 : 0;

        await UpgradeAsync("app-nolayers", module, new SolutionUpgradeContext());

        // The source is added before restore and build, and its URL embeds the API key, key-1
        // here.
        Assert.Equal(["dotnet nuget add source https://nuget.abp.io/key-1/v3/index.json --name nuget.abp.io --configfile ./NuGet.Config", "dotnet restore", "dotnet build"], CommandsIn("app"));
        Assert.Equal(["npm install"], CommandsIn("app/Acme.Notes"));
        // The appended mapping is expected as the last child of packageSourceMapping, sending
        // Volo.* packages to the new source.
        var mapping = System.Xml.Linq.XDocument.Parse(_folder.Read("app/NuGet.Config")).Root!.Element("packageSourceMapping")!.Elements().Last();
        Assert.Equal(("nuget.abp.io", "Volo.*"), (mapping.Attribute("key")!.Value, mapping.Element("package")!.Attribute("pattern")!.Value));

        Assert.Contains("builder.ConfigureSaas();", _folder.Read("app/Acme.Notes/Data/NotesDbContext.cs"));
        Assert.Contains("using Volo.Saas.Tenants;", _folder.Read("app/Acme.Notes/Data/NotesDbMigrationService.cs"));
        Assert.DoesNotContain("TenantManagement", _folder.Read("app/Acme.Notes/Menus/NotesMenuContributor.cs"));
        Assert.Contains("@volo/abp.aspnetcore.mvc.ui.theme.leptonx\"", _folder.Read("app/Acme.Notes/package.json"));
        Assert.Contains("<PackageReference Include=\"Volo.Abp.PermissionManagement.Domain.Identity\" Version=\"9.2.0\" />", _folder.Read("app/Acme.Notes/Acme.Notes.csproj"));
        Assert.Equal("9.2.0", JObject.Parse(_folder.Read("app/Acme.Notes.abpmdl"))["imports"]!["Volo.Abp.Account.Pro"]!["version"]!.ToString());
        Assert.Contains("LICENSE-1", _folder.Read("app/Acme.Notes/appsettings.secrets.json"));
    }

    [Fact]
    public async Task NuGet_source_is_mapped_only_where_the_config_maps_sources_and_the_key_is_safe()
    {
        var module = FreeAppSolution.WriteSingleLayer(_folder);
        // Without a mapping section the file is not touched, yet the source is still added through
        // the dotnet command.
        const string withoutMapping = "<configuration>\n  <packageSources />\n</configuration>";
        _folder.Write("app/NuGet.Config", withoutMapping);
        await UpgradeAsync("app-nolayers", module, new SolutionUpgradeContext());
        Assert.Equal(withoutMapping, _folder.Read("app/NuGet.Config"));
        Assert.Contains(_cmdHelper.Commands, c => c.Command.StartsWith("dotnet nuget add source"));

        // The shared recorder is cleared so the second upgrade's commands are judged alone.
        _cmdHelper.Commands.Clear();
        _folder.Write("app/NuGet.Config", NuGetConfigWithMapping);
        // A key containing spaces and shell characters leads to neither a config edit nor any
        // dotnet nuget command. Dispose restores the static key afterwards.
        StudioModelHandler.DeveloperApiKey = new DeveloperApiKeyResult { ApiKey = "key & rm -rf /", LicenseCode = "LICENSE-1" };
        await UpgradeAsync("app-nolayers", module, new SolutionUpgradeContext());
        Assert.Equal(NuGetConfigWithMapping, _folder.Read("app/NuGet.Config"));
        Assert.DoesNotContain(_cmdHelper.Commands, c => c.Command.StartsWith("dotnet nuget"));
    }

    [Fact]
    public async Task Every_optional_module_is_added_to_the_db_context_and_the_angular_app()
    {
        var module = FreeAppSolution.WriteLayered(_folder);
        // A project name containing a space and a semicolon. The last assertion shows that no
        // theme change command is recorded for it, unlike the plain BookStore project in the
        // layered test.
        _folder.Write("app/angular/angular.json", """{ "projects": { "Book Store; rm": {} } }""");

        await UpgradeAsync("app", module, new SolutionUpgradeContext
        {
            InstallGdpr = true, InstallTextTemplateManagement = true, InstallLanguageManagement = true, InstallOpenIddictPro = true, InstallAuditLoggingUi = true
        });

        var dbContext = _folder.Read("app/src/Acme.BookStore.EntityFrameworkCore/EntityFrameworkCore/BookStoreDbContext.cs");
        foreach (var call in new[] { "ConfigureOpenIddictPro", "ConfigureSaas", "ConfigureGdpr", "ConfigureTextTemplateManagement", "ConfigureLanguageManagement" })
        {
            Assert.Contains($"builder.{call}();", dbContext);
        }

        foreach (var import in new[] { "Volo.Abp.Gdpr", "Volo.Abp.TextTemplateManagement.EntityFrameworkCore", "Volo.Abp.LanguageManagement.EntityFrameworkCore" })
        {
            Assert.Contains($"using {import};", dbContext);
        }

        var packageJson = JObject.Parse(_folder.Read("app/angular/package.json"))["dependencies"]!;
        // The dependency names, free ones removed, must appear in exactly this order.
        Assert.Equal(["@volo/abp.ng.account", "@volo/abp.ng.identity", "@volo/abp.ng.saas", "@volo/abp.ng.gdpr", "@volo/abp.ng.language-management",
            "@volo/abp.ng.text-template-management", "@volo/abp.ng.openiddictpro", "@volo/abp.ng.audit-logging", "@volosoft/abp.ng.theme.lepton-x"],
            ((JObject)packageJson).Properties().Select(p => p.Name));

        var appConfig = _folder.Read("app/angular/src/app/app.config.ts");
        Assert.DoesNotContain("provideTenantManagementConfig", appConfig);
        // The single account config call is replaced by the separate AccountAdmin and
        // AccountPublic providers checked below.
        Assert.DoesNotContain("provideAccountConfig", appConfig);
        foreach (var config in new[] { "AccountAdmin", "AccountPublic", "CommercialUi", "Saas", "Gdpr", "AuditLogging", "LanguageManagement", "Openiddictpro", "TextTemplateManagement" })
        {
            Assert.Contains($"    provide{config}Config(),", appConfig);
            // The doubled braces in the interpolated string produce literal braces in the expected
            // import line.
            Assert.Contains($"import {{ provide{config}Config }} from '@volo/", appConfig);
        }

        var routing = _folder.Read("app/angular/src/app/app-routing.module.ts");
        Assert.Contains("import('@volo/abp.ng.account/public').then(m => m.AccountPublicModule.forLazy())", routing);
        Assert.DoesNotContain("tenant-management", routing);
        // The route path and the package name differ for OpenIddict and audit logging, so each
        // pair is checked as given.
        foreach (var (path, package) in new[] { ("saas", "saas"), ("gdpr", "gdpr"), ("language-management", "language-management"), ("text-template-management", "text-template-management"), ("openiddict", "openiddictpro"), ("audit-logs", "audit-logging") })
        {
            Assert.Contains($"path: '{path}', loadChildren: () => import('@volo/abp.ng.{package}')", routing);
        }

        Assert.DoesNotContain(_cmdHelper.Commands, c => c.Command.Contains("change-theme"));
    }
}
