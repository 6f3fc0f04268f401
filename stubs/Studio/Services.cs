// Stand-in for the studio's host services that steps and upgraders resolve: background tasks,
// global metadata, elevated starts, Angular solution edits and the command runners for migrations,
// the database migrator and bundling.
using System.Diagnostics;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Volo.Abp.Cli.Utils;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Services
{
    public class AsyncTask
    {
        public string Definition { get; set; } = null!;
        public Func<Task> Task { get; set; } = null!;
    }

    public interface IAsyncTaskService
    {
        Task AddTaskAsync(AsyncTask task, string? groupDescription = null, Guid? taskId = null, bool isCancellable = false,
            bool showInTaskList = true, bool notifyOnCompletion = true, bool notifyOnFailure = true);
    }

    /// <summary>Runs a task as soon as it is added, prints its definition and its outcome; a failure is printed, not thrown.</summary>
    public class AsyncTaskService : IAsyncTaskService, ITransientDependency
    {
        public async Task AddTaskAsync(AsyncTask task, string? groupDescription = null, Guid? taskId = null, bool isCancellable = false,
            bool showInTaskList = true, bool notifyOnCompletion = true, bool notifyOnFailure = true)
        {
            Console.WriteLine($"[task] {task.Definition}");
            try
            {
                await task.Task();
                Console.WriteLine($"[task] {task.Definition}: done");
            }
            catch (Exception e)
            {
                var error = e.Data["Error"] is { } data ? $" ({data.ToString()!.Trim()})" : string.Empty;
                Console.WriteLine($"[task] {task.Definition}: failed: {e.Message}{error}");
            }
        }
    }

    public interface ITaskStatusUpdater
    {
        Task UpdateAsync(Guid taskId, string status);
    }

    public class TaskStatusUpdater : ITaskStatusUpdater, ITransientDependency
    {
        public Task UpdateAsync(Guid taskId, string status)
        {
            Console.WriteLine($"[task] {status}");
            return Task.CompletedTask;
        }
    }

    /// <summary>Adds an EF Core migration by running "dotnet ef migrations add" in the project folder.</summary>
    public class DatabaseMigrationService(ICmdHelper cmdHelper) : ITransientDependency
    {
        public virtual Task AddAsync(string projectFolder, string? dbContext, string? outputDirectory, string migrationName)
        {
            var command = $"dotnet ef migrations add {migrationName}" +
                          (dbContext == null ? "" : $" --context {dbContext}") +
                          (outputDirectory == null ? "" : $" --output-dir {outputDirectory}");
            return CommandRunner.RunAsync(cmdHelper, command, projectFolder);
        }
    }

    /// <summary>Runs the solution's database migrator project.</summary>
    public class DatabaseMigratorService(ICmdHelper cmdHelper) : ITransientDependency
    {
        public virtual Task RunAsync(string migratorProjectFolder) => CommandRunner.RunAsync(cmdHelper, "dotnet run", migratorProjectFolder);
    }

    internal static class CommandRunner
    {
        /// <summary>Runs the command; a non-zero exit, such as a missing tool, is thrown as the command's failure.</summary>
        public static Task RunAsync(ICmdHelper cmdHelper, string command, string workingDirectory)
        {
            var output = cmdHelper.RunCmd(command, out var exitCode, workingDirectory);
            if (exitCode != 0)
            {
                throw new AbpStudioException("AbpStudio:CommandFailed", $"\"{command}\" failed with exit code {exitCode}").WithData("Error", output);
            }

            return Task.CompletedTask;
        }
    }
}

namespace Volo.Abp.Studio.Cmd
{
    /// <summary>Runs the framework's command-line tool; where it is not installed, the command fails.</summary>
    public class AbpCliManager(ICmdHelper cmdHelper) : ITransientDependency
    {
        public virtual Task BundleAsync(string directory, bool force, string? projectType)
            => Services.CommandRunner.RunAsync(cmdHelper, "abp bundle" + (force ? " -f" : "") + (projectType == null ? "" : $" -t {projectType}"), directory);
    }

    public class AngularSolutionManager(ICmdHelper cmdHelper) : ITransientDependency
    {
        /// <summary>Rewrites every environment file named <paramref name="fileName"/> under the Angular folder's src folder.</summary>
        public virtual async Task AdjustEnvironmentAsync(string angularFolder, string pattern, MatchEvaluator evaluator, string fileName)
        {
            var sourceFolder = Path.Combine(angularFolder, "src");
            if (!Directory.Exists(sourceFolder))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(sourceFolder, fileName, SearchOption.AllDirectories))
            {
                await File.WriteAllTextAsync(file, Regex.Replace(await File.ReadAllTextAsync(file), pattern, evaluator));
            }
        }

        /// <summary>Creates an Angular library for the service with the Angular CLI.</summary>
        public virtual Task CreateLibraryAsync(string angularFolder, string libraryName)
        {
            cmdHelper.RunCmd($"npx ng generate library {libraryName.ToKebabCase()}", angularFolder);
            return Task.CompletedTask;
        }
    }
}

namespace Volo.Abp.Studio.MetadataDefinitions
{
    public interface IMetadataInfoLoader
    {
        Task<Dictionary<string, string>> LoadGlobalMetadataAsync();
    }

    /// <summary>Global metadata is a flat JSON object of strings in ~/.studio/global-metadata.json; a missing file gives none.</summary>
    public class MetadataInfoLoader : IMetadataInfoLoader, ITransientDependency
    {
        public static string GlobalMetadataPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".studio", "global-metadata.json");

        public async Task<Dictionary<string, string>> LoadGlobalMetadataAsync()
        {
            return File.Exists(GlobalMetadataPath)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(await File.ReadAllTextAsync(GlobalMetadataPath)) ?? new()
                : new();
        }
    }
}

namespace Volo.Abp.Studio.Permissions
{
    /// <summary>Starts a program with the rights needed to change system files; the stand-in starts it as the current user.</summary>
    public class AdministrativeManager : ITransientDependency
    {
        public virtual void StartAsAdmin(string fileName, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false })!;
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new AbpStudioException("AbpStudio:CommandFailed", $"\"{fileName} {arguments}\" failed with exit code {process.ExitCode}");
            }
        }
    }
}

namespace Volo.Abp.Studio.Kubernetes.Tuneling
{
    public record HostsFileRecord(string Ip, string Name);
}
