/*
 * Builds the HUD service, the radar, the plate reader and road watch, and drives them from Tick.
 * The radar is created first and is the only source of the locked target and the readouts; the
 * plate reader and road watch reach it through delegates that check for null when they are called.
 * When road watch is enabled it takes over the plate reader: the ALPR key, the menu and placement
 * go to road watch, and the standalone plate reader is not processed. The public properties and
 * radar commands forward to the controllers and fall back to placeholder text or false before
 * Initialize.
 */
using PatrolSuite.Core;
using PatrolSuite.HUD;
using Rage;

namespace PatrolSuite.Modules
{
    public sealed class PatrolHudModule : PatrolSuiteModuleBase
    {
        /// <summary>
        /// Game time in milliseconds of the last debug subtitle, compared against 15000 so the hint
        /// shows at most once every 15 seconds.
        /// </summary>
        private uint _lastHintGameTime;
        /// <summary>
        /// Key state from the previous Tick, so the module acts only when the combo goes down, not
        /// on every Tick while it is held.
        /// </summary>
        private bool _alprKeyWasDown;
        private AlprController _alpr;
        private RadarSystemController _radar;
        private RoadWatchController _roadWatch;
        private PatrolHudService _hudService;

        public override string Id
        {
            get { return "PatrolHUD"; }
        }

        public override string DisplayName
        {
            get { return "Patrol HUD/UI"; }
        }

        public override bool IsEnabled
        {
            get
            {
                return Context.Config.PatrolHud.Enabled;
            }
        }

        public bool IsAlprPlacementActive
        {
            get { return _alpr != null && _alpr.IsPlacementMode; }
        }

        public bool IsRadarPlacementActive
        {
            get { return _radar != null && _radar.IsPlacementMode; }
        }

        public bool IsHudPlacementActive
        {
            get { return _hudService != null && _hudService.IsPlacementMode; }
        }

        public string RadarStatusText
        {
            get { return _radar != null ? _radar.StatusText : "Inactive"; }
        }

        public string RadarReadoutText
        {
            get { return _radar != null ? _radar.ReadoutText : "---"; }
        }

        public string RadarTargetReadoutText
        {
            get { return _radar != null ? _radar.TargetReadoutText : "---"; }
        }

        public string RadarFastReadoutText
        {
            get { return _radar != null ? _radar.FastReadoutText : "---"; }
        }

        public string RadarLockReadoutText
        {
            get { return _radar != null ? _radar.LockReadoutText : "---"; }
        }

        public bool RadarHasLockedTarget
        {
            get { return _radar != null && _radar.HasLockedTarget; }
        }

        public bool RadarHasFastTarget
        {
            get { return _radar != null && _radar.HasFastTarget; }
        }

        public bool RadarIsFastLock
        {
            get { return _radar != null && _radar.IsFastLock; }
        }

        public override void Initialize(PatrolSuiteContext context)
        {
            base.Initialize(context);
            _hudService = new PatrolHudService(context);
            _radar = new RadarSystemController(context);
            // The delegate reads _radar when it is invoked, not when it is created, so the plate
            // reader sees whatever radar the field holds at that moment.
            _alpr = new AlprController(context, delegate() { return _radar != null ? _radar.GetLockedTargetVehicle() : null; });
            // Road watch gets the locked vehicle and every radar readout through delegates. Before
            // a radar exists they return Offline, placeholder dashes or false. Note that this
            // status fallback is Offline, while RadarStatusText falls back to Inactive.
            _roadWatch = new RoadWatchController(
                context,
                delegate() { return _radar != null ? _radar.GetLockedTargetVehicle() : null; },
                delegate() { return _radar != null ? _radar.StatusText : "Offline"; },
                delegate() { return _radar != null ? _radar.ReadoutText : "---"; },
                delegate() { return _radar != null ? _radar.TargetReadoutText : "---"; },
                delegate() { return _radar != null ? _radar.FastReadoutText : "---"; },
                delegate() { return _radar != null ? _radar.LockReadoutText : "---"; },
                delegate() { return _radar != null && _radar.HasLockedTarget; },
                delegate() { return _radar != null && _radar.HasFastTarget; },
                delegate() { return _radar != null && _radar.IsFastLock; });
        }

