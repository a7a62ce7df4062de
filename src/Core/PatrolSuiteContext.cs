/*
 * Shared state handed to every module. Config, config manager, providers and compatibility status
 * are set at construction, while menu, repositories and data store are set later through public
 * setters and stay null until then. ShouldBlockPatrolHotkeys mirrors CadInputCaptured and is what
 * ModuleManager.TickAll reads to cut a tick short.
 */
using PatrolSuite.Config;
using PatrolSuite.Data;
using PatrolSuite.Integrations;
using PatrolSuite.Providers;
using PatrolSuite.UI;

namespace PatrolSuite.Core
{
    public sealed class PatrolSuiteContext
    {
        public PatrolSuiteContext(PatrolSuiteConfig config, ConfigManager configManager, ProviderManager providerManager, IntegrationCompatibilityStatus compatibility)
        {
            Config = config;
            ConfigManager = configManager;
            Providers = providerManager;
            Compatibility = compatibility;
        }

        /// <summary>
        /// Public setter allows the whole config object to be replaced; readers that fetch Config
        /// on each use, as InputManager does, see the new one.
        /// </summary>
        public PatrolSuiteConfig Config { get; set; }
        public ConfigManager ConfigManager { get; private set; }
        public ProviderManager Providers { get; private set; }
        public IntegrationCompatibilityStatus Compatibility { get; private set; }
        public MenuHost Menu { get; set; }
        public OffenseRepository Offenses { get; set; }
        public ChargeRepository Charges { get; set; }
        public CourtRepository Court { get; set; }
        public RuntimeDataStore DataStore { get; set; }

        public bool CadInputCaptured { get; set; }
        public bool ShouldBlockPatrolHotkeys { get { return CadInputCaptured; } }
    }
}
