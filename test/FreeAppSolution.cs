/*
 * Builds test fixtures on disk through a TestFolder. The constants hold C#, TypeScript and JSON
 * snippets that refer to Tenant Management and LeptonX Lite in several forms. WriteLayered and
 * WriteSingleLayer place these snippets under "app/", together with .abppkg role files, .csproj
 * files and an .abpmdl module file. The private Package helper writes one project's .abppkg and
 * .csproj from its directory, and Module writes the layered module file, whose package paths match
 * the directories Package used. Both writers return what folder.Write gives for the .abpmdl.
 */
namespace StandardTemplates.Tests;

/// <summary>Writes a small free-edition solution under "app/": a layered "Acme.BookStore" or a single-project "Acme.Notes".</summary>
public static class FreeAppSolution
{
    /// <summary>
    /// Shared by both layouts: it is written as BookStoreDbContext.cs and as NotesDbContext.cs, so
    /// the class keeps the name BookStoreDbContext in the single-layer fixture too. Tenant
    /// Management appears here as a using, a DbSet and a ConfigureTenantManagement call next to the
    /// Identity and OpenIddict ones.
    /// </summary>
    public const string DbContext = """
        using Volo.Abp.TenantManagement;
        using Volo.Abp.TenantManagement.EntityFrameworkCore;

        public class BookStoreDbContext : AbpDbContext<BookStoreDbContext>, IIdentityDbContext, ITenantManagementDbContext
        {
            // Tenant Management
            public DbSet<Tenant> Tenants { get; set; }

            protected override void OnModelCreating(ModelBuilder builder)
            {
                base.OnModelCreating(builder);

                builder.ConfigureIdentity();
                builder.ConfigureOpenIddict();
                builder.ConfigureTenantManagement();
            }
        }
        """;

    /// <summary>
    /// Also shared by both layouts; Tenant Management appears in the using and in both branches of
    /// the multi-tenancy check, once as SetSubItemOrder and once as TryRemoveMenuItem.
    /// </summary>
    public const string MenuContributor = """
        using Volo.Abp.TenantManagement.Web.Navigation;
        using Volo.Abp.UI.Navigation;

        public class BookStoreMenuContributor
        {
            private Task ConfigureMainMenuAsync(MenuConfigurationContext context)
            {
                var administration = context.Menu.GetAdministration();
                if (MultiTenancyConsts.IsEnabled)
                {
                    administration.SetSubItemOrder(TenantManagementMenuNames.GroupName, 1);
                }
                else
                {
                    administration.TryRemoveMenuItem(TenantManagementMenuNames.GroupName);
                }
                return Task.CompletedTask;
            }
        }
        """;

    /// <summary>
    /// The three Angular fixtures are written only by WriteLayered, under app/angular. Each lists
    /// Tenant Management beside Account and Identity: as a config provider, as a lazy route and as
    /// an npm dependency.
    /// </summary>
    public const string AppConfig = """
        import { provideAccountConfig } from '@abp/ng.account/config';
        import { provideIdentityConfig } from '@abp/ng.identity/config';
        import { provideTenantManagementConfig } from '@abp/ng.tenant-management/config';
        export const appConfig = {
          providers: [
            provideAccountConfig(),
            provideIdentityConfig(),
            provideTenantManagementConfig(),
          ],
        };
        """;

    public const string AppRouting = """
        const routes: Routes = [
          { path: 'account', loadChildren: () => import('@abp/ng.account').then(m => m.AccountModule.forLazy()) },
          { path: 'identity', loadChildren: () => import('@abp/ng.identity').then(m => m.IdentityModule.forLazy()) },
          { path: 'tenant-management', loadChildren: () => import('@abp/ng.tenant-management').then(m => m.TenantManagementModule.forLazy()) },
        ];
        """;

    public const string AngularPackageJson = """
        {
          "dependencies": {
            "@abp/ng.account": "~9.3.6",
            "@abp/ng.identity": "~9.3.6",
            "@abp/ng.tenant-management": "~9.3.6",
            "@abp/ng.theme.lepton-x": "~4.3.6"
          }
        }
        """;

