/*
 * Turns on service options based on which standard modules the target solution already contains.
 * It loads the solution and looks for modules named after the solution with ".SaasService",
 * ".AuditLoggingService" or ".LanguageService" appended.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.Solutions;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Service.Steps;

public class MicroserviceModulesDetectionStep : SolutionBuildPipelineStep
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not ServiceNoLayersSolutionTemplateConfig templateConfig)
        {
            return;
        }
        var solutionInfo = await context.ServiceProvider.GetRequiredService<SolutionInfoLoader>().LoadAsync(templateConfig.TargetSolutionPath);
        // Module keys must equal the solution name plus the suffix exactly. For example, solution
        // "Acme" needs "Acme.SaasService". The checks only switch options on, so any option
        // already set to true stays true.
        if (solutionInfo.Modules.ContainsKey(solutionInfo.Name + ".SaasService"))
        {
            templateConfig.MultiTenancy = true;
        }
        if (solutionInfo.Modules.ContainsKey(solutionInfo.Name + ".AuditLoggingService"))
        {
            templateConfig.AuditLogging = true;
        }
        if (solutionInfo.Modules.ContainsKey(solutionInfo.Name + ".LanguageService"))
        {
            templateConfig.LanguageManagement = true;
        }
    }
}
