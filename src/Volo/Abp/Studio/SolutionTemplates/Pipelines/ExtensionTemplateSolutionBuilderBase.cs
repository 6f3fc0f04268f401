/*
 * Fills in the version and timestamp variables that the pipelined solution builder shares with its
 * templates. It chooses between the versions recorded in an existing target solution and the
 * extension's built-in constants.
 */
using System.Diagnostics;
using System.Reflection;
using JetBrains.Annotations;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.Extensions.StandardTemplates;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.Solutions;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public class ExtensionTemplateSolutionBuilderBase : PipelinedTemplateSolutionBuilderBase
{
    /// <summary>
    /// Only forwards the extension name to the base builder.
    /// </summary>
    public ExtensionTemplateSolutionBuilderBase([NotNull] string extensionName) : base(extensionName)
    {
    }

    protected override async Task SetCommonVersionsAsync(SolutionBuilderContext context, TemplateRenderingContextCommonVariables commonVariables)
    {
        // When the config points at an existing solution, that solution's recorded versions win
        // field by field. For example, if its VersionInfo has an AbpFramework value but no LeptonX
        // value, the framework version comes from the solution and LeptonX from the constant. A
        // null VersionInfo falls back to the constants for all five fields.
        if (context.TemplateConfig is ITemplateConfigWithTargetSolution configWithTargetSolution)
        {
            var solutionInfo = await context.ServiceProvider.GetRequiredService<SolutionInfoLoader>().LoadAsync(configWithTargetSolution.TargetSolutionPath);

            commonVariables.AbpFrameworkVersion = solutionInfo.VersionInfo?.AbpFramework ?? AbpStudioExtensionsConsts.AbpFrameworkVersion;
            commonVariables.AbpCommercialVersion = solutionInfo.VersionInfo?.AbpCommercial ?? AbpStudioExtensionsConsts.AbpCommercialVersion;
            commonVariables.AbpStudioVersion = solutionInfo.VersionInfo?.AbpStudio ?? AbpStudioExtensionsConsts.AbpStudioVersion;
            commonVariables.LeptonXVersion = solutionInfo.VersionInfo?.LeptonX ?? AbpStudioExtensionsConsts.LeptonXVersion;
            commonVariables.TargetDotnetFramework = solutionInfo.VersionInfo?.TargetDotnetFramework ?? AbpStudioExtensionsConsts.TargetDotnetFramework;
        }
        else
        {
            commonVariables.TargetDotnetFramework = AbpStudioExtensionsConsts.TargetDotnetFramework;
            commonVariables.AbpFrameworkVersion = AbpStudioExtensionsConsts.AbpFrameworkVersion;
            commonVariables.AbpCommercialVersion = AbpStudioExtensionsConsts.AbpCommercialVersion;
            commonVariables.AbpStudioVersion = AbpStudioExtensionsConsts.AbpStudioVersion;
            commonVariables.LeptonXVersion = AbpStudioExtensionsConsts.LeptonXVersion;
        }
        
        // These are set whichever branch ran: the creation time in UTC, the Docker image version
        // always from the constant, and CreatedStudioVersion from the file version of the assembly
        // that holds this class.
        commonVariables.CreationTime = DateTimeOffset.UtcNow;
        commonVariables.DotnetDockerImageVersion = AbpStudioExtensionsConsts.DotnetDockerImageVersion;
        commonVariables.CreatedStudioVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
    }
}
