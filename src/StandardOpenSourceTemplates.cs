/*
 * Collects the template names under one class by copying each config's TemplateName, so every
 * TemplateName must be a compile-time constant, and renaming one changes its name here. Program's
 * NewAsync matches those same TemplateName fields by reflection to pick a config class.
 */
namespace Volo.Abp.Studio.Extensions.StandardTemplates;

/// <summary>
/// Names of the templates this extension registers, each equal to its config's TemplateName.
/// </summary>
public static class StandardOpenSourceTemplates
{
    public const string AppTemplate = App.AppSolutionTemplateConfig.TemplateName;

    public const string AppNoLayersTemplate = AppNoLayers.AppNoLayersSolutionTemplateConfig.TemplateName;

    public const string MicroserviceTemplate = Microservice.MicroserviceSolutionTemplateConfig.TemplateName;

    public const string MicroserviceServiceNoLayersTemplate = Microservice.Service.ServiceNoLayersSolutionTemplateConfig.TemplateName;

    public const string MicroserviceGatewayTemplate = Microservice.Gateway.GatewaySolutionTemplateConfig.TemplateName;

    public const string MicroserviceWebTemplate = Microservice.Web.WebSolutionTemplateConfig.TemplateName;

    public const string ModuleDddTemplate = ModuleDdd.ModuleDddSolutionTemplateConfig.TemplateName;

    public const string ModuleStandardTemplate = ModuleStandard.ModuleStandardSolutionTemplateConfig.TemplateName;
}