    /// <summary>Returns the module file.</summary>
    public static string WriteLayered(TestFolder folder)
    {
        // The Domain project gets one package reference, while EntityFrameworkCore and DbMigrator
        // get an empty string, which leaves an empty ItemGroup in their .csproj files.
        Package(folder, "src/Acme.BookStore.Domain", "lib.domain", "<PackageReference Include=\"Volo.Abp.Ddd.Domain\" Version=\"9.3.6\" />");
        folder.Write("app/src/Acme.BookStore.Domain/Data/BookStoreDbMigrationService.cs", "using Volo.Abp.TenantManagement;\nusing Volo.Abp.Uow;");
        Package(folder, "src/Acme.BookStore.EntityFrameworkCore", "lib.ef", "");
        folder.Write("app/src/Acme.BookStore.EntityFrameworkCore/EntityFrameworkCore/BookStoreDbContext.cs", DbContext);
        // The Web project refers to LeptonX Lite in four places: the package reference, the
        // DependsOn attribute, the Razor using and the logo file under
        // wwwroot/images/logo/leptonxlite.
        Package(folder, "src/Acme.BookStore.Web", "host.mvc", "<PackageReference Include=\"Volo.Abp.AspNetCore.Mvc.UI.Theme.LeptonXLite\" Version=\"4.3.6\" />");
        folder.Write("app/src/Acme.BookStore.Web/BookStoreWebModule.cs", "[DependsOn(typeof(AbpAspNetCoreMvcUiLeptonXLiteThemeModule))]");
        folder.Write("app/src/Acme.BookStore.Web/Menus/BookStoreMenuContributor.cs", MenuContributor);
        folder.Write("app/src/Acme.BookStore.Web/Components/Routes.razor", "@using Volo.Abp.AspNetCore.Components.Web.LeptonXLiteTheme.Themes.LeptonXLite\n<RouteView DefaultLayout=\"typeof(MainLayout)\" />");
        folder.Write("app/src/Acme.BookStore.Web/wwwroot/images/logo/leptonxlite/logo.svg", "<svg />");
        folder.Write("app/src/Acme.BookStore.Web/appsettings.json", "{}");
        // Unlike the other appsettings files, which are just {}, the secrets file has content: a
        // fixed licence code value.
        folder.Write("app/src/Acme.BookStore.Web/appsettings.secrets.json", """{ "AbpLicenseCode": "KEPT" }""");
        Package(folder, "src/Acme.BookStore.DbMigrator", "host.console", "");
        folder.Write("app/src/Acme.BookStore.DbMigrator/appsettings.json", "{}");

        folder.Write("app/angular/package.json", AngularPackageJson);
        folder.Write("app/angular/src/app/app.config.ts", AppConfig);
        folder.Write("app/angular/src/app/app-routing.module.ts", AppRouting);
        folder.Write("app/angular/angular.json", """{ "projects": { "BookStore": {} } }""");
        // Each suffix becomes Acme.BookStore.{suffix}, with its .abppkg under src/, the same place
        // the Package calls above wrote it. A package left out of this list would be on disk but
        // not in the module file.
        return Module(folder, "Acme.BookStore", "Domain", "EntityFrameworkCore", "Web", "DbMigrator");
    }

    /// <summary>
    /// Writes one host.mvc package at app/Acme.Notes with its data, menu and npm files, and writes
    /// the .abpmdl directly rather than through Module. No Angular folder is written.
    /// </summary>
    public static string WriteSingleLayer(TestFolder folder)
    {
        // The .csproj references LeptonX Lite 4.2.0, while package.json asks for ~4.3.6, so the
        // .NET and npm theme versions differ in this fixture.
        Package(folder, "Acme.Notes", "host.mvc",
            "<PackageReference Include=\"Volo.Abp.AspNetCore.Mvc.UI.Theme.LeptonXLite\" Version=\"4.2.0\" />\n    <PackageReference Include=\"Volo.Abp.EntityFrameworkCore.SqlServer\" Version=\"9.2.0\" />");
        folder.Write("app/Acme.Notes/Data/NotesDbContext.cs", DbContext);
        folder.Write("app/Acme.Notes/Data/NotesDbMigrationService.cs", "using Volo.Abp.TenantManagement;");
        folder.Write("app/Acme.Notes/Menus/NotesMenuContributor.cs", MenuContributor);
        folder.Write("app/Acme.Notes/appsettings.json", "{}");
        folder.Write("app/Acme.Notes/package.json", """{ "dependencies": { "@abp/aspnetcore.mvc.ui.theme.leptonxlite": "~4.3.6" } }""");
        // The package path is relative to app/ and points at the .abppkg that Package wrote above.
        // Unlike the layered module, the imports leave out Volo.Abp.BlobStoring.Database.
        return folder.Write("app/Acme.Notes.abpmdl", """
            { "packages": { "Acme.Notes": { "path": "Acme.Notes/Acme.Notes.abppkg" } }, "imports": { "Volo.Abp.Account": {}, "Volo.Abp.Identity": {}, "Volo.Abp.TenantManagement": {} } }
            """);
    }

    /// <summary>
    /// Takes the name from the directory's last segment, e.g. "src/Acme.BookStore.Domain" gives
    /// "Acme.BookStore.Domain". It then writes app/{directory}/{name}.abppkg with the role, and a
    /// .csproj whose single ItemGroup holds packageReference as is.
    /// </summary>
    private static void Package(TestFolder folder, string directory, string role, string packageReference)
    {
        var name = Path.GetFileName(directory);
        folder.Write($"app/{directory}/{name}.abppkg", $"{{ \"role\": \"{role}\" }}");
        folder.Write($"app/{directory}/{name}.csproj", $"<Project Sdk=\"Microsoft.NET.Sdk\">\n  <ItemGroup>\n    {packageReference}\n  </ItemGroup>\n</Project>");
    }

    /// <summary>
    /// Builds one entry per suffix, e.g. "Domain" gives "Acme.BookStore.Domain": { "path":
    /// "src/Acme.BookStore.Domain/Acme.BookStore.Domain.abppkg" }. It joins the entries with commas
    /// and adds the same four imports every time; doubled braces are literal JSON braces.
    /// </summary>
    private static string Module(TestFolder folder, string name, params string[] packages)
    {
        var entries = packages.Select(p => $"\"{name}.{p}\": {{ \"path\": \"src/{name}.{p}/{name}.{p}.abppkg\" }}");
        return folder.Write($"app/{name}.abpmdl",
            $"{{ \"packages\": {{ {string.Join(", ", entries)} }}, \"imports\": {{ \"Volo.Abp.Account\": {{}}, \"Volo.Abp.Identity\": {{}}, \"Volo.Abp.TenantManagement\": {{}}, \"Volo.Abp.BlobStoring.Database\": {{}} }} }}");
    }
}
