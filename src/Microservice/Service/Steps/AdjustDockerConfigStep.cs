/*
 * Registers the generated service as a scrape job in each prometheus.yml found under the target
 * Docker directory. ExecuteAsync first checks that the directory is configured and exists.
 * AdjustPrometheusAsync then inserts a job block right below the scrape_configs: line of each file
 * and marks the DockerPrometheus integration step as done.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Service.Steps;

public class AdjustDockerConfigStep : ModuleIntegrationStepBase
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        var templateConfig = context.TemplateConfig as ITemplateConfigWithTargetDockerConfig;

        if (templateConfig?.TargetDockerDirectory == null)
        {
            return;
        }

        var fileSystem = context.ServiceProvider.GetRequiredService<IFileSystem>();

        // When the configured Docker directory does not exist, the Prometheus step is still marked
        // completed before returning.
        if (!fileSystem.Directory.Exists(templateConfig.TargetDockerDirectory))
        {
            templateConfig.CompletedIntegrationSteps[IntegrationSteps.DockerPrometheus] = true;
            return;
        }

        await AdjustPrometheusAsync(context, templateConfig);
    }

    private async Task AdjustPrometheusAsync(SolutionBuildPipelineContext context, ITemplateConfigWithTargetDockerConfig templateConfig)
    {
        var fileSystem = context.ServiceProvider.GetRequiredService<IFileSystem>();

        // The search is recursive, so prometheus.yml files in nested folders are edited as well.
        var prometheusFiles = fileSystem.Directory.GetFiles(templateConfig.TargetDockerDirectory!, "prometheus.yml", SearchOption.AllDirectories);

        foreach (var prometheusFile in prometheusFiles)
        {
            var content = await fileSystem.File.ReadAllLinesAsync(prometheusFile);

            var lines = content.ToList();

            // Find the index of the line where "scrape_configs:" is located
            int targetIndex = lines.FindIndex(x => x.Contains("scrape_configs:"));
            // A file without a scrape_configs: line ends the whole method, so that file and any
            // files after it stay unchanged.
            if (targetIndex == -1)
            {
                return; // Not found, stop
            }

            // Get the leading whitespace length of the line where "scrape_configs:" is located
            int leadingSpacesLength = lines[targetIndex].Length - lines[targetIndex].TrimStart().Length;
            // The job block is indented relative to this line, so it nests under scrape_configs
            // whatever that line's own indentation is.
            string spaces = "".PadRight(leadingSpacesLength);

            // Insert the job lines after the line where "scrape_configs:" is located
            lines.Insert(targetIndex + 1, $"{spaces}    - targets: ['host.docker.internal:{templateConfig.LaunchPorts["service"]}']");
            lines.Insert(targetIndex + 1, $"{spaces}    static_configs:");
            lines.Insert(targetIndex + 1, $"{spaces}    metrics_path: 'metrics'");
            lines.Insert(targetIndex + 1, $"{spaces}    scheme: http");
            lines.Insert(targetIndex + 1, $"{spaces}  - job_name: '{templateConfig.SolutionName.ProjectName.ToLowerInvariant().RemovePostFix("service")}'");

            await fileSystem.File.WriteAllTextAsync(prometheusFile, lines.JoinAsString(Environment.NewLine));

            // The flag is set only after at least one file has been rewritten.
            templateConfig.CompletedIntegrationSteps[IntegrationSteps.DockerPrometheus] = true;
        }
    }
}
