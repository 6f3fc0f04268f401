/*
 * Renders the generated README.md as a Scriban template, so its text can branch on which
 * integration steps were completed. The IntegrationSteps type and the CompletedIntegrationSteps
 * dictionary are pushed as globals, and the rendered text replaces the file. Any parse or render
 * error is only printed to the console, and the file is left unchanged.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Scriban;
using Scriban.Runtime;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Service.Steps;

public class AdjustReadMeStep : ModuleIntegrationStepBase
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not ITemplateConfigWithTargetSolutionIntegration templateConfig)
        {
            return;
        }

        var fileSystem = context.ServiceProvider.GetRequiredService<IFileSystem>();
        var readMeFilePath = Path.Combine(templateConfig.OutputFolder, "README.md");
        if (fileSystem.File.Exists(readMeFilePath) is false)
        {
            return;
        }
        
        var content = await fileSystem.File.ReadAllTextAsync(readMeFilePath);

        try
        {
            // Wrapping the dictionary in an anonymous object lets Import expose it as a member of
            // the global scope, alongside the step names imported from IntegrationSteps.
            var integrationSteps = new { templateConfig.CompletedIntegrationSteps };
            var scriptObject = new ScriptObject();
            var templateContext = new TemplateContext();
            scriptObject.Import(typeof(IntegrationSteps));
            scriptObject.Import(integrationSteps);
            templateContext.PushGlobal(scriptObject);

            var result = await Template.Parse(content).RenderAsync(templateContext);
            // A null render result leaves the README as it was.
            if (result == null)
            {
                return;
            }
            
            await fileSystem.File.WriteAllTextAsync(readMeFilePath, result);
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
        }
    }
}
