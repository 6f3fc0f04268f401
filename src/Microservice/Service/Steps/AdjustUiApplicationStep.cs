/*
 * Wires a newly created service into existing UI applications. For each target UI package found in
 * the solution, it adds the service's contracts module to the web module, appends the service's
 * OpenIddict scope to the UI module class, and registers static HTTP client proxies. For an
 * Angular folder, it appends the scope in environment.ts and creates a library. Along the way it
 * records finished work in `CompletedIntegrationSteps` under the `UiAppScopes` and `AngularScopes`
 * keys. Each helper quietly returns when a file or folder it needs is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Studio.Cmd;
using Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Gateway;
using Volo.Abp.Studio.Modules;
using Volo.Abp.Studio.Modules.Installing;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Package.Matching;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Service.Steps;

public class AdjustUiApplicationStep : ModuleIntegrationStepBase
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not ITemplateConfigWithTargetUiApplication templateConfig)
        {
            return;
        }

        // Each target package is resolved to a path inside the target solution. A package that
        // can't be found is skipped rather than failing the step.
        if (templateConfig.TargetUiApplicationPackages.Count > 0)
        {
            foreach (var uiApp in templateConfig.TargetUiApplicationPackages)
            {
                var uiApplicationPath = await FindPackageInSolutionAsync(
                    context,
                    templateConfig.TargetSolutionPath,
                    uiApp);

                if (uiApplicationPath == null)
                {
                    continue;
                }

                await AdjustUiApplicationModuleAsync(context, templateConfig, uiApplicationPath);
            }
        }
        else if (templateConfig.TargetAngularProjectFolder != null)
        {
            //If we don't have a targeted uiApp if we have selected any we are assumping the integration is complete
            templateConfig.CompletedIntegrationSteps[IntegrationSteps.UiAppScopes] = true;
        }

        // When only non-Angular UI packages were targeted, the Angular scope step counts as done,
        // since there is nothing to adjust.
        if (templateConfig.TargetAngularProjectFolder != null)
        {
            await AdjustAngularProjectAsync(context, templateConfig);
        }
        else if (templateConfig.TargetUiApplicationPackages.Count > 0)
        {
            templateConfig.CompletedIntegrationSteps[IntegrationSteps.AngularScopes] = true;
        }
    }

    private async Task AdjustAngularProjectAsync(SolutionBuildPipelineContext context, ITemplateConfigWithTargetUiApplication templateConfig)
    {
        var angularSolutionManager = context.ServiceProvider.GetRequiredService<AngularSolutionManager>();

        // The caller checks this folder for null first, so the null-forgiving operator holds here.
        var angularFolder = templateConfig.TargetAngularProjectFolder!;
        var serviceName = templateConfig.SolutionName.ProjectName;

        // The pattern matches up to, but not including, the closing quote of the scope value. For
        // example, "scope: 'openid" becomes "scope: 'openid Ordering". The Angular step is flagged
        // complete only when a match is actually replaced.
        await angularSolutionManager.AdjustEnvironmentAsync(
            angularFolder,
            "scope\\s*:\\s*'[^']*",
            match =>
            {
                templateConfig.CompletedIntegrationSteps[IntegrationSteps.AngularScopes] = true;
                return $"{match} {templateConfig.SolutionName.ProjectName}";
            },
            "environment.ts");

        await angularSolutionManager.CreateLibraryAsync(angularFolder, serviceName);
    }

    /// <summary>
    /// The three changes run in sequence, and each one locates its own files independently.
    /// </summary>
    private async Task AdjustUiApplicationModuleAsync(SolutionBuildPipelineContext context, ITemplateConfigWithTargetUiApplication templateConfig, string uiApplication)
    {
        await AddProjectReferenceAsync(context, templateConfig, uiApplication);
        await AddOpenIddictScopeAsync(context, templateConfig, uiApplication);
        await AddStaticHttpClientProxiesAsync(context, templateConfig, uiApplication);
    }

    private async Task AddProjectReferenceAsync(SolutionBuildPipelineContext context, ITemplateConfigWithTargetUiApplication templateConfig, string uiApplication)
    {
        var fileSystem = context.ServiceProvider.GetRequiredService<IFileSystem>();
        var moduleFileManager = context.ServiceProvider.GetRequiredService<IModuleFileManager>();
        var moduleInstaller = context.ServiceProvider.GetRequiredService<ILocalModuleInstaller>();

        if (context.TemplateConfig is not ITemplateConfigWithOutputFolderAndSolutionName outputConfig)
        {
            return;
        }

        // The contracts project is taken to be the first top-level folder in the output whose name
        // ends with ".Contracts".
        var contractsFolders = fileSystem.Directory.GetDirectories(outputConfig.OutputFolder);
        var contractFolder = contractsFolders.FirstOrDefault(x => x.EndsWith(".Contracts"));
        if (contractFolder.IsNullOrWhiteSpace())
        {
            return;
        }

        var modulePackage = fileSystem.Directory.GetFiles(contractFolder, "*.abppkg", SearchOption.TopDirectoryOnly).FirstOrDefault();

        if (modulePackage.IsNullOrWhiteSpace())
        {
            return;
        }

        // The new service's module file is searched only at the top of the output folder.
        var createdModule = fileSystem.Directory.GetFiles(outputConfig.OutputFolder, "*.abpmdl").FirstOrDefault();

        // The web module file is looked up in the parent of the folder that holds the UI package
        // file. For example, for .../apps/web/Acme.Web/Acme.Web.abppkg, the search folder is
        // .../apps/web.
        var parentFolderPath = Directory.GetParent(Path.GetDirectoryName(uiApplication)!)?.FullName;
        var webModule = fileSystem.Directory.GetFiles(parentFolderPath!, "*.abpmdl").FirstOrDefault();

        if (webModule.IsNullOrWhiteSpace() || createdModule.IsNullOrWhiteSpace())
        {
            return;
        }
        
        //Add the contract project reference to the web/blazor module
        await moduleInstaller.InstallAsync(
            webModule,
            createdModule,
            [new PackageMatch
            {
                Package = new PackageInfo(modulePackage!),
                Matches = [new PackageInfo(uiApplication)]
            }],
            new Dictionary<string, string>());

        //Add module reference to the services
        await moduleFileManager.AddImportByPathAsync(webModule, createdModule);
        // The module is marked as installed by its file name without the .abpmdl extension.
        await moduleFileManager.SetImportedModuleAsInstalledAsync(webModule, Path.GetFileNameWithoutExtension(createdModule));
    }

    /// <summary>
    /// Inserts a scope line for the new service after each existing "AdministrationService" scope
    /// line. One pattern handles `options.Scope.Add` and the other handles
    /// `ProviderOptions.DefaultScopes.Add`. The file is always rewritten, but `UiAppScopes` is
    /// flagged only when a match was found.
    /// </summary>
    private async Task AddOpenIddictScopeAsync(SolutionBuildPipelineContext context, ITemplateConfigWithTargetUiApplication templateConfig, string uiApplication)
    {
        var fileSystem = context.ServiceProvider.GetRequiredService<IFileSystem>();
        
        var moduleFile = await FindModuleFileAsync(uiApplication, fileSystem);
        if (moduleFile == null)
        {
            return;
        }

        var content = await fileSystem.File.ReadAllTextAsync(moduleFile);
        content = Regex.Replace(
            content,
            @"options\.Scope\.Add\(""AdministrationService""\);s*",
            match =>
            {
                var addScope = $"{Environment.NewLine} \t\t\t\toptions.Scope.Add(\"{templateConfig.SolutionName.ProjectName}\");";
                var spaces = 0;
                var lines = match.ToString().SplitToLines();
                if (lines.Length > 0)
                {
                    // The padding count is the number of space-separated pieces on the last line
                    // of the match. A match with no spaces gives 1, so `PadRight` then adds
                    // nothing.
                    spaces = lines.Last().Split(" ").Length;
                }
                addScope = addScope.PadRight(addScope.Length + spaces - 1);
                templateConfig.CompletedIntegrationSteps[IntegrationSteps.UiAppScopes] = true;
                return match + addScope;
            });
        content = Regex.Replace(
            content,
            @"options\.ProviderOptions\.DefaultScopes\.Add\(""AdministrationService""\);s*",
            match =>
            {
                var addScope = $"{Environment.NewLine} \t\t\t\toptions.ProviderOptions.DefaultScopes.Add(\"{templateConfig.SolutionName.ProjectName}\");";
                var spaces = 0;
                var lines = match.ToString().SplitToLines();
                if (lines.Length > 0)
                {
                    spaces = lines.Last().Split(" ").Length;
                }
                addScope = addScope.PadRight(addScope.Length + spaces - 1);
                templateConfig.CompletedIntegrationSteps[IntegrationSteps.UiAppScopes] = true;
                return match + addScope;
            });

        await fileSystem.File.WriteAllTextAsync(moduleFile, content);
    }

    /// <summary>
    /// Makes the UI module register static HTTP client proxies for the new service's contracts
    /// assembly. It locates the first *.Contracts.csproj anywhere under the output folder, then
    /// that project's module class.
    /// </summary>
    private async Task AddStaticHttpClientProxiesAsync(SolutionBuildPipelineContext context, ITemplateConfigWithTargetUiApplication templateConfig, string uiApplication)
    {
        if (context.TemplateConfig is not ITemplateConfigWithOutputFolderAndSolutionName outputConfig)
        {
            return;
        }

        var fileSystem = context.ServiceProvider.GetRequiredService<IFileSystem>();

        var moduleFile = await FindModuleFileAsync(uiApplication, fileSystem);
        if (moduleFile == null)
        {
            return;
        }

        var contractsPath = fileSystem.Directory.GetFiles(outputConfig.OutputFolder, "*.Contracts.csproj", SearchOption.AllDirectories).FirstOrDefault();
        var contractsModuleFile = contractsPath == null ? null : await FindModuleFileAsync(contractsPath, fileSystem);
        if (contractsModuleFile == null)
        {
            return;
        }

        // The class name comes from the file name. For example, "OrderingContractsModule.cs"
        // produces typeof(OrderingContractsModule).
        var moduleName = fileSystem.Path.GetFileName(contractsModuleFile).RemovePostFix(".cs");

        var toAdd = $".Services.AddStaticHttpClientProxies(typeof({moduleName}).Assembly);";
        var content = await fileSystem.File.ReadAllTextAsync(moduleFile);
        // The pattern matches each `ConfigureServices` signature up to its opening brace, and the
        // registration line is inserted directly after that brace.
        content = Regex.Replace(
            content,
            @"void\s*ConfigureServices\s*\([^{]*\{",
            match =>
            {
                var result = match.ToString();
                var contextVariableName = "context";
                // The result of this inner replace is discarded. It runs only to capture the
                // parameter name, so "ServiceConfigurationContext ctx" yields "ctx". Without a
                // second word, the name stays "context".
                Regex.Replace(
                    match.ToString(),
                    @"ServiceConfigurationContext[^\)]*",
                    innerMatch =>
                    {
                        var variableName = innerMatch.ToString().Split(" ");
                        if (variableName.Length > 1)
                        {
                            contextVariableName = variableName[1];
                        }
                        return string.Empty;
                    });
                return $"{result}{Environment.NewLine}        {contextVariableName}{toAdd}{Environment.NewLine}";
            });

        await fileSystem.File.WriteAllTextAsync(moduleFile, content);
    }

    /// <summary>
    /// Prefers a *Module.cs file directly beside the project file, and falls back to a recursive
    /// search of that folder. Returns null when neither finds one.
    /// </summary>
    private async Task<string?> FindModuleFileAsync(string projectPath, IFileSystem fileSystem)
    {
        //Check for module in the same folder
        if (fileSystem.Directory.GetFiles(Path.GetDirectoryName(projectPath)!, "*Module.cs", SearchOption.TopDirectoryOnly).FirstOrDefault() is {} moduleFile)
        {
            return moduleFile;
        }

        var result = fileSystem.Directory.GetFiles(Path.GetDirectoryName(projectPath)!, "*Module.cs", SearchOption.AllDirectories).FirstOrDefault();
        return result;
    }
}
