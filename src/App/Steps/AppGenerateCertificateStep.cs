/*
 * This step queues a background task that creates the AuthServer signing certificate for each
 * project that needs one. The task scans every `*Module.cs` file under the solution's output
 * folder and looks for a call to `AddProductionEncryptionAndSigningCertificate("openiddict.pfx`.
 * For each match, it runs `dotnet dev-certs https` through `pwsh` in that file's directory and
 * exports `openiddict.pfx` protected by `AuthServerDefaultPassPhrase`. The step works with any
 * template config that implements both the output-folder interface and the AuthServer-encryption
 * interface.
 */
using System.Text;
using CliWrap;
using CliWrap.Buffered;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.Services;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.App.Steps;

public class AppGenerateCertificateStep : SolutionBuildPipelineStep
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        // The `as` casts yield null when the config lacks an interface, so the single null check
        // below covers both a missing interface and an unset value.
        var outputFolder = (context.TemplateConfig as ITemplateConfigWithOutputFolderAndSolutionName)?.OutputFolder;
        var authServerDefaultPassPhrase = (context.TemplateConfig as ITemplateConfigWithAuthServerStringEncryption)?
            .AuthServerDefaultPassPhrase;

        if (outputFolder == null || authServerDefaultPassPhrase == null)
        {
            return;
        }
        
        await context.ServiceProvider.GetRequiredService<IAsyncTaskService>()
            .AddTaskAsync(new AsyncTask
            {
                Definition = "Generating Signing-Certificate for AuthServer",
                Task = async () =>
                {
                    // The search is recursive, so modules in nested project folders are found too.
                    var startupModules = Directory.GetFiles(outputFolder, "*Module.cs",
                        SearchOption.AllDirectories);

                    foreach (var startupModule in startupModules)
                    {
                        // A plain substring match on the whole file text is used; only modules
                        // that reference the literal `openiddict.pfx` trigger generation.
                        if ((await File.ReadAllTextAsync(startupModule))
                            .Contains("AddProductionEncryptionAndSigningCertificate(\"openiddict.pfx"))
                        {
                            // The certificate is written beside the module file that references
                            // it.
                            var workingDirectory = Path.GetDirectoryName(startupModule);
                            
                            if (workingDirectory != null)
                            {
                                // Certificates are generated one module at a time; a failure
                                // throws and stops the remaining modules.
                                await GenerateCert(authServerDefaultPassPhrase, workingDirectory);
                            }
                        }
                    }
                }
            }, "The solution is being prepared before first run in the background tasks", null, false, true, true, true);
    }
    
    private static async Task GenerateCert(string authServerDefaultPassPhrase, string workingDirectory)
    {
        var errorStream = new StringBuilder();
        // The passphrase has its single quotes doubled so it stays one PowerShell literal. Output
        // is buffered, and exit-code validation is left to the check below.
        var generateSigningCertificateResult = await CliWrap.Cli.Wrap("pwsh")
            .WithArguments(builder => builder.Add("-Command")
                .Add("dotnet dev-certs https -v -ep ./openiddict.pfx -p '" +
                     authServerDefaultPassPhrase.Replace("'", "''") + "'"))
            .WithWorkingDirectory(workingDirectory)
            .WithValidation(CommandResultValidation.None)
            .WithStandardErrorPipe(PipeTarget.ToStringBuilder(errorStream))
            .ExecuteBufferedAsync();

        if (generateSigningCertificateResult.ExitCode != 0)
        {
            throw new AbpStudioException("AbpStudio:GeneratingSigningCertificateFailed")
                .WithData("Error", errorStream.ToString());
        }
    }
}
