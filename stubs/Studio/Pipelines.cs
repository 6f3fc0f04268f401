// Stand-in for the studio's template pipeline: the builder base that runs a template's steps and
// renders its files, the step and context types, and the host's own steps. Steps that only the
// studio's window needs are plain stand-ins that do nothing.
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Scriban;
using Scriban.Runtime;
using Scriban.Syntax;
using Volo.Abp.Cli.LIbs;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Cli.ProjectBuilding.Building.Steps;
using Volo.Abp.Cli.ProjectBuilding.Files;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Modules;
using Volo.Abp.Studio.Services;
using Volo.Abp.Studio.Solutions;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates.Common.Helpers;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines
{
    public class SolutionBuildPipelineContext(IServiceProvider serviceProvider, SolutionBuilderTemplateConfig templateConfig)
    {
        public IServiceProvider ServiceProvider { get; } = serviceProvider;
        public SolutionBuilderTemplateConfig TemplateConfig { get; } = templateConfig;
        public List<FileEntry> Files { get; } = [];
    }

    public abstract class SolutionBuildPipelineStep
    {
        public abstract Task ExecuteAsync(SolutionBuildPipelineContext context);
    }

    /// <summary>Values that every template file can use when it is rendered.</summary>
    public class TemplateRenderingContextCommonVariables
    {
        public string? TargetDotnetFramework { get; set; }
        public string? AbpFrameworkVersion { get; set; }
        public string? AbpCommercialVersion { get; set; }
        public string? AbpStudioVersion { get; set; }
        public string? LeptonXVersion { get; set; }
        public string? DotnetDockerImageVersion { get; set; }
        public string? CreatedStudioVersion { get; set; }
        public DateTimeOffset CreationTime { get; set; }
    }

    /// <summary>
    /// Runs a template: fills unset launch ports, runs the beginning steps, sets the common
    /// versions, renders the template's files with Scriban, runs the after-rendering steps,
    /// replaces the placeholder names with the solution name, writes the files under the output
    /// folder and runs the after-creation steps.
    /// </summary>
    public abstract class PipelinedTemplateSolutionBuilderBase(string extensionName)
    {
        protected virtual void AddCustomStepsToTheBeginning(List<SolutionBuildPipelineStep> steps)
        {
        }

        protected virtual void AddCustomStepsAfterTemplateRendering(List<SolutionBuildPipelineStep> steps)
        {
        }

        protected virtual void AddCustomStepsAfterSolutionCreation(List<SolutionBuildPipelineStep> steps)
        {
        }

        protected virtual Task SetCommonVersionsAsync(SolutionBuilderContext context, TemplateRenderingContextCommonVariables commonVariables)
            => Task.CompletedTask;

        public virtual async Task<string?> BuildAsync(SolutionBuilderContext context)
        {
            var config = context.TemplateConfig;
            if (config is ITemplateConfigWithRandomLaunchPorts portsConfig && (portsConfig.LaunchPorts == null || portsConfig.LaunchPorts.Count == 0))
            {
                portsConfig.LaunchPorts = RandomPortGenerator.GeneratePortsWithName(portsConfig.GetLaunchPortNames());
            }

            var pipelineContext = new SolutionBuildPipelineContext(context.ServiceProvider, config);
            await RunStepsAsync(pipelineContext, AddCustomStepsToTheBeginning);

            var commonVariables = new TemplateRenderingContextCommonVariables();
            await SetCommonVersionsAsync(context, commonVariables);
            var templatesRoot = context.ServiceProvider.GetRequiredService<IOptions<AbpStudioSolutionTemplateOptions>>().Value.TemplatesRootFolder;
            pipelineContext.Files.AddRange(RenderTemplateFiles(Path.Combine(templatesRoot, context.TemplateName), commonVariables, config));
            await RunStepsAsync(pipelineContext, AddCustomStepsAfterTemplateRendering);

            var outputFolder = (config as ITemplateConfigWithOutputFolderAndSolutionName)?.OutputFolder
                               ?? throw new AbpStudioException(message: "The template config names no output folder.");
            ReplacePlaceholders(pipelineContext.Files, config);
            foreach (var file in pipelineContext.Files)
            {
                var path = Path.Combine(outputFolder, file.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllBytesAsync(path, file.Bytes);
            }

            await RunStepsAsync(pipelineContext, AddCustomStepsAfterSolutionCreation);
            return outputFolder;
        }

        private static async Task RunStepsAsync(SolutionBuildPipelineContext context, Action<List<SolutionBuildPipelineStep>> addSteps)
        {
            var steps = new List<SolutionBuildPipelineStep>();
            addSteps(steps);
            foreach (var step in steps)
            {
                await step.ExecuteAsync(context);
            }
        }

        private static IEnumerable<FileEntry> RenderTemplateFiles(string templateFolder, TemplateRenderingContextCommonVariables commonVariables, SolutionBuilderTemplateConfig config)
        {
            if (!Directory.Exists(templateFolder))
            {
                throw new AbpStudioException("AbpStudio:TemplateNotFound", "Template folder not found: " + templateFolder);
            }

            var model = new ScriptObject();
            model.Import(commonVariables, renamer: member => member.Name);
            model.Import(config, renamer: member => member.Name);

            foreach (var path in Directory.GetFiles(templateFolder, "*", SearchOption.AllDirectories).Order())
            {
                var name = Path.GetRelativePath(templateFolder, path).EnsureForwardSlash();
                var bytes = File.ReadAllBytes(path);
                if (bytes.Contains((byte)0))
                {
                    yield return new FileEntry(name, bytes, true);
                    continue;
                }

                yield return new FileEntry(name, Render(Encoding.UTF8.GetString(bytes), path, model) is { } text ? Encoding.UTF8.GetBytes(text) : bytes);
            }
        }

        /// <summary>The rendered text, or null when the text can't be parsed or uses a variable that the model doesn't have.</summary>
        private static string? Render(string text, string path, ScriptObject model)
        {
            var template = Template.Parse(text, path);
            if (template.HasErrors)
            {
                return null;
            }

            var templateContext = new TemplateContext { MemberRenamer = member => member.Name, StrictVariables = true };
            templateContext.PushGlobal(model);
            try
            {
                return template.Render(templateContext);
            }
            catch (ScriptRuntimeException)
            {
                return null;
            }
        }

        /// <summary>
        /// The placeholder is the config's CompanyAndProjectNamePlaceholder, or
        /// "MyCompanyName.MyProjectName". With a custom placeholder, "MyCompanyName.MyProjectName"
        /// stands for the target solution.
        /// </summary>
        private static void ReplacePlaceholders(List<FileEntry> files, SolutionBuilderTemplateConfig config)
        {
            if (config is not ITemplateConfigWithOutputFolderAndSolutionName { SolutionName: { } solutionName })
            {
                return;
            }

            const string defaultPlaceholder = "MyCompanyName.MyProjectName";
            if (config is ITemplateConfigWithCustomPlaceholders custom)
            {
                RenameHelper.RenameAll(files, custom.CompanyAndProjectNamePlaceholder.FullName, solutionName.FullName);
                if (config is ITemplateConfigWithTargetSolution { TargetSolutionPath: { } targetSolutionPath })
                {
                    RenameAll(files, SolutionName.Parse(Path.GetFileNameWithoutExtension(targetSolutionPath)));
                }

                return;
            }

            RenameAll(files, solutionName);

            void RenameAll(List<FileEntry> entries, SolutionName name)
            {
                RenameHelper.RenameAll(entries, defaultPlaceholder, name.FullName);
                if (name.CompanyName != null)
                {
                    RenameHelper.RenameAll(entries, "MyCompanyName", name.CompanyName);
                }

                RenameHelper.RenameAll(entries, "MyProjectName", name.ProjectName);
            }
        }
    }

    /// <summary>A step that works on the solution that the new part is added to.</summary>
    public abstract class ModuleIntegrationStepBase : SolutionBuildPipelineStep
    {
        /// <summary>The .abppkg path of the named package in any module of the solution, or null.</summary>
        protected async Task<string?> FindPackageInSolutionAsync(SolutionBuildPipelineContext context, string solutionPath, string packageName)
        {
            var solution = await context.ServiceProvider.GetRequiredService<SolutionInfoLoader>().LoadAsync(solutionPath);
            var moduleInfoLoader = context.ServiceProvider.GetRequiredService<IModuleInfoLoader>();
            foreach (var module in solution.Modules.Values.Where(m => File.Exists(m.Path)))
            {
                var moduleInfo = await moduleInfoLoader.LoadAsync(module.Path);
                if (moduleInfo.Packages.TryGetValue(packageName, out var package))
                {
                    return package.Path;
                }
            }

            return null;
        }
    }

    /// <summary>The target solution must have been made from the named template.</summary>
    public class SolutionTypeConfirmStep(string templateName) : SolutionBuildPipelineStep
    {
        public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
        {
            if (context.TemplateConfig is not ITemplateConfigWithTargetSolution config)
            {
                return;
            }

            var solution = await context.ServiceProvider.GetRequiredService<SolutionInfoLoader>().LoadAsync(config.TargetSolutionPath);
            if (solution.Template != templateName)
            {
                throw new AbpStudioException("AbpStudio:WrongSolutionType", $"This can only be added to a {templateName} solution; {solution.Name} is a {solution.Template} solution.");
            }
        }
    }

    /// <summary>Records the new module (its .abpmdl file) and the config's runnable applications in the target .abpsln.</summary>
    public class AddNewAbpModuleToAbpSolutionStep : SolutionBuildPipelineStep
    {
        public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
        {
            if (context.TemplateConfig is not ITemplateConfigWithTargetSolution config || config.TargetSolutionPath.IsNullOrWhiteSpace())
            {
                return;
            }

            var solution = JObject.Parse(await File.ReadAllTextAsync(config.TargetSolutionPath));
            var moduleFile = Directory.GetFiles(config.OutputFolder, "*.abpmdl").FirstOrDefault()
                             ?? Directory.GetFiles(config.OutputFolder, "*.abpmdl", SearchOption.AllDirectories).FirstOrDefault();
            if (moduleFile != null)
            {
                var modules = (JObject)(solution["modules"] ??= new JObject());
                modules[Path.GetFileNameWithoutExtension(moduleFile)] = new JObject
                {
                    ["path"] = PathHelper.GetRelativePath(config.TargetSolutionPath, moduleFile),
                    ["folder"] = (config as ITemplateConfigWithSolutionFolder)?.SolutionFolder
                };
            }

            if (config is ITemplateConfigWithRunnableApplicationContribution contribution)
            {
                var applications = (JArray)(solution["runnableApplications"] ??= new JArray());
                foreach (var application in await contribution.GetRunnableApplicationsAsync())
                {
                    applications.Add(JObject.FromObject(application));
                }
            }

            await File.WriteAllTextAsync(config.TargetSolutionPath, solution.ToString());
        }
    }

    /// <summary>Installs the client libraries of the new solution in a background task when the config asks for it.</summary>
    public class SolutionInstallLibsStep : SolutionBuildPipelineStep
    {
        public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
        {
            if (context.TemplateConfig is not (ITemplateConfigWithInstallLibsOption { RunInstallLibs: true } and ITemplateConfigWithOutputFolderAndSolutionName config))
            {
                return;
            }

            var installLibsService = context.ServiceProvider.GetRequiredService<IInstallLibsService>();
            await context.ServiceProvider.GetRequiredService<IAsyncTaskService>().AddTaskAsync(new AsyncTask
            {
                Definition = "Installing client-side libraries",
                Task = () => installLibsService.InstallLibsAsync(config.OutputFolder)
            }, "The solution is being prepared before first run in the background tasks");
        }
    }

    /// <summary>Plain stand-in for a step that only the studio's window needs: it does nothing here.</summary>
    public abstract class HostOnlyPipelineStep : SolutionBuildPipelineStep
    {
        public override Task ExecuteAsync(SolutionBuildPipelineContext context) => Task.CompletedTask;
    }

    public class TestConnectionStringStep : HostOnlyPipelineStep;
    public class SolutionFileCleanStep : HostOnlyPipelineStep;
    public class LocalReferenceConverterStep : HostOnlyPipelineStep;
    public class UpdateSolutionCreationHistoryStep : HostOnlyPipelineStep;
    public class DatabaseSynchronizationStep : HostOnlyPipelineStep;
    public class SolutionProgressiveWebAppSupportStep : HostOnlyPipelineStep;
    public class CreateAdditionalModulesStep : HostOnlyPipelineStep;
    public class SolutionSendAnalyticsStep : HostOnlyPipelineStep;
    public class ZipSubModulesStep : HostOnlyPipelineStep;
    public class FillDatabaseConnectionStringsStep : HostOnlyPipelineStep;
    public class FillStringEncryptionStep : HostOnlyPipelineStep;
}
