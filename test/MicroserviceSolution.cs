/*
 * Writes the Acme.Shop microservice fixture through a TestFolder under "shop/", and the child
 * templates under "templates/", the default TemplatesRootFolder. Write lays out each module with
 * Module, adds launch ports, config, Docker and Helm files that mention AdministrationService or
 * the three images, and ends with the .abpsln. It returns what folder.Write gives for that file.
 */
namespace StandardTemplates.Tests;

/// <summary>
/// Writes a small microservice solution "Acme.Shop" under "shop/": identity service, auth server,
/// web gateway, MVC web app, Aspire AppHost, Docker and Helm files, and the templates that add a
/// service, a gateway or a web app to it.
/// </summary>
public static class MicroserviceSolution
{
    /// <summary>
    /// Names AdministrationService in three places: a scope creation, a Swagger client and the
    /// scope union. It is written as the identity service's OpenIddictDataSeeder.cs.
    /// </summary>
    public const string Seeder = """
        await CreateScopesAsync("AdministrationService");
        await CreateSwaggerClientAsync("SwaggerTestUI", new[] { "AdministrationService" }, new[] { $"{administrationServiceRootUrl}/swagger/oauth2-redirect.html" });
        var scopes = commonScopes.Union(new[] { "AdministrationService" });
        """;

    public static string Write(TestFolder folder)
    {
        Module(folder, "shop/services/identity", ("Acme.Shop.IdentityService", "host.http-api"));
        folder.Write("shop/services/identity/Acme.Shop.IdentityService/appsettings.json", """{ "OpenIddict": { "Resources": { "AdministrationService": { "RootUrl": "http://localhost:44301" } } } }""");
        folder.Write("shop/services/identity/Acme.Shop.IdentityService/Data/OpenIddictDataSeeder.cs", Seeder);

        Module(folder, "shop/apps/auth-server", ("Acme.Shop.AuthServer", "host.mvc"));
        folder.Write("shop/apps/auth-server/Acme.Shop.AuthServer/appsettings.json", """{ "App": { "CorsOrigins": "http://localhost:44300", "RedirectAllowedUrls": "" } }""");
        // Only the auth server (44300) and the web gateway (44325) get a launchSettings.json; no
        // other module has a launch port.
        LaunchSettings(folder, "shop/apps/auth-server/Acme.Shop.AuthServer", 44300);

        Module(folder, "shop/gateways/web", ("Acme.Shop.WebGateway", "host.http-api"));
        folder.Write("shop/gateways/web/Acme.Shop.WebGateway/appsettings.json", """{ "ReverseProxy": { "Routes": {}, "Clusters": {} } }""");
        folder.Write("shop/gateways/web/Acme.Shop.WebGateway/WebGatewayModule.cs", "options.OAuthScopes(\n    \"AdministrationService\"\n);");
        LaunchSettings(folder, "shop/gateways/web/Acme.Shop.WebGateway", 44325);

        // The web app gets a module file that adds the AdministrationService scope, but no
        // appsettings.json or launch settings.
        Module(folder, "shop/apps/web", ("Acme.Shop.Web", "host.mvc"));
        folder.Write("shop/apps/web/Acme.Shop.Web/WebModule.cs", """
            public override void ConfigureServices(ServiceConfigurationContext context)
            {
                options.Scope.Add("AdministrationService");
            }
            """);

        // Two packages in one module: the .abpmdl is named after the first one, Acme.Shop.AppHost,
        // which is the path the .abpsln lists.
        Module(folder, "shop/aspire", ("Acme.Shop.AppHost", "host.console"), ("Acme.Shop.ServiceDefaults", "lib"));
        folder.Write("shop/aspire/Acme.Shop.AppHost/appsettings.json", "{}");

        folder.Write("shop/etc/docker/prometheus.yml", "scrape_configs:\n  - job_name: 'identity'");
        // One build-image line for each of identity, authserver and webgateway; the project paths
        // go two levels up from etc/helm to shop/.
        folder.Write("shop/etc/helm/build-all-images.ps1", """
            ./build-image.ps1 -ProjectPath "../../services/identity/Acme.Shop.IdentityService/Acme.Shop.IdentityService.csproj" -ImageName shop/identity
            ./build-image.ps1 -ProjectPath "../../apps/auth-server/Acme.Shop.AuthServer/Acme.Shop.AuthServer.csproj" -ImageName shop/authserver
            ./build-image.ps1 -ProjectPath "../../gateways/web/Acme.Shop.WebGateway/Acme.Shop.WebGateway.csproj" -ImageName shop/webgateway
            """);
        // Holds a connection string only for administration, which has no module in this fixture.
        folder.Write("shop/etc/helm/values.shop-local.yaml", "global:\n  connectionStrings:\n    administration: \"Server=db;Database=Shop_Administration;User Id=sa\"");
        folder.Write("shop/etc/helm/shop/charts/identity/templates/identity.yaml",
            "        - name: \"OpenIddict__Resources__AdministrationService__RootUrl\"\n          value: \"http://{{ .Release.Name }}-administration\"");
        folder.Write("shop/etc/helm/shop/charts/authserver/templates/authserver.yaml",
            "        - name: \"App__CorsOrigins\"\n          value: \"http://{{ .Release.Name }}-webgateway\"");
        folder.Write("shop/etc/helm/shop/charts/webgateway/templates/webgateway.yaml",
            "        - name: \"ReverseProxy__Clusters__Administration__Destinations__Administration__Address\"");

        WriteChildTemplates(folder);
        // Module paths are relative to shop/ and match the directories given to Module above. The
        // helm section lists only the identity chart, under the shop chart.
        return folder.Write("shop/Acme.Shop.abpsln", """
            {
              "name": "Acme.Shop",
              "template": "microservice",
              "modules": {
                "Acme.Shop.IdentityService": { "path": "services/identity/Acme.Shop.IdentityService.abpmdl" },
                "Acme.Shop.AuthServer": { "path": "apps/auth-server/Acme.Shop.AuthServer.abpmdl" },
                "Acme.Shop.WebGateway": { "path": "gateways/web/Acme.Shop.WebGateway.abpmdl" },
                "Acme.Shop.Web": { "path": "apps/web/Acme.Shop.Web.abpmdl" },
                "Acme.Shop.AppHost": { "path": "aspire/Acme.Shop.AppHost.abpmdl" }
              },
              "helm": { "charts": { "shop": { "charts": { "identity": { "name": "identity" } } } } }
            }
            """);
    }

