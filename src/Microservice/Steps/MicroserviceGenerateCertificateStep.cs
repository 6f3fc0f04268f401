/*
 * For every microservice solution, queues a background task that runs "dotnet dev-certs https" in
 * the AuthServer project folder. The task exports a verbose-generated certificate to
 * openiddict.pfx, protected by AuthServerDefaultPassPhrase. A non-zero exit code raises an
 * AbpStudioException that carries the captured standard error.
 */
using System.IO;
using System.Threading.Tasks;
using CliWrap;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.Studio.Services;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Steps;

public class MicroserviceGenerateCertificateStep : SolutionBuildPipelineStep
{
    public async override Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        // Unlike the TLS step, this one has no further flag, so every microservice config gets the
        // certificate task.
        if (context.TemplateConfig is not MicroserviceSolutionTemplateConfig templateConfig)
        {
            return;
        }

        var asyncTaskService = context.ServiceProvider.GetRequiredService<IAsyncTaskService>();

        await asyncTaskService.AddTaskAsync(new AsyncTask()
        {
            Definition = "Generating Signing-Certificate for AuthServer",
            Task = async () =>
            {
                // unfortunately the cross-platform support before dotnet 9.0.300 not work since encryption not supported on linux
                // workaround exists via extra openssl binary: https://github.com/dotnet/aspnetcore/issues/53546
                // note: situation is looks better with dotnet 9.0.300, it automatically fallback to openssl when encryption is not supported on linux
                
                string workingDirectory = Path.Combine(templateConfig.OutputFolder, "apps/auth-server/" + templateConfig.SolutionName.FullName + ".AuthServer");

                var errorStream = new System.Text.StringBuilder();

                // "-ep" writes the file relative to the working directory, and a null passphrase
                // is passed as an empty string.
                var result = await CliWrap.Cli.Wrap("dotnet")
                    .WithArguments(new[] { "dev-certs", "https", "-v", "-ep", "./openiddict.pfx", "-p", templateConfig.AuthServerDefaultPassPhrase ?? string.Empty })
                    .WithWorkingDirectory(workingDirectory)
                    .WithValidation(CommandResultValidation.None)
                    .WithStandardErrorPipe(PipeTarget.ToStringBuilder(errorStream))
                    .ExecuteAsync();

                // Validation is turned off above, so this exit code check is the only place a
                // failure is detected.
                if (result.ExitCode != 0)
                {
                    throw new AbpStudioException("AbpStudio:GeneratingSigningCertificateFailed", logLevel: LogLevel.Information)
                        .WithData("Error", errorStream.ToString());
                }
            }
        }, "The solution is being prepared before first run in the background tasks", null, false, true, true, true);
    }
}
