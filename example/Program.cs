// The host's part and no more: starts the extension's module the way the studio does, then lists
// the templates, builds one, or checks or runs an upgrade, as the arguments say.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.Studio;
using Volo.Abp.Studio.Extensions.StandardTemplates;
using Volo.Abp.Studio.Modifying.Upgrading;
using Volo.Abp.Studio.Modifying.Upgrading.Availability;
using Volo.Abp.Studio.SolutionTemplates;

// Printed to standard error by Fail when the command is unknown, when the positional count is
// wrong, or when NewAsync gets no --output or --name.
const string usage = """
    usage: templates
           new <template> --templates <folder> --output <folder> --name <Company.Project> [--<ConfigProperty> <value> ...]
           check-upgrade <template> <solution root>
           upgrade <template> <solution root> <module .abpmdl> [--<ContextProperty> <value> ...]
    """;

// One dictionary of "--key value" pairs serves the whole run. The bootstrap removes "templates",
// and NewAsync removes "output" and "name". SetProperties then applies whatever is left, so each
// removal must come first, or SetProperties would throw for a property that does not exist.
var options = ParseOptions(args.Skip(1).ToArray());
// The callback runs after every module's ConfigureServices, so this Configure is registered last
// and its root folder wins over one set by a module. The provider is disposed when the program
// ends.
using var services = ModuleBootstrapper.Start<AbpStudioExtensionsStandardTemplatesCoreModule>(serviceCollection =>
{
    if (options.Remove("templates", out var templatesFolder))
    {
        serviceCollection.Configure<AbpStudioSolutionTemplateOptions>(o => o.TemplatesRootFolder = Path.GetFullPath(templatesFolder));
    }
});

// These are the words after the command, up to the first "--" word. For "upgrade app C:/sln
// m.abpmdl --X 1" this gives ["app", "C:/sln", "m.abpmdl"]. A positional word placed after an
// option is not counted.
var positional = args.Skip(1).TakeWhile(a => !a.StartsWith("--")).ToArray();
try
{
    // A missing command or a wrong positional count falls through to the usage text. Each branch's
    // int becomes the exit code.
    return args.FirstOrDefault() switch
    {
        "templates" => ListTemplates(),
        "new" when positional.Length == 1 => await NewAsync(positional[0]),
        "check-upgrade" when positional.Length == 2 => await CheckUpgradeAsync(positional[0], positional[1]),
        "upgrade" when positional.Length == 3 => await UpgradeAsync(positional[0], positional[1], positional[2]),
        _ => Fail(usage)
    };
}
catch (AbpStudioException e)
{
    // Only studio exceptions become a message and exit code 1; these include the unknown-property
    // and Pro refusals from SetProperties. Any other exception still escapes.
    return Fail(e.Message);
}

int ListTemplates()
{
    var templates = services.GetRequiredService<IOptions<AbpStudioSolutionTemplateOptions>>().Value;
    Console.WriteLine("Solution templates:");
    foreach (var template in templates.Templates.Values)
    {
        Print(template, "  ");
        // The module templates of a solution template are listed under it with a deeper indent.
        foreach (var child in template.Modules.Values)
        {
            Print(child, "      ");
        }
    }

    Console.WriteLine("Module templates:");
    foreach (var template in templates.ModuleTemplates.Values)
    {
        Print(template, "  ");
    }

    var upgrading = services.GetRequiredService<IOptions<SolutionUpgradingOptions>>().Value;
    Console.WriteLine("Upgraders: " + string.Join(", ", upgrading.Upgraders.Keys));
    Console.WriteLine("Upgrade availability checkers: " + string.Join(", ", upgrading.AvailabilityCheckers.Keys));
    return 0;
}

void Print(StudioTemplateDefinitionBase template, string indent)
{
    // An empty licence list is shown as open to any licence rather than as a blank.
    var licences = template.LicenseTypes.Count == 0 ? "any licence" : string.Join(", ", template.LicenseTypes);
    Console.WriteLine($"{indent}{template.Name}: {template.DisplayName.Localize(services)} ({template.Icon}; {licences})");
    Console.WriteLine($"{indent}    {template.Description.Localize(services)}");
}

