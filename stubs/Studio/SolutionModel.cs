// Stand-in for the studio's solution model: the loaders of .abpsln, .abpmdl and .abppkg files
// (JSON, described in the README) and the managers that edit module and project files.
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Package.Matching;

namespace Volo.Abp.Studio.Solutions
{
    public class SolutionInfo
    {
        public string Name { get; set; } = null!;
        public string? Template { get; set; }
        [JsonProperty("versions")]
        public SolutionVersionInfo? VersionInfo { get; set; }
        public Dictionary<string, SolutionModuleInfo> Modules { get; set; } = new();
    }

    public class SolutionVersionInfo
    {
        public string? AbpFramework { get; set; }
        public string? AbpCommercial { get; set; }
        public string? AbpStudio { get; set; }
        public string? LeptonX { get; set; }
        public string? TargetDotnetFramework { get; set; }
    }

    public class SolutionModuleInfo
    {
        /// <summary>The full path of the module's .abpmdl file.</summary>
        public string Path { get; set; } = null!;
    }

    public class SolutionInfoLoader : ITransientDependency
    {
        public virtual async Task<SolutionInfo> LoadAsync(string solutionPath)
        {
            var solution = JsonConvert.DeserializeObject<SolutionInfo>(await File.ReadAllTextAsync(solutionPath))!;
            solution.Name ??= Path.GetFileNameWithoutExtension(solutionPath);
            foreach (var module in solution.Modules.Values)
            {
                module.Path = Path.GetFullPath(module.Path, Path.GetDirectoryName(Path.GetFullPath(solutionPath))!);
            }

            return solution;
        }
    }
}

namespace Volo.Abp.Studio.Modules
{
    public class ModuleInfo
    {
        public string Name { get; set; } = null!;
        public Dictionary<string, ModulePackageInfo> Packages { get; set; } = new();
    }

    public class ModulePackageInfo
    {
        /// <summary>The full path of the package's .abppkg file.</summary>
        public string Path { get; set; } = null!;
    }

    public interface IModuleInfoLoader
    {
        Task<ModuleInfo> LoadAsync(string modulePath);
    }

    public interface IModuleManager
    {
        Task ImportByNameAsync(string modulePath, string moduleName, string? version);
        Task RemoveImportByNameAsync(string modulePath, string moduleName);
    }

    public interface IModuleFileManager
    {
        Task AddImportByPathAsync(string modulePath, string importedModulePath);
        Task SetImportedModuleAsInstalledAsync(string modulePath, string importedModuleName);
    }

    public class ModuleInfoLoader : IModuleInfoLoader, ITransientDependency
    {
        public async Task<ModuleInfo> LoadAsync(string modulePath)
        {
            var module = JsonConvert.DeserializeObject<ModuleInfo>(await File.ReadAllTextAsync(modulePath))!;
            module.Name = Path.GetFileNameWithoutExtension(modulePath);
            foreach (var package in module.Packages.Values)
            {
                package.Path = Path.GetFullPath(package.Path, Path.GetDirectoryName(Path.GetFullPath(modulePath))!);
            }

            return module;
        }
    }

    /// <summary>Edits the "imports" of a .abpmdl file.</summary>
    public class ModuleFileManager : IModuleManager, IModuleFileManager, ITransientDependency
    {
        public Task ImportByNameAsync(string modulePath, string moduleName, string? version)
            => EditImportsAsync(modulePath, imports => imports[moduleName] = new JObject { ["version"] = version });

        public Task RemoveImportByNameAsync(string modulePath, string moduleName)
            => EditImportsAsync(modulePath, imports => imports.Remove(moduleName));

        public Task AddImportByPathAsync(string modulePath, string importedModulePath)
            => EditImportsAsync(modulePath, imports => imports[Path.GetFileNameWithoutExtension(importedModulePath)] =
                new JObject { ["path"] = PathHelper.GetRelativePath(modulePath, importedModulePath) });

        public Task SetImportedModuleAsInstalledAsync(string modulePath, string importedModuleName)
            => EditImportsAsync(modulePath, imports => ((JObject)(imports[importedModuleName] ??= new JObject()))["isInstalled"] = true);

        private static async Task EditImportsAsync(string modulePath, Action<JObject> edit)
        {
            var module = JObject.Parse(await File.ReadAllTextAsync(modulePath));
            edit((JObject)(module["imports"] ??= new JObject()));
            await File.WriteAllTextAsync(modulePath, module.ToString());
        }
    }
}

namespace Volo.Abp.Studio.Modules.Installing
{
    public interface IRemoteModuleManager
    {
        Task InstallAsync(string moduleName, string modulePath, string? targetPackage, Dictionary<string, string> options, string? version, bool withSourceCode);
        Task UninstallAsync(string modulePath, string moduleName, string? targetPackage);
    }

    public interface ILocalModuleInstaller
    {
        Task InstallAsync(string modulePath, string importedModulePath, List<PackageMatch> packageMatches, Dictionary<string, string> options);
    }

    /// <summary>
    /// Plain stand-in: remote modules come from a package server that can't be had here, so
    /// installing or uninstalling one only says what would be done. The module's imports are edited
    /// by IModuleManager.
    /// </summary>
    public class RemoteModuleManager : IRemoteModuleManager, ITransientDependency
    {
        public Task InstallAsync(string moduleName, string modulePath, string? targetPackage, Dictionary<string, string> options, string? version, bool withSourceCode)
        {
            Console.WriteLine($"[modules] install {moduleName} {version} into {modulePath}: skipped, the module server is not available");
            return Task.CompletedTask;
        }

