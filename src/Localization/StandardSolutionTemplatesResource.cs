/*
 * Marker type naming the "StandardSolutionTemplates" localization resource.
 */
using Volo.Abp.Localization;

namespace Volo.Abp.Studio.Extensions.StandardTemplates.Localization;

[LocalizationResourceName("StandardSolutionTemplates")]
public class StandardSolutionTemplatesResource
{
    
}
