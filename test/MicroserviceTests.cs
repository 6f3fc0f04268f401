/*
 * Builds the microservice solution template and its add-on templates (a service without layers, a
 * gateway and a web app) inside a temporary folder, then reads the written files as JSON or text
 * and checks each place the new piece is wired into. The constructor switches the static licence
 * to Premium and Dispose sets it back to Free, so every test runs its build with a paid licence
 * except the last, which lowers it first. Each build resolves the shared RecordingCmdHelper as
 * ICmdHelper, so commands such as EF migrations are recorded and can be asserted, not run.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Cli.Utils;
using Volo.Abp.Localization;
using Volo.Abp.Studio;
using Volo.Abp.Studio.Extensions.StandardTemplates.Microservice;
using Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Gateway;
using Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Service;
using Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Web;
using Volo.Abp.Studio.Licensing;

namespace StandardTemplates.Tests;

/// <summary>These jobs are for the Premium and Platform licences: each test starts behind the licence check.</summary>
public sealed class MicroserviceTests : IDisposable
{
    /// <summary>
    /// A fresh temporary root for each test, since xUnit creates a new instance of the class per
    /// test; Dispose deletes it.
    /// </summary>
    private readonly TestFolder _folder = new();
    /// <summary>
    /// Shared by every build in one test, so Commands holds the (command, working folder) pairs
    /// issued during that test's build.
    /// </summary>
    private readonly RecordingCmdHelper _cmdHelper = new();

    /// <summary>
    /// The licence is static host state, which is why the assembly turns off parallel test runs in
    /// TestFolder.cs.
    /// </summary>
    public MicroserviceTests() => StudioModelHandler.LicenseType = StudioLicenseType.Premium;

    public void Dispose()
    {
        // Resetting to Free stops the Premium or Community value set here from leaking into the
        // next test class.
        StudioModelHandler.LicenseType = StudioLicenseType.Free;
        _folder.Dispose();
    }

    /// <summary>
    /// Adds the recorder through the replaceServices callback, which TestFolder.Start runs after
    /// pointing the templates root at this folder, so the build's commands end up in
    /// _cmdHelper.Commands.
    /// </summary>
    private Task<string?> BuildAsync(string templateName, Volo.Abp.Studio.SolutionTemplates.SolutionBuilderTemplateConfig config)
        => _folder.BuildAsync(templateName, config, services => services.AddSingleton<ICmdHelper>(_cmdHelper));

    /// <summary>
    /// Parses a file under the root; a missing file makes the read throw and fails the test.
    /// </summary>
    private JObject Json(string relativePath) => JObject.Parse(_folder.Read(relativePath));

    /// <summary>
    /// Shared by the service and the licence tests: it names the service "OrderingService", which
    /// the build prefixes with the target solution's name, so the output is
    /// Acme.Shop.OrderingService (checked in the solution file further down), and it points at the
    /// Docker and Helm folders, the WebGateway, the Web UI, the AuthServer and the IdentityService
    /// that the build edits.
    /// </summary>
    public static ServiceNoLayersSolutionTemplateConfig OrderingService(TestFolder folder, string solution) => new()
    {
        SolutionFolder = "services", SolutionName = SolutionName.Parse("OrderingService"), OutputFolder = folder.PathOf("shop/services/ordering"),
        TargetSolutionPath = solution, TargetGatewayPackages = ["Acme.Shop.WebGateway"], TargetUiApplicationPackages = ["Acme.Shop.Web"],
        TargetDockerDirectory = folder.PathOf("shop/etc/docker"), TargetHelmDirectory = folder.PathOf("shop/etc/helm"),
        TargetAuthServerPackage = "Acme.Shop.AuthServer", TargetIdentityServicePackage = "Acme.Shop.IdentityService",
        DatabaseProvider = "ef", DatabaseManagementSystem = "sqlserver"
    };

    [Fact]
    public async Task New_microservice_solution_builds_its_extra_services()
    {
        // A minimal microservice template with one Blazor Server app module, still under the
        // placeholder names the build replaces.
        const string blazor = "templates/microservice/apps/MyCompanyName.MyProjectName.Blazor.Server";
        // The solution lists the module by a path relative to the template folder, and that path
        // has to match the .abpmdl written next.
        _folder.Write("templates/microservice/MyCompanyName.MyProjectName.abpsln",
            """{ "name": "MyCompanyName.MyProjectName", "template": "microservice", "modules": { "MyCompanyName.MyProjectName.Blazor.Server": { "path": "apps/MyCompanyName.MyProjectName.Blazor.Server.abpmdl" } } }""");
        _folder.Write(blazor + ".abpmdl", """{ "packages": { "MyCompanyName.MyProjectName.Blazor.Server": { "path": "MyCompanyName.MyProjectName.Blazor.Server/MyCompanyName.MyProjectName.Blazor.Server.abppkg" } } }""");
        // The package role marks this project as the Blazor Server host.
        _folder.Write(blazor + "/MyCompanyName.MyProjectName.Blazor.Server.abppkg", """{ "role": "host.blazor-server" }""");
        _folder.Write(blazor + "/MyCompanyName.MyProjectName.Blazor.Server.csproj", "<Project>\n</Project>");
        // The empty ConfigureServices body is where the build is expected to insert the client
        // proxy registration asserted below.
        _folder.Write(blazor + "/BlazorModule.cs", "public override void ConfigureServices(ServiceConfigurationContext context)\n{\n}");
        // Only English exists in the template, so selecting French makes the build create fr.json
        // from it and drop en.json.
        _folder.Write(blazor + "/Localization/en.json", """{ "culture": "en" }""");
        MicroserviceSolution.WriteChildTemplates(_folder);

        // Services = ["Ordering"] makes the solution build also generate one extra service,
        // Acme.Shop.Ordering, under services/ordering, and register it with the solution and the
        // Blazor app.
        await BuildAsync("microservice", new MicroserviceSolutionTemplateConfig
        {
            OutputFolder = _folder.PathOf("shop"), SolutionName = SolutionName.Parse("Acme.Shop"), UiFramework = "blazor-server",
            DatabaseProvider = "ef", DatabaseManagementSystem = "sqlserver", KubernetesConfiguration = false,
            Services = ["Ordering"], SelectedLanguages = [new LanguageInfo("fr")]
        });

        // The copy keeps the English file's shape but writes the key as "Culture" with the
        // selected code; the Blazor.Server folder comes out as Acme.Shop.Blazor.
        Assert.Equal("""{ "Culture": "fr" }""", _folder.Read("shop/apps/Acme.Shop.Blazor/Localization/fr.json"));
        Assert.False(_folder.Exists("shop/apps/Acme.Shop.Blazor/Localization/en.json"));
        Assert.True(_folder.Exists("shop/services/ordering/Acme.Shop.Ordering/Acme.Shop.Ordering.csproj"));
        Assert.Equal("services/ordering/Acme.Shop.Ordering.abpmdl", Json("shop/Acme.Shop.abpsln")["modules"]!["Acme.Shop.Ordering"]!["path"]!.ToString());
        // The migration runs in the generated service's folder and without a --context switch,
        // unlike the stand-alone service build in the next test.
        Assert.Contains(("dotnet ef migrations add Initial", _folder.PathOf("shop/services/ordering/Acme.Shop.Ordering")), _cmdHelper.Commands);
        Assert.Contains("AddStaticHttpClientProxies(typeof(", _folder.Read("shop/apps/Acme.Shop.Blazor/BlazorModule.cs"));
        Assert.Contains("Acme.Shop.Ordering.Contracts.csproj", _folder.Read("shop/apps/Acme.Shop.Blazor/Acme.Shop.Blazor.csproj"));
    }

    [Fact]
    public async Task Added_service_is_integrated_with_the_solution()
    {
        var solution = MicroserviceSolution.Write(_folder);
        var config = OrderingService(_folder, solution);
        config.DatabaseProvider = config.DefaultDatabaseProvider; // as the studio fills a provider left unchosen

        await BuildAsync("microservice:service-nolayers", config);

        var port = config.LaunchPorts["service"];
        var serviceSettings = Json("shop/services/ordering/Acme.Shop.OrderingService/appsettings.json");
        Assert.Equal(("http://localhost:44300", "http://localhost:44325"), (serviceSettings["AuthServer"]!["Authority"]!.ToString(), serviceSettings["App"]!["CorsOrigins"]!.ToString()));
        // The build also fills the UI framework and the Aspire flag on the config object it was
        // given.
        Assert.Equal("mvc", config.UiFramework);
        Assert.True(config.Aspire);

        Assert.Equal($"http://localhost:{port}", Json("shop/services/identity/Acme.Shop.IdentityService/appsettings.json")["OpenIddict"]!["Resources"]!["OrderingService"]!["RootUrl"]!.ToString());
        var seeder = _folder.Read("shop/services/identity/Acme.Shop.IdentityService/Data/OpenIddictDataSeeder.cs");
        Assert.Contains("await CreateScopesAsync(\"OrderingService\");", seeder);
        // The new scope is added beside AdministrationService, together with its Swagger redirect
        // URL, which is read from the OpenIddict:Resources:OrderingService:RootUrl setting.
        Assert.Contains("new[] { \"AdministrationService\", \"OrderingService\" }, new[] { $\"{administrationServiceRootUrl}/swagger/oauth2-redirect.html\", $\"{_configuration[\"OpenIddict:Resources:OrderingService:RootUrl\"]!.TrimEnd('/')}/swagger/oauth2-redirect.html\" }", seeder);
        Assert.Contains("commonScopes.Union(new[] { \"AdministrationService\", \"OrderingService\" })", seeder);

        var authServer = Json("shop/apps/auth-server/Acme.Shop.AuthServer/appsettings.json")["App"]!;
        // The service URL is appended with a comma to the auth server's existing CORS origins, and
        // it also becomes the only allowed redirect URL.
        Assert.Equal(($"http://localhost:44300,http://localhost:{port}", $"http://localhost:{port}"), (authServer["CorsOrigins"]!.ToString(), authServer["RedirectAllowedUrls"]!.ToString()));

        var proxy = Json("shop/gateways/web/Acme.Shop.WebGateway/appsettings.json")["ReverseProxy"]!;
        // The gateway gets a reverse-proxy cluster and route named Ordering, taken from the
        // service name without the "Service" suffix; a second route, OrderingSwagger, strips the
        // swagger prefix.
        Assert.Equal($"http://localhost:{port}", proxy["Clusters"]!["Ordering"]!["Destinations"]!["Ordering"]!["Address"]!.ToString());
        Assert.Equal("/api/ordering/{**catch-all}", proxy["Routes"]!["Ordering"]!["Match"]!["Path"]!.ToString());
        Assert.Equal("/swagger-json/Ordering", proxy["Routes"]!["OrderingSwagger"]!["Transforms"]![0]!["PathRemovePrefix"]!.ToString());
        // The expected text keeps its odd indentation because it must match the inserted scope
        // list character for character.
        Assert.Contains("OAuthScopes(\n            \"OrderingService\",\n    \"AdministrationService\"", _folder.Read("shop/gateways/web/Acme.Shop.WebGateway/WebGatewayModule.cs"));

        var webModule = _folder.Read("shop/apps/web/Acme.Shop.Web/WebModule.cs");
        Assert.Contains("options.Scope.Add(\"OrderingService\");", webModule);
        // The web app gets the contracts proxies and a project reference to the Contracts project,
        // and its module file marks the service import as installed.
        Assert.Contains("context.Services.AddStaticHttpClientProxies(typeof(OrderingServiceContractsModule).Assembly);", webModule);
        Assert.Contains("../../../services/ordering/Acme.Shop.OrderingService.Contracts/Acme.Shop.OrderingService.Contracts.csproj", _folder.Read("shop/apps/web/Acme.Shop.Web/Acme.Shop.Web.csproj"));
        Assert.True((bool)Json("shop/apps/web/Acme.Shop.Web.abpmdl")["imports"]!["Acme.Shop.OrderingService"]!["isInstalled"]!);

        // Line endings are normalised to \n so the multi-line YAML match does not depend on the
        // platform's line endings.
        Assert.Contains($"  - job_name: 'ordering'\n    scheme: http\n    metrics_path: 'metrics'\n    static_configs:\n    - targets: ['host.docker.internal:{port}']", _folder.Read("shop/etc/docker/prometheus.yml").ReplaceLineEndings("\n"));
        // The service's image build command must be the last text in the script, which EndsWith
        // checks.
        Assert.EndsWith("./build-image.ps1 -ProjectPath \"../../services/ordering/Acme.Shop.OrderingService/Acme.Shop.OrderingService.csproj\" -ImageName shop/ordering", _folder.Read("shop/etc/helm/build-all-images.ps1"));
        Assert.Contains("\n    ordering: \"Server=db;Database=Shop_Ordering;User Id=sa\"", _folder.Read("shop/etc/helm/values.shop-local.yaml").ReplaceLineEndings("\n"));
        // The identity chart's environment must start with the new RootUrl variable, which points
        // at the release's ordering service host.
        Assert.StartsWith("        - name: \"OpenIddict__Resources__OrderingService__RootUrl\"\n          value: \"http://{{ .Release.Name }}-ordering\"",
            _folder.Read("shop/etc/helm/shop/charts/identity/templates/identity.yaml").ReplaceLineEndings("\n"));
        // The auth server's CORS setting in Helm gains the ordering host after the web gateway.
        Assert.EndsWith("value: \"http://{{ .Release.Name }}-webgateway,http://{{ .Release.Name }}-ordering\"", _folder.Read("shop/etc/helm/shop/charts/authserver/templates/authserver.yaml"));
        Assert.StartsWith("        - name: \"ReverseProxy__Clusters__Ordering__Destinations__Ordering__Address\"", _folder.Read("shop/etc/helm/shop/charts/webgateway/templates/webgateway.yaml"));

        // A new Helm sub-chart named ordering is created, with its own image repository,
        // deployment and Service templates.
        Assert.Contains("name: ordering", _folder.Read("shop/etc/helm/shop/charts/ordering/Chart.yaml"));
        Assert.Contains("repository: \"shop/ordering\"", _folder.Read("shop/etc/helm/shop/charts/ordering/values.yaml"));
        var deployment = _folder.Read("shop/etc/helm/shop/charts/ordering/templates/ordering.yaml");
        Assert.Contains("name: {{ .Release.Name }}-ordering", deployment);
        Assert.Contains("value: \"{{ include \"shop.hosts.authserver\" . }}\"", deployment);
        Assert.Contains("value: \"{{ include \"shop.hosts.webgateway\" . }}\"", deployment);
        Assert.Contains("kind: Service", _folder.Read("shop/etc/helm/shop/charts/ordering/templates/ordering-service.yaml"));

        var solutionJson = Json("shop/Acme.Shop.abpsln");
        // The chart is also registered in the solution file under the shop chart, with a relative
        // path and the image name.
        var chart = solutionJson["helm"]!["charts"]!["shop"]!["charts"]!["ordering"]!;
        Assert.Equal(("etc/helm/shop/charts/ordering", "shop/ordering"), (chart["path"]!.ToString(), chart["metadata"]!["imageName"]!.ToString()));
        Assert.Equal("services/ordering/Acme.Shop.OrderingService.abpmdl", solutionJson["modules"]!["Acme.Shop.OrderingService"]!["path"]!.ToString());
        // Index 0 means the new service is the first runnable application in the solution file.
        Assert.Equal($"http://localhost:{port}", solutionJson["runnableApplications"]![0]!["BaseUrl"]!.ToString());

        Assert.Equal("Gateway routes added; AppHost configured", _folder.Read("shop/services/ordering/README.md"));
        var appHostService = Json("shop/aspire/Acme.Shop.AppHost/appsettings.json")["Resources"]!["Services"]![0]!;
        // The AppHost settings list the service by its short name and link it to the WebGateway.
        Assert.Equal(("ordering", "WebGateway"), (appHostService["Name"]!.ToString(), appHostService["Gateways"]![0]!.ToString()));
        // With the stand-alone service template, the migration names the DbContext explicitly and
        // runs in the service project folder.
        Assert.Contains(("dotnet ef migrations add Initial --context OrderingServiceDbContext", _folder.PathOf("shop/services/ordering/Acme.Shop.OrderingService")), _cmdHelper.Commands);
    }

    [Fact]
    public async Task Added_gateway_is_registered_in_the_apphost_and_the_solution()
    {
        var solution = MicroserviceSolution.Write(_folder);

        await BuildAsync("microservice:gateway", new GatewaySolutionTemplateConfig
        {
            OutputFolder = _folder.PathOf("shop/gateways/mobile"), SolutionName = SolutionName.Parse("MobileGateway"), TargetSolutionPath = solution, SolutionFolder = "gateways"
        });

        // The gateway is registered in the AppHost by the absolute path of its project file.
        Assert.Equal(_folder.PathOf("shop/gateways/mobile/Acme.Shop.MobileGateway/Acme.Shop.MobileGateway.csproj"),
            Json("shop/aspire/Acme.Shop.AppHost/appsettings.json")["CustomResources"]!["Gateways"]![0]!["ProjectPath"]!.ToString());
        // Single fails unless exactly one runnable application is listed after the build.
        var application = Json("shop/Acme.Shop.abpsln")["runnableApplications"]!.Single();
        Assert.Equal(("Acme.Shop.MobileGateway", "gateways"), (application["Name"]!.ToString(), application["Folder"]!.ToString()));
    }

    [Fact]
    public async Task Added_web_app_is_registered_in_the_apphost_and_the_solution()
    {
        var solution = MicroserviceSolution.Write(_folder);

        await BuildAsync("microservice:web", new WebSolutionTemplateConfig
        {
            OutputFolder = _folder.PathOf("shop/apps/admin"), SolutionName = SolutionName.Parse("Admin"), TargetSolutionPath = solution, SolutionFolder = "apps", UiFramework = "mvc"
        });

        Assert.Equal("Acme.Shop.Admin", Json("shop/aspire/Acme.Shop.AppHost/appsettings.json")["CustomResources"]!["Applications"]![0]!["ProjectName"]!.ToString());
        var application = Json("shop/Acme.Shop.abpsln")["runnableApplications"]!.Single();
        // A web app is listed with the /health-status health endpoint.
        Assert.Equal(("Acme.Shop.Admin", "/health-status"), (application["Name"]!.ToString(), application["HealthStatusEndpoint"]!.ToString()));
    }

    [Fact]
    public async Task Unpaid_licence_is_refused_with_the_limitation_warning()
    {
        // Lowered after the constructor set Premium; Dispose still restores Free afterwards.
        StudioModelHandler.LicenseType = StudioLicenseType.Community;
        var solution = MicroserviceSolution.Write(_folder);

        // The same service build that succeeds under Premium is refused here with an
        // AbpStudioException.
        var refusal = await Assert.ThrowsAsync<AbpStudioException>(() => BuildAsync("microservice:service-nolayers", OrderingService(_folder, solution)));

        Assert.Contains("Premium or Platform", refusal.Message);
        // Nothing is written under the output folder, so the refusal happens before any file is
        // generated.
        Assert.False(Directory.Exists(_folder.PathOf("shop/services/ordering")));
    }
}
