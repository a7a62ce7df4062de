/*
 * Runs the CAD screen under the Id "CompuPro". Initialize builds the CAD controller, record feed
 * service and traffic stop bridge from the shared context. Each Tick checks the open key, ticks
 * the feed and bridge, then lets the controller process. ModuleManager also ticks this module
 * while CAD input is captured even when it is disabled, so Tick runs in that state too.
 */
using PatrolSuite.CAD;
using PatrolSuite.CompuPro.Feeds;
using PatrolSuite.Core;

namespace PatrolSuite.Modules
{
    public sealed class CompuProModule : PatrolSuiteModuleBase
    {
        private CadController _cad;
        private CompuProRecordFeedService _feedService;
        private CompuProTrafficStopBridge _trafficStopBridge;
        /// <summary>
        /// Key state from the previous tick, so holding the open combo opens the screen once rather
        /// than on every tick.
        /// </summary>
        private bool _cadKeyWasDown;

        public override string Id
        {
            get { return "CompuPro"; }
        }

        public override string DisplayName
        {
            get { return "CompuPro"; }
        }

        public override bool IsEnabled
        {
            // Reads Context, so it must not be read before Initialize has run.
            get { return Context.Config.PatrolLinkCad.Enabled; }
        }

        public override void Initialize(PatrolSuiteContext context)
        {
            base.Initialize(context);
            _cad = new CadController(context);
            _cad.Initialize();

            _feedService = new CompuProRecordFeedService(context);
            _feedService.Initialize();

            _trafficStopBridge = new CompuProTrafficStopBridge(context);
        }

        public override void Tick()
        {
            if (_cad == null)
                return;

            bool cadKeyDown = InputManager.IsKeyComboDown(
                Context.Config.PatrolLinkCad.OpenCadKey,
                Context.Config.PatrolLinkCad.OpenCadModifierKey);

            // The key only opens the screen; it never closes a visible one and is ignored in
            // placement mode. With the key held across ticks and the screen hidden, the first tick
            // opens it and later ticks do nothing.
            if (cadKeyDown && !_cadKeyWasDown && !_cad.IsPlacementMode)
            {
                if (!_cad.IsVisible)
                    _cad.Open();
            }

            // Updated even when the press was ignored, so a press made during placement mode does
            // not fire once placement ends while the key is still held.
            _cadKeyWasDown = cadKeyDown;
            if (_feedService != null)
                _feedService.Tick();

            if (_trafficStopBridge != null)
                _trafficStopBridge.Tick();

            _cad.Process();
        }

        public override void SetEnabled(bool enabled)
        {
            // Writes both switches, the one IsEnabled reads and the modules-level one, so they
            // stay equal.
            Context.Config.Modules.EnablePatrolLinkCad = enabled;
            Context.Config.PatrolLinkCad.Enabled = enabled;
        }


        /// <summary>
        /// Only the feed service gets a Shutdown call; the bridge reference is dropped and the CAD
        /// controller is kept.
        /// </summary>
        public override void Shutdown()
        {
            if (_feedService != null)
            {
                _feedService.Shutdown();
                _feedService = null;
            }

            _trafficStopBridge = null;
        }

        public override void OpenMenu()
        {
            if (_cad != null)
                _cad.Open();
        }

        public bool IsCadPlacementActive
        {
            get { return _cad != null && _cad.IsPlacementMode; }
        }

        public void OpenCadPlacementEditor()
        {
            if (_cad != null)
                _cad.OpenDisplayPlacementEditor();
        }
    }
}
