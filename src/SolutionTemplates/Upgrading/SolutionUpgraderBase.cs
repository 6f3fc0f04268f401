/*
 * Provides the shared steps that concrete upgraders combine to move a generated solution to Pro
 * modules. These steps register an extra NuGet source with the developer's key, write license
 * codes into secrets files, rewrite DbContext, DbMigrationService and menu contributor source with
 * regular expressions, and switch the LeptonX Lite theme to LeptonX. Other steps restore, build,
 * bundle, migrate and upgrade Angular through injected services and shell commands. Every step
 * finds its files by searching below the solution root or below a package's project folder and
 * rewrites them in place through the injected file system. The class keeps no state between calls,
 * so a subclass decides which steps run and in what order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using CliWrap;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Volo.Abp.Cli.LIbs;
using Volo.Abp.Cli.Licensing;
using Volo.Abp.Cli.Utils;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Cmd;
using Volo.Abp.Studio.Modifying.Upgrading;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Services;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.SolutionTemplates.Upgrading;

public abstract class SolutionUpgraderBase
{
    private readonly SolutionAngularUpgrader _angularUpgrader;
    private readonly DatabaseMigrationService _dbMigrationService;
    private readonly DatabaseMigratorService _dbMigratorService;
    private readonly AbpCliManager _abpCliManager;
    private readonly IInstallLibsService _installLibsService;
    public ICmdHelper CmdHelper { get; }
    public IFileSystem FileSystem { get; }
    
    public SolutionUpgraderBase(
        ICmdHelper cmdHelper,
        SolutionAngularUpgrader angularUpgrader, 
        DatabaseMigrationService dbMigrationService, 
        DatabaseMigratorService dbMigratorService, 
        AbpCliManager abpCliManager, 
        IInstallLibsService installLibsService, 
        IFileSystem fileSystem)
    {
        _angularUpgrader = angularUpgrader;
        _dbMigrationService = dbMigrationService;
        _dbMigratorService = dbMigratorService;
        _abpCliManager = abpCliManager;
        _installLibsService = installLibsService;
        CmdHelper = cmdHelper;
        FileSystem = fileSystem;
    }

    /// <summary>
    /// Adds a package source whose URL embeds the developer's API key to the root NuGet.Config
    /// through the dotnet CLI. When that file uses package source mapping, Volo.* packages are also
    /// mapped to the new source. Nothing changes when the root has no NuGet.Config.
    /// </summary>
    protected async Task AddNugetAbpIoSourceAsync(SolutionUpgradeContext context, DeveloperApiKeyResult developerApiKeyResult)
    {
        var nugetConfigPath = FileSystem.Path.Combine(context.RootFolder, "NuGet.Config");
        
        // If the NuGet.config file doesn't exist, don't do anything
        if (!FileSystem.File.Exists(nugetConfigPath))
        {
            return;
        }

        // The key is interpolated straight into the command line and the feed URL. An empty key,
        // or one with any character other than letters, digits, '.', '_' and '-', ends the method
        // before anything runs.
        if (string.IsNullOrEmpty(developerApiKeyResult.ApiKey) ||
            !Regex.IsMatch(developerApiKeyResult.ApiKey, @"^[A-Za-z0-9._-]+$"))
        {
            return;
        }

        // Runs in the root folder so the relative ./NuGet.Config resolves to the file checked
        // above; the command's exit code is not read here.
        CmdHelper.RunCmd($"dotnet nuget add source https://nuget.abp.io/{developerApiKeyResult.ApiKey}/v3/index.json --name nuget.abp.io --configfile ./NuGet.Config", context.RootFolder);

        // Reloaded after the command because the CLI has just rewritten the file;
        // PreserveWhitespace keeps its existing layout while nodes are added.
        var fileContent = await FileSystem.File.ReadAllTextAsync(nugetConfigPath);
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.Load(ToMemoryStream(fileContent));

        // With package source mapping present, NuGet takes a package only from sources mapped to a
        // matching pattern, so the new source would go unused without an entry. Without a mapping
        // section, the CLI registration alone is enough.
        var packageSourceMappings = doc.SelectNodes("/configuration/packageSourceMapping");
        if (packageSourceMappings == null ||
            packageSourceMappings.Count == 0)
        {
            return;
        }

        // Only the first packageSourceMapping element gets the new packageSource child. Its key
        // equals the --name given to the CLI, which is how NuGet ties a mapping to a registered
        // source.
        var packageSourceElement = doc.CreateElement("packageSource");
        var key = doc.CreateAttribute("key");
        key.Value = "nuget.abp.io";
        packageSourceElement.Attributes.Append(key);
        packageSourceMappings[0]!.AppendChild(packageSourceElement);
    
        // Add a new package element with "Volo.*"
        var packageElement = doc.CreateElement("package");
        var pattern = doc.CreateAttribute("pattern");
        pattern.Value = "Volo.*";
        packageElement.Attributes.Append(pattern);
        packageSourceElement.AppendChild(packageElement);

        // Round-tripping through XDocument re-indents the whole document before it replaces the
        // file.
        await FileSystem.File.WriteAllTextAsync(nugetConfigPath, XDocument.Parse(doc.OuterXml).ToString());
    }
    
    protected async Task RunDotnetRestoreAsync(SolutionUpgradeContext context)
    {
        CmdHelper.RunCmd("dotnet restore", context.RootFolder);
    }

    /// <summary>
    /// Success means only a zero exit code from dotnet build run in the root folder; the build
    /// output is not examined.
    /// </summary>
    protected async Task<bool> BuildProjectAsync(SolutionUpgradeContext context)
    {
        CmdHelper.RunCmd("dotnet build", out var exitCode, context.RootFolder);

        return exitCode == 0;
    }

    /// <summary>
    /// Edits only the first file ending in DbContext.cs found anywhere under the EF package's
    /// project folder, in the file system's enumeration order. When no such file exists, the
    /// solution is left as is.
    /// </summary>
    protected async Task AdjustDbContextAsync(SolutionUpgradeContext context, PackageInfo efPackage)
    {
        var targetFile = FileSystem.Directory
            .GetFiles(FileSystem.Path.GetDirectoryName(efPackage.Path), "*DbContext.cs", searchOption: SearchOption.AllDirectories)
            .FirstOrDefault();
        if (targetFile == null)
        {
            return;
        }

        await AdjustDbContextAsync(context, targetFile);
    }

    /// <summary>
    /// Makes sure every folder holding an appsettings.json also has an appsettings.secrets.json
    /// with AbpLicenseCode. An existing secrets file keeps its other properties, and an existing
    /// AbpLicenseCode is never overwritten. A missing secrets file is created with only that
    /// property.
    /// </summary>
    protected async Task AddLicenseCodeAsync(SolutionUpgradeContext context, DeveloperApiKeyResult developerApiKeyResult)
    {
        var appSettingsFiles = FileSystem.Directory.GetFiles(context.RootFolder, "appsettings.json", SearchOption.AllDirectories).ToList();

        foreach (var appSettingsFile in appSettingsFiles)
        {
            // Example: src/App.Web/appsettings.json gives src/App.Web/appsettings.secrets.json,
            // because the sibling path is formed by cutting the known suffix and appending the new
            // name.
            var secretsFilePath = appSettingsFile.RemovePostFix("appsettings.json") + "appsettings.secrets.json";
            if (FileSystem.File.Exists(secretsFilePath))
            {
                // JObject.Parse throws on a secrets file that is not a JSON object, and the
                // exception ends the loop before the remaining folders are handled.
                var secretsFileContent = JObject.Parse(await FileSystem.File.ReadAllTextAsync(secretsFilePath));
                if (secretsFileContent["AbpLicenseCode"] == null)
                {
                    secretsFileContent.Add(new JProperty("AbpLicenseCode", developerApiKeyResult.LicenseCode));
                    // Writes the indented serialization of the parsed object, replacing the file's
                    // original layout.
                    await FileSystem.File.WriteAllTextAsync(secretsFilePath, secretsFileContent.ToString());
                }
            }
            else
            {
                var newSecretsFileContent = new JObject(new JProperty("AbpLicenseCode", developerApiKeyResult.LicenseCode));
                await FileSystem.File.WriteAllTextAsync(secretsFilePath, newSecretsFileContent.ToString());
            }
        }
    }

    /// <summary>
    /// For each domain package, swaps the TenantManagement import for the Saas tenants import in
    /// every file ending in DbMigrationService.cs under its project folder. Each matched file is
    /// rewritten even when the pattern does not occur.
    /// </summary>
    protected async Task AdjustDbMigrationServiceAsync(List<PackageInfo> domainPackages)
    {
        foreach (var domainPackage in domainPackages)
        {
            var dbMigrationServices = FileSystem.Directory
                .GetFiles(FileSystem.Path.GetDirectoryName(domainPackage.Path), "*DbMigrationService.cs", searchOption: SearchOption.AllDirectories)
                .ToList();

            foreach (var dbMigrationService in dbMigrationServices)
            {
                var content = await FileSystem.File.ReadAllTextAsync(dbMigrationService);
                
                // The pattern needs the semicolon directly after TenantManagement, so imports of
                // its sub-namespaces are left alone.
                await FileSystem.File.WriteAllTextAsync(dbMigrationService, Regex.Replace(content, @"using\s*Volo\.Abp\.TenantManagement;",
                    _ =>  
                    {
                        return "using Volo.Saas.Tenants;";
                    }));
            }
        }
    }
    
    /// <summary>
    /// Rewrites one DbContext source file for the Pro modules through text edits that depend on
    /// each other's output. The Saas EF Core import made early is the anchor for the extra imports
    /// at the end, and the ConfigureIdentityPro call made midway is the anchor for the added
    /// Configure calls. Reordering these steps loses the later edits.
    /// </summary>
    protected async Task AdjustDbContextAsync(SolutionUpgradeContext context, string targetFile)
    {
        var content = await FileSystem.File.ReadAllTextAsync(targetFile);

        // The root TenantManagement import becomes two imports, the Saas tenants and editions
        // namespaces, which the Tenant and Edition DbSets below refer to.
        content = Regex.Replace(content, @"using\s*Volo\.Abp\.TenantManagement;", _ =>
        {
            return $"using Volo.Saas.Tenants;{Environment.NewLine}using Volo.Saas.Editions;";
        });

        content = Regex.Replace(content, @"using\s*Volo\.Abp\.TenantManagement.EntityFrameworkCore;", _ =>
        {
            return "using Volo.Saas.EntityFrameworkCore;";
        });

        // These are plain substring replacements, so any text containing these names changes too,
        // comments and longer identifiers included.
        content = content.Replace("IIdentityDbContext", "IIdentityProDbContext");
        content = content.Replace("ITenantManagementDbContext", "ISaasDbContext");
        content = content.Replace("Tenant Management", "Saas");

        content = Regex.Replace(content, @"using\s*Volo\.Abp\.TenantManagement.EntityFrameworkCore;", _ =>
        {
            return "using Volo.Saas.EntityFrameworkCore;";
        });

        // Example: public DbSet<Tenant> Tenants { get; set; } becomes that same line followed by
        // public DbSet<Edition> Editions { get; set; }. The match gets a new accessor block, and
        // the original accessor block now trails the Editions declaration.
        content = Regex.Replace(content, @"DbSet\s*<\s*Tenant\s*>\s*Tenants", match =>
        {
            return $"{match} {{ get; set; }}{Environment.NewLine}    public DbSet<Edition> Editions ";
        });

        // The OpenIddict configuration call is switched to its Pro variant only when
        // InstallOpenIddictPro is set; otherwise it stays.
        if (context.InstallOpenIddictPro)
        {
            // The outer pattern finds the whole statement with its leading whitespace and
            // semicolon. The inner replace renames only the call, so the indentation and line
            // break before it survive.
            content = Regex.Replace(content, @"\s*\.\s*ConfigureOpenIddict\s*\(\s*\)\s*;", match =>
            {
                return Regex.Replace(match.ToString(), @"\.\s*ConfigureOpenIddict\s*\(\s*\)", _ =>
                {
                    return ".ConfigureOpenIddictPro()";
                });
            });
        }
        
        content = Regex.Replace(content, @"\s*\.\s*ConfigureIdentity\s*\(\s*\)\s*;", match =>
        {
            return Regex.Replace(match.ToString(), @"\.\s*ConfigureIdentity\s*\(\s*\)", _ =>
            {
                return ".ConfigureIdentityPro()";
            });
        });

        // Deletes each ConfigureTenantManagement statement together with everything back to the
        // preceding semicolon, including its receiver and the whitespace and line break before it.
        content = Regex.Replace(content, @"\s*[^\;]*\s*\.\s*ConfigureTenantManagement\s*\(\s*\)\s*\;", "");
        // The match begins at the semicolon that ends the previous statement, because the leading
        // semicolon and non-semicolon runs let it reach back there. Example: a semicolon, a line
        // break and builder.ConfigureIdentityPro(); trim to the baseLine
        // builder.ConfigureIdentityPro();. The replacement keeps the match and appends
        // builder.ConfigureSaas(); on a new line indented eight spaces, then the Gdpr,
        // TextTemplateManagement and LanguageManagement calls when their flags are set.
        content = Regex.Replace(content, @"\;*\s*[^\;]*\.ConfigureIdentityPro\(\)\;", match =>
        {
            var baseLine = match.ToString().TrimStart(';').TrimStart();
            var replacement = $"{match}{Environment.NewLine}        {baseLine.Replace("ConfigureIdentityPro", "ConfigureSaas")}";

            if (context.InstallGdpr)
            {
                replacement += $"{Environment.NewLine}        {baseLine.Replace("ConfigureIdentityPro", "ConfigureGdpr")}";
            }

            if (context.InstallTextTemplateManagement)
            {
                replacement += $"{Environment.NewLine}        {baseLine.Replace("ConfigureIdentityPro", "ConfigureTextTemplateManagement")}";
            }

            if (context.InstallLanguageManagement)
            {
                replacement += $"{Environment.NewLine}        {baseLine.Replace("ConfigureIdentityPro", "ConfigureLanguageManagement")}";
            }

            return replacement;
        });

        // Adds imports for the optional modules after the Saas EF Core import, each followed by an
        // extra line break. Nothing is added when the file never had a TenantManagement EF Core
        // import to turn into this one.
        content = Regex.Replace(content, @"using Volo\.Saas\.EntityFrameworkCore;", match =>
        {
            var newUsings = match.ToString();
            if (context.InstallGdpr)
            {
                newUsings += Environment.NewLine + match.ToString().Replace("Volo.Saas.EntityFrameworkCore", "Volo.Abp.Gdpr") + Environment.NewLine;
            }

            if (context.InstallTextTemplateManagement)
            {
                newUsings += Environment.NewLine + match.ToString().Replace("Volo.Saas.EntityFrameworkCore", "Volo.Abp.TextTemplateManagement.EntityFrameworkCore") + Environment.NewLine;
            }

            if (context.InstallLanguageManagement)
            {
                newUsings += Environment.NewLine + match.ToString().Replace("Volo.Saas.EntityFrameworkCore", "Volo.Abp.LanguageManagement.EntityFrameworkCore") + Environment.NewLine;
            }

            return newUsings;
        });

        await FileSystem.File.WriteAllTextAsync(targetFile, content);
    }

    /// <summary>
    /// Removes tenant management menu code from one menu contributor file. For files that mention
    /// blazor in any case, it also switches the identity menu names to the Pro Blazor navigation.
    /// </summary>
    protected async Task AdjustMenuAsync(string targetFile)
    {
        var content = await FileSystem.File.ReadAllTextAsync(targetFile);
        
        // The test searches the whole text, so a namespace or comment containing blazor is enough
        // to trigger the Blazor renames.
        if (content.Contains("blazor", StringComparison.OrdinalIgnoreCase))
        {
            content = content.Replace("IdentityMenuNames", "IdentityProMenus");
            content = content.Replace("Volo.Abp.Identity.Blazor", "Volo.Abp.Identity.Pro.Blazor.Navigation");
        }

        content = Regex.Replace(content, @"\s*using\s*Volo\.Abp\.TenantManagement[^\;]*\s*\;", "");
        content = Regex.Replace(content, @"\s*using\s*Volo\.Abp\.TenantManagement\.Blazor\.Navigation[^\;]*\s*\;", "");

        // Deletes the SetSubItemOrder call for the tenant management group, with its receiver text
        // back to the previous semicolon or opening brace; the next line does the same for
        // TryRemoveMenuItem.
        content = Regex.Replace(content, @"[^\;|{]*\s*\.\s*SetSubItemOrder\s*\(\s*TenantManagementMenuNames\s*\.\s*GroupName\s*,\s*\d*\s*\)\s*\;", "");
        content = Regex.Replace(content, @"[^\;|{]*\s*\.\s*TryRemoveMenuItem\s*\(\s*TenantManagementMenuNames\s*\.\s*GroupName\s*\)\s*\;", "");
        // Drops an if (MultiTenancyConsts.IsEnabled) whose then and else blocks are empty, which
        // is what remains when the removed calls were their only content.
        content = Regex.Replace(content, @"\s*if\s*\(\s*MultiTenancyConsts\s*\.\s*IsEnabled\s*\)\s*{\s*}\s*else\s*{\s*}", "");
        
        await FileSystem.File.WriteAllTextAsync(targetFile, content);
    }
    
    /// <summary>
    /// Switches one file from LeptonX Lite to LeptonX through ordered literal replacements. The
    /// full package and namespace names are replaced before the generic LeptonXLite, leptonx-lite
    /// and leptonxlite tokens. In the other order, the generic renames would change those names
    /// first and the full-name replacements would no longer match.
    /// </summary>
    protected async Task ConvertToLeptonXAsync(string targetFile)
    {
        var content = await FileSystem.File.ReadAllTextAsync(targetFile);

        content = content.Replace("@abp/abp.aspnetcore.mvc.ui.theme.leptonxlite", "@volo/abp.aspnetcore.mvc.ui.theme.leptonx");
        content = content.Replace("@abp/aspnetcore.mvc.ui.theme.leptonxlite", "@volo/abp.aspnetcore.mvc.ui.theme.leptonx");
        content = content.Replace("@abp/aspnetcore.components.server.leptonxlitetheme", "@volo/aspnetcore.components.server.leptonxtheme");
        
        content = content.Replace("Volo.Abp.AspNetCore.Components.Web.LeptonXLiteTheme.Themes.LeptonXLite", "Volo.Abp.AspNetCore.Components.Web.LeptonXTheme.Components");
        content = content.Replace("LeptonXLite", "LeptonX");
        content = content.Replace("LeptonXLiteTheme", "LeptonXTheme");
        content = content.Replace("leptonx-lite", "leptonx"); 
        content = content.Replace("leptonxlite", "leptonx");
        content = content.Replace("LeptonXLite", "LeptonX");

        await FileSystem.File.WriteAllTextAsync(targetFile, content);
    }
    
    /// <summary>
    /// Delegates only when an angular folder exists directly under the root.
    /// </summary>
    protected async Task UpgradeAngularAsync(SolutionUpgradeContext context)
    {
        if (FileSystem.Directory.Exists(FileSystem.Path.Combine(context.RootFolder, "angular")))
        {
            await _angularUpgrader.UpgradeAsync(context);
        }
    }

    /// <summary>
    /// Bundles only Blazor WebAssembly and Blazor Web App client projects. An exception from one
    /// project is swallowed, so the remaining projects still get bundled.
    /// </summary>
    protected async Task RunBundleCommand(List<PackageInfo> packages)
    {
        var clientPackages = packages.Where(x => x.Role == "lib.blazor-wasm-client" ||
                                                 x.Role == "lib.blazor-wasm" ||
                                                 x.Role == "lib.blazor-webapp-client").ToList();

        if (!clientPackages.Any())
        {
            return;
        }

        foreach (var clientPackage in clientPackages)
        {
            try
            {
                await _abpCliManager.BundleAsync(FileSystem.Path.GetDirectoryName(clientPackage.Path), true, null);
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }
    
    protected async Task RunInstallLibsCommand(string directory)
    {
        await _installLibsService.InstallLibsAsync(directory);
    }
    
    /// <summary>
    /// Adds an EF Core migration named Upgraded_To_Pro_Modules in the EF package's project folder.
    /// </summary>
    protected async Task CreateMigrationAsync(SolutionUpgradeContext context, List<PackageInfo> packages, PackageInfo efPackage)
    {
        await _dbMigrationService.AddAsync(FileSystem.Path.GetDirectoryName(efPackage.Path), null, null, "Upgraded_To_Pro_Modules");
    }

    /// <summary>
    /// Runs the first package whose name ends with .DbMigrator. Only when there is none does it
    /// fall back to migrate-database.ps1 in the root, and with neither present the database is not
    /// touched.
    /// </summary>
    protected async Task UpdateDatabaseAsync(SolutionUpgradeContext context, List<PackageInfo> packages)
    {
        var dbMigratorPackage = packages
            .FirstOrDefault(x => x.Name.EndsWith(".DbMigrator"));

        if (dbMigratorPackage != null)
        {
            await _dbMigratorService.RunAsync(FileSystem.Path.GetDirectoryName(dbMigratorPackage.Path));
            return;
        }

        var fileName = "migrate-database.ps1";
        var filePath = FileSystem.Path.Combine(context.RootFolder, fileName);

        if (FileSystem.File.Exists(filePath))
        {
            // Runs the script through PowerShell in the root folder. With validation set to None,
            // a non-zero exit code does not raise an exception.
            await CliWrap.Cli.Wrap("pwsh")
                .WithArguments("-Command \"./" + fileName)
                .WithWorkingDirectory(context.RootFolder)
                .WithValidation(CommandResultValidation.None)
                .ExecuteAsync();
        }
    }

    /// <summary>
    /// Applies the single-file menu edit to the first file ending in MenuContributor.cs under each
    /// host or Blazor client project, after printing the project path to the console.
    /// </summary>
    protected async Task AdjustMenuAsync(List<PackageInfo> packages)
    {
        var hostPackages = packages.Where(x => PackageTypes.IsHostProject(x.Role) ||
                                               x.Role == "lib.blazor-wasm" ||
                                               x.Role == "lib.blazor-wasm-client" ||
                                               x.Role == "lib.blazor-webapp-client");

        foreach (var hostPackage in hostPackages)
        {
            Console.WriteLine(hostPackage.Path);
            var menuContributorFile = FileSystem.Directory
                .GetFiles(FileSystem.Path.GetDirectoryName(hostPackage.Path), "*MenuContributor.cs", searchOption: SearchOption.AllDirectories).FirstOrDefault();

            if (menuContributorFile != null)
            {
                await AdjustMenuAsync(menuContributorFile);
            }
        }
    }

    /// <summary>
    /// For each host and Blazor project, rewrites module classes, project files, style sheets, host
    /// and app pages, Routes.razor and package.json, then renames the LeptonX Lite logo folders
    /// under wwwroot/images/logo.
    /// </summary>
    protected async Task ConvertToLeptonXAsync(List<PackageInfo> packages)
    {
        var hostPackages = packages.Where(x => PackageTypes.IsHostProject(x.Role) ||
                                               x.Role == "lib.blazor" ||
                                               x.Role == "lib.blazor-webapp-client" ||
                                               x.Role == "lib.blazor-wasm" ||
                                               x.Role == "lib.blazor-wasm-client");

        foreach (var hostPackage in hostPackages)
        {
            var rootPath = FileSystem.Path.GetDirectoryName(hostPackage.Path);

            var routerRazorFiles = FileSystem.Directory.GetFiles(rootPath!, "Routes.razor", searchOption: SearchOption.AllDirectories);

            var targetFiles = FileSystem.Directory.GetFiles(rootPath!, "*Module.cs", searchOption: SearchOption.AllDirectories)
                .Concat(FileSystem.Directory.GetFiles(rootPath!, "*.csproj", searchOption: SearchOption.AllDirectories))
                .Concat(FileSystem.Directory.GetFiles(rootPath!, "global-styles.css", searchOption: SearchOption.AllDirectories))
                .Concat(FileSystem.Directory.GetFiles(rootPath!, "main.css", searchOption: SearchOption.AllDirectories))
                .Concat(FileSystem.Directory.GetFiles(rootPath!, "blazor-global-styles.css", searchOption: SearchOption.AllDirectories))
                .Concat(FileSystem.Directory.GetFiles(rootPath!, "_Host.cshtml", searchOption: SearchOption.AllDirectories))
                .Concat(FileSystem.Directory.GetFiles(rootPath!, "App.razor", searchOption: SearchOption.AllDirectories))
                .Concat(routerRazorFiles)
                .Concat(FileSystem.Directory.GetFiles(rootPath!, "package.json", searchOption: SearchOption.AllDirectories));

            // Routes.razor files are handled before the general pass because
            // ConvertRoutesRazorFileToLeptonXAsync acts only while the text still contains
            // LeptonXLite, which the general replacements remove. These files then get the general
            // replacements as well.
            foreach (var routeRazorFile in routerRazorFiles)
            {
                await ConvertRoutesRazorFileToLeptonXAsync(routeRazorFile);
            }

            foreach (var targetFile in targetFiles)
            {
                await ConvertToLeptonXAsync(targetFile);
            }

            // Example: wwwroot/images/logo/leptonxlite is moved to wwwroot/images/logo/leptonx,
            // and the hyphenated leptonx-lite folder gets the same treatment below.
            var leptonxLiteLogoImageOldPath = FileSystem.Path.Combine(rootPath!, "wwwroot", "images", "logo", "leptonxlite");
            if (FileSystem.Directory.Exists(leptonxLiteLogoImageOldPath))
            {
                FileSystem.Directory.Move(leptonxLiteLogoImageOldPath, leptonxLiteLogoImageOldPath.Replace("leptonxlite", "leptonx"));
            }

            var leptonxHyphenLiteLogoImageOldPath = FileSystem.Path.Combine(rootPath!, "wwwroot", "images", "logo", "leptonx-lite");
            if (FileSystem.Directory.Exists(leptonxHyphenLiteLogoImageOldPath))
            {
                FileSystem.Directory.Move(leptonxHyphenLiteLogoImageOldPath, leptonxHyphenLiteLogoImageOldPath.Replace("leptonx-lite", "leptonx"));
            }
        }
    }

    /// <summary>
    /// Makes a Routes.razor that mentions LeptonXLite take its layout from the injected
    /// LeptonXThemeBlazorOptions instead of typeof(MainLayout). It prepends the using and inject
    /// directives that expression needs, and leaves other files unchanged.
    /// </summary>
    protected async Task ConvertRoutesRazorFileToLeptonXAsync(string routesRazorFile)
    {
        var content = await FileSystem.File.ReadAllTextAsync(routesRazorFile);

        if (!content.Contains("LeptonXLite", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        content = content.Replace("typeof(MainLayout)", "@LayoutOptions.Value.Layout");
        content = content.Insert(0, "@using Volo.Abp.AspNetCore.Components.Web.LeptonXTheme.Components.ApplicationLayout" + Environment.NewLine + "@inject IOptions<LeptonXThemeBlazorOptions> LayoutOptions" + Environment.NewLine +
                                    "@using Volo.Abp.AspNetCore.Components.Web.LeptonXTheme" + Environment.NewLine + "@using Microsoft.Extensions.Options" + Environment.NewLine);

        await FileSystem.File.WriteAllTextAsync(routesRazorFile, content);
    }

    /// <summary>
    /// Wraps text in a readable stream for XmlDocument.Load. The writer is flushed so its buffered
    /// characters reach the stream, and Position is reset to 0 so reading starts at the beginning.
    /// The writer is not disposed, because disposing it would close the stream it returns.
    /// </summary>
    internal static MemoryStream ToMemoryStream(string text)
    {
        var stream = new MemoryStream();
        var writer = new StreamWriter(stream);
        writer.Write(text);
        writer.Flush();
        stream.Position = 0;
        return stream;
    }
}