        public override void Tick()
        {
            // Road watch counts only while the HUD itself is enabled. This flag decides whether
            // road watch or the standalone plate reader owns the ALPR key and processing for this
            // Tick.
            bool roadWatchActive = Context.Config.PatrolHud.Enabled && Context.Config.PatrolHud.EnableRoadWatch;

            if (Context.Config.PatrolHud.Enabled && Context.Config.PatrolHud.EnableAlpr)
            {
                bool alprKeyDown = InputManager.IsKeyComboDown(
                    Context.Config.PatrolHud.OpenAlprKey,
                    Context.Config.PatrolHud.OpenAlprModifierKey);

                // Acts on the change from up to down, so holding the combo across many Ticks
                // toggles only once.
                if (alprKeyDown && !_alprKeyWasDown)
                {
                    if (roadWatchActive && _roadWatch != null)
                    {
                        _roadWatch.ToggleAlprRuntime();
                    }
                    else if (_alpr != null)
                    {
                        _alpr.Toggle();
                    }
                }

                _alprKeyWasDown = alprKeyDown;
            }
            else
            {
                // With ALPR or the HUD off, the plate reader is closed on every Tick and the edge
                // state is cleared. As a result, a combo still held when ALPR is turned back on
                // counts as a fresh press.
                _alprKeyWasDown = false;
                if (_alpr != null)
                {
                    _alpr.ForceClose();
                }
            }

            if (_hudService != null)
            {
                _hudService.Process();
            }

            // Skipped while road watch is active, matching the key handling above, which sends the
            // ALPR toggle to road watch instead.
            if (_alpr != null && !roadWatchActive)
            {
                _alpr.Process();
            }

            // The radar ticks before road watch processes, so road watch's delegates read readouts
            // produced in this same Tick.
            if (_radar != null)
            {
                _radar.Tick();
            }

            if (_roadWatch != null)
            {
                _roadWatch.Process();
            }

            // Uses unsigned subtraction with _lastHintGameTime starting at 0. The first hint
            // appears once game time passes 15000 ms, for example at 15001, and the next one only
            // after game time exceeds 30001.
            if (Context.Config.General.DebugMode && Game.GameTime - _lastHintGameTime > 15000)
            {
                _lastHintGameTime = Game.GameTime;
                Game.DisplaySubtitle("Patrol HUD active. ALPR: " + Context.Config.PatrolHud.EnableAlpr, 3000);
            }
        }

        /// <summary>
        /// Disabling closes both panels, the speed limit sign and the radar lock at once, since a
        /// disabled module is not ticked; Tick alone closes only the plate reader.
        /// </summary>
        public override void SetEnabled(bool enabled)
        {
            Context.Config.Modules.EnablePatrolHud = enabled;
            Context.Config.PatrolHud.Enabled = enabled;
            if (!enabled && _alpr != null)
            {
                _alpr.ForceClose();
            }
            if (!enabled && _roadWatch != null)
            {
                _roadWatch.ForceClose();
            }
            if (!enabled && _hudService != null)
            {
                _hudService.CancelPlacement();
            }
            if (!enabled && _radar != null)
            {
                _radar.Shutdown();
            }
        }

        public override void OpenMenu()
        {
            // The menu goes to road watch's panel whenever EnableRoadWatch is set, even though
            // Tick also requires the HUD Enabled flag before treating road watch as active.
            // Otherwise the standalone plate reader opens.
            if (Context.Config.PatrolHud.EnableRoadWatch && _roadWatch != null)
            {
                _roadWatch.OpenPanel();
            }
            else if (_alpr != null)
            {
                _alpr.Open();
            }
        }

        /// <summary>
        /// With road watch on, the plate reader is one of its displays, so road watch's placement
        /// opens with the plate reader selected; otherwise the standalone plate reader's.
        /// </summary>
        public void OpenAlprPlacementEditor()
        {
            if (Context.Config.PatrolHud.EnableRoadWatch && _roadWatch != null)
            {
                _roadWatch.BeginPlacement(1);
            }
            else if (_alpr != null)
            {
                _alpr.OpenPlacementEditor();
            }
        }

        public void OpenRadarPlacementEditor()
        {
            if (_radar != null)
            {
                _radar.OpenDisplayPlacementEditor();
            }
        }

        public void OpenHudPlacementEditor()
        {
            if (_hudService != null)
            {
                _hudService.BeginPlacement();
            }
        }

        public void OpenSpeedLimitSignPlacementEditor()
        {
            if (_hudService != null)
            {
                _hudService.BeginSpeedLimitSignPlacement();
            }
        }

        public bool IsRoadWatchPlacementActive
        {
            get { return _roadWatch != null && _roadWatch.IsPlacementMode; }
        }

        public void OpenRoadWatchPlacementEditor()
        {
            if (_roadWatch != null)
            {
                _roadWatch.BeginPlacement();
            }
        }

        /// <summary>
        /// Radar commands forward directly and do nothing before Initialize. They do not check
        /// whether the module or the HUD is enabled.
        /// </summary>
        public void ToggleRadarPower() { if (_radar != null) _radar.TogglePower(); }
        public void ToggleRadarTransmit() { if (_radar != null) _radar.ToggleTransmit(); }
        public void ToggleRadarAntenna() { if (_radar != null) _radar.ToggleAntenna(); }
        public void CycleRadarPatrolMode() { if (_radar != null) _radar.CyclePatrolMode(); }
        public void ToggleRadarSameDirectionMode() { if (_radar != null) _radar.ToggleSameDirectionMode(); }
        public void ToggleRadarAutoLock() { if (_radar != null) _radar.ToggleAutoLock(); }
        public void ToggleRadarTrackingBlip() { if (_radar != null) _radar.ToggleTrackingBlip(); }
        public void LockRadarStrongestTarget() { if (_radar != null) _radar.LockStrongestTarget(); }
        public void LockRadarFastestTarget() { if (_radar != null) _radar.LockFastestTarget(); }
        public void ClearRadarLock() { if (_radar != null) _radar.ClearLock(); }

        /// <summary>
        /// Performs the same cleanup of the four controllers as disabling does, but leaves config
        /// unchanged.
        /// </summary>
        public override void Shutdown()
        {
            if (_hudService != null) _hudService.CancelPlacement();
            if (_alpr != null) _alpr.ForceClose();
            if (_roadWatch != null) _roadWatch.ForceClose();
            if (_radar != null) _radar.Shutdown();
        }
    }
}
