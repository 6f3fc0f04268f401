/*
 * For EF Core microservice solutions that request an initial migration, queues a background task
 * that adds a migration named "Initial" to each service project through DatabaseMigrationService.
 * The administration, BlobStoring and identity databases are always handled. The SaaS, audit
 * logging, chat, GDPR, file management and language databases each depend on their own flag. Each
 * extra service from Services follows. ExecuteAsync returns once the task is queued. Inside the
 * task the migrations run one after another, and the status is updated before each one using the
 * same task id.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.Services;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Steps;

public class MicroserviceCreateInitialMigrationsStep : SolutionBuildPipelineStep
{
    public async override Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        // The step runs only for the "ef" provider with CreateInitialMigration set.
        // CreateAdditionalMicroservicesStep turns this flag off for its child builds.
        if (context.TemplateConfig is not MicroserviceSolutionTemplateConfig templateConfig || 
            templateConfig.DatabaseProvider != "ef" || 
            !templateConfig.CreateInitialMigration)
        {
            return;
        }

        var asyncTaskService = context.ServiceProvider.GetRequiredService<IAsyncTaskService>();

        var migrationService = context.ServiceProvider.GetRequiredService<DatabaseMigrationService>();

        var taskStatusUpdater = context.ServiceProvider.GetRequiredService<ITaskStatusUpdater>();

        // The id is created beforehand so that the lambda's status updates and the task
        // registration refer to the same task.
        var taskId = Guid.NewGuid();

        // All the migrations are awaited in a single lambda, so if one throws, the remaining ones
        // in this task do not run.
        await asyncTaskService.AddTaskAsync(new AsyncTask
        {
            Definition = "Creating initial migrations",
            Task = async () =>
            {
                await taskStatusUpdater.UpdateAsync(taskId, "Administration database");
                // The administration project holds two DbContexts, so both calls name their
                // context. The BlobStoring call also passes "Migrations/BlobStoring".
                await migrationService.AddAsync(Path.Combine(templateConfig.OutputFolder, "services", "administration", templateConfig.SolutionName.FullName + ".AdministrationService"), "AdministrationServiceDbContext", null, "Initial");
                await taskStatusUpdater.UpdateAsync(taskId, "BlobStoring database");
                await migrationService.AddAsync(Path.Combine(templateConfig.OutputFolder, "services", "administration", templateConfig.SolutionName.FullName + ".AdministrationService"), "BlobStoringDbContext", "Migrations/BlobStoring", "Initial");
                await taskStatusUpdater.UpdateAsync(taskId, "Identity database");
                // The other services pass null for the context name and the third argument.
                await migrationService.AddAsync(Path.Combine(templateConfig.OutputFolder, "services", "identity", templateConfig.SolutionName.FullName + ".IdentityService"), null, null, "Initial");
                if (templateConfig.MultiTenancy)
                {
                    await taskStatusUpdater.UpdateAsync(taskId, "SaaS database");
                    await migrationService.AddAsync(Path.Combine(templateConfig.OutputFolder, "services", "saas", templateConfig.SolutionName.FullName + ".SaasService"), null, null, "Initial");
                }
                if (templateConfig.AuditLogging)
                {
                    await taskStatusUpdater.UpdateAsync(taskId, "AuditLogging database");
                    await migrationService.AddAsync(Path.Combine(templateConfig.OutputFolder, "services", "audit-logging", templateConfig.SolutionName.FullName + ".AuditLoggingService"), null, null, "Initial");
                }
                if (templateConfig.Chat)
                {
                    await taskStatusUpdater.UpdateAsync(taskId, "Chat database");
                    await migrationService.AddAsync(Path.Combine(templateConfig.OutputFolder, "services", "chat", templateConfig.SolutionName.FullName + ".ChatService"), null, null, "Initial");
                }
                if (templateConfig.Gdpr)
                {
                    await taskStatusUpdater.UpdateAsync(taskId, "Gdpr database");
                    await migrationService.AddAsync(Path.Combine(templateConfig.OutputFolder, "services", "gdpr", templateConfig.SolutionName.FullName + ".GdprService"), null, null, "Initial");
                }
                if (templateConfig.FileManagement)
                {
                    await taskStatusUpdater.UpdateAsync(taskId, "File Management database");
                    await migrationService.AddAsync(Path.Combine(templateConfig.OutputFolder, "services", "file-management", templateConfig.SolutionName.FullName + ".FileManagementService"), null, null, "Initial");
                }
                if (templateConfig.DynamicLocalization)
                {
                    await taskStatusUpdater.UpdateAsync(taskId, "Language Service database");
                    await migrationService.AddAsync(Path.Combine(templateConfig.OutputFolder, "services", "language", templateConfig.SolutionName.FullName + ".LanguageService"), null, null, "Initial");
                }

                // The folder follows the normalization used in CreateAdditionalMicroservicesStep,
                // while the project name keeps the raw service name. For example,
                // "OrderingService" in Acme maps to services/ordering/Acme.OrderingService.
                foreach (var service in templateConfig.Services)
                {
                    await taskStatusUpdater.UpdateAsync(taskId, service + " database");
                    await migrationService.AddAsync(
                        Path.Combine(
                                templateConfig.OutputFolder,
                                "services",
                                service.RemovePostFix(StringComparison.InvariantCultureIgnoreCase, "service").ToKebabCase(),
                                templateConfig.SolutionName.FullName + "." + service),
                        null, null, "Initial");
                }
            }
        }, "The solution is being prepared before first run in the background tasks", taskId, false, true, true, true);
    }
}
