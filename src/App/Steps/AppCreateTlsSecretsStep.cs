/*
 * For application solutions that have both Kubernetes configuration and Pro enabled, this step
 * queues a background task with the async task service instead of doing the work inline. The task
 * runs the generated `create-tls-secrets.ps1` script through `pwsh` in the solution's `etc/helm`
 * folder. When global metadata holds a `k8ssuffix` value, the task passes it to the script as the
 * `-User` argument. Standard error is captured and attached to the exception thrown when the
 * script exits non-zero.
 */
using System.Text;
using CliWrap;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.MetadataDefinitions;
using Volo.Abp.Studio.Services;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.App.Steps;

public class AppCreateTlsSecretsStep : SolutionBuildPipelineStep
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        // Any other template config, or either flag being false, makes the step a no-op.
        if (context.TemplateConfig is not AppSolutionTemplateConfig templateConfig ||
            !templateConfig.KubernetesConfiguration || !templateConfig.Pro)
        {
            return;
        }

        // Both services are resolved here, outside the task lambda, and captured by it.
        var asyncTaskService = context.ServiceProvider.GetRequiredService<IAsyncTaskService>();
        var metaDataInfoLoader = context.ServiceProvider.GetRequiredService<IMetadataInfoLoader>();
        await asyncTaskService.AddTaskAsync(new AsyncTask
        {
            Definition = "Creating TLS Secrets",
            Task = async () =>
            {
                var workingDirectory = Path.Combine(templateConfig.OutputFolder, "etc/helm");
                var command = "./create-tls-secrets.ps1";
                
                var globalMetadata = await metaDataInfoLoader.LoadGlobalMetadataAsync();
                var k8SSuffix = globalMetadata.GetValueOrDefault("k8ssuffix");

                if (!k8SSuffix.IsNullOrWhiteSpace())
                {
                    // Single quotes are doubled so the suffix stays inside one PowerShell
                    // single-quoted literal; for example `a'b` becomes `'a''b'`.
                    command += $" -User '{k8SSuffix.Replace("'", "''")}'";
                }

                var errorStream = new StringBuilder();

                // Validation is disabled so a non-zero exit does not throw CliWrap's own
                // exception; the exit code is checked below instead.
                var result = await CliWrap.Cli.Wrap("pwsh")
                    .WithArguments(builder => builder.Add("-Command").Add(command))
                    .WithWorkingDirectory(workingDirectory)
                    .WithValidation(CommandResultValidation.None)
                    .WithStandardErrorPipe(PipeTarget.ToStringBuilder(errorStream))
                    .ExecuteAsync();

                if (result.ExitCode != 0)
                {
                    throw new AbpStudioException("AbpStudio:GeneratingSigningCertificateFailed")
                        .WithData("Error", errorStream.ToString());
                }
            }
        }, "The solution is being prepared before first run in the background tasks", null, false, true, true, true);
    }
}
