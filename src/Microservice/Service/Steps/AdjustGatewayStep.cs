/*
 * Connects the generated service to each target gateway. It adds a reverse-proxy cluster and
 * routes to the gateway's appsettings.json, and adds the service's name as an OAuth scope in the
 * gateway's module class. ExecuteAsync resolves each listed gateway package with
 * FindPackageInSolutionAsync and, for each one, runs the settings edit before the module edit.
 * Each edit sets its entry in CompletedIntegrationSteps only when the section or call it targets
 * was found.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Service.Steps;

public class AdjustGatewayStep : ModuleIntegrationStepBase
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        var templateConfig = context.TemplateConfig as ITemplateConfigWithTargetGateway;
        // The step returns when the config is not a gateway config or lists no gateway packages.
        // The null-conditional yields null in the first case and 0 in the second.
        if (templateConfig?.TargetGatewayPackages.Count is 0 or null)
        {
            return;
        }

        foreach (var package in templateConfig.TargetGatewayPackages)
        {
            var gateway = await FindPackageInSolutionAsync(context, templateConfig.TargetSolutionPath, package);

            if (gateway == null)
            {
                // A missing gateway is skipped; gateways listed after it are still adjusted.
                continue;
            }

            await AdjustAppSettingsAsync(context, templateConfig, gateway);

            await AdjustModuleAsync(context, templateConfig, gateway);
        }
    }

    private async Task AdjustModuleAsync(SolutionBuildPipelineContext context, ITemplateConfigWithTargetGateway templateConfig, string gateway)
    {
        var fileSystem = context.ServiceProvider.GetRequiredService<IFileSystem>();

        // The project folder's top level is searched first, and subfolders only when it has no
        // *Module.cs file. If there are several matches, the first one returned is used.
        var moduleFile = fileSystem.Directory.GetFiles(Path.GetDirectoryName(gateway)!, "*Module.cs", SearchOption.TopDirectoryOnly)
            .FirstOrDefault() ??
            fileSystem.Directory.GetFiles(Path.GetDirectoryName(gateway)!, "*Module.cs", SearchOption.AllDirectories).FirstOrDefault();

        if (moduleFile == null)
        {
            return;
        }

        var content = await fileSystem.File.ReadAllTextAsync(moduleFile);

        // The pattern captures OAuthScopes, its opening parenthesis and the argument text up to
        // the first closing parenthesis, and it runs for every such call in the file. For
        // OAuthScopes("AuthServer" and project OrderingService, the match becomes OAuthScopes(
        // followed by a new line, twelve spaces and "OrderingService","AuthServer".
        content = Regex.Replace(content, @"OAuthScopes\s*\([^)]*",
            match =>
            {
                // Removing the placeholder comment first means an otherwise empty argument list
                // ends in '(', so no trailing comma is added after the new scope.
                string extractedContent = match.ToString().Replace("// add scopes...", "");

                var comma = extractedContent.TrimEnd().Last().Equals('(') ? "" : ",";

                var replace = extractedContent.Replace("(",
                    "(" + Environment.NewLine + "            \"" + templateConfig.SolutionName.ProjectName + "\"" + comma);

                templateConfig.CompletedIntegrationSteps[IntegrationSteps.GatewayScopes] = true;

                return replace;
            });

        // The file is written back even when no call matched, and in that case the GatewayScopes
        // flag stays unset.
        await fileSystem.File.WriteAllTextAsync(moduleFile, content);
    }

    private async Task AdjustAppSettingsAsync(SolutionBuildPipelineContext context, ITemplateConfigWithTargetGateway templateConfig, string gateway)
    {
        var fileSystem = context.ServiceProvider.GetRequiredService<IFileSystem>();
        var appSettingsFile = Path.Combine(Path.GetDirectoryName(gateway)!, "appsettings.json");

        if (!fileSystem.File.Exists(appSettingsFile))
        {
            return;
        }

        // The suffix is removed ignoring case, so OrderingService becomes Ordering. That name is
        // used for the cluster, its destination and the route keys.
        var serviceNameWithoutServicePostFix = templateConfig.SolutionName.ProjectName.RemovePostFix(StringComparison.InvariantCultureIgnoreCase, "Service");

        var json = JObject.Parse(await fileSystem.File.ReadAllTextAsync(appSettingsFile));

        if (json["ReverseProxy"]?["Clusters"] != null)
        {
            // Clusters must be a JSON object for this cast to succeed. An existing entry under the
            // same key is replaced, not merged.
            var clusters = (JObject)json["ReverseProxy"]!["Clusters"]!;

            clusters[serviceNameWithoutServicePostFix] = new JObject
            {
                ["Destinations"] = new JObject
                {
                    [serviceNameWithoutServicePostFix] = new JObject
                    {
                        ["Address"] = $"http://localhost:{templateConfig.LaunchPorts["service"]}"
                    }
                }
            };

            templateConfig.CompletedIntegrationSteps[IntegrationSteps.GatewayClusters] = true;
        }

        if (json["ReverseProxy"]?["Routes"] != null)
        {
            var routes = (JObject)json["ReverseProxy"]!["Routes"]!;

            // The API route sends /api/ plus the kebab-case name, and everything under it, to the
            // cluster, for example /api/ordering/{**catch-all}. The doubled braces in the
            // interpolated string produce the literal catch-all braces.
            routes[serviceNameWithoutServicePostFix] = new JObject
            {
                ["ClusterId"] = serviceNameWithoutServicePostFix,
                ["Match"] = new JObject
                {
                    ["Path"] = $"/api/{serviceNameWithoutServicePostFix.ToKebabCase(false)}/{{**catch-all}}"
                }
            };

            // The Swagger route serves /swagger-json/Ordering/swagger/v1/swagger.json and strips
            // the /swagger-json/Ordering prefix, so the service receives /swagger/v1/swagger.json.
            routes[serviceNameWithoutServicePostFix + "Swagger"] = new JObject
            {
                ["ClusterId"] = serviceNameWithoutServicePostFix,
                ["Match"] = new JObject
                {
                    ["Path"] = $"/swagger-json/{serviceNameWithoutServicePostFix}/swagger/v1/swagger.json"
                },
                ["Transforms"] = new JArray
                {
                    new JObject
                    {
                        ["PathRemovePrefix"] = $"/swagger-json/{serviceNameWithoutServicePostFix}"
                    }
                }
            };

            templateConfig.CompletedIntegrationSteps[IntegrationSteps.GatewayRoutes] = true;
        }

        // As with the module file, the settings file is rewritten whenever it exists, whether or
        // not either section was present.
        await fileSystem.File.WriteAllTextAsync(appSettingsFile, json.ToString());
    }
}
