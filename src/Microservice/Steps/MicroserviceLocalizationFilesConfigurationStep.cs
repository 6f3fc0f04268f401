using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Volo.Abp.Cli.ProjectBuilding.Files;
using Volo.Abp.Localization;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Steps;

/// <summary>
/// Creates a copy of every English localization file for each selected language, then removes
/// localization JSON files whose name is not a selected culture.
/// </summary>
public class MicroserviceLocalizationFilesConfigurationStep : SolutionBuildPipelineStep
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not MicroserviceSolutionTemplateConfig templateConfig ||
            templateConfig.SelectedLanguages.Count == 0)
        {
            // With no selected languages nothing is added or removed, so the English files stay.
            return;
        }

        // Process localization files - create localization files for each selected language
        var localizationFiles = context.Files
            .Where(f => f.Name.EndsWith("en.json") && f.Name.Contains("Localization"))
            .ToList();

        foreach (var localizationFile in localizationFiles)
        {
            // Get the base path directory (remove the filename to get directory path)
            var directoryPath = Path.GetDirectoryName(localizationFile.Name);
            if (string.IsNullOrEmpty(directoryPath))
            {
                continue;
            }

            directoryPath = PathHelper.EnsureForwardSlash(directoryPath);

            // Create a file for each selected language
            var content = localizationFile.Content;

            // Use regex to find Culture definitions that contain "en"
            foreach (var language in templateConfig.SelectedLanguages)
            {
                var cultureName = language.CultureName;
                // Only the file name is rewritten, so a folder name containing "en.json" is left
                // alone. Example: "Localization/App/en.json" with "fr" becomes
                // "Localization/App/fr.json".
                var targetFileName = Path.GetFileName(localizationFile.Name).Replace("en.json", cultureName + ".json");
                targetFileName = PathHelper.EnsureForwardSlash(targetFileName);

                var targetFilePath = Path.Combine(directoryPath, targetFileName);
                targetFilePath = PathHelper.EnsureForwardSlash(targetFilePath);
                
                // Skip if file with same name already exists
                if (context.Files.Any(f => f.Name == targetFilePath))
                {
                    // Keeps a culture file the template already ships instead of overwriting it
                    // with a copy of English.
                    continue;
                }

                // Replace en culture definitions using regex
                var cultureRegex = @"""[Cc]ulture"":\s*""en""";

                // Only a Culture value of exactly "en" is rewritten; keys and text stay in
                // English.
                var modifiedContent = Regex.Replace(content, cultureRegex, $"\"Culture\": \"{cultureName}\"");

                context.Files.Add(new FileEntry(targetFilePath, Encoding.UTF8.GetBytes(modifiedContent)));
            }
        }

        // Remove unselected language files
        var allLocalizationFiles = context.Files
            .Where(f => f.Name.Contains("Localization") && f.Name.EndsWith(".json"))
            .ToList();

        foreach (var file in allLocalizationFiles)
        {
            // Extract culture name from filename
            var cultureName = Path.GetFileName(file.Name);
            cultureName = PathHelper.EnsureForwardSlash(cultureName);

            // The file name without ".json" must equal a selected culture name exactly. "en"
            // itself is removed unless English was selected.
            cultureName = Path.GetFileNameWithoutExtension(cultureName); // Remove .json extension
            cultureName = PathHelper.EnsureForwardSlash(cultureName);


            // Check if this culture is in our selected languages
            if (templateConfig.SelectedLanguages.All(l => l.CultureName != cultureName))
            {
                // The list is a snapshot taken with ToList, so removing from context.Files here
                // does not disturb the loop.
                context.Files.Remove(file);
            }
        }

        await Task.CompletedTask;
    }
}
