/*
 * Runs single microservice build pipeline steps against the Acme.Shop fixture from
 * MicroserviceSolution and asserts on the resulting config values and files. Each test gets its
 * own TestFolder, disposed after it. RunAsync wraps a service provider from that folder and the
 * config in a pipeline context and runs one step, so a test can edit files or config between runs.
 */
using Newtonsoft.Json.Linq;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Service;
using Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Service.Steps;
using Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Steps;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace StandardTemplates.Tests;

public sealed class MicroserviceRuleTests : IDisposable
{
    private readonly TestFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    private async Task RunAsync(SolutionBuildPipelineStep step, ServiceNoLayersSolutionTemplateConfig config)
    {
        // Every RunAsync call gets its own provider from Start and disposes it when the step
        // returns.
        using var services = _folder.Start();
        await step.ExecuteAsync(new SolutionBuildPipelineContext(services, config));
    }

    [Fact]
    public async Task Port_check_redraws_only_ports_that_the_solution_uses()
    {
        var config = MicroserviceTests.OrderingService(_folder, MicroserviceSolution.Write(_folder));
        // 44299 is not among the fixture's launch ports (44300 for the auth server, 44325 for the
        // web gateway), so the step is expected to keep it.
        config.LaunchPorts = new() { ["service"] = 44299 };
        await RunAsync(new MicroserviceCheckPortAvailableStep(), config);
        Assert.Equal(44299, config.LaunchPorts["service"]);

        // 44325 is the web gateway's launch port, so the step must redraw it, and the new value
        // must not land on the auth server's 44300 either.
        config.LaunchPorts = new() { ["service"] = 44325 };
        await RunAsync(new MicroserviceCheckPortAvailableStep(), config);
        Assert.NotEqual(44325, config.LaunchPorts["service"]);
        Assert.NotEqual(44300, config.LaunchPorts["service"]);
    }

    [Fact]
    public async Task Ui_framework_and_modules_are_detected_from_the_solution()
    {
        var solution = MicroserviceSolution.Write(_folder);
        var config = MicroserviceTests.OrderingService(_folder, solution);
        // Overwrites the auth server's package role with lib.blazor-server; with that role in the
        // solution, the detection is expected to give blazor.
        _folder.Write("shop/apps/auth-server/Acme.Shop.AuthServer/Acme.Shop.AuthServer.abppkg", """{ "role": "lib.blazor-server" }""");
        await RunAsync(new MicroserviceUiFrameworkDetectionStep(), config);
        Assert.Equal("blazor", config.UiFramework);

        // Leaves only IdentityService and SaasService keys, both pointing at the identity module.
        // The UI detection runs again, so its earlier blazor must give way to no-ui; the module
        // detection is expected to turn multi-tenancy on and audit logging and language management
        // off.
        File.WriteAllText(solution, """{ "name": "Acme.Shop", "modules": { "Acme.Shop.IdentityService": { "path": "services/identity/Acme.Shop.IdentityService.abpmdl" }, "Acme.Shop.SaasService": { "path": "services/identity/Acme.Shop.IdentityService.abpmdl" } } }""");
        await RunAsync(new MicroserviceUiFrameworkDetectionStep(), config);
        await RunAsync(new MicroserviceModulesDetectionStep(), config);
        Assert.Equal(("no-ui", true, false, false), (config.UiFramework, config.MultiTenancy, config.AuditLogging, config.LanguageManagement));
    }

    [Fact]
    public async Task AppHost_names_a_service_without_postfix_with_one_and_takes_mongodb_as_its_dbms()
    {
        var config = MicroserviceTests.OrderingService(_folder, MicroserviceSolution.Write(_folder));
        // A name without the Service postfix: the assertions expect the postfix added in
        // orderingservice and OrderingService, but not in the database name Acme.Shop_Ordering.
        config.SolutionName = SolutionName.Parse("Ordering");
        config.DatabaseProvider = "mongodb";

        await RunAsync(new AdjustServiceAspireAppHostStep(), config);

        var service = JObject.Parse(_folder.Read("shop/aspire/Acme.Shop.AppHost/appsettings.json"))["Resources"]!["Services"]![0]!;
        Assert.Equal(("orderingservice", "Acme.Shop_Ordering", "MongoDB", "http://OrderingService"),
            (service["Name"]!.ToString(), service["Database"]!["DatabaseName"]!.ToString(), service["Database"]!["Dbms"]!.ToString(), service["ReverseProxy"]!["Destination"]!.ToString()));
    }

    [Fact]
    public async Task Helm_step_falls_back_to_the_web_api_gateway_chart_and_writes_no_connection_string_it_cannot_derive()
    {
        var config = MicroserviceTests.OrderingService(_folder, MicroserviceSolution.Write(_folder));
        // Renames the gateway chart template so that only webapigateway.yaml exists; the step is
        // expected to write the Ordering cluster into that file.
        File.Move(_folder.PathOf("shop/etc/helm/shop/charts/webgateway/templates/webgateway.yaml"), _folder.PathOf("shop/etc/helm/shop/charts/webgateway/templates/webapigateway.yaml"));
        // Leaves only an administration connection string. The test expects no ordering entry in
        // the file and neither HelmConnectionString nor BuildImages marked as completed.
        _folder.Write("shop/etc/helm/values.shop-local.yaml", "global:\n  connectionStrings:\n    administration: \"Server=db;Database=Admin\"");
        Directory.CreateDirectory(config.OutputFolder);

        await RunAsync(new AdjustHelmConfigStep(), config);

        Assert.Contains("ReverseProxy__Clusters__Ordering__", _folder.Read("shop/etc/helm/shop/charts/webgateway/templates/webapigateway.yaml"));
        Assert.DoesNotContain("ordering:", _folder.Read("shop/etc/helm/values.shop-local.yaml"));
        Assert.False(config.CompletedIntegrationSteps.ContainsKey(IntegrationSteps.HelmConnectionString));
        Assert.False(config.CompletedIntegrationSteps.ContainsKey(IntegrationSteps.BuildImages));
    }
}
