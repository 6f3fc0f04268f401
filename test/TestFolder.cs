/*
 * Gives each test a temporary root folder with helpers to write, read and test files by relative
 * path, and builds solutions through a freshly started standard templates module. Start points
 * TemplatesRootFolder at Root/templates and then applies the caller's service overrides;
 * BuildAsync starts a new provider for each build, resolves ISolutionBuilder, runs the named
 * template with the given config and disposes the provider once the build ends. RecordingCmdHelper
 * stands in for the command runner: it keeps each command with its working folder and answers with
 * a configurable exit code.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Cli.Utils;
using Volo.Abp.Modularity;
using Volo.Abp.Studio.Extensions.StandardTemplates;
using Volo.Abp.Studio.SolutionTemplates;

// The licence, the developer key and the command-line flag are static host state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StandardTemplates.Tests;

/// <summary>A temporary folder with a "templates" folder, and the module started the way the example starts it.</summary>
public sealed class TestFolder : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new folder with a unique name under the system temp path for
    /// each instance.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("standard-templates-").FullName;

    public string PathOf(string relativePath) => Path.Combine(Root, relativePath);

    public string Write(string relativePath, string content)
    {
        var path = PathOf(relativePath);
        // Missing parent folders are created first; the path is combined under Root, so
        // GetDirectoryName always has a value.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public string Read(string relativePath) => File.ReadAllText(PathOf(relativePath));

    public bool Exists(string relativePath) => File.Exists(PathOf(relativePath));

    public ServiceProvider Start(Action<IServiceCollection>? replaceServices = null)
        => ModuleBootstrapper.Start<AbpStudioExtensionsStandardTemplatesCoreModule>(services =>
        {
            // Tests therefore place templates under templates/<template name>/ in the root.
            services.Configure<AbpStudioSolutionTemplateOptions>(o => o.TemplatesRootFolder = PathOf("templates"));
            // Runs after the templates root is set, so a caller's registrations come last.
            replaceServices?.Invoke(services);
        });

    public async Task<string?> BuildAsync(string templateName, SolutionBuilderTemplateConfig config, Action<IServiceCollection>? replaceServices = null)
    {
        using var services = Start(replaceServices);
        // The provider is disposed once the awaited build has finished, because of the using
        // declaration.
        return await services.GetRequiredService<ISolutionBuilder>().BuildAsync(new SolutionBuilderContext(services, templateName, config));
    }

    /// <summary>
    /// Deletes the whole tree recursively, including every generated output.
    /// </summary>
    public void Dispose() => Directory.Delete(Root, true);
}

/// <summary>Records the commands instead of running them; <see cref="ExitCode"/> answers each one.</summary>
public class RecordingCmdHelper : ICmdHelper
{
    /// <summary>
    /// Commands are appended in the order they were run, with the working folder of each.
    /// </summary>
    public List<(string Command, string Folder)> Commands { get; } = [];

    /// <summary>
    /// Returns 0 for every command unless a test sets another function.
    /// </summary>
    public Func<string, int> ExitCode { get; set; } = _ => 0;

    /// <summary>
    /// Delegates to the overload below and discards the exit code.
    /// </summary>
    public string RunCmd(string command, string workingDirectory) => RunCmd(command, out _, workingDirectory);

    public string RunCmd(string command, out int exitCode, string workingDirectory)
    {
        Commands.Add((command, workingDirectory));
        exitCode = ExitCode(command);
        // No output is produced, so callers always receive an empty string.
        return string.Empty;
    }
}
