/*
 * Builds dotted template-name constants whose prefix follows the nesting of the classes, so each
 * inner name extends its parent's string.
 */
namespace Volo.Abp.Studio.Extensions.StandardTemplates.TextTemplates;

public class StandardSolutionTemplateNames
{
    public class Microservice
    {
        private const string MicroserviceName = "Microservice";

        public class Service
        {
            private const string ServiceName = "Microservice.Service";

            public class NewHelmChart
            {
                private const string NewHelmChartName = "Microservice.Service.NewHelmChart";
                /// <summary>
                /// Example: Chart is "Microservice.Service.NewHelmChart.Chart". Editing
                /// NewHelmChartName changes all four names below it.
                /// </summary>
                public const string Chart = NewHelmChartName + ".Chart";
                public const string Values = NewHelmChartName + ".Values";
                public const string MyMicroserviceName = NewHelmChartName + ".MyMicroserviceName";
                public const string MyMicroserviceNameService = NewHelmChartName + ".MyMicroserviceNameService";
            }
        }
    }
}
