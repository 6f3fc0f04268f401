/*
 * Registers four named text templates for the Helm chart of a new microservice: the chart file,
 * its values file and two files named after the microservice. Each name from
 * StandardSolutionTemplateNames is bound to a .tpl file at a virtual path, so moving or renaming
 * one of those files means updating its path here.
 */
using Volo.Abp.TextTemplating;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.TextTemplates;

public class StandardSolutionTemplateDefinitionProvider : TemplateDefinitionProvider
{
    /// <summary>
    /// The second argument of WithVirtualFilePath is true for every entry, which marks each file's
    /// content as inline-localized rather than split per culture.
    /// </summary>
    public override void Define(ITemplateDefinitionContext context)
    {
        // Microservices - Services - Steps
        context.Add(new TemplateDefinition(StandardSolutionTemplateNames.Microservice.Service.NewHelmChart.Chart, null, null, true)
            .WithVirtualFilePath("/Microservice/Service/Steps/TextTemplates/NewHelmChart/Chart.yaml.tpl", true));
        
        context.Add(new TemplateDefinition(StandardSolutionTemplateNames.Microservice.Service.NewHelmChart.Values, null, null, true)
            .WithVirtualFilePath("/Microservice/Service/Steps/TextTemplates/NewHelmChart/values.yaml.tpl", true));
        
        context.Add(new TemplateDefinition(StandardSolutionTemplateNames.Microservice.Service.NewHelmChart.MyMicroserviceName, null, null, true)
            .WithVirtualFilePath("/Microservice/Service/Steps/TextTemplates/NewHelmChart/MyMicroserviceName.yaml.tpl", true));
        
        context.Add(new TemplateDefinition(StandardSolutionTemplateNames.Microservice.Service.NewHelmChart.MyMicroserviceNameService, null, null, true)
            .WithVirtualFilePath("/Microservice/Service/Steps/TextTemplates/NewHelmChart/MyMicroserviceName-service.yaml.tpl", true));
    }
}
