/*
 * Collects version strings as compile-time constants: the target .NET framework moniker, the
 * Docker image tag, and the framework, commercial, Studio and LeptonX versions.
 */
namespace Volo.Abp.Studio.Extensions.StandardTemplates;

public static class AbpStudioExtensionsConsts
{
    public const string TargetDotnetFramework = "net9.0";
    
    public const string DotnetDockerImageVersion = "9.0";

    public const string AbpFrameworkVersion = "9.3.6";

    public const string AbpCommercialVersion = "9.3.6";

    public const string AbpStudioVersion = "1.4.2";

    public const string LeptonXVersion = "4.3.6";
}
