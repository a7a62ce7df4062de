/*
 * Caches which optional providers the provider manager reports as available and turns those flags
 * into a flashlight policy. Refresh must run before the derived members mean anything, and a null
 * manager clears all four flags. A detected traffic-stop provider suppresses the Patrol Suite
 * flashlight outright. An advanced-ped provider on its own changes only the status suffix and
 * description. With neither, the flashlight follows config alone.
 */
using PatrolSuite.Core;

namespace PatrolSuite.Integrations
{
    public sealed class IntegrationCompatibilityStatus
    {
        public bool AdvancedPedProviderDetected { get; private set; }
        public bool TrafficStopPedProviderDetected { get; private set; }
        public bool BackupProviderDetected { get; private set; }
        public bool CalloutBridgeDetected { get; private set; }

        public void Refresh(Providers.ProviderManager providers)
        {
            if (providers == null)
            {
                AdvancedPedProviderDetected = false;
                TrafficStopPedProviderDetected = false;
                BackupProviderDetected = false;
                CalloutBridgeDetected = false;
                return;
            }

            AdvancedPedProviderDetected = providers.AdvancedPedProviderAvailable;
            TrafficStopPedProviderDetected = providers.TrafficStopPedProviderAvailable;
            BackupProviderDetected = providers.BackupProviderAvailable;
            CalloutBridgeDetected = providers.CalloutBridgeAvailable;
        }

        public bool SuppressPatrolSuiteFlashlight
        {
            get { return TrafficStopPedProviderDetected; }
        }

        public bool PreferPatrolSuiteFlashlightDefault
        {
            // When both flags are true this is false, because suppression wins: the traffic-stop
            // provider takes priority over the advanced-ped provider.
            get { return AdvancedPedProviderDetected && !TrafficStopPedProviderDetected; }
        }

        public bool IsPatrolSuiteFlashlightAllowed(Config.PatrolSuiteConfig config)
        {
            // Needs a config with a PatrolTools section, EnableFlashlight on, and no traffic-stop
            // provider. A null config or section gives false rather than throwing.
            return config != null && config.PatrolTools != null && config.PatrolTools.EnableFlashlight && !SuppressPatrolSuiteFlashlight;
        }

        public string FlashlightStatusSuffix
        {
            get
            {
                if (SuppressPatrolSuiteFlashlight)
                {
                    return "External";
                }

                if (PreferPatrolSuiteFlashlightDefault)
                {
                    return "Provider Ready";
                }

                // Empty when neither provider is detected, which includes every call made before
                // Refresh.
                return string.Empty;
            }
        }

        public string FlashlightPolicyDescription
        {
            get
            {
                if (SuppressPatrolSuiteFlashlight)
                {
                    return "An external flashlight controller was detected, so Patrol Suite's scripted flashlight is suppressed to avoid duplicate props, animations, or beams.";
                }

                if (PreferPatrolSuiteFlashlightDefault)
                {
                    return "Advanced provider data was detected. Patrol Suite's flashlight remains available and can be toggled normally.";
                }

                return "Controls the raised/lowered Patrol Suite flashlight stance while WEAPON_FLASHLIGHT is equipped.";
            }
        }
    }
}
