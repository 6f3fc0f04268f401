// Stand-in for the studio's upgrade model: the options that key upgraders and availability checkers
// by template name, their interfaces and their contexts.
namespace Volo.Abp.Studio.Modifying.Upgrading
{
    public class SolutionUpgradingOptions
    {
        public Dictionary<string, Type> Upgraders { get; } = new();

        public Dictionary<string, Type> AvailabilityCheckers { get; } = new();
    }

    public interface ISolutionUpgrader
    {
        Task UpgradeAsync(SolutionUpgradeContext context);
    }

    public class SolutionUpgradeContext
    {
        public string RootFolder { get; set; } = null!;

        /// <summary>The .abpmdl file of the module to upgrade.</summary>
        public string ModulePath { get; set; } = null!;

        public bool InstallGdpr { get; set; }
        public bool InstallTextTemplateManagement { get; set; }
        public bool InstallLanguageManagement { get; set; }
        public bool InstallOpenIddictPro { get; set; }
        public bool InstallAuditLoggingUi { get; set; }
    }

    public class SolutionUpgradeAvailabilityContext
    {
        public string RootFolder { get; set; } = null!;
    }
}

namespace Volo.Abp.Studio.Modifying.Upgrading.Availability
{
    public interface ISolutionUpgradeAvailabilityChecker
    {
        Task<bool> CheckAsync(SolutionUpgradeAvailabilityContext context);
    }
}
