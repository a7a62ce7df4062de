/*
 * Chooses which records provider the rest of the suite uses and reports integration status as
 * text. The constructor installs native providers everywhere, so every provider property is usable
 * before any scan. Refresh then probes for optional plugin assemblies, gates each with its config
 * switch, rebuilds the records providers and picks the active one through SelectRecordsProvider.
 * The status-text methods only read the state that Refresh leaves behind, so call Refresh before
 * relying on them.
 */
using PatrolSuite.Config;
using PatrolSuite.Core;
using PatrolSuite.Integrations;
using PatrolSuite.Providers.Records;

namespace PatrolSuite.Providers
{
    public sealed class ProviderManager
    {
        private readonly string _gameDirectory;
        private readonly PatrolSuiteConfig _config;
        private readonly AssemblyProbe _probe;
        private NativeGameProvider _nativeProvider;
        private NativeRecordsProvider _nativeRecordsProvider;
        private StopThePedRecordsProvider _stopThePedRecordsProvider;
        private PolicingRedefinedRecordsProvider _policingRedefinedRecordsProvider;

        /// <summary>
        /// Availability flags are written only by Refresh, and each stays false until the first
        /// call.
        /// </summary>
        public bool NativeFallbackAvailable { get; private set; }
        public bool AdvancedPedProviderAvailable { get; private set; }
        public bool TrafficStopPedProviderAvailable { get; private set; }
        public bool BackupProviderAvailable { get; private set; }
        public bool CalloutBridgeAvailable { get; private set; }
        public bool PolicingRedefinedRecordsAvailable { get; private set; }
        public bool StopThePedRecordsAvailable { get; private set; }
        public IExternalPedProvider PedProvider { get; private set; }
        public IExternalVehicleProvider VehicleProvider { get; private set; }
        public ISceneServiceProvider SceneProvider { get; private set; }
        public IRecordsProvider RecordsProvider { get; private set; }

        public ProviderManager(string gameDirectory, PatrolSuiteConfig config)
        {
            _gameDirectory = gameDirectory;
            _config = config;
            _probe = new AssemblyProbe(gameDirectory);
            _nativeProvider = new NativeGameProvider();
            _nativeRecordsProvider = new NativeRecordsProvider(gameDirectory);
            // A StopThePed provider exists from construction, but Refresh replaces it or sets it
            // to null depending on detection.
            _stopThePedRecordsProvider = new StopThePedRecordsProvider(gameDirectory, _nativeRecordsProvider);
            _policingRedefinedRecordsProvider = null;
            PedProvider = _nativeProvider;
            VehicleProvider = _nativeProvider;
            SceneProvider = _nativeProvider;
            RecordsProvider = _nativeRecordsProvider;
        }

        public void Refresh()
        {
            // Native fallback is a pure config switch with no probe. It is reported in the log
            // line and the availability text.
            NativeFallbackAvailable = _config.Integrations.EnableNativeFallback;
            // Each probe gets a display label and one or more relative plugin paths, given with
            // and without spaces in the file name.
            OptionalDependencyStatus advancedStatus = _probe.Check("Advanced Ped Data", "plugins\\LSPDFR\\PolicingRedefined.dll", "plugins\\LSPDFR\\Policing Redefined.dll");
            OptionalDependencyStatus trafficStatus = _probe.Check("Traffic Stop Data", "plugins\\LSPDFR\\StopThePed.dll", "plugins\\LSPDFR\\Stop The Ped.dll");
            OptionalDependencyStatus backupStatus = _probe.Check("Backup Services", "plugins\\LSPDFR\\UltimateBackup.dll", "plugins\\LSPDFR\\Ultimate Backup.dll");
            OptionalDependencyStatus calloutStatus = _probe.Check("Callout Bridge", "plugins\\LSPDFR\\CalloutInterface.dll");

            // An integration counts as available only when it is both enabled in config and
            // detected, so switching it off in config hides an installed plugin.
            AdvancedPedProviderAvailable = _config.Integrations.EnableAdvancedPedProvider && advancedStatus.IsDetected;
            TrafficStopPedProviderAvailable = _config.Integrations.EnableTrafficStopPedProvider && trafficStatus.IsDetected;
            BackupProviderAvailable = _config.Integrations.EnableBackupProvider && backupStatus.IsDetected;
            CalloutBridgeAvailable = _config.Integrations.EnableCalloutBridge && calloutStatus.IsDetected;

            // Records providers are rebuilt on every Refresh, so a provider whose integration is
            // no longer available becomes null instead of being kept from an earlier scan.
            _policingRedefinedRecordsProvider = AdvancedPedProviderAvailable
                ? new PolicingRedefinedRecordsProvider(_gameDirectory, _nativeRecordsProvider)
                : null;
            _stopThePedRecordsProvider = TrafficStopPedProviderAvailable
                ? new StopThePedRecordsProvider(_gameDirectory, _nativeRecordsProvider)
                : null;
            // Detection alone is not enough for records: the provider must also report
            // IsAvailable. For example, if the StopThePed DLL is found but its provider reports
            // unavailable, TrafficStopPedProviderAvailable is true and StopThePedRecordsAvailable
            // is false, which the availability text shows as detected/no records.
            PolicingRedefinedRecordsAvailable = AdvancedPedProviderAvailable
                && _policingRedefinedRecordsProvider != null
                && _policingRedefinedRecordsProvider.IsAvailable;
            StopThePedRecordsAvailable = TrafficStopPedProviderAvailable
                && _stopThePedRecordsProvider != null
                && _stopThePedRecordsProvider.IsAvailable;

            PedProvider = _nativeProvider;
            VehicleProvider = _nativeProvider;
            SceneProvider = _nativeProvider;
            RecordsProvider = SelectRecordsProvider();

            Logger.Info("Provider scan: native=" + NativeFallbackAvailable + ", advancedPed=" + AdvancedPedProviderAvailable + ", trafficStop=" + TrafficStopPedProviderAvailable + ", backup=" + BackupProviderAvailable + ", callout=" + CalloutBridgeAvailable + ", records=" + RecordsProvider.Name);
        }

