/*
 * For application solutions with at least one selected language, this step adds per-culture
 * localization JSON files and then drops the unwanted ones, editing `context.Files` in place. For
 * every English localization file, it adds a copy for each selected culture that does not already
 * exist. In each copy, `en.json` in the name is swapped for the culture, and the `Culture` value
 * is rewritten. A second pass then removes every localization JSON file whose name is not a
 * selected culture. Both loops iterate over `ToList` snapshots because they add to or remove from
 * the collection they read.
 */
using System.Text;
using System.Text.RegularExpressions;
using Volo.Abp.Cli.ProjectBuilding.Files;
using Volo.Abp.Localization;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.App.Steps;

public class AppLocalizationFilesConfigurationStep : SolutionBuildPipelineStep
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        // With no languages selected, the step returns early, so no file is added or removed.
        if (context.TemplateConfig is not AppSolutionTemplateConfig templateConfig ||
            templateConfig.SelectedLanguages.Count == 0)
        {
            return;
        }

        foreach (var fileEntry in context.Files
                     .Where(f => f.Name.EndsWith("en.json") && f.Name.Contains("Localization"))
                     .ToList())
        {
            var directoryPath = Path.GetDirectoryName(fileEntry.Name);
            if (string.IsNullOrEmpty(directoryPath))
            {
                continue;
            }
            
            directoryPath = PathHelper.EnsureForwardSlash(directoryPath);
 
            var fileContent = fileEntry.Content;
            foreach (var selectedLanguage in templateConfig.SelectedLanguages)
            {
                var cultureName = selectedLanguage.CultureName;
                // For example, culture `tr` turns `en.json` into `tr.json`.
                var fileName = Path.GetFileName(fileEntry.Name).Replace("en.json", cultureName + ".json");
                fileName = PathHelper.EnsureForwardSlash(fileName);
                var targetFilePath = Path.Combine(directoryPath, fileName);
                targetFilePath = PathHelper.EnsureForwardSlash(targetFilePath);

                // A file already present for that culture is kept as is and not overwritten.
                if (context.Files.Any(f => f.Name == targetFilePath))
                {
                    continue;
                }
                
                // The pattern matches `culture` or `Culture`, any whitespace after the colon, and
                // only the value `en`. The replacement always writes `Culture` capitalized.
                var pattern = "\"[Cc]ulture\":\\s*\"en\"";
                var replacement = $"\"Culture\": \"{cultureName}\"";
                var replacedContent = Regex.Replace(fileContent, pattern, replacement);

                context.Files.Add(new FileEntry(targetFilePath,
                    Encoding.UTF8.GetBytes(replacedContent)));
            }
        }

        // This pass also sees the copies added above, and it applies to every JSON file under a
        // path containing `Localization`, not only to culture files.
        foreach (var fileEntry in context.Files
                     .Where(f => f.Name.Contains("Localization") && f.Name.EndsWith(".json"))
                     .ToList())
        {
            var fileName = Path.GetFileName(fileEntry.Name);
            fileName = PathHelper.EnsureForwardSlash(fileName);
            // The culture is the bare file name, so `en.json` is removed unless `en` itself is
            // selected.
            var cultureName = Path.GetFileNameWithoutExtension(fileName);
            cultureName = PathHelper.EnsureForwardSlash(cultureName);

            if (templateConfig.SelectedLanguages.All(l => l.CultureName != cultureName))
            {
                context.Files.Remove(fileEntry);
            }
        }

        // Nothing above awaits; this only satisfies the async signature.
        await Task.CompletedTask;
    }
}
