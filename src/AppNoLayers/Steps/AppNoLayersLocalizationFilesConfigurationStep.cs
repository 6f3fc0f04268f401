/*
 * Fits the JSON localization files of a no-layers solution to the languages the user selected.
 * First, each English file (name ending in en.json, path containing Localization) is copied once
 * per selected culture with its Culture value rewritten, unless a file already sits at that path.
 * Then every Localization JSON file whose name without extension is not a selected culture is
 * removed from context.Files.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Volo.Abp.Cli.ProjectBuilding.Files;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.AppNoLayers.Steps;

public class AppNoLayersLocalizationFilesConfigurationStep : SolutionBuildPipelineStep
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        // An empty language list must stop here: the removal pass below would otherwise find no
        // match for any file and delete them all.
        if (context.TemplateConfig is not AppNoLayersSolutionTemplateConfig templateConfig ||
            templateConfig.SelectedLanguages.Count == 0)
        {
            return;
        }

        // ToList takes a snapshot, so the loop can add to context.Files without enumerating it at
        // the same time.
        var defaultCultureLocalizationFiles = context.Files
            .Where(f => f.Name.EndsWith("en.json") && f.Name.Contains("Localization"))
            .ToList();

        foreach (var fileEntry in defaultCultureLocalizationFiles)
        {
            var directoryName = Path.GetDirectoryName(fileEntry.Name);
            if (string.IsNullOrEmpty(directoryName))
            {
                continue;
            }

            var directoryNameWithForwardSlashes = directoryName.EnsureForwardSlash();
            var localizationContent = fileEntry.Content;

            foreach (var language in templateConfig.SelectedLanguages)
            {
                var cultureName = language.CultureName;

                // Example: for culture "tr", a file named en.json under a Localization folder
                // gives tr.json in the same folder.
                var newFileName = Path
                    .GetFileName(fileEntry.Name)
                    .Replace("en.json", cultureName + ".json");

                newFileName = newFileName.EnsureForwardSlash();

                var targetFilePath = Path.Combine(directoryNameWithForwardSlashes, newFileName);
                targetFilePath = targetFilePath.EnsureForwardSlash();

                // A culture file that already exists is kept as is and never overwritten.
                var fileExists = context.Files.Any(f => f.Name == targetFilePath);
                if (!fileExists)
                {
                    // Matches "Culture": "en" or "culture": "en" with any whitespace after the
                    // colon, and always writes the key back capitalized.
                    const string pattern = "\"[Cc]ulture\":\\s*\"en\"";
                    var replacement = $"\"Culture\": \"{cultureName}\"";
                    var modifiedContent = Regex.Replace(localizationContent, pattern, replacement);

                    context.Files.Add(new FileEntry(
                        targetFilePath,
                        Encoding.UTF8.GetBytes(modifiedContent),
                        false
                    ));
                }
            }
        }

        // This pass also sees the files generated above, so the English files survive only when
        // "en" is among the selected cultures.
        var localizationFiles = context.Files
            .Where(f => f.Name.Contains("Localization") && f.Name.EndsWith(".json"))
            .ToList();

        foreach (var fileEntry in localizationFiles)
        {
            var fileName = Path.GetFileName(fileEntry.Name);
            fileName = fileName.EnsureForwardSlash();

            // The file name without .json is taken as the culture, e.g. tr.json gives "tr"; the
            // comparison below is exact and case-sensitive.
            var cultureName = Path.GetFileNameWithoutExtension(fileName);
            cultureName = cultureName.EnsureForwardSlash();

            var isNotSelectedForTheProject = templateConfig.SelectedLanguages
                .All(l => l.CultureName != cultureName);
            
            if (isNotSelectedForTheProject)
            {
                context.Files.Remove(fileEntry);
            }
        }

        await Task.CompletedTask;
    }
}
