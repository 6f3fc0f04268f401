/*
 * Adds the generated service's localhost address to the auth server's appsettings.json so it is
 * listed as a CORS origin and as an allowed redirect URL. ExecuteAsync finds the auth server
 * project through FindPackageInSolutionAsync and passes its path to AdjustAppSettingsAsync, which
 * edits the JSON, records each finished part in CompletedIntegrationSteps and writes the file
 * back.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Service.Steps;

public class AdjustAuthServerStep : ModuleIntegrationStepBase
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        // The step makes no changes if the config carries no auth-server target data or names no
        // auth server package.
        var templateConfig = context.TemplateConfig as ITemplateConfigWithTargetAuthServer;
        if (templateConfig?.TargetAuthServerPackage == null)
        {
            return;
        }

        var authServer = await FindPackageInSolutionAsync(context, templateConfig.TargetSolutionPath, templateConfig.TargetAuthServerPackage);
        if (authServer == null)
        {
            return;
        }

        await AdjustAppSettingsAsync(context, templateConfig, authServer);
    }

    private async Task AdjustAppSettingsAsync(SolutionBuildPipelineContext context, ITemplateConfigWithTargetAuthServer templateConfig, string authServer)
    {
        var fileSystem = context.ServiceProvider.GetRequiredService<IFileSystem>();
        // The settings file is looked for next to the project file returned by the package lookup.
        var appSettingsFile = Path.Combine(Path.GetDirectoryName(authServer)!, "appsettings.json");

        if (!fileSystem.File.Exists(appSettingsFile))
        {
            return;
        }

        var json = JObject.Parse(await fileSystem.File.ReadAllTextAsync(appSettingsFile));

        if (json["App"]?["CorsOrigins"] != null)
        {
            var corsOrigins = json["App"]!["CorsOrigins"]!.ToString();
            var newCorsOrigins = $"http://localhost:{templateConfig.LaunchPorts["service"]}";
            if (!corsOrigins.IsNullOrWhiteSpace())
            {
                newCorsOrigins = "," + newCorsOrigins;
            }

            json["App"]!["CorsOrigins"] = corsOrigins + newCorsOrigins;

            templateConfig.CompletedIntegrationSteps[IntegrationSteps.AuthServerCorsOrigins] = true;
        }

        // Redirect URLs use the same append rule. Each key is handled and flagged on its own, so a
        // file with only one of the two keys sets only that flag.
        if (json["App"]?["RedirectAllowedUrls"] != null)
        {
            var redirectUrls = json["App"]!["RedirectAllowedUrls"]!.ToString();
            var newRedirectUrls = $"http://localhost:{templateConfig.LaunchPorts["service"]}";
            if (!redirectUrls.IsNullOrWhiteSpace())
            {
                newRedirectUrls = "," + newRedirectUrls;
            }

            json["App"]!["RedirectAllowedUrls"] = redirectUrls + newRedirectUrls;

            templateConfig.CompletedIntegrationSteps[IntegrationSteps.AuthServerRedirect] = true;
        }

        // The file is rewritten whenever it exists, even when neither key was present.
        await fileSystem.File.WriteAllTextAsync(appSettingsFile, json.ToString());
    }
}
