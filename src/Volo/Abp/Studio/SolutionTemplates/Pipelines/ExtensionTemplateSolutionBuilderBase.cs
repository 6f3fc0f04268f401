using System.Diagnostics;
using System.Reflection;
using JetBrains.Annotations;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.Solutions;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

/// <summary>
/// Base for builders that add to an existing solution, so generated code can reuse the version
/// numbers that solution already records.
/// </summary>
public class ExtensionTemplateSolutionBuilderBase : PipelinedTemplateSolutionBuilderBase
{
    public ExtensionTemplateSolutionBuilderBase([NotNull] string extensionName) : base(extensionName)
    {
    }

    protected override async Task SetCommonVersionsAsync(SolutionBuilderContext context, TemplateRenderingContextCommonVariables commonVariables)
    {
        // With a target solution, each version falls back to its built-in default only when the
        // loaded solution does not record it; without one, only the defaults are used.
        if (context.TemplateConfig is ITemplateConfigWithTargetSolution configWithTargetSolution)
        {
            var solutionInfo = await context.ServiceProvider.GetRequiredService<SolutionInfoLoader>().LoadAsync(configWithTargetSolution.TargetSolutionPath);

            commonVariables.AbpFrameworkVersion = solutionInfo.VersionInfo?.AbpFramework is not null ? solutionInfo.VersionInfo.AbpFramework : "9.3.6";
            commonVariables.AbpCommercialVersion = solutionInfo.VersionInfo?.AbpCommercial is not null ? solutionInfo.VersionInfo.AbpCommercial : "9.3.6";
            commonVariables.AbpStudioVersion = solutionInfo.VersionInfo?.AbpStudio is not null ? solutionInfo.VersionInfo.AbpStudio : "1.4.2";
            commonVariables.LeptonXVersion = solutionInfo.VersionInfo?.LeptonX is not null ? solutionInfo.VersionInfo.LeptonX : "4.3.6";
            commonVariables.TargetDotnetFramework = solutionInfo.VersionInfo?.TargetDotnetFramework is not null ? solutionInfo.VersionInfo.TargetDotnetFramework : "net9.0";
        }
        else
        {
            commonVariables.TargetDotnetFramework = "net9.0";
            commonVariables.AbpFrameworkVersion = "9.3.6";
            commonVariables.AbpCommercialVersion = "9.3.6";
            commonVariables.AbpStudioVersion = "1.4.2";
            commonVariables.LeptonXVersion = "4.3.6";
        }
        
        // These three values are set on every path, independent of whether a target solution was
        // found.
        commonVariables.CreationTime = DateTimeOffset.UtcNow;
        commonVariables.DotnetDockerImageVersion = "9.0";
        // Records the file version of the assembly holding this type, not of the solution being
        // changed.
        commonVariables.CreatedStudioVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
    }
}
