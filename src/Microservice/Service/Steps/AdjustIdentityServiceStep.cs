/*
 * Wires a newly generated microservice into the target solution's existing identity service by
 * editing two of that project's files in place. ExecuteAsync finds the identity service project
 * path from the template config. It stops without error when the config has no identity-service
 * settings or the package is not found in the solution. It then adds an OpenIddict resource entry
 * to the project's appsettings.json. Finally it patches the OpenIddict data seeder source with
 * regexes that copy each "AdministrationService" reference for the new service. Each edit that
 * applies sets a flag in CompletedIntegrationSteps, which AdjustReadMeStep exposes to the README
 * template.
 */
using System;
using System.IO.Abstractions;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.Extensions.StandardTemplates;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Service.Steps;

public class AdjustIdentityServiceStep : ModuleIntegrationStepBase
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not ITemplateConfigWithTargetIdentityService templateConfig)
        {
            return;
        }
        if (templateConfig.TargetIdentityServicePackage == null)
        {
            return;
        }

        // The result is a project file path; both adjust methods work on files relative to its
        // directory.
        var identityService = await FindPackageInSolutionAsync(context, templateConfig.TargetSolutionPath, templateConfig.TargetIdentityServicePackage);
        if (identityService == null)
        {
            return;
        }

        // The two edits are independent, and each one returns early on its own when its file or
        // section is missing.
        await AdjustAppSettingsAsync(context, templateConfig, identityService);
        await AdjustOpenIddictDataSeederAsync(context, templateConfig, identityService);
    }

    private async Task AdjustOpenIddictDataSeederAsync(
        SolutionBuildPipelineContext context,
        ITemplateConfigWithTargetIdentityService templateConfig,
        string identityService)
    {
        var fileSystem = context.ServiceProvider.GetRequiredService<IFileSystem>();
        // Searches the whole project tree and edits only the first OpenIddictDataSeeder.cs found.
        var seederFile = fileSystem.Directory
            .GetFiles(Path.GetDirectoryName(identityService)!, "OpenIddictDataSeeder.cs", SearchOption.AllDirectories)
            .FirstOrDefault();
        if (seederFile == null)
        {
            return;
        }
        var content = await fileSystem.File.ReadAllTextAsync(seederFile);

        //add service scope next to the administration scope
        content = Regex.Replace(content, @"\s*await\s*CreateScopesAsync\s*\(\s*""AdministrationService""\s*\)\s*;", match =>
        {
            // The match includes its leading whitespace, so appending a renamed copy adds a new
            // call on its own line. For example, ProjectName Ordering adds await
            // CreateScopesAsync("Ordering"); after the administration call. The flag is set only
            // if at least one match occurred.
            var newMatch = match + match.ToString().Replace("AdministrationService", templateConfig.SolutionName.ProjectName!);
            templateConfig.CompletedIntegrationSteps[IntegrationSteps.IdentityApiScope] = true;
            return newMatch;
        });

        //add service swagger client scope next to the administration one
        content = Regex.Replace(content, @"CreateSwaggerClientAsync[^}]*""AdministrationService""", match =>
        {
            // The outer match spans from CreateSwaggerClientAsync to an "AdministrationService"
            // with no closing brace between them. Duplicating the name inside that span, joined by
            // a comma, puts the new scope in the same argument list.
            return Regex.Replace(match.ToString(), @"\s*""AdministrationService""", innerMatch =>
            {
                var newInnerMatch = innerMatch + "," + innerMatch.ToString().Replace("AdministrationService", templateConfig.SolutionName.ProjectName!);
                templateConfig.CompletedIntegrationSteps[IntegrationSteps.IdentitySwaggerClientScope] = true;
                return newInnerMatch;
            });
        });
        
        //add service swagger client redirect next to the administration one
        content = Regex.Replace(content, @"\s*\$""{\s*administrationServiceRootUrl\s*}\/swagger\/oauth2-redirect\.html""", match =>
        {
            // The new redirect URI reads the service root URL at run time from
            // _configuration["OpenIddict:Resources:<ProjectName>:RootUrl"], which is the key
            // AdjustAppSettingsAsync writes.
            var newMatch = match + "," + match.ToString().Replace("administrationServiceRootUrl", "_configuration[\"OpenIddict:Resources:" + templateConfig.SolutionName.ProjectName + ":RootUrl\"]!.TrimEnd('/')");
            templateConfig.CompletedIntegrationSteps[IntegrationSteps.IdentitySwaggerClientRedirect] = true;
            return newMatch;
        });

        //add service app scope next to the administration one
        content = Regex.Replace(content, @"commonScopes\s*\.\s*Union\s*\(\s*new\s*\[\s*\]\s*\{[^\}]*", match =>
        {
            // The outer pattern stops before the first closing brace, so only the array literal
            // passed to Union is edited.
            return Regex.Replace(match.ToString(), @"\s*""AdministrationService""", innerMatch =>
            {
                var newInnerMatch = innerMatch + "," + innerMatch.ToString().Replace("AdministrationService", templateConfig.SolutionName.ProjectName!);
                templateConfig.CompletedIntegrationSteps[IntegrationSteps.IdentityAppClientScope] = true;
                return newInnerMatch;
            });
        });

        // The file is rewritten even when no pattern matched.
        await fileSystem.File.WriteAllTextAsync(seederFile, content);
    }

    private async Task AdjustAppSettingsAsync(
        SolutionBuildPipelineContext context,
        ITemplateConfigWithTargetIdentityService templateConfig,
        string identityService)
    {
        var fileSystem = context.ServiceProvider.GetRequiredService<IFileSystem>();
        // Unlike the seeder, appsettings.json is looked for only beside the project file, not in
        // subfolders.
        var appSettingsFile = Path.Combine(Path.GetDirectoryName(identityService)!, "appsettings.json");
        if (fileSystem.File.Exists(appSettingsFile) is false)
        {
            return;
        }
        
        var appsettings = JObject.Parse(await fileSystem.File.ReadAllTextAsync(appSettingsFile));
        // Without an OpenIddict:Resources section nothing is added, and the IdentityResources flag
        // stays unset.
        if (appsettings["OpenIddict"]?["Resources"] == null)
        {
            return;
        }
        
        var administrationResource = new JObject();
        administrationResource.Add("RootUrl", "http://localhost:" + templateConfig.LaunchPorts["service"]);
        ((JObject)appsettings["OpenIddict"]?["Resources"]!).Add(new JProperty(templateConfig.SolutionName.ProjectName!, administrationResource)); 
        // JObject.ToString() writes indented JSON, so the file's original formatting is not kept.
        await fileSystem.File.WriteAllTextAsync(appSettingsFile, appsettings.ToString());
        templateConfig.CompletedIntegrationSteps[IntegrationSteps.IdentityResources] = true;
    }
}
