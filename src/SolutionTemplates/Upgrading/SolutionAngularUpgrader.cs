/*
 * Converts the Angular front end in the solution's "angular" folder from the @abp module packages
 * to their @volo replacements. It does this through text edits to package.json,
 * src/app/app.config.ts and src/app/app-routing.module.ts, then installs packages and runs a
 * theme-change schematic. UpgradeAsync runs the steps in a fixed order, and each Adjust method
 * reads one file, applies regex replacements in sequence and writes the whole text back. The
 * SolutionUpgradeContext flags decide which optional modules (GDPR, language management, text
 * templates, OpenIddict Pro, audit logging) get extra lines. Text the patterns do not match is
 * written back unchanged.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Volo.Abp.Cli.LIbs;
using Volo.Abp.Cli.Utils;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Modifying.Upgrading;
using System.IO.Abstractions;
using System.Linq;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.SolutionTemplates.Upgrading;

public class SolutionAngularUpgrader : ITransientDependency
{
    /// <summary>
    /// Every path join, read, write and file listing in this class goes through this abstraction,
    /// so tests can supply an in-memory file system.
    /// </summary>
    public IFileSystem FileSystem { get; }

    private readonly IInstallLibsService _libsService;
    private readonly ICmdHelper _cmdHelper;

    public SolutionAngularUpgrader(
        IFileSystem fileSystem,
        IInstallLibsService libsService,
        ICmdHelper cmdHelper)
    {
        _libsService = libsService;
        _cmdHelper = cmdHelper;
        FileSystem = fileSystem;
    }

    public async Task UpgradeAsync(SolutionUpgradeContext context)
    {
        // All three edited files and both package installs are resolved relative to this folder,
        // so the solution must keep its front end under "angular".
        var angularFolder = FileSystem.Path.Combine(context.RootFolder, "angular");
        await AdjustPackageJsonAsnyc(context, angularFolder);
        await AdjustAppModuleAsync(context, angularFolder);
        await AdjustAppRoutingModuleAsync(context, angularFolder);
        // This install runs after package.json has been rewritten, so node_modules matches the
        // renamed and added dependencies before the schematic is invoked from the same folder.
        await _libsService.InstallLibsAsync(angularFolder);
        await ChangeThemeAsync(angularFolder);
        // A second install runs after the theme schematic, so the install always reflects
        // package.json as it stands at the end.
        await _libsService.InstallLibsAsync(angularFolder);
    }

    /// <summary>
    /// Reads angular.json and targets only the first entry under "projects". It returns without
    /// running anything when that key is missing, empty or the name fails the pattern check.
    /// JObject.Parse throws on malformed JSON.
    /// </summary>
    private async Task ChangeThemeAsync(string angularFolder)
    {
        var angularJsonPath = FileSystem.Path.Combine(angularFolder, "angular.json");
        var angularJson = JObject.Parse(await FileSystem.File.ReadAllTextAsync(angularJsonPath));
        if (angularJson["projects"] == null)
        {
            return;
        }

        // The explicit cast throws if "projects" holds something other than a JSON object.
        var projects = ((JObject)angularJson["projects"]!).Properties().ToList();
        if (!projects.Any())
        {
            return;
        }

        var projectName = projects[0].Name;
        // The pattern admits only letters, digits and @ / . _ -, so the name is placed into the
        // command text without spaces or other characters that would split or change the command.
        if (!Regex.IsMatch(projectName, "^[A-Za-z0-9@/._-]+$"))
        {
            return;
        }

        // The command runs with the angular folder as its working directory, and its outcome is
        // not checked here.
        _cmdHelper.RunCmd($"npx yarn ng g @abp/ng.schematics:change-theme --name 4 --target-project {projectName}", angularFolder);
    }

    /// <summary>
    /// Each pattern matches one route object literal: leading whitespace, "{", a path key whose
    /// value is quoted with ' or ", everything up to the first "}", then trailing whitespace and
    /// commas. A route body must therefore contain no nested braces to be matched whole.
    /// </summary>
    private async Task AdjustAppRoutingModuleAsync(SolutionUpgradeContext context, string angularFolder)
    {
        var appRoutingModulePath = FileSystem.Path.Combine(angularFolder, "src", "app", "app-routing.module.ts");
        var fileStr = await FileSystem.File.ReadAllTextAsync(appRoutingModulePath);

        // The account route stays where it is; only its package import and module class name are
        // renamed.
        fileStr = Regex.Replace(fileStr, "\\s*{\\s*path\\s*:\\s*('|\")account('|\")[^}]*}\\s*,*", match =>
        {
            return match.ToString()
                .Replace("@abp/ng.account", "@volo/abp.ng.account/public")
                .Replace("AccountModule", "AccountPublicModule");
        });

        // The whole tenant-management route is deleted, together with the whitespace before it and
        // the commas after it.
        fileStr = Regex.Replace(fileStr, "\\s*{\\s*path\\s*:\\s*('|\")tenant-management('|\")[^}]*}\\s*,*", match =>
        {
            return string.Empty;
        });

        // Example: { path: 'identity', loadChildren: () => import('@abp/ng.identity').then(m =>
        // m.IdentityModule.forLazy()) }, first gets its package renamed. A SaaS copy then follows
        // with path 'saas', import '@volo/abp.ng.saas' and SaasModule. The package is replaced
        // before the bare "identity" replacement, so that last step only changes the path.
        fileStr = Regex.Replace(fileStr, "\\s*{\\s*path\\s*:\\s*('|\")identity('|\")[^}]*}\\s*,*", match =>
        {
            var str = match.ToString().Replace("@abp/ng.identity", "@volo/abp.ng.identity");
            str += match.ToString()
                .Replace("@abp/ng.identity", "@volo/abp.ng.saas")
                .Replace("IdentityModule", "SaasModule")
                .Replace("identity", "saas");
            if (context.InstallGdpr)
            {
                // Here the package is first set to @volo/abp.ng.identity, and the later "identity"
                // to "gdpr" replacement turns both it and the path into gdpr, giving
                // @volo/abp.ng.gdpr.
                str += match.ToString()
                    .Replace("@abp/ng.identity", "@volo/abp.ng.identity")
                    .Replace("IdentityModule", "GdprModule")
                    .Replace("identity", "gdpr");
            }

            if (context.InstallLanguageManagement)
            {
                str += match.ToString()
                    .Replace("@abp/ng.identity", "@volo/abp.ng.language-management")
                    .Replace("IdentityModule", "LanguageManagementModule")
                    .Replace("identity", "language-management");
            }

            if (context.InstallTextTemplateManagement)
            {
                str += match.ToString()
                    .Replace("@abp/ng.identity", "@volo/abp.ng.text-template-management")
                    .Replace("IdentityModule", "TextTemplateManagementModule")
                    .Replace("identity", "text-template-management");
            }

            if (context.InstallOpenIddictPro)
            {
                // The route path becomes "openiddict" while the package is openiddictpro. The
                // audit-logging copy below likewise uses the path "audit-logs".
                str += match.ToString()
                    .Replace("@abp/ng.identity", "@volo/abp.ng.openiddictpro")
                    .Replace("IdentityModule", "OpeniddictproModule")
                    .Replace("identity", "openiddict");
            }

            if (context.InstallAuditLoggingUi)
            {
                str += match.ToString()
                    .Replace("@abp/ng.identity", "@volo/abp.ng.audit-logging")
                    .Replace("IdentityModule", "AuditLoggingModule")
                    .Replace("identity", "audit-logs");
            }

            // Each copy includes the leading whitespace and trailing commas of the original match,
            // so the routes come out on separate lines in the order identity, saas, then the
            // enabled optional modules.
            return str;
        });
        await FileSystem.File.WriteAllTextAsync(appRoutingModulePath, fileStr);
    }

    /// <summary>
    /// Works in two phases on app.config.ts: first the import lines, then the provider calls. The
    /// import pattern only matches import { Name } from '...'; with exactly one name in the braces
    /// and no whitespace inside the module path, so multi-name imports are left untouched.
    /// </summary>
    private async Task AdjustAppModuleAsync(SolutionUpgradeContext context, string angularFolder)
    {
        var appModulePath = FileSystem.Path.Combine(angularFolder, "src", "app", "app.config.ts");
        var fileStr = await FileSystem.File.ReadAllTextAsync(appModulePath);

        // The account and tenant-management config imports are deleted outright; their calls are
        // removed further down.
        fileStr = Regex.Replace(fileStr, "\\s*import\\s*{\\s*provideAccountConfig\\s*}\\s*from\\s*('|\")\\s*\\S*\\s*('|\")\\s*;", match =>
        {
            return string.Empty;
        });
        fileStr = Regex.Replace(fileStr, "\\s*import\\s*{\\s*provideTenantManagementConfig\\s*}\\s*from\\s*('|\")\\s*\\S*\\s*('|\")\\s*;", match =>
        {
            return string.Empty;
        });
        if (context.InstallLanguageManagement)
        {
            // Runs only with language management enabled, and redirects the registerLocale import
            // to the language-management locale entry point.
            fileStr = Regex.Replace(fileStr, "\\s*import\\s*{\\s*registerLocale\\s*}\\s*from\\s*('|\")\\s*\\S*\\s*('|\")\\s*;", match =>
            {
                return match.ToString().Replace("@abp/ng.core/locale", "@volo/abp.ng.language-management/locale");
            });
        }

        fileStr = Regex.Replace(fileStr, "\\s*import\\s*{\\s*provideIdentityConfig\\s*}\\s*from\\s*('|\")\\s*\\S*\\s*('|\")\\s*;", match =>
        {
            // The identity import is rewritten to also bring in IdentityConfigModule from
            // @volo/abp.ng.identity/config. Copies are then appended that import the commercial
            // UI, account admin, account public and SaaS providers unconditionally, followed by
            // the optional ones. Each copy keeps the leading whitespace of the match, so it lands
            // on its own line.
            var str = match.ToString().Replace("provideIdentityConfig", "IdentityConfigModule, provideIdentityConfig")
                .Replace("@abp/ng.identity/config", "@volo/abp.ng.identity/config");

            str += match.ToString().Replace("provideIdentityConfig", "provideCommercialUiConfig")
                .Replace("@abp/ng.identity/config", "@volo/abp.commercial.ng.ui/config");

            str += match.ToString().Replace("provideIdentityConfig", "provideAccountAdminConfig")
                .Replace("@abp/ng.identity/config", "@volo/abp.ng.account/admin/config");

            str += match.ToString().Replace("provideIdentityConfig", "provideAccountPublicConfig")
                .Replace("@abp/ng.identity/config", "@volo/abp.ng.account/public/config");

            str += match.ToString().Replace("provideIdentityConfig", "provideSaasConfig")
                .Replace("@abp/ng.identity/config", "@volo/abp.ng.saas/config");

            if (context.InstallGdpr)
            {
                str += match.ToString().Replace("provideIdentityConfig", "provideGdprConfig")
                .Replace("@abp/ng.identity/config", "@volo/abp.ng.gdpr/config");
            }

            if (context.InstallAuditLoggingUi)
            {
                str += match.ToString().Replace("provideIdentityConfig", "provideAuditLoggingConfig")
                .Replace("@abp/ng.identity/config", "@volo/abp.ng.audit-logging/config");
            }

            if (context.InstallLanguageManagement)
            {
                str += match.ToString().Replace("provideIdentityConfig", "provideLanguageManagementConfig")
                .Replace("@abp/ng.identity/config", "@volo/abp.ng.language-management/config");
            }

            if (context.InstallTextTemplateManagement)
            {
                str += match.ToString().Replace("provideIdentityConfig", "provideTextTemplateManagementConfig")
                .Replace("@abp/ng.identity/config", "@volo/abp.ng.text-template-management/config");
            }

            if (context.InstallOpenIddictPro)
            {
                str += match.ToString().Replace("provideIdentityConfig", "provideOpeniddictproConfig")
                .Replace("@abp/ng.identity/config", "@volo/abp.ng.openiddictpro/config");
            }

            return str;
        });

        //Remove old configs
        fileStr = Regex.Replace(fileStr, "\\s*provideTenantManagementConfig\\s*\\(\\s*\\)\\s*,", string.Empty);
        // These patterns need "(" straight after the name and a trailing comma. Names such as
        // provideAccountAdminConfig are therefore not hit, and a call that has no comma after it
        // is left in place.
        fileStr = Regex.Replace(fileStr, "\\s*provideAccountConfig\\s*\\(\\s*\\)\\s*,", string.Empty);

        //Add new configs
        fileStr = Regex.Replace(fileStr, "\\s*provideIdentityConfig\\s*\\(\\s*\\)\\s*,", match =>
        {
            // Import lines never match this pattern because they lack parentheses, so only the
            // call site is extended. Each new call is added on its own line with a fixed
            // four-space indent after provideIdentityConfig(), whatever indentation the file uses.
            var str = match.ToString();
            str += Environment.NewLine + "    provideAccountAdminConfig(),";
            str += Environment.NewLine + "    provideAccountPublicConfig(),";
            str += Environment.NewLine + "    provideCommercialUiConfig(),";
            str += Environment.NewLine + "    provideSaasConfig(),";

            if (context.InstallGdpr)
            {
                str += Environment.NewLine + "    provideGdprConfig(),";
            }

            if (context.InstallAuditLoggingUi)
            {
                str += Environment.NewLine + "    provideAuditLoggingConfig(),";
            }

            if (context.InstallLanguageManagement)
            {
                str += Environment.NewLine + "    provideLanguageManagementConfig(),";
            }

            if (context.InstallOpenIddictPro)
            {
                str += Environment.NewLine + "    provideOpeniddictproConfig(),";
            }

            if (context.InstallTextTemplateManagement)
            {
                str += Environment.NewLine + "    provideTextTemplateManagementConfig(),";
            }

            return str;
        });

        await FileSystem.File.WriteAllTextAsync(appModulePath, fileStr);
    }

    /// <summary>
    /// Edits package.json as text rather than parsed JSON, so the rest of its formatting is kept.
    /// The identity rename must run before the last pattern, because that pattern only finds the
    /// renamed key.
    /// </summary>
    private async Task AdjustPackageJsonAsnyc(SolutionUpgradeContext context, string angularFolder)
    {
        var packageJsonPath = FileSystem.Path.Combine(angularFolder, "package.json");
        var fileStr = await FileSystem.File.ReadAllTextAsync(packageJsonPath);

        fileStr = Regex.Replace(fileStr, "\"\\s*@abp\\/ng\\.account\\s*\"\\s*:\\s*\"[^\"]*\"", match =>
        {
            return match.ToString().Replace("@abp/ng.account", "@volo/abp.ng.account");
        });
        fileStr = Regex.Replace(fileStr, "\"\\s*@abp\\/ng\\.identity\\s*\"\\s*:\\s*\"[^\"]*\"", match =>
        {
            return match.ToString().Replace("@abp/ng.identity", "@volo/abp.ng.identity");
        });
        // The entry is removed along with the commas on either side, and a single comma is put
        // back. Example: "a": "x",\n    "@abp/ng.tenant-management": "x",\n    "b" becomes "a":
        // "x",\n    "b".
        fileStr = Regex.Replace(fileStr, ",*\\s*\"\\s*@abp\\/ng\\.tenant-management\\s*\"\\s*:\\s*\"[^\"]*\\s*\"\\s*,*", _ =>
        {
            return ",";
        });
        fileStr = Regex.Replace(fileStr, "\"\\s*@abp\\/ng\\.theme\\.lepton-x\\s*\"\\s*:\\s*\"[^\"]*\"", match =>
        {
            return match.ToString().Replace("@abp/ng.theme.lepton-x", "@volosoft/abp.ng.theme.lepton-x");
        });
        // Every added dependency copies the identity entry's version value. Example:
        // "@volo/abp.ng.identity": "v" is followed by "@volo/abp.ng.saas": "v" on a new line with
        // a four-space indent, then one entry for each enabled option.
        fileStr = Regex.Replace(fileStr, "\"\\s*@volo\\/abp\\.ng\\.identity\\s*\"\\s*:\\s*\"[^\"]*\"", match =>
        {
            var str = match + "," + Environment.NewLine + "    " + match.ToString().Replace("identity", "saas");
            if (context.InstallGdpr)
            {
                str += "," + Environment.NewLine + "    " + match.ToString().Replace("identity", "gdpr");
            }

            if (context.InstallLanguageManagement)
            {
                str += "," + Environment.NewLine + "    " + match.ToString().Replace("identity", "language-management");
            }

            if (context.InstallTextTemplateManagement)
            {
                str += "," + Environment.NewLine + "    " + match.ToString().Replace("identity", "text-template-management");
            }

            if (context.InstallOpenIddictPro)
            {
                str += "," + Environment.NewLine + "    " + match.ToString().Replace("identity", "openiddictpro");
            }

            if (context.InstallAuditLoggingUi)
            {
                str += "," + Environment.NewLine + "    " + match.ToString().Replace("identity", "audit-logging");
            }

            return str;
        });

        await FileSystem.File.WriteAllTextAsync(packageJsonPath, fileStr);
    }
}