async Task<int> NewAsync(string templateName)
{
    // The config class is the first subclass of SolutionBuilderTemplateConfig in the extension's
    // assembly whose public static TemplateName field equals the name; a const counts as such a
    // field. A class without that field is skipped.
    var configType = typeof(AbpStudioExtensionsStandardTemplatesCoreModule).Assembly.GetTypes()
        .FirstOrDefault(t => t.IsSubclassOf(typeof(SolutionBuilderTemplateConfig)) &&
                             t.GetField("TemplateName", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as string == templateName);
    // The || order means an unknown template is reported before the options are looked at. A known
    // template with no --output or --name gets the usage text.
    if (configType == null || !options.Remove("output", out var output) || !options.Remove("name", out var name))
    {
        return Fail(configType == null ? "Unknown template: " + templateName : usage);
    }

    var config = (SolutionBuilderTemplateConfig)Activator.CreateInstance(configType)!;
    // The output folder goes back into the options so that SetProperties sets OutputFolder. It is
    // made absolute here because that name does not end in Path.
    options["OutputFolder"] = Path.GetFullPath(output);
    // Parse splits at the last dot, so "Acme.Shop.Web" gives company "Acme.Shop" and project
    // "Web". The config must have a SolutionName property, or the ! lets this throw.
    configType.GetProperty("SolutionName")!.SetValue(config, SolutionName.Parse(name));
    // User values are set first. FillDefaults then touches only properties that are still null,
    // and the check runs last so that defaults are validated too.
    SetProperties(config);
    FillDefaults(config);
    if (FindInvalidChoice(config) is { } invalid)
    {
        return Fail(invalid);
    }

    SolutionBuildConsts.IsBuildFromCli = true;
    var outputFolder = await services.GetRequiredService<ISolutionBuilder>().BuildAsync(new SolutionBuilderContext(services, templateName, config));
    Console.WriteLine("The solution was written to " + outputFolder);
    return 0;
}

async Task<int> CheckUpgradeAsync(string templateName, string rootFolder)
{
    var checkerType = services.GetRequiredService<IOptions<SolutionUpgradingOptions>>().Value.AvailabilityCheckers.GetValueOrDefault(templateName);
    if (checkerType == null)
    {
        return Fail("No upgrade availability checker for " + templateName);
    }

    // The checker is resolved from the container by its registered type; a type with no
    // registration makes GetRequiredService throw.
    var checker = (ISolutionUpgradeAvailabilityChecker)services.GetRequiredService(checkerType);
    var available = await checker.CheckAsync(new SolutionUpgradeAvailabilityContext { RootFolder = Path.GetFullPath(rootFolder) });
    Console.WriteLine(available ? "An upgrade to the paid edition is available." : "No upgrade is available: the solution already uses the paid edition.");
    return 0;
}

async Task<int> UpgradeAsync(string templateName, string rootFolder, string modulePath)
{
    var upgraderType = services.GetRequiredService<IOptions<SolutionUpgradingOptions>>().Value.Upgraders.GetValueOrDefault(templateName);
    if (upgraderType == null)
    {
        return Fail("No upgrader for " + templateName);
    }

    var context = new SolutionUpgradeContext { RootFolder = Path.GetFullPath(rootFolder), ModulePath = Path.GetFullPath(modulePath) };
    // Leftover options are applied after the paths above. A --ModulePath given as an option
    // replaces the one above and is made absolute again, since its name ends in Path.
    SetProperties(context);
    await ((ISolutionUpgrader)services.GetRequiredService(upgraderType)).UpgradeAsync(context);
    Console.WriteLine("The solution was upgraded.");
    return 0;
}

// Sets each "--Name value" option on the property of that name: strings (full paths for names
// ending in Path), booleans, numbers, and comma-separated lists. Pro follows the licence: it is refused.
void SetProperties(object target)
{
    foreach (var (key, value) in options)
    {
        // The property lookup comes before the Pro check, so "Pro" on a type without it reports a
        // missing property. Names are matched case-sensitively.
        var property = target.GetType().GetProperty(key) ?? throw new AbpStudioException(message: $"{target.GetType().Name} has no property {key}");
        if (key == "Pro")
        {
            throw new AbpStudioException(message: "Pro is not a choice: each template takes it from the licence.");
        }

        var type = property.PropertyType;
        // Only the list types use these items. "en, tr,,de" gives ["en", "tr", "de"], with blank
        // entries dropped.
        var items = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Strings stay raw unless the name ends in Path. Any other type goes through
        // Convert.ChangeType, so "true" fills a bool and "44300" fills an int.
        object converted = type == typeof(string) ? (key.EndsWith("Path") ? Path.GetFullPath(value) : value)
            : type == typeof(List<LanguageInfo>) ? items.Select(c => new LanguageInfo(c)).ToList()
            : type == typeof(List<string>) ? items.ToList()
            : type == typeof(HashSet<string>) ? items.ToHashSet()
            : Convert.ChangeType(value, type);
        property.SetValue(target, converted);
    }
}

// Each unset choice takes the config's own default: a "Default<Name>" property or a
// "GetDefault<Name>()" method, in the order the properties are declared.
void FillDefaults(object config)
{
    // The filter runs lazily during the loop and picks writable properties whose value is null.
    // Properties of non-nullable value types are never null, so they never get a default.
    foreach (var property in config.GetType().GetProperties().Where(p => p.CanWrite && p.GetValue(config) == null))
    {
        // A Default<Name> property wins over a GetDefault<Name>() method. When both are missing or
        // give null, the property stays null.
        var defaultValue = config.GetType().GetProperty("Default" + property.Name)?.GetValue(config)
                           ?? config.GetType().GetMethod("GetDefault" + property.Name, Type.EmptyTypes)?.Invoke(config, null);
        if (defaultValue != null)
        {
            property.SetValue(config, defaultValue);
        }
    }
}

// A value that is not in the config's "GetValid<Name>s()" list is refused with the valid ones.
string? FindInvalidChoice(object config)
{
    foreach (var property in config.GetType().GetProperties())
    {
        // The plural name is tried first: for Theme, GetValidThemes and then GetValidTheme. Only
        // parameterless methods count.
        var getValid = config.GetType().GetMethod("GetValid" + property.Name + "s", Type.EmptyTypes)
                       ?? config.GetType().GetMethod("GetValid" + property.Name, Type.EmptyTypes);
        // A missing method, a null result or any return type other than string[] skips the
        // property.
        if (getValid?.Invoke(config, null) is not string[] valid)
        {
            continue;
        }

        // A string is checked as one value, and a list or set is checked element by element. Null
        // and other types give nothing to check.
        var chosen = property.GetValue(config) switch { string s => [s], IEnumerable<string> set => set.ToArray(), _ => Array.Empty<string>() };
        // An empty valid list allows anything. Otherwise the first value outside it is reported,
        // and later properties are not checked.
        if (valid.Length > 0 && chosen.FirstOrDefault(c => !valid.Contains(c)) is { } invalid)
        {
            return $"'{invalid}' is not a valid {property.Name}. Valid values: {string.Join(", ", valid)}";
        }
    }

    return null;
}

static Dictionary<string, string> ParseOptions(string[] arguments)
{
    var parsed = new Dictionary<string, string>();
    // Stopping one short of the end drops a trailing option that has no value. The ++i consumes
    // the value so it is not read as a key.
    for (var i = 0; i < arguments.Length - 1; i++)
    {
        if (arguments[i].StartsWith("--"))
        {
            // The key is the text after "--", and a repeated key keeps its last value: ["--name",
            // "A", "--name", "B"] gives name = "B". A value is taken as-is even if it starts with
            // "--".
            parsed[arguments[i][2..]] = arguments[++i];
        }
    }

    return parsed;
}

static int Fail(string message)
{
    // Messages go to standard error, and 1 is the exit code for every handled failure.
    Console.Error.WriteLine(message);
    return 1;
}