    /// <summary>The templates of a service, a gateway and a web app; "MicroserviceName" stands for the new part's name.</summary>
    public static void WriteChildTemplates(TestFolder folder)
    {
        // The service template has a host package and a Contracts package, each with an .abppkg
        // role and a .csproj, but only the host package is listed in the template's .abpmdl.
        const string service = "templates/microservice:service-nolayers/MyCompanyName.MyProjectName.MicroserviceName";
        folder.Write(service + ".abpmdl", """{ "packages": { "MyCompanyName.MyProjectName.MicroserviceName": { "path": "MyCompanyName.MyProjectName.MicroserviceName/MyCompanyName.MyProjectName.MicroserviceName.abppkg" } } }""");
        folder.Write(service + "/MyCompanyName.MyProjectName.MicroserviceName.abppkg", """{ "role": "host.http-api" }""");
        folder.Write(service + "/MyCompanyName.MyProjectName.MicroserviceName.csproj", "<Project />");
        // The auth server and CORS fields start empty in the template's appsettings.json.
        folder.Write(service + "/appsettings.json", """{ "AuthServer": { "Authority": "", "MetaAddress": "" }, "App": { "CorsOrigins": "" } }""");
        folder.Write(service + ".Contracts/MyCompanyName.MyProjectName.MicroserviceName.Contracts.abppkg", """{ "role": "lib.application-contracts" }""");
        folder.Write(service + ".Contracts/MyCompanyName.MyProjectName.MicroserviceName.Contracts.csproj", "<Project />");
        folder.Write(service + ".Contracts/MicroserviceNameContractsModule.cs", "public class MicroserviceNameContractsModule {}");
        // Conditionals on the completed_integration_steps entries gateway_routes and
        // aspire_app_host_configurations; only the second has an else branch.
        folder.Write("templates/microservice:service-nolayers/README.md",
            "{{ if completed_integration_steps[gateway_routes] }}Gateway routes added{{ end }}; AppHost {{ if completed_integration_steps[aspire_app_host_configurations] }}configured{{ else }}to do{{ end }}");

        // The gateway and web templates get only an .abpmdl with no packages and a bare .csproj.
        foreach (var template in new[] { "microservice:gateway", "microservice:web" })
        {
            folder.Write($"templates/{template}/MyCompanyName.MyProjectName.MicroserviceName.abpmdl", """{ "packages": {} }""");
            folder.Write($"templates/{template}/MyCompanyName.MyProjectName.MicroserviceName/MyCompanyName.MyProjectName.MicroserviceName.csproj", "<Project />");
        }
    }

    /// <summary>
    /// Needs at least one package, since packages[0] names the .abpmdl. Each path in it is
    /// {name}/{name}.abppkg relative to the module folder; e.g. ("Acme.Shop.AuthServer",
    /// "host.mvc") gives shop/apps/auth-server/Acme.Shop.AuthServer/Acme.Shop.AuthServer.abppkg
    /// with role host.mvc.
    /// </summary>
    private static void Module(TestFolder folder, string directory, params (string Name, string Role)[] packages)
    {
        var entries = packages.Select(p => $"\"{p.Name}\": {{ \"path\": \"{p.Name}/{p.Name}.abppkg\" }}");
        folder.Write($"{directory}/{packages[0].Name}.abpmdl", $"{{ \"packages\": {{ {string.Join(", ", entries)} }} }}");
        foreach (var (name, role) in packages)
        {
            folder.Write($"{directory}/{name}/{name}.abppkg", $"{{ \"role\": \"{role}\" }}");
            folder.Write($"{directory}/{name}/{name}.csproj", "<Project>\n</Project>");
        }
    }

    private static void LaunchSettings(TestFolder folder, string projectDirectory, int port)
        => folder.Write(projectDirectory + "/Properties/launchSettings.json", $$"""{ "profiles": { "App": { "applicationUrl": "http://localhost:{{port}}" } } }""");
}
