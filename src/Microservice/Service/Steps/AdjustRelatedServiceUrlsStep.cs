/*
 * Points the generated service's appsettings.json files at the target solution's auth server and
 * gateways. Both values come from the launch settings of the referenced projects. The gateway
 * value joins the launch URL of every gateway found, separated by commas; the auth server value is
 * a single launch URL. Each matching in-memory file in the pipeline context is parsed and written
 * back indented. AuthServer:Authority, AuthServer:MetaAddress and App:CorsOrigins are replaced
 * only where they already exist, and each changed key sets its own completion flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Packages.Modifying;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Service.Steps;

public class AdjustRelatedServiceUrlsStep : ModuleIntegrationStepBase
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not ITemplateConfigWithTargetSolutionIntegration templateConfig)
        {
            return;
        }

        var gatewayUrl = await FindGatewayUrlsAsync(context);
        var authServerUrl = await FindAuthServerUrlAsync(context);

        // When neither URL is known, the files stay untouched. Otherwise every matching file is
        // reserialized, even if no key was changed.
        if (gatewayUrl == null && authServerUrl == null)
        {
            return;
        }

        // Matches by name suffix, ignoring case. appsettings.Development.json does not end with
        // appsettings.json and is skipped.
        foreach (var file in context.Files.Where(f => f.Name.EndsWith("appsettings.json", StringComparison.InvariantCultureIgnoreCase)))
        {
            var appSettings = JObject.Parse(file.Content);
            if (authServerUrl != null)
            {
                var authServerSettings = appSettings["AuthServer"];
                if (authServerSettings?["Authority"] != null)
                {
                    authServerSettings["Authority"] = authServerUrl;
                    templateConfig.CompletedIntegrationSteps[IntegrationSteps.AuthServerUrlsAuthority] = true;
                }
                if (authServerSettings?["MetaAddress"] != null)
                {
                    // MetaAddress receives the same auth server launch URL as Authority.
                    authServerSettings["MetaAddress"] = authServerUrl;
                    templateConfig.CompletedIntegrationSteps[IntegrationSteps.AuthServerUrlsMetaAddress] = true;
                }
            }

            if (gatewayUrl != null)
            {
                if (appSettings["App"]?["CorsOrigins"] != null)
                {
                    appSettings["App"]!["CorsOrigins"] = gatewayUrl;
                    templateConfig.CompletedIntegrationSteps[IntegrationSteps.GatewayUrls] = true;
                }
            }

            file.SetContent(appSettings.ToString(Formatting.Indented));
        }
    }

    private async Task<string?> FindGatewayUrlsAsync(SolutionBuildPipelineContext context)
    {
        var templateConfig = context.TemplateConfig as ITemplateConfigWithTargetGateway;
        // A missing gateway config or an empty package list gives null, which skips the CORS
        // update.
        if (templateConfig == null || templateConfig.TargetGatewayPackages.Count == 0)
        {
            return null;
        }

        var launchSettingsFileManager = context.ServiceProvider.GetRequiredService<ILaunchSettingsFileManager>();
        var gatewayUrls = new List<string>();
        foreach (var targetGatewayPackage in templateConfig.TargetGatewayPackages)
        {
            var gatewayPackage = await FindPackageInSolutionAsync(context, templateConfig.TargetSolutionPath, targetGatewayPackage);
            if (gatewayPackage != null)
            {
                // A gateway missing from the solution, or one without a launch URL, is skipped
                // rather than failing the step.
                var gatewayUrl = await launchSettingsFileManager.FindLaunchUrlAsync(Path.GetDirectoryName(gatewayPackage)!);
                if (gatewayUrl != null)
                {
                    gatewayUrls.Add(gatewayUrl);
                }
            }
        }

        // Returns null instead of an empty string when no URL was found, so the caller's single
        // null check covers this case.
        return gatewayUrls.Count > 0 ? string.Join(",", gatewayUrls) : null;
    }

    private async Task<string?> FindAuthServerUrlAsync(SolutionBuildPipelineContext context)
    {
        var templateConfig = context.TemplateConfig as ITemplateConfigWithTargetAuthServer;
        if (templateConfig == null || templateConfig.TargetAuthServerPackage == null)
        {
            return null;
        }

        var authServerPackage = await FindPackageInSolutionAsync(context, templateConfig.TargetSolutionPath, templateConfig.TargetAuthServerPackage);
        if (authServerPackage == null)
        {
            return null;
        }

        var fileManager = context.ServiceProvider.GetRequiredService<ILaunchSettingsFileManager>();

        // Reads the launch URL from the auth server project's directory; the result can still be
        // null.
        return await fileManager.FindLaunchUrlAsync(Path.GetDirectoryName(authServerPackage)!);
    }
}
