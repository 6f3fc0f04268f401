// Stand-in for the application framework's text templating (template definitions from providers,
// files from the virtual file system, rendered with Scriban) and its telemetry service (plain:
// nothing is sent anywhere).
using Microsoft.Extensions.Options;
using Scriban;
using Scriban.Runtime;
using Volo.Abp.DependencyInjection;
using Volo.Abp.VirtualFileSystem;

namespace Volo.Abp.TextTemplating
{
    public abstract class TemplateDefinitionProvider : ITransientDependency
    {
        public abstract void Define(ITemplateDefinitionContext context);
    }

    public interface ITemplateDefinitionContext
    {
        void Add(TemplateDefinition definition);
    }

    /// <summary>
    /// This stub keeps only the name and the virtual file path. It ignores the layout, display name
    /// and inline-localization arguments, which the framework's definition keeps as properties.
    /// </summary>
    public class TemplateDefinition(string name, string? layout = null, string? displayName = null, bool isInlineLocalized = false)
    {
        public string Name { get; } = name;

        public string? VirtualFilePath { get; private set; }

        public TemplateDefinition WithVirtualFilePath(string virtualFilePath, bool isInlineLocalized)
        {
            VirtualFilePath = virtualFilePath;
            return this;
        }
    }

    public interface ITemplateRenderer
    {
        /// <summary>
        /// In this stub the renderer takes only a name and a model. The framework's renderer also
        /// takes a culture name and a global context.
        /// </summary>
        Task<string> RenderAsync(string templateName, object? model = null);
    }

    /// <summary>Finds the definition in the registered providers and renders its virtual file with Scriban; the model's members keep their names.</summary>
    public class TemplateRenderer(IEnumerable<TemplateDefinitionProvider> providers, IOptions<AbpVirtualFileSystemOptions> fileSystemOptions)
        : ITemplateRenderer, ITransientDependency
    {
        public async Task<string> RenderAsync(string templateName, object? model = null)
        {
            var context = new DefinitionContext();
            foreach (var provider in providers)
            {
                provider.Define(context);
            }

            var definition = context.Definitions.FirstOrDefault(d => d.Name == templateName)
                             ?? throw new ArgumentException("Undefined template: " + templateName);
            var content = fileSystemOptions.Value.FileSets.ReadAllText(definition.VirtualFilePath!)
                          ?? throw new FileNotFoundException("Template file not found: " + definition.VirtualFilePath);

            var template = Template.Parse(content, definition.VirtualFilePath);
            if (template.HasErrors)
            {
                throw new InvalidOperationException(string.Join(Environment.NewLine, template.Messages));
            }

            var scriptObject = new ScriptObject();
            if (model != null)
            {
                scriptObject.Import(model, renamer: member => member.Name);
            }

            var templateContext = new TemplateContext { MemberRenamer = member => member.Name };
            templateContext.PushGlobal(scriptObject);
            return await template.RenderAsync(templateContext);
        }

        private class DefinitionContext : ITemplateDefinitionContext
        {
            public List<TemplateDefinition> Definitions { get; } = [];

            public void Add(TemplateDefinition definition) => Definitions.Add(definition);
        }
    }
}

namespace Volo.Abp.Internal.Telemetry
{
    public interface ITelemetryService
    {
        IAsyncDisposable TrackActivityAsync(string activityName);
    }

    /// <summary>Plain stand-in: activities are not recorded anywhere.</summary>
    public class TelemetryService : ITelemetryService, ITransientDependency
    {
        public IAsyncDisposable TrackActivityAsync(string activityName) => new Activity();

        private sealed class Activity : IAsyncDisposable
        {
            public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        }
    }
}
