/*
 * Works out the UI framework of the target microservice solution and stores it on the no-layers
 * service config. It loads the solution, then each module, then each package, and checks each
 * package's role. The first Blazor-family or MVC role it finds decides the result; if none is
 * found, the result is "no-ui". This means the order of the modules and packages determines the
 * outcome when a solution contains both kinds.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Service;
using Volo.Abp.Studio.Modules;
using Volo.Abp.Studio.Packages;
using Volo.Abp.Studio.Solutions;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Steps;

public class MicroserviceUiFrameworkDetectionStep : SolutionBuildPipelineStep
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not ServiceNoLayersSolutionTemplateConfig templateConfig)
        {
            return;
        }

        var solutionInfoLoader = context.ServiceProvider.GetRequiredService<SolutionInfoLoader>();
        var moduleInfoLoader = context.ServiceProvider.GetRequiredService<IModuleInfoLoader>();
        var packageInfoLoader = context.ServiceProvider.GetRequiredService<IPackageInfoLoader>();
        // TargetSolutionPath must already be set on the config, because it is the only input used
        // here.
        var solutionInfo = await solutionInfoLoader.LoadAsync(templateConfig.TargetSolutionPath);

        foreach (var solutionModuleInfo in solutionInfo.Modules)
        {
            var moduleInfo = await moduleInfoLoader.LoadAsync(solutionModuleInfo.Value.Path);

            foreach (var package in moduleInfo.Packages)
            {
                var packageInfo = await packageInfoLoader.LoadAsync(package.Value.Path);

                // Every Blazor library or host role, server or WebAssembly, maps to the single
                // value "blazor"; other roles fall through to the next package.
                switch (packageInfo.Role)
                {
                    case "lib.blazor":
                    case "lib.blazor-server":
                    case "lib.blazor-wasm":
                    case "host.blazor-server":
                    case "host.blazor-wasm":
                        templateConfig.UiFramework = "blazor";
                        // Returning here stops the scan, so later packages are never checked.
                        return;
                    case "lib.mvc":
                    case "host.mvc":
                        templateConfig.UiFramework = "mvc";
                        return;
                }
            }
        }

        // Reached only when no package had a matching role, including when the solution has no
        // modules or packages.
        templateConfig.UiFramework = "no-ui";
    }
}
