/*
 * For microservice solutions with Kubernetes configuration, queues a background task that runs
 * create-tls-secrets.ps1 with pwsh in the generated etc/helm folder. An optional user suffix, read
 * from the global metadata key "k8ssuffix", is passed to the script as -User. The command's exit
 * code is checked by hand, and a non-zero code raises an AbpStudioException that carries the
 * captured standard error.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using CliWrap;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.Studio.MetadataDefinitions;
using Volo.Abp.Studio.Services;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Steps;

public class MicroserviceCreateTlsSecretsStep : SolutionBuildPipelineStep
{
    public async override Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not MicroserviceSolutionTemplateConfig templateConfig ||
            !templateConfig.KubernetesConfiguration)
        {
            return;
        }

        var asyncTaskService = context.ServiceProvider.GetRequiredService<IAsyncTaskService>();

        var metaDataInfoLoader = context.ServiceProvider.GetRequiredService<IMetadataInfoLoader>();

        await asyncTaskService.AddTaskAsync(new AsyncTask()
        {
            Definition = "Creating TLS Secrets",
            Task = async () =>
            {
                // It needs k8s running (Kubernetes in docker desktop (local), minikube, kind) and kubectl configured to connect the cluster:
                //   minikube start --cpus=12 --memory=19456 --driver=docker
                //   minikube addons enable ingress
                // note: update values of the script according your development environments (common).

                string workingDirectory = Path.Combine(templateConfig.OutputFolder, "etc/helm");

                // The script path is relative, so it resolves against the working directory set
                // below.
                var args = new List<string> { "-File", "./create-tls-secrets.ps1" };

                var globalMetadataInfo = await metaDataInfoLoader.LoadGlobalMetadataAsync();

                // The value is null when the key is absent, and in that case no -User argument is
                // added.
                var userPostFix = globalMetadataInfo.GetValueOrDefault("k8ssuffix");
                
                if (!userPostFix.IsNullOrWhiteSpace())
                {
                    args.Add("-User");
                    args.Add(userPostFix!);
                }

                var errorStream = new StringBuilder();

                // Validation is turned off so that CliWrap does not throw on a non-zero exit,
                // which lets the check below attach the captured standard error.
                var result = await CliWrap.Cli.Wrap("pwsh")
                    .WithArguments(args)
                    .WithWorkingDirectory(workingDirectory)
                    .WithValidation(CommandResultValidation.None)
                    .WithStandardErrorPipe(PipeTarget.ToStringBuilder(errorStream))
                    .ExecuteAsync();
                
                if (result.ExitCode != 0)
                {
                    // The exception carries the error output under "Error" and is logged at
                    // Information level.
                    throw new AbpStudioException("AbpStudio:GeneratingSigningCertificateFailed", logLevel: LogLevel.Information)
                        .WithData("Error", errorStream.ToString());
                }
            }
        }, "The solution is being prepared before first run in the background tasks", null, false, true, true, true);
    }
}