        /// <summary>
        /// A named preference is honoured only when that provider is ready; otherwise native
        /// records are used, with no attempt at the other plugin. Auto, null and any unrecognised
        /// name fall through to the order Policing Redefined, then StopThePed, then native. For
        /// example, preferring StopThePed with only Policing Redefined ready returns native, while
        /// Auto in the same state returns Policing Redefined.
        /// </summary>
        private IRecordsProvider SelectRecordsProvider()
        {
            string preferred = _config.Integrations.PreferredProvider ?? "Auto";
            if (preferred == "Native") return _nativeRecordsProvider;
            if (preferred == "Policing Redefined") return PolicingRedefinedRecordsAvailable && _policingRedefinedRecordsProvider != null ? (IRecordsProvider)_policingRedefinedRecordsProvider : _nativeRecordsProvider;
            if (preferred == "StopThePed") return StopThePedRecordsAvailable && _stopThePedRecordsProvider != null ? (IRecordsProvider)_stopThePedRecordsProvider : _nativeRecordsProvider;
            if (PolicingRedefinedRecordsAvailable && _policingRedefinedRecordsProvider != null) return _policingRedefinedRecordsProvider;
            if (StopThePedRecordsAvailable && _stopThePedRecordsProvider != null) return _stopThePedRecordsProvider;
            return _nativeRecordsProvider;
        }

        public string GetPublicStatusText()
        {
            return GetRecordsProviderStatusText();
        }

        public string GetRecordsProviderStatusText()
        {
            if (RecordsProvider == null) return "Native";
            return RecordsProvider.Name;
        }

        /// <summary>
        /// Explains the result of SelectRecordsProvider against the configured preference, and a
        /// blank or whitespace preference reads as Auto. The checks run in order, so a preferred
        /// provider that is unavailable is reported before the Auto case is considered.
        /// </summary>
        public string GetRecordsProviderTruthStatusText()
        {
            string preferred = string.IsNullOrWhiteSpace(_config.Integrations.PreferredProvider) ? "Auto" : _config.Integrations.PreferredProvider;
            string active = RecordsProvider == null ? "Native" : RecordsProvider.Name;
            if (preferred == "Native") return "Native fallback selected / limited records only";
            if (preferred == "StopThePed" && !StopThePedRecordsAvailable) return "Native fallback active / StopThePed unavailable";
            if (preferred == "Policing Redefined" && !PolicingRedefinedRecordsAvailable) return "Native fallback active / Policing Redefined unavailable";
            if (preferred == "Auto") return active + " active / Auto provider selection";
            return active + " active / Preferred provider honored";
        }

        public string GetRecordsProviderAvailabilityText()
        {
            string traffic = StopThePedRecordsAvailable ? "StopThePed: ready" : TrafficStopPedProviderAvailable ? "StopThePed: detected/no records" : "StopThePed: unavailable";
            string advanced = PolicingRedefinedRecordsAvailable ? "Policing Redefined: ready" : AdvancedPedProviderAvailable ? "Policing Redefined: detected/no records" : "Policing Redefined: unavailable";
            string native = NativeFallbackAvailable ? "Native: ready" : "Native: disabled";
            string active = RecordsProvider == null ? "Native" : RecordsProvider.Name;
            // CDF enrichment is only looked for when StopThePed is not the active provider and
            // Policing Redefined records are ready. IsAvailable calls EnsureApi, which repeats its
            // load and type search for as long as the API type is not found.
            string cdfState;
            if (active == "StopThePed")
            {
                cdfState = "CDF: PR-only / skipped for STP";
            }
            else if (PolicingRedefinedRecordsAvailable)
            {
                cdfState = CommonDataFrameworkRecordEnricher.IsAvailable(_gameDirectory) ? "CDF: enrichment ready" : "CDF: optional/not loaded";
            }
            else
            {
                cdfState = "CDF: PR-only / not used";
            }
            return traffic + " | " + advanced + " | " + native + " | " + cdfState;
        }
    }
}
