using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.Kubernetes.Tuneling;
using Volo.Abp.Studio.Permissions;
using Volo.Abp.Studio.Services;
using Volo.Abp.Studio.SolutionTemplates.Pipelines;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Steps;

public class MicroserviceModifyHostsFileStep : SolutionBuildPipelineStep
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not MicroserviceSolutionTemplateConfig templateConfig ||
            !templateConfig.KubernetesConfiguration)
        {
            return;
        }
        
        var taskService = context.ServiceProvider.GetRequiredService<IAsyncTaskService>();
        var administrativeManager = context.ServiceProvider.GetRequiredService<AdministrativeManager>();
        // For ProjectName "Acme" this gives "acme-local", so the first record becomes
        // "acme-local-authserver".
        var endpointPrefix = templateConfig.SolutionName.ProjectName.ToLowerInvariant() + "-local";

        await taskService.AddTaskAsync(new AsyncTask
        {
            Definition = "Adding service ips to the Hosts file",
            Task = () => {
                // These four records are added whatever options are chosen.
                List<HostsFileRecord> records =
                [
                new("127.0.0.1", endpointPrefix + "-authserver"), 
                new("127.0.0.1", endpointPrefix + "-webgateway"),
                new("127.0.0.1", endpointPrefix + "-kibana"),
                new("127.0.0.1", endpointPrefix + "-grafana")
                ];

                // Any UI value not listed, such as "no-ui", adds no UI record.
                switch (templateConfig.UiFramework)
                {
                    case "mvc":
                        records.Add(new("127.0.0.1", endpointPrefix + "-web"));
                        break;
                    case "blazor-server":
                        records.Add(new("127.0.0.1", endpointPrefix + "-blazorserver"));
                        break;
                    case "blazor":
                        records.Add(new("127.0.0.1", endpointPrefix + "-blazor"));
                        break;
                    case "angular":
                        records.Add(new("127.0.0.1", endpointPrefix + "-angular"));
                        break;
                }

                if (templateConfig.PublicWebsite)
                {
                    records.Add(new("127.0.0.1", endpointPrefix + "-webpublic"));
                    records.Add(new("127.0.0.1", endpointPrefix + "-publicgateway"));
                }

                // Any value other than "none", including null, adds the mobile gateway record.
                if (templateConfig.MobileFramework != "none")
                {
                    records.Add(new("127.0.0.1", endpointPrefix + "-mobilegateway"));
                }

                var ipRecordsJoin = records.Select(r => r.Ip + " " + r.Name).JoinAsString(",");
                // The namespace argument is the prefix plus "-127", for example "acme-local-127".
                administrativeManager.StartAsAdmin("abp",
                $"configure-hosts-file --records \"{ipRecordsJoin}\" --namespace {endpointPrefix}-127");
                return Task.CompletedTask;
            }
        },
        "The solution is being prepared before first run in the background tasks",
        null,
        false,
        true,
        true,
        true);
    }
}