        public Task UninstallAsync(string modulePath, string moduleName, string? targetPackage)
        {
            Console.WriteLine($"[modules] uninstall {moduleName} from {modulePath}: skipped, the module server is not available");
            return Task.CompletedTask;
        }
    }
}

namespace Volo.Abp.Studio.Package
{
    public class PackageInfo(string path)
    {
        public string Path { get; } = path;
        public string Name { get; } = System.IO.Path.GetFileNameWithoutExtension(path);
        public string? Role { get; set; }
    }

    public static class PackageTypes
    {
        public static bool IsHostProject(string? role) => role != null && role.StartsWith("host.");
    }
}

namespace Volo.Abp.Studio.Package.Matching
{
    /// <summary>A package of an imported module and the packages of the target module that should reference it.</summary>
    public class PackageMatch
    {
        public PackageInfo Package { get; set; } = null!;
        public List<PackageInfo> Matches { get; set; } = [];
    }
}

namespace Volo.Abp.Studio.Packages
{
    public interface IPackageInfoLoader
    {
        Task<PackageInfo> LoadAsync(string packagePath);
        Task<List<PackageInfo>> LoadAsync(List<string> packagePaths);
    }

    public interface IPackageManager
    {
        Task AddPackageReferenceAsync(string packagePath, string packageName, string? version);
    }

    public class PackageInfoLoader : IPackageInfoLoader, ITransientDependency
    {
        public async Task<PackageInfo> LoadAsync(string packagePath)
            => new(packagePath) { Role = JObject.Parse(await File.ReadAllTextAsync(packagePath))["role"]?.ToString() };

        public async Task<List<PackageInfo>> LoadAsync(List<string> packagePaths)
        {
            var packages = new List<PackageInfo>();
            foreach (var packagePath in packagePaths)
            {
                packages.Add(await LoadAsync(packagePath));
            }

            return packages;
        }
    }
}

namespace Volo.Abp.Studio.Modifying
{
    public interface ICsprojFileManager
    {
        Task<string?> GetAbpVersionAsync(string csprojPath);
    }

    /// <summary>Reads and edits the .csproj file that sits beside a package's .abppkg file.</summary>
    public class ProjectFileManager : ICsprojFileManager, Packages.IPackageManager, Modules.Installing.ILocalModuleInstaller, ITransientDependency
    {
        /// <summary>The version of the first framework package ("Volo.Abp.*", the LeptonX theme packages left out: they have their own versions) that the project references.</summary>
        public async Task<string?> GetAbpVersionAsync(string csprojPath)
        {
            var match = Regex.Match(await File.ReadAllTextAsync(csprojPath),
                "<PackageReference\\s+Include=\"Volo\\.Abp\\.(?![^\"]*LeptonX)[^\"]*\"\\s+Version=\"([^\"]+)\"");
            return match.Success ? match.Groups[1].Value : null;
        }

        public Task AddPackageReferenceAsync(string packagePath, string packageName, string? version)
            => AddItemAsync(ToCsproj(packagePath), new XElement("PackageReference", new XAttribute("Include", packageName),
                version == null ? null : new XAttribute("Version", version)));

        public async Task InstallAsync(string modulePath, string importedModulePath, List<PackageMatch> packageMatches, Dictionary<string, string> options)
        {
            foreach (var packageMatch in packageMatches)
            {
                foreach (var target in packageMatch.Matches)
                {
                    var targetCsproj = ToCsproj(target.Path);
                    await AddItemAsync(targetCsproj, new XElement("ProjectReference",
                        new XAttribute("Include", Path.GetRelativePath(Path.GetDirectoryName(targetCsproj)!, ToCsproj(packageMatch.Package.Path)))));
                }
            }
        }

        private static string ToCsproj(string packagePath) => packagePath.RemovePostFix(".abppkg") + ".csproj";

        private static async Task AddItemAsync(string csprojPath, XElement item)
        {
            var project = XDocument.Parse(await File.ReadAllTextAsync(csprojPath));
            project.Root!.Add(new XElement("ItemGroup", item));
            await File.WriteAllTextAsync(csprojPath, project.ToString());
        }
    }
}

namespace Volo.Abp.Studio.Packages.Modifying
{
    public interface ILaunchSettingsFileManager
    {
        Task<string?> FindLaunchUrlAsync(string projectFolder);
    }

    public class LaunchSettingsFileManager : ILaunchSettingsFileManager, ITransientDependency
    {
        /// <summary>The first URL of the first profile's applicationUrl in Properties/launchSettings.json, or null.</summary>
        public async Task<string?> FindLaunchUrlAsync(string projectFolder)
        {
            var path = Path.Combine(projectFolder, "Properties", "launchSettings.json");
            if (!File.Exists(path))
            {
                return null;
            }

            var profiles = JObject.Parse(await File.ReadAllTextAsync(path))["profiles"] as JObject;
            var urls = profiles?.Properties().Select(p => p.Value["applicationUrl"]?.ToString()).FirstOrDefault(u => !u.IsNullOrWhiteSpace());
            return urls?.Split(';')[0].Trim();
        }
    }
}
