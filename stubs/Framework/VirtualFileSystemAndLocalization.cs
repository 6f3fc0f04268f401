// Stand-in for the application framework's virtual file system (embedded files of an assembly,
// served by path) and its JSON localization resources.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Volo.Abp.VirtualFileSystem;

namespace Volo.Abp.VirtualFileSystem
{
    public class AbpVirtualFileSystemOptions
    {
        public VirtualFileSetList FileSets { get; } = new();
    }

    public class VirtualFileSetList : List<IFileProvider>
    {
        /// <summary>Serves the files that the assembly of <typeparamref name="T"/> embeds, by their path in the project.</summary>
        public void AddEmbedded<T>()
        {
            Add(new ManifestEmbeddedFileProvider(typeof(T).Assembly));
        }

        /// <summary>Returns the text of the file at <paramref name="path"/> (such as "/Localization/en.json"), or null.</summary>
        public string? ReadAllText(string path)
        {
            foreach (var provider in this)
            {
                var file = provider.GetFileInfo(path.TrimStart('/'));
                if (file.Exists)
                {
                    using var reader = new StreamReader(file.CreateReadStream());
                    return reader.ReadToEnd();
                }
            }

            return null;
        }
    }
}

namespace Volo.Abp.Localization
{
    [AttributeUsage(AttributeTargets.Class)]
    public class LocalizationResourceNameAttribute(string name) : Attribute;

    public class AbpLocalizationOptions
    {
        public LocalizationResourceList Resources { get; } = new();
    }

    public class LocalizationResourceList : List<LocalizationResource>
    {
        public LocalizationResource Add<TResource>(string defaultCultureName)
        {
            var resource = new LocalizationResource(typeof(TResource), defaultCultureName);
            Add(resource);
            return resource;
        }
    }

    public class LocalizationResource(Type resourceType, string defaultCultureName)
    {
        public Type ResourceType { get; } = resourceType;

        public string DefaultCultureName { get; } = defaultCultureName;

        public List<string> VirtualJsonPaths { get; } = [];

        /// <summary>Texts come from "{path}/{culture}.json" files of the virtual file system, shaped as {"culture": "en", "texts": {"Key": "Text"}}.</summary>
        public LocalizationResource AddVirtualJson(string virtualPath)
        {
            VirtualJsonPaths.Add(virtualPath);
            return this;
        }
    }

    public class LocalizableString
    {
        public Type ResourceType { get; }

        public string Name { get; }

        private LocalizableString(Type resourceType, string name)
        {
            ResourceType = resourceType;
            Name = name;
        }

        public static LocalizableString Create<TResource>(string name) => new(typeof(TResource), name);

        /// <summary>The text in the resource's default culture; the key itself when no text is found.</summary>
        public string Localize(IServiceProvider serviceProvider)
        {
            var resource = serviceProvider.GetRequiredService<IOptions<AbpLocalizationOptions>>().Value.Resources
                .FirstOrDefault(r => r.ResourceType == ResourceType);
            if (resource == null)
            {
                return Name;
            }

            var fileSets = serviceProvider.GetRequiredService<IOptions<AbpVirtualFileSystemOptions>>().Value.FileSets;
            foreach (var path in resource.VirtualJsonPaths)
            {
                var json = fileSets.ReadAllText($"{path.TrimEnd('/')}/{resource.DefaultCultureName}.json");
                var text = json == null ? null : JObject.Parse(json)["texts"]?[Name]?.ToString();
                if (text != null)
                {
                    return text;
                }
            }

            return Name;
        }
    }

    public class LanguageInfo(string cultureName)
    {
        public string CultureName { get; } = cultureName;
    }
}
