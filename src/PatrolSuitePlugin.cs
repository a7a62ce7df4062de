/*
 * Builds and runs the suite's parts in a fixed order. Initialize sets up paths, the logger, the
 * config and the default data files. It then refreshes providers and integration status, fills a
 * shared context with repositories and the runtime store, and starts the modules, the menu and the
 * input. Tick runs once per frame from the main fiber: it handles the menu hotkey, processes the
 * menu and ticks all modules. Shutdown stops the modules and saves the config.
 */
namespace PatrolSuite
{
    using System;
    using PatrolSuite.Config;
    using PatrolSuite.Core;
    using PatrolSuite.Data;
    using PatrolSuite.Integrations;
    using PatrolSuite.Modules;
    using PatrolSuite.Providers;
    using PatrolSuite.UI;
    using Rage;

    public sealed class PatrolSuitePlugin
    {
        private PatrolSuiteContext _context;
        private ModuleManager _modules;
        private MenuHost _menu;
        private InputManager _input;

        public bool IsRunning { get; private set; }

        public void Initialize()
        {
            // This is set before any step that can throw, so a failed Initialize still leaves it
            // true.
            IsRunning = true;

            // Paths must be set first, because the logger, the config and every repository below
            // take their file locations from them.
            PatrolSuitePaths.Initialize();
            Logger.Initialize(PatrolSuitePaths.LogFilePath);
            Logger.Info("Starting Patrol Suite.");

            ConfigManager configManager = new ConfigManager(PatrolSuitePaths.ConfigFilePath);
            PatrolSuiteConfig config = configManager.LoadOrCreate();

            // Default data files are written before any provider or repository reads from that
            // folder.
            XmlDataFiles.EnsureDefaults(PatrolSuitePaths.PluginFolderPath, PatrolSuitePaths.InternalDataFolderPath);

            ProviderManager providers = new ProviderManager(PatrolSuitePaths.GameDirectory, config);
            providers.Refresh();

            IntegrationCompatibilityStatus integrationStatus = new IntegrationCompatibilityStatus();
            // This reads the providers, so it depends on the Refresh just above.
            integrationStatus.Refresh(providers);

            _context = new PatrolSuiteContext(config, configManager, providers, integrationStatus);
            _context.Offenses = new OffenseRepository(PatrolSuitePaths.OffensesFilePath);
            _context.Charges = new ChargeRepository(PatrolSuitePaths.ChargesFilePath);
            _context.Court = new CourtRepository(PatrolSuitePaths.CourtFilePath);
            _context.DataStore = new RuntimeDataStore(PatrolSuitePaths.RuntimeDataFilePath);

            // The repositories are attached to the context first and loaded afterwards, so each
            // one is reachable through the context even while the others are still loading.
            _context.Offenses.Load();
            _context.Charges.Load();
            _context.Court.Load();
            _context.DataStore.LoadOrCreate();

            _modules = new ModuleManager(_context);
            _modules.Add(new CompuProModule());
            _modules.Add(new PatrolToolsModule());
            _modules.Add(new VehicleControlModule());
            _modules.Add(new PatrolHudModule());
            _modules.Add(new AftermathModule());
            // Modules must all be added before InitializeAll; they are initialized against the
            // same context.
            _modules.InitializeAll();

            _menu = new MenuHost(_context, _modules);
            _menu.Initialize();
            // The context only holds the menu after the menu's own Initialize has run.
            _context.Menu = _menu;

            _input = new InputManager(_context);

            Game.DisplayNotification("~b~Patrol Suite~s~ loaded. Menu: ~y~LCTRL + O~s~ | CAD: ~y~Q~s~.");
            Logger.Info("Patrol Suite loaded successfully.");
        }

        public void Tick()
        {
            try
            {
                if (_context == null)
                {
                    return;
                }

                // While blocked, the hotkey toggle and menu processing are skipped, but modules
                // below still tick every frame.
                bool hotkeysBlocked = _context != null && _context.ShouldBlockPatrolHotkeys;

                if (!hotkeysBlocked && _input != null && _input.WasMainMenuPressed())
                {
                    _menu.ToggleMainMenu();
                }

                if (!hotkeysBlocked && _menu != null)
                {
                    _menu.Process();
                }

                if (_modules != null)
                {
                    _modules.TickAll();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unhandled tick error.", ex);
                // The thread sleeps after an error, which throttles a failure that repeats every
                // frame to about two log entries per second.
                GameFiber.Sleep(500);
            }
        }

        public void Shutdown()
        {
            // Cleared first so that the main fiber's loop exits even if the steps below throw.
            IsRunning = false;

            try
            {
                if (_modules != null)
                {
                    _modules.ShutdownAll();
                }

                // The config is saved after the modules shut down, so changes they make while
                // stopping are kept.
                if (_context != null && _context.ConfigManager != null && _context.Config != null)
                {
                    _context.ConfigManager.Save(_context.Config);
                }

                Logger.Info("Patrol Suite shut down.");
            }
            catch (Exception ex)
            {
                Logger.Error("Shutdown error.", ex);
            }
        }
    }
}
