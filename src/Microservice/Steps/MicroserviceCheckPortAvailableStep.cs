/*
 * Re-rolls the random launch ports of the project being generated until none of them clash with a
 * port already used by the target solution. FindUsedPortsInSolutionAsync reads every
 * launchSettings.json under the solution folder once and collects the ports it finds. ExecuteAsync
 * then regenerates the whole port set for as long as any port collides, and stops after a bounded
 * number of attempts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates.Common.Helpers;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Steps;

public class MicroserviceCheckPortAvailableStep : SolutionBuildPipelineStep
{
    public async override Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not ITemplateConfigWithRandomLaunchPorts templateConfig)
        {
            return;
        }

        var count = 0;

        List<int>  usedPorts = await FindUsedPortsInSolutionAsync(context);

        // The entire set is regenerated, not just the port that clashed.
        while (templateConfig.LaunchPorts.Values.Any(x => usedPorts.Contains(x)))
        {
            templateConfig.LaunchPorts = RandomPortGenerator.GeneratePortsWithName(templateConfig.GetLaunchPortNames());

            // Because of the post-increment, the loop breaks when count is 1001. That allows up to
            // 1002 regenerations, and after that the last set is kept as it is.
            if (count++ > 1000)
            {
                break;
            }
        }
    }

    private async Task<List<int>> FindUsedPortsInSolutionAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not ITemplateConfigWithTargetSolution templateConfig)
        {
            // Without a target solution the list is empty, so the loop in ExecuteAsync stops at
            // once.
            return [];
        }

        var fileSystem = context.ServiceProvider.GetRequiredService<IFileSystem>();

        var basePath = fileSystem.Path.GetDirectoryName(templateConfig.TargetSolutionPath);

        var launchSettings = fileSystem.Directory.GetFiles(basePath!, "launchSettings.json", SearchOption.AllDirectories);

        var usedPorts = new List<int>();

        foreach (var launchSetting in launchSettings)
        {
            var content = await fileSystem.File.ReadAllTextAsync(launchSetting);

            var matches = Regex.Matches(content, "http[^;\"\r\n]*\"?");

            foreach (var match in matches)
            {
                if (int.TryParse(match.ToString().Split(":").Last().Trim().RemovePostFix("\"").TrimEnd(), out var port))
                {
                    usedPorts.AddIfNotContains(port);
                }
            }
        }

        return usedPorts;
    }
}
