/*
 * Queues the creation of the first Entity Framework migration for a newly added service as a
 * background task. It acts only for a service configuration that uses the "ef" provider and asks
 * for an initial migration. Because the work is queued, the step returns before the migration
 * exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;
using Volo.Abp.Studio.Services;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Service.Steps;

public class CreateInitialMigrationsStep : SolutionBuildPipelineStep
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not ServiceNoLayersSolutionTemplateConfig templateConfig ||
            templateConfig.DatabaseProvider != "ef" ||
            !templateConfig.CreateInitialMigration)
        {
            return;
        }

        var asyncTaskService = context.ServiceProvider.GetRequiredService<IAsyncTaskService>();
        var migrationService = context.ServiceProvider.GetRequiredService<DatabaseMigrationService>();

        await asyncTaskService.AddTaskAsync(new AsyncTask
        {
            Definition = $"Creating initial migration: {templateConfig.SolutionName.ProjectName}",
            Task = async () =>
            {
                // The service folder is the first top-level folder in the output whose name ends
                // with the project name. If none matches, `First` throws
                // `InvalidOperationException` inside the queued task.
                var serviceFolder = Directory.GetDirectories(
                    templateConfig.OutputFolder,
                    $"*{templateConfig.SolutionName.ProjectName}",
                    SearchOption.TopDirectoryOnly).First();
                
                // The context name is the project name plus "DbContext", so "Ordering" uses
                // "OrderingDbContext", and the migration is named "Initial".
                await migrationService.AddAsync(
                    serviceFolder,
                    templateConfig.SolutionName.ProjectName + "DbContext",
                    null,
                    "Initial");
            }
        }, "The solution is being prepared before first run in the background tasks");
    }
}
