/*
 * Holds the string keys used to record which integration tasks are complete in a template
 * configuration's `CompletedIntegrationSteps` dictionary. Each value is spelled the same as its
 * field name, so a key read from the dictionary maps back to the field directly.
 * `AdjustUiApplicationStep` sets `UiAppScopes` and `AngularScopes` to true once its edits apply.
 */
namespace Volo.Abp.Studio.Extensions.StandardTemplates.Microservice.Service.Steps;

public class IntegrationSteps
{
    public static string AuthServerUrlsAuthority = "AuthServerUrlsAuthority";
    public static string AuthServerUrlsMetaAddress = "AuthServerUrlsMetaAddress";
    public static string GatewayUrls = "GatewayUrls";
    public static string IdentityApiScope = "IdentityApiScope";
    public static string IdentitySwaggerClientScope = "IdentitySwaggerClientScope";
    public static string IdentitySwaggerClientRedirect = "IdentitySwaggerClientRedirect";
    public static string IdentityAppClientScope = "IdentityAppClientScope";
    public static string IdentityResources = "IdentityResources";
    public static string AuthServerCorsOrigins = "AuthServerCorsOrigins";
    public static string AuthServerRedirect = "AuthServerRedirect";
    public static string GatewayRoutes = "GatewayRoutes";
    public static string GatewayClusters = "GatewayClusters";
    public static string GatewayScopes = "GatewayScopes";
    /// <summary>
    /// Set when a UI module scope line was inserted, or when only an Angular project was targeted.
    /// </summary>
    public static string UiAppScopes = "UiAppScopes";
    /// <summary>
    /// Set when the Angular environment scope was edited, or when only non-Angular UI packages were
    /// targeted.
    /// </summary>
    public static string AngularScopes = "AngularScopes";
    public static string DockerPrometheus = "DockerPrometheus";
    public static string BuildImages = "BuildImages";
    public static string HelmConnectionString = "HelmConnectionString";
    public static string HelmCreateCharts = "HelmCreateCharts";
    public static string HelmAddCharts = "HelmAddCharts";
    public static string HelmIdentity = "HelmIdentity";
    public static string HelmAuthServer = "HelmAuthServer";
    public static string HelmGateway = "HelmGateway";
    public static string AspireAppHostConfigurations = "AspireAppHostConfigurations";
}
