/*
 * Runs an in-vehicle plate-reading HUD with three sources: an ALPR feed that reads the nearest
 * vehicle on a timer, a plate reader fed by the radar's target, and a standalone reader that locks
 * the vehicle ahead on a key press. Process is the per-tick entry point. It checks config and
 * whether the player is in an emergency vehicle, reads the reader hotkeys, handles placement
 * input, scans at most once per ScanIntervalMs, flushes a queued radar lock, refreshes map blips
 * and sends a full RoadWatchCanvasState to the renderer. Every read goes through AddRead, which
 * feeds the recent-reads list, the selected read, the data store and the hit blips. Panel
 * positions and scales live on the shared config object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using PatrolSuite.Core;
using PatrolSuite.Providers.Records;
using PatrolSuite.Utilities;
using Rage;
using Rage.Native;

namespace PatrolSuite.HUD
{
    /// <summary>
    /// Holds all RoadWatch state for one controller instance. Target, fast and lock speeds and the
    /// radar lock state come from the injected delegates. Patrol speed, plate reads and panel
    /// placement are worked out here.
    /// </summary>
    public sealed class RoadWatchController
    {
        /// <summary>
        /// Supplies config, data store, record providers and the config manager. Most entry points
        /// null-check the chain down to PatrolHud before they use it.
        /// </summary>
        private readonly PatrolSuite.Core.PatrolSuiteContext _context;
        /// <summary>
        /// Returns the vehicle the radar has explicitly locked. FindRadarPlateReaderVehicle tries
        /// it before falling back to its own geometric search.
        /// </summary>
        private readonly Func<Vehicle> _radarLockedVehicleProvider;
        /// <summary>
        /// Radar status text. It is shown on the canvas, and if it contains "lock" the canvas marks
        /// the radar as locked even when _radarLockedProvider says otherwise.
        /// </summary>
        private readonly Func<string> _radarStatusProvider;
        /// <summary>
        /// General radar readout text such as a number followed by a unit. It is also the fallback
        /// for the target readout when that delegate is null or returns blank.
        /// </summary>
        private readonly Func<string> _radarReadoutProvider;
        private readonly Func<string> _radarTargetReadoutProvider;
        private readonly Func<string> _radarFastReadoutProvider;
        private readonly Func<string> _radarLockReadoutProvider;
        /// <summary>
        /// Read through SafeBool, so a null delegate or one that throws counts as not locked.
        /// AddRead uses it to decide whether a radar read is queued for the traffic-stop save.
        /// </summary>
        private readonly Func<bool> _radarLockedProvider;
        private readonly Func<bool> _radarFastTargetProvider;
        private readonly Func<bool> _radarFastLockedProvider;
        /// <summary>
        /// Holds ALPR feed reads, newest first, at most MaxReads entries and one entry per plate,
        /// compared case-insensitively. Radar and standalone reads are not inserted here, but they
        /// can update an entry that already exists.
        /// </summary>
        private readonly List<RoadWatchRead> _recentReads = new List<RoadWatchRead>();
        /// <summary>
        /// Holds one entry per flagged vehicle or plate. Each carries the map blip and an expiry
        /// game time; UpdateAlprHitBlips removes entries once that time passes or the vehicle is
        /// gone.
        /// </summary>
        private readonly List<RoadWatchAlprHitBlip> _alprHitBlips = new List<RoadWatchAlprHitBlip>();
        /// <summary>
        /// Receives a complete state snapshot every tick, or a snapshot with Visible false when the
        /// HUD is hidden.
        /// </summary>
        private readonly RoadWatchCanvasRenderer _renderer = new RoadWatchCanvasRenderer();

        /// <summary>
        /// Set true every tick the HUD runs. Cleared when nothing is active or on ForceClose.
        /// </summary>
        private bool _visible;
        /// <summary>
        /// ALPR runtime switch, changed only by ToggleAlprRuntime and forced off when config
        /// disables ALPR, the player leaves an emergency vehicle, or ForceClose runs.
        /// </summary>
        private bool _alprActive;
        private bool _placementMode;
        /// <summary>
        /// Standalone plate reader switch. Set by OpenPanel, by the activation key, or by a
        /// successful lock. It shows the plate display but does not start timed scanning by itself.
        /// </summary>
        private bool _manualPlateReaderActive;
        /// <summary>
        /// Key state from the previous tick, so the activation key toggles once per press instead
        /// of every tick while held.
        /// </summary>
        private bool _plateActivationKeyWasDown;
        private bool _plateLockKeyWasDown;
        /// <summary>
        /// Chooses which separate display placement moves: 0 radar, 1 plate reader, 2 ALPR. It is
        /// always read through GetPlacementTargetName, which folds any int into that range.
        /// </summary>
        private int _placementTargetIndex;
        private bool _tabWasDown;
        private string _statusLine = "RoadWatch standby";
        /// <summary>
        /// Left-button state from the previous tick. Both placement handlers share it to detect the
        /// press edge that starts a drag.
        /// </summary>
        private bool _leftMouseWasDown;
        private bool _dragging;
        /// <summary>
        /// Cursor position minus the panel's top-left at the moment the drag starts. Subtracting it
        /// while dragging keeps the grabbed point under the cursor instead of snapping the corner
        /// to it.
        /// </summary>
        private int _dragOffsetX;
        private int _dragOffsetY;
        /// <summary>
        /// Last cursor position in virtual pixels, passed to the renderer. When no Windows cursor
        /// is available, the panel centre is stored instead.
        /// </summary>
        private bool _lastMouseVisible;
        private int _lastMouseX;
        private int _lastMouseY;
        /// <summary>
        /// Makes the misplaced-panel recovery in EnsureRoadWatchPlacementUsable run at most once
        /// per instance, whether or not it changed anything.
        /// </summary>
        private bool _customPlacementRecovered;

        /// <summary>
        /// Previous Home key state, so a held Home resets placement once rather than every tick.
        /// </summary>
        private bool _homeResetWasDown;
        /// <summary>
        /// Game time of the last scan. Setting it to 0 lets the next Process tick scan without
        /// waiting, as long as the game time has passed ScanIntervalMs.
        /// </summary>
        private uint _lastScanTime;
        /// <summary>
        /// About one scan every 1.1 seconds. Each scan adds or refreshes at most one read.
        /// </summary>
        private const uint ScanIntervalMs = 1100;
        /// <summary>
        /// A flagged vehicle keeps its map blip for 60 seconds after its most recent flagged read.
        /// </summary>
        private const uint AlprHitBlipDurationMs = 60000;
        /// <summary>
        /// Feed length cap. The ALPR panel drawing shows only the first six of these.
        /// </summary>
        private const int MaxReads = 8;
        /// <summary>
        /// Size of the combined panel at scale 100, in 1920x1080 virtual pixels. Multiply by
        /// scale/100 for the real size; at 100 the panel can sit at most at x 552, y 372 after the
        /// 8-pixel margin.
        /// </summary>
        private const float BasePanelWidth = 1360f;
        private const float BasePanelHeight = 700f;
        /// <summary>
        /// Size of the combined panel when the display style is Custom or Prowler.
        /// PlacementPanelWidth/Height pick between this and the base size.
        /// </summary>
        private const float CustomPanelWidth = 1130f;
        private const float CustomPanelHeight = 549f;
        /// <summary>
        /// Radar display size in separate-display placement. The plate reader and ALPR displays use
        /// 530 wide by CustomTopBaseHeight tall instead.
        /// </summary>
        private const float CustomRadarBaseWidth = 1130f;
        private const float CustomRadarBaseHeight = 363f;
        private const float CustomTopBaseHeight = 170f;
        /// <summary>
        /// Default custom position. At scale 65 the custom panel is 734 by 357 after rounding, so
        /// the limits are 1178 and 715 and this point fits without clamping.
        /// </summary>
        private const int DefaultCustomPanelX = 965;
        private const int DefaultCustomPanelY = 560;
        private const int DefaultCustomPanelScale = 65;
        /// <summary>
        /// Every scale here is a percentage between 30 and 150. Values read from config are clamped
        /// to this range before use.
        /// </summary>
        private const int MinScale = 30;
        private const int MaxScale = 150;
        /// <summary>
        /// Layout is done in this virtual space. Rect and Txt divide by these values to hand the
        /// renderer screen fractions, and TryGetWindowMousePosition maps the real client area onto
        /// it.
        /// </summary>
        private const int VirtualWidth = 1920;
        private const int VirtualHeight = 1080;
        /// <summary>
        /// The read shown on the plate reader display. It can be a radar or standalone read that is
        /// not in _recentReads; the canvas marks feed entries as selected by reference equality
        /// with it.
        /// </summary>
        private RoadWatchRead _selectedRead;
        /// <summary>
        /// Key and time of the last radar-lock save. Only the most recent key is remembered, so
        /// alternating between two plates saves each of them.
        /// </summary>
        private string _lastPersistedLockedPlateKey;
        private uint _lastPersistedLockedPlateTime;
        private string _lastPersistedAlprHitKey;
        private uint _lastPersistedAlprHitTime;
        /// <summary>
        /// A single slot, so a newer locked radar read replaces an older one that has not yet been
        /// saved. TryFlushPendingLockedRadarRead empties it once a matching traffic stop is active.
        /// </summary>
        private RoadWatchRead _pendingLockedRadarRead;
        /// <summary>
        /// ClearRadarTargetIndicator deletes whatever blip this holds and sets it back to null
        /// every tick.
        /// </summary>
        private Blip _radarTargetIndicatorBlip;

        /// <summary>
        /// Win32 calls used only by TryGetWindowMousePosition to read the cursor relative to the
        /// foreground window's client area.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT lpPoint);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ScreenToClient(IntPtr hWnd, ref POINT lpPoint);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
        /// <summary>
        /// Sequential layout makes these structs match the native POINT and RECT shapes the
        /// imported calls fill in.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)] private struct POINT { public int X, Y; }
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// Only stores its arguments. Any delegate may be null: every place that reads one either
        /// checks for null or goes through SafeBool.
        /// </summary>
        public RoadWatchController(
            PatrolSuite.Core.PatrolSuiteContext context,
            Func<Vehicle> radarLockedVehicleProvider,
            Func<string> radarStatusProvider,
            Func<string> radarReadoutProvider,
            Func<string> radarTargetReadoutProvider,
            Func<string> radarFastReadoutProvider,
            Func<string> radarLockReadoutProvider,
            Func<bool> radarLockedProvider,
            Func<bool> radarFastTargetProvider,
            Func<bool> radarFastLockedProvider)
        {
            _context = context;
            _radarLockedVehicleProvider = radarLockedVehicleProvider;
            _radarStatusProvider = radarStatusProvider;
            _radarReadoutProvider = radarReadoutProvider;
            _radarTargetReadoutProvider = radarTargetReadoutProvider;
            _radarFastReadoutProvider = radarFastReadoutProvider;
            _radarLockReadoutProvider = radarLockReadoutProvider;
            _radarLockedProvider = radarLockedProvider;
            _radarFastTargetProvider = radarFastTargetProvider;
            _radarFastLockedProvider = radarFastLockedProvider;
        }

        /// <summary>
        /// Turns on the standalone plate reader rather than ALPR. The reader then shows on the next
        /// Process tick, and reads come only from the lock key unless ALPR or radar transmit is
        /// also on.
        /// </summary>
        public void OpenPanel()
        {
            if (!IsEnabled()) { Logger.Info("RoadWatch is disabled."); return; }
            if (!EmergencyVehicleGuard.EnsurePlayerInEmergencyVehicle("RoadWatch")) return;
            _manualPlateReaderActive = true;
            // Resets the scan timer so a running scanner is not held back by the interval.
            _lastScanTime = 0;
            _visible = true;
            _statusLine = "Standalone Plate Reader online";
        }

        /// <summary>
        /// The panel hotkey toggles only the ALPR runtime. Process works out visibility on every
        /// tick from whichever sources are active.
        /// </summary>
        public void TogglePanel()
        {
            // ALPR is the pull-over flag-check feed. It is separate from the
            // RoadWatch visibility card, especially now that normal RoadWatch
            // uses separate RADAR, PLATE READER, and ALPR display modules.
            ToggleAlprRuntime();
        }

        /// <summary>
        /// Toggles ALPR on or off. The emergency-vehicle check runs only when switching on, so ALPR
        /// can always be switched off from here.
        /// </summary>
        public void ToggleAlprRuntime()
        {
            if (!IsEnabled()) { Logger.Info("RoadWatch is disabled."); return; }
            if (_context == null || _context.Config == null || _context.Config.PatrolHud == null || !_context.Config.PatrolHud.EnableAlpr)
            {
                Logger.Info("RoadWatch ALPR is disabled in settings.");
                return;
            }
            if (!_alprActive && !EmergencyVehicleGuard.EnsurePlayerInEmergencyVehicle("RoadWatch ALPR")) return;

            _alprActive = !_alprActive;
            // Visibility is worked out from all sources, so switching ALPR off keeps the HUD up
            // while radar, placement or the standalone reader still need it.
            _visible = _alprActive || IsRadarPowered() || _placementMode || _manualPlateReaderActive;
            _lastScanTime = 0;
            if (_alprActive)
            {
                _statusLine = "ALPR online";
            }
            else
            {
                // Turning ALPR off empties the feed. The selected read survives only if it came
                // from the radar, which the plate reader can keep showing.
                _recentReads.Clear();
                if (_selectedRead != null && !_selectedRead.FromRadar) _selectedRead = null;
                _statusLine = "ALPR offline";
            }
        }

        public bool IsPlacementMode { get { return _placementMode; } }

        /// <summary>Starts placement with a display selected: 0 radar, 1 plate reader, 2 ALPR.</summary>
        public void BeginPlacement(int placementTargetIndex = 0)
        {
            if (!IsEnabled()) { Logger.Info("RoadWatch is disabled."); return; }
            _visible = true;
            _placementMode = true;
            _placementTargetIndex = placementTargetIndex;
            _statusLine = "Move RoadWatch: Tab cycles Radar/Plate/ALPR, drag selected, wheel resizes, Enter saves";
            Game.DisplaySubtitle("Move RoadWatch: Tab cycles displays, drag selected, wheel/PageUp/PageDown resize, Home resets, Enter saves.", 4200);
        }

        /// <summary>
        /// Resets runtime flags, the selection, the blips and the canvas. Config placement,
        /// _recentReads and any pending locked radar read are left as they are.
        /// </summary>
        public void ForceClose()
        {
            _visible = false;
            _placementMode = false;
            _dragging = false;
            _alprActive = false;
            _manualPlateReaderActive = false;
            _plateActivationKeyWasDown = false;
            _plateLockKeyWasDown = false;
            _selectedRead = null;
            _statusLine = "RoadWatch standby";
            ClearRadarTargetIndicator();
            DeleteAlprHitBlips();
            HideCanvasPanel();
        }

        /// <summary>
        /// Order matters here. Hotkeys run before the visibility gate so the activation key can
        /// turn the reader on from hidden. Placement runs before scanning so drags take effect the
        /// same tick. The pending lock is flushed before the canvas update, so its saved status
        /// line shows at once.
        /// </summary>
        public void Process()
        {
            // Calling ForceClose every disabled tick keeps blips and the canvas cleared for as
            // long as RoadWatch stays off.
            if (!IsEnabled()) { ForceClose(); return; }

            // Turning ALPR off in settings forces the runtime off. That also stops scanning and
            // hides the ALPR display on this same tick.
            if (_context == null || _context.Config == null || _context.Config.PatrolHud == null || !_context.Config.PatrolHud.EnableAlpr)
            {
                _alprActive = false;
            }

            HandleStandalonePlateReaderActivationKey();
            HandleStandalonePlateReaderLockKey();

            var radarPowered = IsRadarPowered();
            var alprRuntime = IsAlprRuntimeActive();
            var plateDisplay = IsPlateReaderDisplayActive();
            // Nothing to show, so everything is hidden and the standalone reader is dropped. Hit
            // blips are still updated so their timers can run out and remove them.
            if (!_placementMode && !alprRuntime && !radarPowered && !plateDisplay)
            {
                _visible = false;
                _selectedRead = null;
                _manualPlateReaderActive = false;
                ClearRadarTargetIndicator();
                UpdateAlprHitBlips();
                HideCanvasPanel();
                return;
            }

            bool shouldRun = _visible || radarPowered || alprRuntime || _placementMode || plateDisplay;
            if (!shouldRun)
            {
                ClearRadarTargetIndicator();
                UpdateAlprHitBlips();
                HideCanvasPanel();
                return;
            }

            // Leaving the emergency vehicle shuts down every source, including placement mode,
            // through ForceClose.
            if (!EmergencyVehicleGuard.IsPlayerInEmergencyVehicle())
            {
                _alprActive = false;
                ForceClose();
                return;
            }

            _visible = true;
            // Runs before placement handling, so the drag code always starts from an in-bounds
            // position and scale.
            EnsureRoadWatchPlacementUsable();

            if (_placementMode)
            {
                // Separate displays can only be moved one by one under a Custom or Prowler style.
                // Otherwise the combined panel is moved as a whole.
                if (_context.Config.PatrolHud.RoadWatchSeparateDisplays && IsCustomRoadWatchLayout())
                {
                    HandleSeparateDisplayPlacement();
                }
                else
                {
                    // The handler writes new positions and scales straight into config. These
                    // locals only seed its size and hit-box for this tick.
                    float px = _context.Config.PatrolHud.RoadWatchPanelX;
                    float py = _context.Config.PatrolHud.RoadWatchPanelY;
                    int scalePlacement = Clamp(_context.Config.PatrolHud.RoadWatchPanelScale, MinScale, MaxScale);
                    float pscale = scalePlacement / 100f;
                    float pw = PlacementPanelWidth(pscale);
                    float ph = PlacementPanelHeight(pscale);
                    HandleMousePlacement(ref px, ref py, pw, ph, pscale);
                }
            }

            // Uses unsigned game-time arithmetic. If game time has gone back below _lastScanTime,
            // the difference wraps to a large value and a scan happens at once.
            if (IsPlateReaderScannerActive())
            {
                var now = Game.GameTime;
                if (now - _lastScanTime >= ScanIntervalMs)
                {
                    _lastScanTime = now;
                    ScanPlateReader();
                }
            }

            // A radar lock queued earlier is saved on the first tick a matching traffic stop
            // becomes active, even if no new scan happens that tick.
            TryFlushPendingLockedRadarRead();
            ClearRadarTargetIndicator();
            UpdateAlprHitBlips();
            UpdateCanvasPanel();
        }

        /// <summary>
        /// Both the master HUD switch and the RoadWatch switch must be on, and the context chain
        /// must be non-null.
        /// </summary>
        private bool IsEnabled()
        {
            return _context != null && _context.Config != null && _context.Config.PatrolHud != null && _context.Config.PatrolHud.Enabled && _context.Config.PatrolHud.EnableRoadWatch;
        }

        /// <summary>
        /// Radar power is read from config flags, not from the radar delegates, so the HUD follows
        /// the settings even if the delegates disagree.
        /// </summary>
        private bool IsRadarPowered()
        {
            return IsEnabled() && _context.Config.PatrolHud.EnableRadarSystem && _context.Config.PatrolHud.RadarPowerOn;
        }

        private bool IsPlateReaderActive()
        {
            return IsPlateReaderDisplayActive();
        }

        /// <summary>
        /// True when any source can feed the plate display: the standalone reader, ALPR, or a
        /// powered radar. It also needs the player to be in an emergency vehicle.
        /// </summary>
        private bool IsPlateReaderDisplayActive()
        {
            if (!IsEnabled()) return false;
            if (!EmergencyVehicleGuard.IsPlayerInEmergencyVehicle()) return false;
            return _manualPlateReaderActive || IsAlprRuntimeActive() || IsRadarPowered();
        }

        /// <summary>
        /// Narrower than the display check: timed scanning needs ALPR or a radar that is both
        /// powered and transmitting. The standalone reader alone never scans and reads only through
        /// its lock key.
        /// </summary>
        private bool IsPlateReaderScannerActive()
        {
            if (!IsEnabled()) return false;
            if (!EmergencyVehicleGuard.IsPlayerInEmergencyVehicle()) return false;
            return IsAlprRuntimeActive() || IsRadarPlateReaderActive();
        }

        private bool IsAlprRuntimeActive()
        {
            return IsEnabled() && _context.Config.PatrolHud.EnableAlpr && _alprActive && EmergencyVehicleGuard.IsPlayerInEmergencyVehicle();
        }

        /// <summary>
        /// The catch turns any config access failure into "not scanning" rather than an exception
        /// inside the tick.
        /// </summary>
        private bool IsRadarPlateReaderActive()
        {
            try { return IsRadarPowered() && _context.Config.PatrolHud.RadarTransmitOn; }
            catch { return false; }
        }

        /// <summary>
        /// ALPR wins when both ALPR and radar transmit are on. The method returns after the ALPR
        /// read, so one scan never produces both an ALPR read and a radar read. Any exception ends
        /// the scan silently.
        /// </summary>
        private void ScanPlateReader()
        {
            try
            {
                Vehicle playerVehicle;
                if (!EmergencyVehicleGuard.IsPlayerInEmergencyVehicle(out playerVehicle) || !SafeEntity.Exists(playerVehicle)) return;

                if (IsAlprRuntimeActive())
                {
                    var target = FindNearestAlprCandidate(playerVehicle);
                    // ALPR reads go into the visible feed and record which quadrant camera saw the
                    // vehicle.
                    if (SafeEntity.Exists(target)) AddRead(target, CameraForVehicle(playerVehicle, target), true, false);
                    return;
                }

                if (!IsRadarPlateReaderActive()) return;

                var radarTarget = FindRadarPlateReaderVehicle(playerVehicle);
                // During a radar read, Plate Reader uses the vehicle the radar is targeting/locked.
                if (SafeEntity.Exists(radarTarget) && radarTarget != playerVehicle) AddRead(radarTarget, RadarCameraSource(), false, true);
            }
            catch { }
        }

        /// <summary>
        /// Picks the closest live vehicle within AlprScanRange, which is never below 10, in any
        /// direction. On an equal distance the earlier vehicle in the world list is kept, because
        /// only a strictly smaller distance replaces the best.
        /// </summary>
        private Vehicle FindNearestAlprCandidate(Vehicle playerVehicle)
        {
            try
            {
                Vehicle best = null;
                float bestDistance = float.MaxValue;
                float maxDistance = Math.Max(10f, _context.Config.PatrolHud.AlprScanRange);
                var vehicles = World.GetAllVehicles();
                for (int i = 0; i < vehicles.Length; i++)
                {
                    var vehicle = vehicles[i];
                    if (!SafeEntity.Exists(vehicle) || vehicle == playerVehicle || vehicle.IsDead) continue;
                    float d = Distance(playerVehicle.Position, vehicle.Position);
                    if (d > maxDistance || d >= bestDistance) continue;
                    best = vehicle;
                    bestDistance = d;
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>
        /// Names the camera quadrant from the target's offset in the player vehicle's local space,
        /// where +Y is forward and +X is right. For example, a local offset of (-3, 10) gives
        /// "Front Left". If the native call fails, world axes are compared instead, which ignores
        /// the vehicle's heading.
        /// </summary>
        private string CameraForVehicle(Vehicle playerVehicle, Vehicle target)
        {
            try
            {
                var local = NativeFunction.Natives.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS<Vector3>(playerVehicle, target.Position.X, target.Position.Y, target.Position.Z);
                bool front = local.Y >= 0f;
                bool right = local.X >= 0f;
                if (front && right) return "Front Right";
                if (front && !right) return "Front Left";
                if (!front && right) return "Rear Right";
                return "Rear Left";
            }
            catch
            {
                try
                {
                    bool front = target.Position.Y >= playerVehicle.Position.Y;
                    bool right = target.Position.X >= playerVehicle.Position.X;
                    if (front && right) return "Front Right";
                    if (front && !right) return "Front Left";
                    if (!front && right) return "Rear Right";
                    return "Rear Left";
                }
                catch { return "Plate Reader"; }
            }
        }

        /// <summary>
        /// Builds or refreshes the read for a vehicle's plate and makes it the selected read. ALPR
        /// reads also go to the front of the feed, are saved when flagged, and get a map blip.
        /// Radar reads made while the radar is locked are queued or saved for the traffic stop. A
        /// radar or standalone read of a plate already in the feed updates that entry in place,
        /// flag included, without moving it.
        /// </summary>
        private void AddRead(Vehicle vehicle, string camera, bool addToAlprFeed, bool fromRadar)
        {
            var plate = SafePlate(vehicle);
            // Vehicles without a usable plate produce no read. SafePlate returns "UNKNOWN" for
            // those.
            if (string.IsNullOrWhiteSpace(plate) || plate.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase)) return;

            // Finding an existing entry by plate lets the same object be reused, so references
            // held in _selectedRead and the feed stay the same instance.
            RoadWatchRead existing = null;
            for (int i = 0; i < _recentReads.Count; i++)
            {
                if (string.Equals(_recentReads[i].Plate, plate, StringComparison.OrdinalIgnoreCase))
                {
                    existing = _recentReads[i];
                    break;
                }
            }

            var read = existing ?? new RoadWatchRead();
            read.Plate = plate;
            read.Camera = camera;
            // Only ALPR-sourced reads made while ALPR is running count as feed reads, and only
            // those get a provider lookup and flag.
            bool addToVisibleFeed = addToAlprFeed && IsAlprRuntimeActive() && !fromRadar;
            AlprLookupResult alprResult = addToVisibleFeed ? BuildAlprLookupResult(vehicle, plate) : null;
            // Flag choice: ALPR reads take the lookup flag, radar reads are marked "Radar Read",
            // and standalone locks are "Clear".
            read.Flag = addToVisibleFeed ? (alprResult == null ? BuildMockFlag(plate) : alprResult.Flag) : (fromRadar ? "Radar Read" : "Clear");
            read.VehicleName = alprResult == null ? SafeVehicleName(vehicle) : CleanVehicleName(alprResult.VehicleName, vehicle);
            read.OwnerName = alprResult == null ? "Unknown" : Safe(alprResult.OwnerName, "Unknown");
            read.Time = Game.GameTime;
            read.Vehicle = vehicle;
            read.FromRadar = fromRadar;
            read.PlateStyle = SafePlateStyle(vehicle);

            _selectedRead = read;
            // Feed update: a new plate is inserted at the front, a repeated plate is moved to the
            // front, and the tail is cut back to MaxReads.
            if (addToVisibleFeed)
            {
                if (existing == null)
                {
                    _recentReads.Insert(0, read);
                }
                else
                {
                    _recentReads.Remove(existing);
                    _recentReads.Insert(0, existing);
                }

                while (_recentReads.Count > MaxReads) _recentReads.RemoveAt(_recentReads.Count - 1);
                _statusLine = "Plate read saved to RoadWatch recent reads";
            }
            else
            {
                _statusLine = "Plate Reader updated from radar target";
            }

            try
            {
                // A flagged ALPR read is saved both as a hit and as a locked-plate record.
                // ShouldPersistAlprHit skips the same plate and flag within 15 seconds.
                if (_context.DataStore != null && addToVisibleFeed && !IsClearFlag(read.Flag) && ShouldPersistAlprHit(read))
                {
                    _context.DataStore.RecordAlprHit(read.Plate, read.Flag, read.Camera, Safe(read.VehicleName, SafeVehicleName(vehicle)), Safe(read.OwnerName, "Unknown"), "RoadWatch ALPR", vehicle, false, Game.GameTime);
                    _context.DataStore.RecordRoadWatchLockedPlateRead(read.Plate, "RoadWatch ALPR", read.Camera, read.Flag, Safe(read.VehicleName, SafeVehicleName(vehicle)), "ALPR hit captured by RoadWatch.");
                }

                // Radar reads are saved only while the radar reports a lock, and only when they
                // belong to an active traffic stop; otherwise they are queued.
                if (_context.DataStore != null && fromRadar && SafeBool(_radarLockedProvider))
                {
                    QueueOrPersistLockedRadarRead(read);
                }
            }
            catch { }

            // Clear reads never get a blip. Flagged ones create a blip or refresh its 60-second
            // timer.
            if (addToVisibleFeed && !IsClearFlag(read.Flag))
            {
                EnsureAlprHitBlip(read);
            }
        }

        /// <summary>
        /// Saves at once if a pullover already covers this plate. Otherwise it keeps a copy in the
        /// single pending slot, replacing any earlier pending read.
        /// </summary>
        private void QueueOrPersistLockedRadarRead(RoadWatchRead read)
        {
            if (read == null) return;
            if (IsOfficialTrafficStopForRead(read))
            {
                PersistLockedRadarRead(read, "LSPDFR traffic stop active");
                _pendingLockedRadarRead = null;
            }
            else
            {
                // Stores a copy because AddRead keeps changing the shared read object on later
                // scans of the same plate.
                _pendingLockedRadarRead = CloneRead(read);
                _statusLine = "Locked plate queued for traffic stop";
            }
        }

        /// <summary>
        /// Called every tick. It does nothing until a pullover starts whose suspect vehicle matches
        /// the pending read, then saves it once and empties the slot.
        /// </summary>
        private void TryFlushPendingLockedRadarRead()
        {
            try
            {
                if (_pendingLockedRadarRead == null) return;
                if (!IsOfficialTrafficStopForRead(_pendingLockedRadarRead)) return;
                PersistLockedRadarRead(_pendingLockedRadarRead, "LSPDFR traffic stop started");
                _pendingLockedRadarRead = null;
            }
            catch { }
        }

        /// <summary>
        /// Writes a locked-plate record and a "Locked Plate" hit. ShouldPersistLockedRadarPlate
        /// skips the same plate and camera within 12 seconds, so a repeated flush or re-lock does
        /// not write twice.
        /// </summary>
        private void PersistLockedRadarRead(RoadWatchRead read, string reason)
        {
            try
            {
                if (_context.DataStore == null || read == null) return;
                if (!ShouldPersistLockedRadarPlate(read)) return;
                string summary = "Radar-locked plate captured from " + Safe(read.Camera, RadarCameraSource()) + ".";
                if (!string.IsNullOrWhiteSpace(reason)) summary += " " + reason + ".";
                _context.DataStore.RecordRoadWatchLockedPlateRead(read.Plate, "RoadWatch Radar", read.Camera, "Locked", SafeVehicleName(read.Vehicle), summary);
                _context.DataStore.RecordAlprHit(read.Plate, "Locked Plate", read.Camera, SafeVehicleName(read.Vehicle), Safe(read.OwnerName, "Unknown"), "RoadWatch Plate Reader", read.Vehicle, true, Game.GameTime);
                _statusLine = "Locked plate saved to CompuPro";
            }
            catch { }
        }

        /// <summary>
        /// True when a pullover is running and its suspect vehicle matches the read, either as the
        /// same entity or by normalized plate. If the suspect is not in a vehicle, or looking up
        /// the suspect throws, the pullover still counts as a match. If the pullover check itself
        /// throws, the result is false.
        /// </summary>
        private bool IsOfficialTrafficStopForRead(RoadWatchRead read)
        {
            try
            {
                if (read == null) return false;
                if (!Functions.IsPlayerPerformingPullover()) return false;
                try
                {
                    var suspect = Functions.GetPulloverSuspect(Functions.GetCurrentPullover());
                    if (SafeEntity.Exists(suspect) && suspect.IsInAnyVehicle(false))
                    {
                        var vehicle = suspect.CurrentVehicle;
                        if (SafeEntity.Exists(vehicle))
                        {
                            if (SafeEntity.Exists(read.Vehicle) && vehicle == read.Vehicle) return true;
                            var plate = SafePlate(vehicle);
                            // Normalization drops spaces and case, so " ab 12" and "AB12" compare
                            // as equal.
                            if (string.Equals(NormalizePlate(plate), NormalizePlate(read.Plate), StringComparison.OrdinalIgnoreCase)) return true;
                            return false;
                        }
                    }
                }
                catch { return true; }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Shallow copy: the strings and numbers are separate, but the Vehicle reference still
        /// points at the same game entity.
        /// </summary>
        private static RoadWatchRead CloneRead(RoadWatchRead read)
        {
            if (read == null) return null;
            return new RoadWatchRead
            {
                Plate = read.Plate,
                Camera = read.Camera,
                Flag = read.Flag,
                VehicleName = read.VehicleName,
                OwnerName = read.OwnerName,
                Time = read.Time,
                Vehicle = read.Vehicle,
                FromRadar = read.FromRadar,
                PlateStyle = read.PlateStyle
            };
        }

        /// <summary>
        /// Trims, removes inner spaces and upper-cases, so " ab 1 2 " becomes "AB12". Null or blank
        /// input becomes an empty string.
        /// </summary>
        private static string NormalizePlate(string plate)
        {
            if (string.IsNullOrWhiteSpace(plate)) return string.Empty;
            return plate.Trim().Replace(" ", string.Empty).ToUpperInvariant();
        }

        /// <summary>
        /// Rate-limits radar-lock saves by a "PLATE|CAMERA" key. The same key within 12000 ms
        /// returns false, and a new key or an older one returns true. The stored key and time
        /// change only when the method returns true. Example: a save at 10000, a repeat at 15000 is
        /// skipped, and a repeat at 22500 is saved.
        /// </summary>
        private bool ShouldPersistLockedRadarPlate(RoadWatchRead read)
        {
            if (read == null) return false;
            string key = Safe(read.Plate, string.Empty).ToUpperInvariant() + "|" + Safe(read.Camera, string.Empty).ToUpperInvariant();
            uint now = Game.GameTime;
            if (string.Equals(_lastPersistedLockedPlateKey, key, StringComparison.OrdinalIgnoreCase) && now - _lastPersistedLockedPlateTime < 12000) return false;
            _lastPersistedLockedPlateKey = key;
            _lastPersistedLockedPlateTime = now;
            return true;
        }

        /// <summary>
        /// Same scheme as the locked-plate limiter but keyed on plate and flag with a 15-second
        /// window. A change in flag for the same plate saves at once.
        /// </summary>
        private bool ShouldPersistAlprHit(RoadWatchRead read)
        {
            if (read == null) return false;
            string key = Safe(read.Plate, string.Empty).ToUpperInvariant() + "|" + Safe(read.Flag, string.Empty).ToUpperInvariant();
            uint now = Game.GameTime;
            if (string.Equals(_lastPersistedAlprHitKey, key, StringComparison.OrdinalIgnoreCase) && now - _lastPersistedAlprHitTime < 15000) return false;
            _lastPersistedAlprHitKey = key;
            _lastPersistedAlprHitTime = now;
            return true;
        }

        /// <summary>
        /// Finds an entry by live vehicle or by plate, so one flagged car keeps one blip. It then
        /// updates the flag and vehicle and pushes the expiry 60 seconds past the current game
        /// time.
        /// </summary>
        private void EnsureAlprHitBlip(RoadWatchRead read)
        {
            try
            {
                if (read == null || !SafeEntity.Exists(read.Vehicle) || IsClearFlag(read.Flag)) return;
                RoadWatchAlprHitBlip hit = null;
                for (int i = 0; i < _alprHitBlips.Count; i++)
                {
                    var existing = _alprHitBlips[i];
                    if ((SafeEntity.Exists(existing.Vehicle) && existing.Vehicle == read.Vehicle) || string.Equals(existing.Plate, read.Plate, StringComparison.OrdinalIgnoreCase))
                    {
                        hit = existing;
                        break;
                    }
                }

                if (hit == null)
                {
                    hit = new RoadWatchAlprHitBlip();
                    _alprHitBlips.Add(hit);
                }

                hit.Plate = read.Plate;
                hit.Flag = read.Flag;
                hit.Vehicle = read.Vehicle;
                hit.UntilTime = Game.GameTime + AlprHitBlipDurationMs;
                // Creates the blip now instead of waiting for the next UpdateAlprHitBlips pass.
                EnsureAlprHitBlipVisual(hit);
            }
            catch { }
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt does not skip the entry after a removed one.
        /// </summary>
        private void UpdateAlprHitBlips()
        {
            try
            {
                for (int i = _alprHitBlips.Count - 1; i >= 0; i--)
                {
                    var hit = _alprHitBlips[i];
                    // An entry is dropped when it is null, when its vehicle no longer exists, or
                    // once game time passes UntilTime.
                    if (hit == null || !SafeEntity.Exists(hit.Vehicle) || Game.GameTime > hit.UntilTime)
                    {
                        DeleteAlprHitBlip(hit);
                        _alprHitBlips.RemoveAt(i);
                        continue;
                    }

                    // Entries that are kept get their blip recreated if the game has removed it.
                    EnsureAlprHitBlipVisual(hit);
                }
            }
            catch { }
        }

        /// <summary>
        /// Attaches a blip only when none exists. Colour comes from the flag's severity, and the
        /// name carries plate and flag; if setup throws, the blip is deleted so a half-built blip
        /// is not left behind.
        /// </summary>
        private void EnsureAlprHitBlipVisual(RoadWatchAlprHitBlip hit)
        {
            try
            {
                if (hit == null || !SafeEntity.Exists(hit.Vehicle)) return;
                if (hit.Blip == null || !hit.Blip.Exists())
                {
                    hit.Blip = hit.Vehicle.AttachBlip();
                    if (hit.Blip != null && hit.Blip.Exists())
                    {
                        hit.Blip.Color = GetAlprBlipColor(hit.Flag);
                        hit.Blip.Scale = 0.85f;
                        hit.Blip.Name = "Patrol Suite ALPR Hit: " + Safe(hit.Plate, "UNKNOWN") + " - " + Safe(hit.Flag, "Flagged");
                    }
                }
            }
            catch
            {
                DeleteAlprHitBlip(hit);
            }
        }

        /// <summary>
        /// Used by ForceClose to remove every hit blip at once.
        /// </summary>
        private void DeleteAlprHitBlips()
        {
            for (int i = _alprHitBlips.Count - 1; i >= 0; i--) DeleteAlprHitBlip(_alprHitBlips[i]);
            _alprHitBlips.Clear();
        }

        /// <summary>
        /// Sets the Blip reference to null even when Delete throws, so EnsureAlprHitBlipVisual will
        /// attach a new one later.
        /// </summary>
        private static void DeleteAlprHitBlip(RoadWatchAlprHitBlip hit)
        {
            try
            {
                if (hit != null && hit.Blip != null && hit.Blip.Exists()) hit.Blip.Delete();
            }
            catch { }
            if (hit != null) hit.Blip = null;
        }

        /// <summary>
        /// Keeps the combined panel usable. It writes the clamped scale back to config, runs a
        /// one-time recovery for misplaced custom panels, and clamps X and Y into the virtual
        /// screen with an 8-pixel margin. Example: base layout at scale 100 is 1360 by 700, giving
        /// limits of 552 and 372.
        /// </summary>
        private void EnsureRoadWatchPlacementUsable()
        {
            try
            {
                if (_context == null || _context.Config == null || _context.Config.PatrolHud == null) return;
                bool customLayout = IsCustomRoadWatchLayout();
                int scale = Clamp(_context.Config.PatrolHud.RoadWatchPanelScale, MinScale, MaxScale);
                float pscale = scale / 100f;
                int panelW = (int)Math.Round(PlacementPanelWidth(pscale));
                int panelH = (int)Math.Round(PlacementPanelHeight(pscale));
                int maxX = Math.Max(0, VirtualWidth - panelW - 8);
                int maxY = Math.Max(0, VirtualHeight - panelH - 8);

                // Only the in-memory config is corrected here. It reaches disk the next time
                // SavePlacement runs.
                if (_context.Config.PatrolHud.RoadWatchPanelScale != scale)
                {
                    _context.Config.PatrolHud.RoadWatchPanelScale = scale;
                }

                if (customLayout && !_placementMode && !_customPlacementRecovered)
                {
                    // Old tiny/offscreen RoadWatch values can make the custom center panel disappear.
                    // This recovery happens at most once per session, so it cannot fight placement mode.
                    bool tinyTopLeft = _context.Config.PatrolHud.RoadWatchPanelX <= 180 && _context.Config.PatrolHud.RoadWatchPanelY <= 90;
                    bool emergencyTopLeft = _context.Config.PatrolHud.RoadWatchPanelX <= 10 && _context.Config.PatrolHud.RoadWatchPanelY <= 10;
                    // Measured against the limits for the current scale, so a panel that was
                    // enlarged past the right or bottom edge also counts as offscreen.
                    bool offscreen = _context.Config.PatrolHud.RoadWatchPanelX > maxX || _context.Config.PatrolHud.RoadWatchPanelY > maxY;
                    if (tinyTopLeft || emergencyTopLeft || offscreen)
                    {
                        // Recovery moves the panel to the default spot and scale and saves it,
                        // then returns without the clamping below, since the default already fits.
                        ResetRoadWatchPlacementToDefault(false);
                        _customPlacementRecovered = true;
                        _statusLine = "RoadWatch placement recovered";
                        SavePlacement(_statusLine);
                        return;
                    }
                    // Marked done even when nothing needed fixing, so the recovery check runs only
                    // once.
                    _customPlacementRecovered = true;
                }

                // Clamped every tick, including during placement, so a wheel resize near an edge
                // pulls the panel back inside on the next tick.
                _context.Config.PatrolHud.RoadWatchPanelX = Clamp(_context.Config.PatrolHud.RoadWatchPanelX, 0, maxX);
                _context.Config.PatrolHud.RoadWatchPanelY = Clamp(_context.Config.PatrolHud.RoadWatchPanelY, 0, maxY);
            }
            catch { }
        }

        /// <summary>
        /// Limits are worked out for the default scale, not the current one. In base layout at 65
        /// the panel is 884 by 455, giving limits of 1028 and 617, so the default 965,560 is kept
        /// as is.
        /// </summary>
        private void ResetRoadWatchPlacementToDefault(bool save)
        {
            try
            {
                int resetScale = DefaultCustomPanelScale;
                float resetPScale = resetScale / 100f;
                int resetPanelW = (int)Math.Round(PlacementPanelWidth(resetPScale));
                int resetPanelH = (int)Math.Round(PlacementPanelHeight(resetPScale));
                int resetMaxX = Math.Max(0, VirtualWidth - resetPanelW - 8);
                int resetMaxY = Math.Max(0, VirtualHeight - resetPanelH - 8);
                _context.Config.PatrolHud.RoadWatchPanelScale = Clamp(resetScale, MinScale, MaxScale);
                _context.Config.PatrolHud.RoadWatchPanelX = Clamp(DefaultCustomPanelX, 0, resetMaxX);
                _context.Config.PatrolHud.RoadWatchPanelY = Clamp(DefaultCustomPanelY, 0, resetMaxY);
                if (save)
                {
                    SavePlacement("RoadWatch placement reset");
                    Game.DisplaySubtitle("RoadWatch placement reset.", 1200);
                }
            }
            catch { }
        }

        /// <summary>
        /// Treats both "Custom" and "Prowler" as the custom layout, compared case-insensitively. A
        /// missing config also counts as custom.
        /// </summary>
        private bool IsCustomRoadWatchLayout()
        {
            string style = _context == null || _context.Config == null || _context.Config.PatrolHud == null ? "Custom" : _context.Config.PatrolHud.RoadWatchDisplayStyle;
            return string.Equals(style, "Custom", StringComparison.OrdinalIgnoreCase) || string.Equals(style, "Prowler", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Placement width of the combined panel at the given scale, matching whichever layout is
        /// active.
        /// </summary>
        private float PlacementPanelWidth(float scale)
        {
            return (IsCustomRoadWatchLayout() ? CustomPanelWidth : BasePanelWidth) * scale;
        }

        private float PlacementPanelHeight(float scale)
        {
            // Custom HUD fills the bottom from the header down. Its placement hit-box
            // must match that real height or parts of the panel become unclickable.
            return (IsCustomRoadWatchLayout() ? CustomPanelHeight : BasePanelHeight) * scale;
        }

        /// <summary>
        /// Any renderer failure is swallowed so hiding cannot break the tick.
        /// </summary>
        private void HideCanvasPanel()
        {
            try { _renderer.Update(new RoadWatchCanvasState { Visible = false }); } catch { }
        }

        /// <summary>
        /// Builds a new snapshot every tick from config, runtime flags, the radar delegates and the
        /// reads. Placement mode forces all three displays on so each one can be grabbed. Any
        /// exception skips the update for this tick.
        /// </summary>
        private void UpdateCanvasPanel()
        {
            try
            {
                var state = new RoadWatchCanvasState();
                state.Visible = true;
                state.PlacementMode = _placementMode;
                state.X = _context.Config.PatrolHud.RoadWatchPanelX;
                state.Y = _context.Config.PatrolHud.RoadWatchPanelY;
                state.Scale = Clamp(_context.Config.PatrolHud.RoadWatchPanelScale, MinScale, MaxScale);
                state.StatusLine = _statusLine;
                state.DisplayStyle = _context.Config.PatrolHud.RoadWatchDisplayStyle;
                state.SeparateDisplays = _context.Config.PatrolHud.RoadWatchSeparateDisplays;
                state.ShowRadarDisplay = _placementMode || IsRadarPowered();
                state.ShowPlateReaderDisplay = _placementMode || IsPlateReaderDisplayActive();
                state.ShowAlprDisplay = _placementMode || IsAlprRuntimeActive();
                state.PlacementTarget = GetPlacementTargetName();
                state.RadarX = _context.Config.PatrolHud.RoadWatchRadarPanelX;
                state.RadarY = _context.Config.PatrolHud.RoadWatchRadarPanelY;
                state.RadarScale = Clamp(_context.Config.PatrolHud.RoadWatchRadarPanelScale, MinScale, MaxScale);
                state.PlateReaderX = _context.Config.PatrolHud.RoadWatchPlateReaderPanelX;
                state.PlateReaderY = _context.Config.PatrolHud.RoadWatchPlateReaderPanelY;
                state.PlateReaderScale = Clamp(_context.Config.PatrolHud.RoadWatchPlateReaderPanelScale, MinScale, MaxScale);
                state.AlprX = _context.Config.PatrolHud.RoadWatchAlprPanelX;
                state.AlprY = _context.Config.PatrolHud.RoadWatchAlprPanelY;
                state.AlprScale = Clamp(_context.Config.PatrolHud.RoadWatchAlprPanelScale, MinScale, MaxScale);
                // The cursor is drawn only while placing, and only when Windows reported a
                // position inside the game window.
                state.CursorVisible = _placementMode && _lastMouseVisible;
                state.CursorX = _lastMouseX;
                state.CursorY = _lastMouseY;
                state.SystemStatus = SystemStatusText();
                state.AlprEnabled = _context.Config.PatrolHud.EnableAlpr;
                state.AlprActive = _context.Config.PatrolHud.EnableAlpr && _alprActive;
                state.RadarEnabled = _context.Config.PatrolHud.EnableRadarSystem;
                state.RadarPowered = IsRadarPowered();
                state.RadarTransmitting = IsRadarPowered() && _context.Config.PatrolHud.RadarTransmitOn;
                state.RadarAutoLock = _context.Config.PatrolHud.RadarAutoLockEnabled;
                state.RadarFrontAntenna = _context.Config.PatrolHud.RadarFrontAntenna;
                state.RadarSameMode = _context.Config.PatrolHud.RadarSameDirectionMode;
                state.RadarMode = ShortRadarMode();
                // The closing-mode flag is taken from the short mode label, so it is true only for
                // the StationaryClosing patrol mode.
                state.RadarClosingMode = string.Equals(state.RadarMode, "CLOSE", StringComparison.OrdinalIgnoreCase);
                state.RadarStatus = _radarStatusProvider == null ? "Offline" : Safe(_radarStatusProvider(), "Offline");
                state.RadarSpeedUnit = _context.Config.PatrolHud.RadarUseMetric ? "KPH" : "MPH";

                // Fallback chain: a blank target readout uses the general readout, and a missing
                // general readout uses "--- MPH".
                string radarReadoutRaw = _radarReadoutProvider == null ? "--- MPH" : Safe(_radarReadoutProvider(), "--- MPH");
                string radarTargetReadoutRaw = _radarTargetReadoutProvider == null ? radarReadoutRaw : Safe(_radarTargetReadoutProvider(), radarReadoutRaw);
                string radarFastRaw = _radarFastReadoutProvider == null ? "--- MPH" : Safe(_radarFastReadoutProvider(), "--- MPH");
                string radarLockRaw = _radarLockReadoutProvider == null ? "--- MPH" : Safe(_radarLockReadoutProvider(), "--- MPH");
                // Speeds show only while the radar is powered and transmitting.
                // ExtractLeadingNumber keeps the first run of digits, so "47 MPH" shows as "47",
                // and text without digits shows "---".
                state.TargetSpeed = state.RadarPowered && state.RadarTransmitting ? ExtractLeadingNumber(radarTargetReadoutRaw, "---") : "---";
                state.FastSpeed = state.RadarPowered && state.RadarTransmitting ? ExtractLeadingNumber(radarFastRaw, "---") : "---";
                state.LockSpeed = state.RadarPowered && state.RadarTransmitting ? ExtractLeadingNumber(radarLockRaw, "---") : "---";
                // The radar counts as locked if the delegate says so or if the status text
                // contains "lock" in any case.
                state.RadarLocked = SafeBool(_radarLockedProvider) || state.RadarStatus.IndexOf("lock", StringComparison.OrdinalIgnoreCase) >= 0;
                state.RadarFastTarget = SafeBool(_radarFastTargetProvider);
                state.RadarFastLocked = SafeBool(_radarFastLockedProvider);
                state.PatrolSpeed = state.RadarPowered ? FormatPlayerSpeed(_context.Config.PatrolHud.RadarUseMetric) : "--";

                var selected = _selectedRead;
                state.PlateText = selected == null ? "NO READ" : Safe(selected.Plate, "UNKNOWN");
                // Without a selected read the renderer gets style 3, the same value SafePlateStyle
                // returns when a vehicle's style cannot be read.
                state.PlateStyle = selected == null ? 3 : selected.PlateStyle;
                state.PlateSource = BuildPlateSourceText(selected);
                state.PlateReaderActive = IsPlateReaderDisplayActive();
                // Feed entries are copied in list order, newest first, with age text worked out at
                // this moment.
                foreach (var r in _recentReads)
                {
                    state.RecentReads.Add(new RoadWatchCanvasRead
                    {
                        Plate = r.Plate,
                        Camera = r.Camera,
                        Flag = r.Flag,
                        Age = AgeText(r.Time),
                        Selected = object.ReferenceEquals(r, _selectedRead)
                    });
                }

                _renderer.Update(state);
            }
            catch { }
        }

        /// <summary>
        /// The first matching rule wins. For example, with ALPR running and a radar read selected,
        /// the source still reads "Source: ALPR / all camera angles" because the ALPR rule comes
        /// before the radar rule.
        /// </summary>
        private string BuildPlateSourceText(RoadWatchRead read)
        {
            if (!IsPlateReaderActive()) return "Plate Reader standby";
            if (_manualPlateReaderActive && read == null && !IsAlprRuntimeActive() && !IsRadarPowered()) return "Standalone Plate Reader online / press lock key";
            if (_alprActive && _context.Config.PatrolHud.EnableAlpr) return "Source: ALPR / all camera angles";
            if (_manualPlateReaderActive && read != null && !read.FromRadar) return "Source: Standalone Plate Reader / " + Safe(read.Camera, "Front Lock");
            if (read != null && read.FromRadar) return "Source: Radar / " + Safe(read.Camera, RadarCameraSource()) + " / " + ShortRadarMode();
            if (IsRadarPlateReaderActive()) return "Scanning: Radar / " + RadarCameraSource() + " / " + ShortRadarMode();
            if (read != null) return "Source: " + Safe(read.Camera, "Plate Reader");
            return "Waiting for plate target";
        }

        /// <summary>
        /// Toggles the standalone reader on the press edge of its configured key, while no Ctrl,
        /// Shift or Alt is held. Whenever a guard fails the previous-state flag is cleared, so a
        /// key still held when the guard passes again counts as a new press.
        /// </summary>
        private void HandleStandalonePlateReaderActivationKey()
        {
            try
            {
                if (_context == null || _context.Config == null || _context.Config.PatrolHud == null) { _plateActivationKeyWasDown = false; return; }
                if (!_context.Config.PatrolHud.EnableRoadWatch) { _plateActivationKeyWasDown = false; return; }
                if (!EmergencyVehicleGuard.IsPlayerInEmergencyVehicle()) { _plateActivationKeyWasDown = false; return; }

                Keys key = _context.Config.PatrolHud.PlateReaderActivationKey;
                if (key == Keys.None) { _plateActivationKeyWasDown = false; return; }

                bool keyDown = IsPlainRoadWatchKeyDown(key);
                if (keyDown && !_plateActivationKeyWasDown)
                {
                    _manualPlateReaderActive = !_manualPlateReaderActive;
                    _visible = _manualPlateReaderActive || _alprActive || IsRadarPowered() || _placementMode;
                    // The selected plate is dropped only when no other source is left to justify
                    // showing it.
                    if (!_manualPlateReaderActive && !IsAlprRuntimeActive() && !IsRadarPowered()) _selectedRead = null;
                    _lastScanTime = 0;
                    _statusLine = _manualPlateReaderActive ? "Standalone Plate Reader online" : "Standalone Plate Reader offline";
                    Game.DisplaySubtitle(_manualPlateReaderActive ? "Plate Reader online." : "Plate Reader offline.", 900);
                }

                _plateActivationKeyWasDown = keyDown;
            }
            catch { _plateActivationKeyWasDown = false; }
        }

        /// <summary>
        /// The lock key works only in pure standalone mode: ALPR and radar power must both be off
        /// and the standalone reader on. The lock happens on the press edge.
        /// </summary>
        private void HandleStandalonePlateReaderLockKey()
        {
            try
            {
                if (_context == null || _context.Config == null || _context.Config.PatrolHud == null) { _plateLockKeyWasDown = false; return; }
                if (!_context.Config.PatrolHud.EnableRoadWatch) { _plateLockKeyWasDown = false; return; }
                if (_alprActive || IsRadarPowered() || !_manualPlateReaderActive) { _plateLockKeyWasDown = false; return; }
                if (!EmergencyVehicleGuard.IsPlayerInEmergencyVehicle()) { _plateLockKeyWasDown = false; return; }

                Keys key = _context.Config.PatrolHud.PlateReaderLockKey;
                if (key == Keys.None) { _plateLockKeyWasDown = false; return; }

                bool keyDown = IsPlainRoadWatchKeyDown(key);
                if (keyDown && !_plateLockKeyWasDown)
                {
                    LockStandalonePlateReaderTarget();
                }

                _plateLockKeyWasDown = keyDown;
            }
            catch { _plateLockKeyWasDown = false; }
        }

        /// <summary>
        /// Rejects the key while any Ctrl, Shift or Alt variant is held, so modifier combinations
        /// that use the same key do not trigger RoadWatch.
        /// </summary>
        private bool IsPlainRoadWatchKeyDown(Keys key)
        {
            try
            {
                if (!Game.IsKeyDownRightNow(key)) return false;
                if (Game.IsKeyDownRightNow(Keys.LControlKey) || Game.IsKeyDownRightNow(Keys.RControlKey) || Game.IsKeyDownRightNow(Keys.ControlKey)) return false;
                if (Game.IsKeyDownRightNow(Keys.LShiftKey) || Game.IsKeyDownRightNow(Keys.RShiftKey) || Game.IsKeyDownRightNow(Keys.ShiftKey)) return false;
                if (Game.IsKeyDownRightNow(Keys.LMenu) || Game.IsKeyDownRightNow(Keys.RMenu) || Game.IsKeyDownRightNow(Keys.Menu)) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Locks onto the best vehicle ahead. It shows it as a "Front Lock" read that stays out of
        /// the feed, and saves it straight away without the traffic-stop queue or a time limit.
        /// </summary>
        private void LockStandalonePlateReaderTarget()
        {
            try
            {
                Vehicle playerVehicle;
                if (!EmergencyVehicleGuard.IsPlayerInEmergencyVehicle(out playerVehicle) || !SafeEntity.Exists(playerVehicle))
                {
                    return;
                }

                // The search is done in the player vehicle's local frame, so it follows where the
                // car points rather than world axes.
                Vehicle target = FindForwardPlateReaderLockVehicle(playerVehicle);
                if (!SafeEntity.Exists(target) || target == playerVehicle)
                {
                    _statusLine = "Plate Reader lock failed: no vehicle ahead";
                    Game.DisplaySubtitle("Plate Reader: no vehicle ahead to lock.", 1200);
                    return;
                }

                _manualPlateReaderActive = true;
                _visible = true;
                // Marked neither ALPR nor radar, so the read gets the "Clear" flag and becomes the
                // selected read.
                AddRead(target, "Front Lock", false, false);
                PersistStandalonePlateReaderLock(target);
                _statusLine = "Standalone Plate Reader locked front vehicle";
            }
            catch { }
        }

        /// <summary>
        /// Scores vehicles inside a forward cone and returns the lowest score. Range is twice
        /// AlprScanRange held between 40 and 120: 30 gives 60, 10 gives 40, 100 gives 120. Vehicles
        /// less than 2 units ahead or beyond range are skipped.
        /// </summary>
        private Vehicle FindForwardPlateReaderLockVehicle(Vehicle playerVehicle)
        {
            try
            {
                Vehicle best = null;
                float bestScore = float.MaxValue;
                float maxRange = Math.Max(40f, Math.Min(120f, _context.Config.PatrolHud.AlprScanRange * 2f));
                var vehicles = World.GetAllVehicles();
                for (int i = 0; i < vehicles.Length; i++)
                {
                    var v = vehicles[i];
                    if (!SafeEntity.Exists(v) || v == playerVehicle || v.IsDead) continue;
                    Vector3 local;
                    try { local = NativeFunction.Natives.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS<Vector3>(playerVehicle, v.Position.X, v.Position.Y, v.Position.Z); }
                    catch { continue; }

                    // In-game local space: player vehicle faces forward on Y+, right is X+.
                    // This keeps standalone lock aimed at what the camera is actually looking at
                    // instead of the closest vehicle beside you.
                    if (local.Y <= 2f || local.Y > maxRange) continue;
                    // The cone half-width grows with distance at 0.38 per unit ahead, never below
                    // 5. At 20 ahead the half-width is 7.6.
                    float cone = Math.Max(5f, local.Y * 0.38f);
                    if (Math.Abs(local.X) > cone) continue;

                    // Sideways offset costs 2.2 times as much as distance. A car at (3, 20) scores
                    // 26.6 and one at (5, 15) scores 26, so the nearer one wins despite sitting
                    // further off-centre.
                    float score = local.Y + Math.Abs(local.X) * 2.2f;
                    if (score < bestScore)
                    {
                        best = v;
                        bestScore = score;
                    }
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes a locked-plate record and a "Locked Plate" hit for a manual lock. Vehicles
        /// without a readable plate are skipped.
        /// </summary>
        private void PersistStandalonePlateReaderLock(Vehicle vehicle)
        {
            try
            {
                if (_context == null || _context.DataStore == null || !SafeEntity.Exists(vehicle)) return;
                var plate = SafePlate(vehicle);
                if (string.IsNullOrWhiteSpace(plate) || plate.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase)) return;
                var vehicleName = SafeVehicleName(vehicle);
                _context.DataStore.RecordRoadWatchLockedPlateRead(plate, "RoadWatch Plate Reader", "Front Lock", "Locked", vehicleName, "Standalone Plate Reader lock captured from manual Plate Reader mode.");
                _context.DataStore.RecordAlprHit(plate, "Locked Plate", "Front Lock", vehicleName, "Unknown", "RoadWatch Plate Reader", vehicle, true, Game.GameTime);
            }
            catch { }
        }

        /// <summary>
        /// An explicit radar lock on another vehicle is used as is. Otherwise the nearest live
        /// vehicle within range is chosen, provided it lies on the antenna's side and matches the
        /// patrol mode's direction rule. Range is RadarSensitivity times 75, held between 35 and
        /// 300: 2 gives 150, 0.3 gives 35, 5 gives 300.
        /// </summary>
        private Vehicle FindRadarPlateReaderVehicle(Vehicle playerVehicle)
        {
            try
            {
                var explicitLock = _radarLockedVehicleProvider == null ? null : _radarLockedVehicleProvider();
                if (SafeEntity.Exists(explicitLock) && explicitLock != playerVehicle) return explicitLock;

                bool front = _context.Config.PatrolHud.RadarFrontAntenna;
                float range = Math.Max(35f, Math.Min(300f, _context.Config.PatrolHud.RadarSensitivity * 75f));

                return World.GetAllVehicles()
                    .Where(v => SafeEntity.Exists(v) && v != playerVehicle && v.DistanceTo(playerVehicle) <= range && IsVehicleInRadarAntennaDirection(playerVehicle, v, front) && IsVehicleInRadarAlignment(playerVehicle, v, front))
                    .OrderBy(v => v.DistanceTo(playerVehicle))
                    .FirstOrDefault();
            }
            catch { return null; }
        }

        private bool IsVehicleInRadarAntennaDirection(Vehicle playerVehicle, Vehicle target, bool front)
        {
            try
            {
                // Prevent front-mounted and rear-mounted requested angles from colliding.
                var local = NativeFunction.Natives.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS<Vector3>(playerVehicle, target.Position.X, target.Position.Y, target.Position.Z);
                // The front antenna takes vehicles level with or ahead of the car, the rear
                // antenna only those behind, so the two sides never overlap. If the offset cannot
                // be read, the vehicle is accepted.
                return front ? local.Y >= 0f : local.Y < 0f;
            }
            catch { return true; }
        }

        /// <summary>
        /// Compares the antenna's facing with the target's heading. The rear antenna faces the
        /// opposite way: heading 350 becomes 170. Moving mode accepts differences up to 45 in
        /// same-direction mode and 135 or more otherwise. StationaryAway accepts up to 45,
        /// StationaryClosing 135 or more, and any other mode accepts everything.
        /// </summary>
        private bool IsVehicleInRadarAlignment(Vehicle playerVehicle, Vehicle target, bool front)
        {
            try
            {
                float antennaHeading = playerVehicle.Heading;
                if (!front)
                {
                    antennaHeading += 180f;
                    if (antennaHeading >= 360f) antennaHeading -= 360f;
                }

                double diff = HeadingOffset(antennaHeading, target.Heading);
                string mode = Safe(_context.Config.PatrolHud.RadarPatrolMode, "Moving");
                if (string.Equals(mode, "Moving", StringComparison.OrdinalIgnoreCase))
                {
                    return _context.Config.PatrolHud.RadarSameDirectionMode ? diff <= 45d : diff >= 135d;
                }
                if (string.Equals(mode, "StationaryAway", StringComparison.OrdinalIgnoreCase))
                {
                    return diff <= 45d;
                }
                if (string.Equals(mode, "StationaryClosing", StringComparison.OrdinalIgnoreCase))
                {
                    return diff >= 135d;
                }
                return true;
            }
            catch { return true; }
        }

        /// <summary>
        /// Smallest angle between two headings in 0 to 360, giving a result from 0 to 180. For
        /// example, 350 and 10 differ by 340 raw, so the result is 20.
        /// </summary>
        internal static double HeadingOffset(float a, float b)
        {
            float diff = Math.Abs(a - b);
            return diff <= 180f ? diff : 360f - diff;
        }


        /// <summary>
        /// Camera label for radar reads, following the antenna setting. "Radar Antenna" is used if
        /// config cannot be read.
        /// </summary>
        private string RadarCameraSource()
        {
            try { return _context.Config.PatrolHud.RadarFrontAntenna ? "Front Antenna" : "Rear Antenna"; }
            catch { return "Radar Antenna"; }
        }

        private void UpdateRadarTargetIndicator()
        {
            // Radar still uses its own primary/fast/lock tape logic. RoadWatch no
            // longer owns that targeting UI; this only prevents the old ALPR/Radar
            // indicator ring from drifting around the map.
            ClearRadarTargetIndicator();
        }

        /// <summary>
        /// The finally block sets the reference to null even if Delete throws, so a broken blip is
        /// not retried.
        /// </summary>
        private void ClearRadarTargetIndicator()
        {
            try
            {
                if (_radarTargetIndicatorBlip != null) _radarTargetIndicatorBlip.Delete();
            }
            catch { }
            finally { _radarTargetIndicatorBlip = null; }
        }

        /// <summary>
        /// Immediate-mode drawing of the combined panel through Rect and Txt. The position is kept
        /// at least 10 virtual pixels inside every screen edge; at scale 100 in base layout, X
        /// cannot exceed 550.
        /// </summary>
        private void DrawPanel()
        {
            int scale = Clamp(_context.Config.PatrolHud.RoadWatchPanelScale, MinScale, MaxScale);
            float pscale = scale / 100f;
            float px = _context.Config.PatrolHud.RoadWatchPanelX;
            float py = _context.Config.PatrolHud.RoadWatchPanelY;
            float pw = PlacementPanelWidth(pscale);
            float ph = PlacementPanelHeight(pscale);
            if (px + pw > 1910f) px = 1910f - pw;
            if (py + ph > 1070f) py = 1070f - ph;
            if (px < 10f) px = 10f;
            if (py < 10f) py = 10f;
            if (_placementMode) HandleMousePlacement(ref px, ref py, pw, ph, pscale);

            // The drawing order sets the layering: background, border, header strip and divider
            // first, with text and modules drawn on top.
            Rect(px, py, pw, ph, 3, 8, 15, 226);
            Border(px, py, pw, ph, 30, 104, 170, 200);
            Rect(px, py, pw, 68 * pscale, 5, 16, 28, 240);
            Line(px, py + 68 * pscale, pw, 2 * pscale, 38, 115, 190, 210);

            Txt("Road", px + 36*pscale, py + 20*pscale, 0.48f * pscale, 240, 248, 255, false);
            Txt("Watch", px + 116*pscale, py + 20*pscale, 0.48f * pscale, 65, 155, 255, false);
            Txt("PATROL SUITE", px + 222*pscale, py + 30*pscale, 0.22f * pscale, 150, 172, 195, false);
            Txt(SystemStatusText(), px + pw - 190*pscale, py + 28*pscale, 0.24f * pscale, 130, 220, 120, false);
            DrawTabs(px, py, pw, pscale);
            // Three modules in one row below the header: radar 270 wide at 28, plate reader 548 at
            // 322, and ALPR 288 at 894, all multiplied by scale.
            float mainY = py + 94 * pscale;
            float radarX = px + 28 * pscale;
            float plateX = px + 322 * pscale;
            float alprX = px + 894 * pscale;
            float moduleHeight = 562 * pscale;
            DrawRadarPanel(radarX, mainY, 270 * pscale, moduleHeight, pscale);
            DrawPlateReaderPanel(plateX, mainY, 548 * pscale, moduleHeight, pscale);
            DrawAlprPanel(alprX, mainY, 288 * pscale, moduleHeight, pscale);

            Txt("PATROL SUITE  |  ROADWATCH", px + 32*pscale, py + ph - 36*pscale, 0.22f * pscale, 150, 172, 195, false);
            Txt(_statusLine, px + 410*pscale, py + ph - 36*pscale, 0.22f * pscale, 180, 205, 225, false);
            if (_placementMode)
                Txt("MOVE MODE: drag header / wheel resize / Enter, Backspace, or Esc saves", px + pw - 520*pscale, py + ph - 36*pscale, 0.20f * pscale, 240, 215, 130, false);
        }

        /// <summary>
        /// Header status text. It says standby when no plate source is active and prefers the
        /// combined label when ALPR and radar are both on.
        /// </summary>
        private string SystemStatusText()
        {
            if (!IsPlateReaderActive()) return "SYSTEM STANDBY";
            if (_alprActive && IsRadarPowered()) return "ALPR + RADAR";
            if (_alprActive) return "ALPR ONLINE";
            return "RADAR ONLINE";
        }

        /// <summary>
        /// Tab highlights follow the live source state, not which tab is clicked. These tabs take
        /// no input.
        /// </summary>
        private void DrawTabs(float x, float y, float w, float scale)
        {
            float tabY = y + 18 * scale;
            float mainW = 120 * scale;
            float startX = x + 455 * scale;
            DrawTab("PLATE READER", startX, tabY, mainW + 28 * scale, scale, IsPlateReaderActive());
            DrawTab("ALPR", startX + 156 * scale, tabY, mainW, scale, _context.Config.PatrolHud.EnableAlpr && _alprActive);
            DrawTab("RADAR", startX + 288 * scale, tabY, mainW, scale, IsRadarPowered());
        }

        /// <summary>
        /// Each colour channel switches between a bright set for enabled tabs and a dim set for
        /// disabled ones.
        /// </summary>
        private void DrawTab(string label, float x, float y, float w, float scale, bool enabled)
        {
            Rect(x, y, w, 42 * scale, enabled ? 12 : 8, enabled ? 54 : 22, enabled ? 104 : 36, 224);
            Border(x, y, w, 42 * scale, enabled ? 36 : 42, enabled ? 130 : 72, enabled ? 215 : 92, 190);
            Txt(label, x + w / 2f, y + 11 * scale, 0.24f * scale, enabled ? 230 : 125, enabled ? 242 : 145, enabled ? 255 : 160, true);
        }

        /// <summary>
        /// Reads the power and transmit flags from config directly. The header shows DISABLED,
        /// POWER OFF or ONLINE, and the speeds show "--" unless powered, with target speed also
        /// needing transmit.
        /// </summary>
        private void DrawRadarPanel(float x, float y, float w, float h, float scale)
        {
            bool systemEnabled = _context.Config.PatrolHud.EnableRadarSystem;
            bool powered = systemEnabled && _context.Config.PatrolHud.RadarPowerOn;
            bool transmitting = powered && _context.Config.PatrolHud.RadarTransmitOn;
            Panel(x, y, w, h, "RADAR", systemEnabled ? (powered ? "ONLINE" : "POWER OFF") : "DISABLED", scale);
            string radarRaw = _radarReadoutProvider == null ? "--- MPH" : Safe(_radarReadoutProvider(), "--- MPH");
            string radarStatus = _radarStatusProvider == null ? "Offline" : Safe(_radarStatusProvider(), "Offline");
            bool metric = _context.Config.PatrolHud.RadarUseMetric;
            string speedUnit = metric ? "KPH" : "MPH";
            // Uses the general readout, not the target readout the canvas snapshot uses, and a
            // two-dash fallback.
            string target = powered && transmitting ? ExtractLeadingNumber(radarRaw, "--") : "--";
            string patrol = powered ? FormatPlayerSpeed(metric) : "--";
            string lockStatus = powered ? radarStatus.ToUpperInvariant() : "OFF";

            Txt("TARGET SPEED", x + 28 * scale, y + 86 * scale, 0.21f * scale, 150, 172, 195, false);
            Txt(target, x + 28 * scale, y + 112 * scale, 0.76f * scale, 238, 246, 255, false);
            Txt(speedUnit, x + 116 * scale, y + 149 * scale, 0.22f * scale, 165, 185, 205, false);
            SubLine(x + 24 * scale, y + 188 * scale, w - 48 * scale, scale);

            Txt("PATROL SPEED", x + 28 * scale, y + 208 * scale, 0.21f * scale, 150, 172, 195, false);
            Txt(patrol, x + 28 * scale, y + 236 * scale, 0.48f * scale, 225, 236, 248, false);
            Txt(speedUnit, x + 92 * scale, y + 259 * scale, 0.20f * scale, 165, 185, 205, false);
            SubLine(x + 24 * scale, y + 296 * scale, w - 48 * scale, scale);

            Txt("LOCK STATUS", x + 28 * scale, y + 314 * scale, 0.21f * scale, 150, 172, 195, false);
            Txt(lockStatus, x + 28 * scale, y + 342 * scale, 0.30f * scale, powered ? 65 : 125, powered ? 155 : 145, powered ? 255 : 160, false);

            Txt("XMIT", x + 28 * scale, y + 386 * scale, 0.18f * scale, 150, 172, 195, false);
            DrawStatusPill(x + 78 * scale, y + 378 * scale, transmitting ? "ON" : "OFF", transmitting, scale);
            Txt("AUTO", x + 140 * scale, y + 386 * scale, 0.18f * scale, 150, 172, 195, false);
            DrawStatusPill(x + 196 * scale, y + 378 * scale, _context.Config.PatrolHud.RadarAutoLockEnabled ? "ON" : "OFF", _context.Config.PatrolHud.RadarAutoLockEnabled, scale);

            Txt("ANTENNA", x + 28 * scale, y + h - 118 * scale, 0.19f * scale, 150, 172, 195, false);
            DrawAntennaPill(x + 28 * scale, y + h - 90 * scale, "FRONT", _context.Config.PatrolHud.RadarFrontAntenna, scale);
            DrawAntennaPill(x + 112 * scale, y + h - 90 * scale, "REAR", !_context.Config.PatrolHud.RadarFrontAntenna, scale);

            Txt("MODE", x + 28 * scale, y + h - 52 * scale, 0.18f * scale, 150, 172, 195, false);
            Txt(ShortRadarMode(), x + 82 * scale, y + h - 52 * scale, 0.18f * scale, 210, 230, 245, false);
        }

        /// <summary>
        /// Short mode label: StationaryAway gives AWAY, StationaryClosing CLOSE,
        /// StationaryBidirectional STA. Moving or any other value gives MOV SAME or MOV OPP
        /// depending on the same-direction flag.
        /// </summary>
        private string ShortRadarMode()
        {
            string mode = Safe(_context.Config.PatrolHud.RadarPatrolMode, "Moving");
            if (string.Equals(mode, "StationaryAway", StringComparison.OrdinalIgnoreCase)) return "AWAY";
            if (string.Equals(mode, "StationaryClosing", StringComparison.OrdinalIgnoreCase)) return "CLOSE";
            if (string.Equals(mode, "StationaryBidirectional", StringComparison.OrdinalIgnoreCase)) return "STA";
            return _context.Config.PatrolHud.RadarSameDirectionMode ? "MOV SAME" : "MOV OPP";
        }

        /// <summary>
        /// On/off pill: green tones when on, grey when off, with the text centred.
        /// </summary>
        private void DrawStatusPill(float x, float y, string text, bool on, float scale)
        {
            Rect(x, y, 48 * scale, 24 * scale, on ? 18 : 30, on ? 72 : 42, on ? 35 : 50, 220);
            Border(x, y, 48 * scale, 24 * scale, on ? 75 : 92, on ? 205 : 105, on ? 88 : 120, 160);
            Txt(text, x + 24 * scale, y + 6 * scale, 0.17f * scale, on ? 145 : 150, on ? 235 : 165, on ? 145 : 180, true);
        }

        private void DrawAntennaPill(float x, float y, string text, bool active, float scale)
        {
            Rect(x, y, 76 * scale, 26 * scale, active ? 10 : 8, active ? 56 : 22, active ? 42 : 36, 220);
            Border(x, y, 76 * scale, 26 * scale, active ? 65 : 45, active ? 200 : 85, active ? 85 : 110, 175);
            Txt(text, x + 38 * scale, y + 7 * scale, 0.17f * scale, active ? 170 : 135, active ? 240 : 150, active ? 170 : 165, true);
        }

        /// <summary>
        /// Camera buttons light up by exact, case-sensitive match with the four quadrant names from
        /// CameraForVehicle. Labels such as "Front Lock" or the antenna names light none of them.
        /// </summary>
        private void DrawPlateReaderPanel(float x, float y, float w, float h, float scale)
        {
            Panel(x, y, w, h, "PLATE READER", IsPlateReaderActive() ? "ACTIVE" : "STANDBY", scale);
            RoadWatchRead selected = _selectedRead;
            string plate = selected == null ? "NO READ" : Safe(selected.Plate, "UNKNOWN");
            float plateX = x + 50 * scale;
            float plateY = y + 122 * scale;
            float plateW = w - 100 * scale;
            float plateH = 200 * scale;
            DrawPlate(plateX, plateY, plateW, plateH, plate, scale);
            Txt("CAMERA SOURCE", x + 36 * scale, y + 354 * scale, 0.22f * scale, 150, 172, 195, false);
            DrawCameraButton(x + 36 * scale, y + 386 * scale, "FRONT LEFT", scale, selected != null && selected.Camera == "Front Left");
            DrawCameraButton(x + 164 * scale, y + 386 * scale, "FRONT RIGHT", scale, selected != null && selected.Camera == "Front Right");
            DrawCameraButton(x + 302 * scale, y + 386 * scale, "REAR LEFT", scale, selected != null && selected.Camera == "Rear Left");
            DrawCameraButton(x + 432 * scale, y + 386 * scale, "REAR RIGHT", scale, selected != null && selected.Camera == "Rear Right");
            SubLine(x + 30 * scale, y + 456 * scale, w - 60 * scale, scale);
            Txt("Plate Reader shows only plate/camera context. Detailed records stay in CompuPro.", x + 36 * scale, y + 482 * scale, 0.20f * scale, 190, 212, 230, false);
            Txt("Select a plate from RoadWatch recent reads to feed CompuPro Vehicle Search later.", x + 36 * scale, y + 510 * scale, 0.20f * scale, 130, 210, 140, false);
        }

        /// <summary>
        /// Shows at most six feed entries, 72 scaled pixels apart. The selected entry gets brighter
        /// fill and border colours, and each flag badge is coloured by severity.
        /// </summary>
        private void DrawAlprPanel(float x, float y, float w, float h, float scale)
        {
            bool enabled = _context.Config.PatrolHud.EnableAlpr;
            bool active = enabled && _alprActive;
            Panel(x, y, w, h, "ALPR", active ? "RECENT READS" : enabled ? "OFF" : "DISABLED", scale);
            if (!active)
            {
                Txt(enabled ? "ALPR offline" : "ALPR disabled", x + 26 * scale, y + 92 * scale, 0.24f * scale, 145, 165, 185, false);
                Txt("Use the ALPR keybind to toggle ALPR reads.", x + 26 * scale, y + 122 * scale, 0.18f * scale, 130, 155, 180, false);
                return;
            }
            if (_recentReads.Count == 0)
            {
                Txt("No plate reads yet", x + 26 * scale, y + 92 * scale, 0.24f * scale, 165, 185, 205, false);
                Txt("RoadWatch will fill this as plates are read.", x + 26 * scale, y + 122 * scale, 0.18f * scale, 130, 155, 180, false);
                return;
            }

            float entryY = y + 78 * scale;
            for (int i = 0; i < _recentReads.Count && i < 6; i++)
            {
                var r = _recentReads[i];
                bool selected = object.ReferenceEquals(r, _selectedRead);
                Rect(x + 18 * scale, entryY, w - 36 * scale, 60 * scale, selected ? 10 : 7, selected ? 36 : 20, selected ? 72 : 36, 210);
                Border(x + 18 * scale, entryY, w - 36 * scale, 60 * scale, selected ? 40 : 32, selected ? 125 : 82, selected ? 205 : 110, 185);
                Txt(Safe(r.Plate, "UNKNOWN"), x + 34 * scale, entryY + 10 * scale, 0.32f * scale, 238, 246, 255, false);
                Txt(AgeText(r.Time) + "  /  " + Safe(r.Camera, "Camera"), x + 34 * scale, entryY + 38 * scale, 0.18f * scale, 155, 176, 198, false);
                DrawFlagBadge(x + w - 100 * scale, entryY + 20 * scale, Safe(r.Flag, "Clear"), scale);
                entryY += 72 * scale;
            }
        }

        /// <summary>
        /// Draws a stylised plate face with the plate text centred in large type. Its size comes
        /// entirely from the w, h and scale passed in.
        /// </summary>
        private void DrawPlate(float x, float y, float w, float h, string plate, float scale)
        {
            Rect(x, y, w, h, 238, 236, 225, 246);
            Border(x, y, w, h, 42, 48, 55, 225);
            Rect(x + 12 * scale, y + 12 * scale, 60 * scale, 40 * scale, 240, 242, 245, 245);
            Border(x + 12 * scale, y + 12 * scale, 60 * scale, 40 * scale, 60, 72, 95, 200);
            Txt("OCT", x + 21 * scale, y + 19 * scale, 0.30f * scale, 18, 42, 105, false);
            Rect(x + w - 72 * scale, y + 12 * scale, 60 * scale, 40 * scale, 235, 126, 25, 245);
            Txt("2025", x + w - 65 * scale, y + 19 * scale, 0.28f * scale, 20, 20, 20, false);
            Txt("San Andreas", x + w / 2f, y + 43 * scale, 0.42f * scale, 125, 16, 24, true);
            Txt(plate, x + w / 2f, y + 90 * scale, 0.86f * scale, 18, 42, 105, true);
            Rect(x + 92 * scale, y + h - 24 * scale, 18 * scale, 8 * scale, 5, 8, 12, 240);
            Rect(x + w - 110 * scale, y + h - 24 * scale, 18 * scale, 8 * scale, 5, 8, 12, 240);
        }

        private void DrawCameraButton(float x, float y, string label, float scale, bool selected)
        {
            Rect(x, y, 116 * scale, 36 * scale, selected ? 14 : 7, selected ? 62 : 24, selected ? 112 : 42, 220);
            Border(x, y, 116 * scale, 36 * scale, selected ? 50 : 48, selected ? 138 : 88, selected ? 220 : 120, 195);
            Txt(label, x + 58 * scale, y + 10 * scale, 0.18f * scale, 224, 236, 248, true);
        }

        /// <summary>
        /// Needs a non-null flag because of ToUpperInvariant. The caller passes it through Safe
        /// first.
        /// </summary>
        private void DrawFlagBadge(float x, float y, string flag, float scale)
        {
            Color c = GetAlprColor(flag);
            Txt(flag.ToUpperInvariant(), x, y, 0.18f * scale, c.R, c.G, c.B, false);
        }

        /// <summary>
        /// HUD text colour by severity: 3 and above red, 2 orange, 1 yellow, 0 green.
        /// </summary>
        private static Color GetAlprColor(string status)
        {
            int sev = GetAlprSeverity(status);
            if (sev >= 3) return Color.FromArgb(255, 72, 72);
            if (sev == 2) return Color.FromArgb(238, 142, 38);
            if (sev == 1) return Color.FromArgb(255, 226, 112);
            return Color.FromArgb(96, 225, 110);
        }

        /// <summary>
        /// Same severity bands as GetAlprColor, but using named colours for map blips.
        /// </summary>
        private static Color GetAlprBlipColor(string status)
        {
            int sev = GetAlprSeverity(status);
            if (sev >= 3) return Color.Red;
            if (sev == 2) return Color.Orange;
            if (sev == 1) return Color.Yellow;
            return Color.Green;
        }

        /// <summary>
        /// Lower-cases the flag and checks substrings from most to least severe. "Owner Warrant"
        /// gives 3, "BOLO Vehicle" 2, "Expired Insurance" 1, and "Clear" or "Locked Plate" 0. Blank
        /// gives 0.
        /// </summary>
        private static int GetAlprSeverity(string status)
        {
            if (string.IsNullOrWhiteSpace(status)) return 0;
            var v = status.ToLowerInvariant();
            if (v.IndexOf("stolen") >= 0 || v.IndexOf("wanted") >= 0 || v.IndexOf("warrant") >= 0) return 3;
            if (v.IndexOf("bolo") >= 0 || v.IndexOf("be on lookout") >= 0 || v.IndexOf("officer safety") >= 0) return 2;
            if (v.IndexOf("expired") >= 0 || v.IndexOf("insurance") >= 0 || v.IndexOf("registration") >= 0 || v.IndexOf("uninsured") >= 0 || v.IndexOf("suspended") >= 0 || v.IndexOf("revoked") >= 0 || v.IndexOf("invalid") >= 0) return 1;
            return 0;
        }

        /// <summary>
        /// Shared module frame: body, border, a 54-pixel header strip, the title on the left, and
        /// status text 110 pixels in from the right edge.
        /// </summary>
        private void Panel(float x, float y, float w, float h, string title, string status, float scale)
        {
            Rect(x, y, w, h, 4, 12, 22, 216);
            Border(x, y, w, h, 32, 92, 150, 185);
            Rect(x, y, w, 54 * scale, 6, 20, 34, 232);
            Txt(title, x + 24 * scale, y + 16 * scale, 0.31f * scale, 65, 155, 255, false);
            Txt(status, x + w - 110 * scale, y + 18 * scale, 0.19f * scale, 160, 182, 204, false);
        }

        private void SubLine(float x, float y, float w, float scale)
        {
            Rect(x, y, w, 2 * scale, 28, 70, 105, 160);
        }

        /// <summary>
        /// Moves one separate display at a time. Tab picks the display, the wheel resizes it, and a
        /// press anywhere inside starts a drag; releasing saves. Arrow keys, PageUp and PageDown
        /// work through the nudge helper, and Enter, Backspace or Escape ends placement. Exceptions
        /// are swallowed for the tick.
        /// </summary>
        private void HandleSeparateDisplayPlacement()
        {
            try
            {
                bool tabDown = Game.IsKeyDownRightNow(Keys.Tab);
                if (tabDown && !_tabWasDown)
                {
                    // Cycles radar, plate reader, ALPR, radar. Any drag in progress is dropped so
                    // it cannot continue on the newly chosen display.
                    _placementTargetIndex = (_placementTargetIndex + 1) % 3;
                    _dragging = false;
                    _statusLine = "Moving " + GetPlacementTargetName() + " display";
                }
                _tabWasDown = tabDown;

                int x, y, scaleValue;
                GetSeparatePlacementValues(out x, out y, out scaleValue);
                // Scale is clamped as read, so out-of-range config values cannot produce a
                // zero-sized or huge hit-box.
                scaleValue = Clamp(scaleValue, MinScale, MaxScale);
                float placeScale = scaleValue / 100f;
                int panelW = (int)Math.Round(GetSeparatePlacementWidth(placeScale));
                int panelH = (int)Math.Round(GetSeparatePlacementHeight(placeScale));

                int mouseX, mouseY;
                bool hasMouse = TryGetWindowMousePosition(out mouseX, out mouseY);
                bool click = IsLeftMouseDown();

                _lastMouseVisible = hasMouse;
                // Without a cursor, the stored position falls back to the display's centre so the
                // renderer still has a sensible value.
                _lastMouseX = hasMouse ? mouseX : x + panelW / 2;
                _lastMouseY = hasMouse ? mouseY : y + panelH / 2;
                ApplyNativeCursorFrame();

                bool inside = hasMouse && IsPointInside(mouseX, mouseY, x, y, panelW, panelH);
                if (inside)
                {
                    int wheel = 0;
                    try { wheel = Game.GetMouseWheelDelta(); } catch { wheel = 0; }
                    if (wheel != 0)
                    {
                        // Each tick with wheel movement changes scale by exactly 5, whatever the
                        // delta's size, and saves at once. The size is then recomputed so this
                        // tick's drag uses the new bounds.
                        scaleValue = Clamp(scaleValue + (wheel > 0 ? 5 : -5), MinScale, MaxScale);
                        SetSeparatePlacementValues(x, y, scaleValue);
                        SavePlacement(GetPlacementTargetName() + " size saved");
                        placeScale = scaleValue / 100f;
                        panelW = (int)Math.Round(GetSeparatePlacementWidth(placeScale));
                        panelH = (int)Math.Round(GetSeparatePlacementHeight(placeScale));
                    }
                }

                if (click && !_leftMouseWasDown && inside)
                {
                    _dragging = true;
                    // The drag offset is stored against this display's current corner. See the
                    // field comment for why it matters.
                    _dragOffsetX = mouseX - x;
                    _dragOffsetY = mouseY - y;
                    _statusLine = "Moving " + GetPlacementTargetName() + " display";
                }

                if (_dragging && click && hasMouse)
                {
                    // Limits come from the display's current size with an 8-pixel margin, so the
                    // display stays fully on screen while it moves.
                    int maxX = Math.Max(0, VirtualWidth - panelW - 8);
                    int maxY = Math.Max(0, VirtualHeight - panelH - 8);
                    x = Clamp(mouseX - _dragOffsetX, 0, maxX);
                    y = Clamp(mouseY - _dragOffsetY, 0, maxY);
                    SetSeparatePlacementValues(x, y, scaleValue);
                }

                // Releasing the button ends the drag and saves the new position to disk.
                if (!click && _dragging)
                {
                    _dragging = false;
                    SavePlacement(GetPlacementTargetName() + " position saved");
                }

                // Keyboard nudges run after the mouse, on the values just written, so both can
                // apply in the same tick.
                ApplySeparatePlacementKeyboardNudge(panelW, panelH);

                // Uses Game.IsKeyDown for these exit keys, not the held-state IsKeyDownRightNow
                // used for movement. Exiting saves every panel value through the config manager.
                if (Game.IsKeyDown(Keys.Return) || Game.IsKeyDown(Keys.Back) || Game.IsKeyDown(Keys.Escape))
                {
                    _placementMode = false;
                    _dragging = false;
                    SavePlacement("RoadWatch separate display placement saved");
                    Game.DisplaySubtitle("RoadWatch display placement saved.", 1200);
                }

                // Stored last, so the next tick can spot a new press by comparing with this value.
                _leftMouseWasDown = click;
            }
            catch { }
        }

        /// <summary>
        /// Home resets the chosen display once per press. Held arrows move 2 virtual pixels per
        /// tick, or 10 with Shift: ten ticks of Shift+Right move 100. Held PageUp/plus or
        /// PageDown/minus changes scale by 1 per tick. These edits are saved only later, on a wheel
        /// change, drag release or exit.
        /// </summary>
        private void ApplySeparatePlacementKeyboardNudge(int panelWidth, int panelHeight)
        {
            try
            {
                int x, y, scaleValue;
                GetSeparatePlacementValues(out x, out y, out scaleValue);

                bool homeDown = Game.IsKeyDownRightNow(Keys.Home);
                if (homeDown && !_homeResetWasDown)
                {
                    ResetSeparatePlacementTargetToDefault(true);
                    // Returning right after the reset keeps stray arrow or resize keys from
                    // shifting the fresh default in the same tick.
                    _homeResetWasDown = homeDown;
                    return;
                }
                _homeResetWasDown = homeDown;

                int nudgeX = 0;
                int nudgeY = 0;
                int step = Game.IsKeyDownRightNow(Keys.ShiftKey) || Game.IsKeyDownRightNow(Keys.LShiftKey) || Game.IsKeyDownRightNow(Keys.RShiftKey) ? 10 : 2;
                if (Game.IsKeyDownRightNow(Keys.Left)) nudgeX -= step;
                if (Game.IsKeyDownRightNow(Keys.Right)) nudgeX += step;
                if (Game.IsKeyDownRightNow(Keys.Up)) nudgeY -= step;
                if (Game.IsKeyDownRightNow(Keys.Down)) nudgeY += step;

                if (nudgeX != 0 || nudgeY != 0)
                {
                    int maxX = Math.Max(0, VirtualWidth - panelWidth - 8);
                    int maxY = Math.Max(0, VirtualHeight - panelHeight - 8);
                    x = Clamp(x + nudgeX, 0, maxX);
                    y = Clamp(y + nudgeY, 0, maxY);
                    SetSeparatePlacementValues(x, y, scaleValue);
                    _statusLine = "Moving " + GetPlacementTargetName() + " display";
                }

                if (Game.IsKeyDownRightNow(Keys.Prior) || Game.IsKeyDownRightNow(Keys.Oemplus) || Game.IsKeyDownRightNow(Keys.Add))
                {
                    scaleValue = Clamp(scaleValue + 1, MinScale, MaxScale);
                    SetSeparatePlacementValues(x, y, scaleValue);
                    _statusLine = GetPlacementTargetName() + " size increased";
                }
                else if (Game.IsKeyDownRightNow(Keys.Next) || Game.IsKeyDownRightNow(Keys.OemMinus) || Game.IsKeyDownRightNow(Keys.Subtract))
                {
                    scaleValue = Clamp(scaleValue - 1, MinScale, MaxScale);
                    SetSeparatePlacementValues(x, y, scaleValue);
                    _statusLine = GetPlacementTargetName() + " size decreased";
                }
            }
            catch { }
        }

        /// <summary>
        /// The double modulo folds any int, negative included, into 0 to 2. For example, -1 becomes
        /// 2, which is ALPR.
        /// </summary>
        private string GetPlacementTargetName()
        {
            int idx = ((_placementTargetIndex % 3) + 3) % 3;
            if (idx == 1) return "PLATE READER";
            if (idx == 2) return "ALPR";
            return "RADAR";
        }

        /// <summary>
        /// Reads position and scale from the config fields of whichever display is chosen. Scale is
        /// returned unclamped.
        /// </summary>
        private void GetSeparatePlacementValues(out int x, out int y, out int scale)
        {
            string target = GetPlacementTargetName();
            if (target == "PLATE READER")
            {
                x = _context.Config.PatrolHud.RoadWatchPlateReaderPanelX;
                y = _context.Config.PatrolHud.RoadWatchPlateReaderPanelY;
                scale = _context.Config.PatrolHud.RoadWatchPlateReaderPanelScale;
            }
            else if (target == "ALPR")
            {
                x = _context.Config.PatrolHud.RoadWatchAlprPanelX;
                y = _context.Config.PatrolHud.RoadWatchAlprPanelY;
                scale = _context.Config.PatrolHud.RoadWatchAlprPanelScale;
            }
            else
            {
                x = _context.Config.PatrolHud.RoadWatchRadarPanelX;
                y = _context.Config.PatrolHud.RoadWatchRadarPanelY;
                scale = _context.Config.PatrolHud.RoadWatchRadarPanelScale;
            }
        }

        /// <summary>
        /// Writes into the chosen display's config fields, clamping scale to 30 to 150. Position is
        /// stored exactly as given.
        /// </summary>
        private void SetSeparatePlacementValues(int x, int y, int scale)
        {
            string target = GetPlacementTargetName();
            scale = Clamp(scale, MinScale, MaxScale);
            if (target == "PLATE READER")
            {
                _context.Config.PatrolHud.RoadWatchPlateReaderPanelX = x;
                _context.Config.PatrolHud.RoadWatchPlateReaderPanelY = y;
                _context.Config.PatrolHud.RoadWatchPlateReaderPanelScale = scale;
            }
            else if (target == "ALPR")
            {
                _context.Config.PatrolHud.RoadWatchAlprPanelX = x;
                _context.Config.PatrolHud.RoadWatchAlprPanelY = y;
                _context.Config.PatrolHud.RoadWatchAlprPanelScale = scale;
            }
            else
            {
                _context.Config.PatrolHud.RoadWatchRadarPanelX = x;
                _context.Config.PatrolHud.RoadWatchRadarPanelY = y;
                _context.Config.PatrolHud.RoadWatchRadarPanelScale = scale;
            }
        }

        /// <summary>
        /// Radar is 1130 wide. The plate reader and ALPR are 530. At scale 65 the radar width is
        /// 734.5, which Math.Round turns into 734.
        /// </summary>
        private float GetSeparatePlacementWidth(float scale)
        {
            string target = GetPlacementTargetName();
            if (target == "RADAR") return CustomRadarBaseWidth * scale;
            return 530f * scale;
        }

        /// <summary>
        /// Radar is 363 tall, and the plate reader and ALPR 170. Together with the widths this sets
        /// the hit-box used for dragging and wheel resizing.
        /// </summary>
        private float GetSeparatePlacementHeight(float scale)
        {
            string target = GetPlacementTargetName();
            if (target == "RADAR") return CustomRadarBaseHeight * scale;
            return CustomTopBaseHeight * scale;
        }

        /// <summary>
        /// Fixed default spots for each display, all at the default scale of 65. Save also writes
        /// to disk and shows a subtitle.
        /// </summary>
        private void ResetSeparatePlacementTargetToDefault(bool save)
        {
            string target = GetPlacementTargetName();
            if (target == "PLATE READER")
            {
                _context.Config.PatrolHud.RoadWatchPlateReaderPanelX = 760;
                _context.Config.PatrolHud.RoadWatchPlateReaderPanelY = 430;
                _context.Config.PatrolHud.RoadWatchPlateReaderPanelScale = DefaultCustomPanelScale;
            }
            else if (target == "ALPR")
            {
                _context.Config.PatrolHud.RoadWatchAlprPanelX = 1135;
                _context.Config.PatrolHud.RoadWatchAlprPanelY = 430;
                _context.Config.PatrolHud.RoadWatchAlprPanelScale = DefaultCustomPanelScale;
            }
            else
            {
                _context.Config.PatrolHud.RoadWatchRadarPanelX = 760;
                _context.Config.PatrolHud.RoadWatchRadarPanelY = 610;
                _context.Config.PatrolHud.RoadWatchRadarPanelScale = DefaultCustomPanelScale;
            }

            if (save)
            {
                SavePlacement(target + " placement reset");
                Game.DisplaySubtitle(target + " placement reset.", 1200);
            }
        }

        /// <summary>
        /// Moves the combined panel. In base layout a drag can start only in the 68-pixel header
        /// (scaled); in custom layout anywhere in the panel. The wheel resizes while the cursor is
        /// over the panel, and keyboard nudges and the exit keys work as in the separate-display
        /// handler.
        /// </summary>
        private void HandleMousePlacement(ref float x, ref float y, float w, float h, float scale)
        {
            int mouseX, mouseY;
            bool hasMouse = TryGetWindowMousePosition(out mouseX, out mouseY);
            bool click = IsLeftMouseDown();

            int left = (int)Math.Round(x);
            int top = (int)Math.Round(y);
            int panelW = (int)Math.Round(w);
            int panelH = (int)Math.Round(h);
            // Custom layout uses the full panel height as its grab area. Base layout at scale 100
            // uses only the top 68 pixels.
            int headerH = IsCustomRoadWatchLayout() ? panelH : (int)Math.Round(68f * scale);

            // Prowler/Custom RoadWatch renders its own native full-screen cursor,
            // so it does not need a RoadWatch-level mouse cursor. Keep state synced
            // if Windows mouse coordinates are available.
            _lastMouseVisible = hasMouse;
            // Without a cursor, the fallback point is the horizontal centre at mid-header height.
            _lastMouseX = hasMouse ? mouseX : left + panelW / 2;
            _lastMouseY = hasMouse ? mouseY : top + headerH / 2;
            ApplyNativeCursorFrame();

            bool inside = hasMouse && IsPointInside(mouseX, mouseY, left, top, panelW, panelH);
            bool insideHeader = hasMouse && IsPointInside(mouseX, mouseY, left, top, panelW, headerH);

            if (inside)
            {
                int wheel = 0;
                try { wheel = Game.GetMouseWheelDelta(); } catch { wheel = 0; }
                if (wheel != 0)
                {
                    // The wheel changes scale by 5 and saves. The size locals keep the old value
                    // until the next tick, and EnsureRoadWatchPlacementUsable then clamps the
                    // position to the new size.
                    _context.Config.PatrolHud.RoadWatchPanelScale = Clamp(_context.Config.PatrolHud.RoadWatchPanelScale + (wheel > 0 ? 5 : -5), MinScale, MaxScale);
                    SavePlacement("RoadWatch size saved");
                }
            }

            if (click && !_leftMouseWasDown && insideHeader)
            {
                _dragging = true;
                _dragOffsetX = mouseX - left;
                _dragOffsetY = mouseY - top;
                _statusLine = "Moving RoadWatch panel";
            }

            if (_dragging && click && hasMouse)
            {
                int maxX = Math.Max(0, VirtualWidth - panelW - 8);
                int maxY = Math.Max(0, VirtualHeight - panelH - 8);
                // Config is written on every dragging tick. The ref values are updated to match
                // for the caller.
                _context.Config.PatrolHud.RoadWatchPanelX = Clamp(mouseX - _dragOffsetX, 0, maxX);
                _context.Config.PatrolHud.RoadWatchPanelY = Clamp(mouseY - _dragOffsetY, 0, maxY);
                x = _context.Config.PatrolHud.RoadWatchPanelX;
                y = _context.Config.PatrolHud.RoadWatchPanelY;
            }

            if (!click && _dragging)
            {
                _dragging = false;
                SavePlacement("RoadWatch position saved");
            }

            ApplyPlacementKeyboardNudge(panelW, panelH);

            // Same exit keys as separate placement. Exiting also ends any drag and saves.
            if (Game.IsKeyDown(Keys.Return) || Game.IsKeyDown(Keys.Back) || Game.IsKeyDown(Keys.Escape))
            {
                _placementMode = false;
                _dragging = false;
                SavePlacement("RoadWatch placement saved");
                Game.DisplaySubtitle("RoadWatch placement saved.", 1200);
            }

            _leftMouseWasDown = click;
        }

        /// <summary>
        /// Combined-panel version of the keyboard controls: Home resets to the custom default,
        /// arrows move by 2 or 10, and PageUp/PageDown or plus/minus change scale by 1 per held
        /// tick. Changes stay in memory until something calls SavePlacement.
        /// </summary>
        private void ApplyPlacementKeyboardNudge(int panelWidth, int panelHeight)
        {
            try
            {
                bool homeDown = Game.IsKeyDownRightNow(Keys.Home);
                if (homeDown && !_homeResetWasDown)
                {
                    ResetRoadWatchPlacementToDefault(true);
                    _homeResetWasDown = homeDown;
                    return;
                }
                _homeResetWasDown = homeDown;

                int nudgeX = 0;
                int nudgeY = 0;
                int step = Game.IsKeyDownRightNow(Keys.ShiftKey) || Game.IsKeyDownRightNow(Keys.LShiftKey) || Game.IsKeyDownRightNow(Keys.RShiftKey) ? 10 : 2;
                if (Game.IsKeyDownRightNow(Keys.Left)) nudgeX -= step;
                if (Game.IsKeyDownRightNow(Keys.Right)) nudgeX += step;
                if (Game.IsKeyDownRightNow(Keys.Up)) nudgeY -= step;
                if (Game.IsKeyDownRightNow(Keys.Down)) nudgeY += step;

                if (nudgeX != 0 || nudgeY != 0)
                {
                    int maxX = Math.Max(0, VirtualWidth - panelWidth - 8);
                    int maxY = Math.Max(0, VirtualHeight - panelHeight - 8);
                    _context.Config.PatrolHud.RoadWatchPanelX = Clamp(_context.Config.PatrolHud.RoadWatchPanelX + nudgeX, 0, maxX);
                    _context.Config.PatrolHud.RoadWatchPanelY = Clamp(_context.Config.PatrolHud.RoadWatchPanelY + nudgeY, 0, maxY);
                    _statusLine = "Moving RoadWatch panel";
                }

                if (Game.IsKeyDownRightNow(Keys.Prior) || Game.IsKeyDownRightNow(Keys.Oemplus) || Game.IsKeyDownRightNow(Keys.Add))
                {
                    _context.Config.PatrolHud.RoadWatchPanelScale = Clamp(_context.Config.PatrolHud.RoadWatchPanelScale + 1, MinScale, MaxScale);
                    _statusLine = "RoadWatch size increased";
                }
                else if (Game.IsKeyDownRightNow(Keys.Next) || Game.IsKeyDownRightNow(Keys.OemMinus) || Game.IsKeyDownRightNow(Keys.Subtract))
                {
                    _context.Config.PatrolHud.RoadWatchPanelScale = Clamp(_context.Config.PatrolHud.RoadWatchPanelScale - 1, MinScale, MaxScale);
                    _statusLine = "RoadWatch size decreased";
                }
            }
            catch { }
        }

        /// <summary>
        /// Saves the whole config object, not only placement. The status line is updated even when
        /// the save throws or the manager is missing.
        /// </summary>
        private void SavePlacement(string status)
        {
            try
            {
                if (_context != null && _context.ConfigManager != null && _context.Config != null)
                {
                    _context.ConfigManager.Save(_context.Config);
                }
            }
            catch { }
            _statusLine = status;
        }

        /// <summary>
        /// Inclusive on every edge: a 100-wide box at left 0 contains x values 0 to 100.
        /// </summary>
        internal static bool IsPointInside(int x, int y, int left, int top, int width, int height)
        {
            return x >= left && y >= top && x <= left + width && y <= top + height;
        }

        /// <summary>
        /// Tries the Windows key state first. If that throws or reports up, it falls back to a
        /// native disabled-control check, so a click registers even while game controls are
        /// disabled.
        /// </summary>
        internal static bool IsLeftMouseDown()
        {
            try { if (Game.IsKeyDownRightNow(Keys.LButton)) return true; } catch { }
            try { return NativeFunction.Natives.IS_DISABLED_CONTROL_PRESSED<bool>(0, 24); } catch { return false; }
        }

        /// <summary>
        /// The cursor natives affect only the current frame, so placement calls this every tick.
        /// Each pair has its own try, so one failing call does not stop the other pair.
        /// </summary>
        internal static void ApplyNativeCursorFrame()
        {
            try
            {
                NativeFunction.Natives.SET_MOUSE_CURSOR_THIS_FRAME();
                NativeFunction.Natives.SET_MOUSE_CURSOR_STYLE(1);
            }
            catch { }
            try
            {
                NativeFunction.Natives.SET_MOUSE_CURSOR_ACTIVE_THIS_FRAME();
                NativeFunction.Natives.SET_MOUSE_CURSOR_SPRITE(1);
            }
            catch { }
        }

        /// <summary>
        /// Maps the cursor into the 1920x1080 virtual space using the foreground window's client
        /// area. Positions outside that area return false. For example, in a 2560x1440 client,
        /// (1280, 720) becomes (960, 540), and the right edge x = 2560 becomes 1920, which is
        /// clamped to 1919.
        /// </summary>
        internal static bool TryGetWindowMousePosition(out int x, out int y)
        {
            x = 0;
            y = 0;

            try
            {
                IntPtr hwnd = GetForegroundWindow();
                if (hwnd == IntPtr.Zero) return false;

                POINT p;
                if (!GetCursorPos(out p)) return false;
                if (!ScreenToClient(hwnd, ref p)) return false;

                RECT r;
                if (!GetClientRect(hwnd, out r)) return false;

                int w = Math.Max(1, r.Right - r.Left);
                int h = Math.Max(1, r.Bottom - r.Top);
                if (p.X < 0 || p.Y < 0 || p.X > w || p.Y > h) return false;

                x = Clamp((int)Math.Round((float)p.X / w * VirtualWidth), 0, VirtualWidth - 1);
                y = Clamp((int)Math.Round((float)p.Y / h * VirtualHeight), 0, VirtualHeight - 1);
                return true;
            }
            catch { return false; }
        }


        /// <summary>
        /// Vehicle speed is in metres per second: 3.6 converts to km/h and 2.236936 to mph. For
        /// example, 20 m/s shows 72 KPH or 45 MPH (44.7 rounded).
        /// </summary>
        private string FormatPlayerSpeed(bool metric)
        {
            try
            {
                var veh = Game.LocalPlayer.Character.CurrentVehicle;
                if (!SafeEntity.Exists(veh)) return "--";
                float mps = veh.Speed;
                float converted = metric ? mps * 3.6f : mps * 2.236936f;
                return Math.Max(0, (int)Math.Round(converted)).ToString();
            }
            catch { return "--"; }
        }

        /// <summary>
        /// Returns the first run of digits anywhere in the text, not only at its start. "SPD 47
        /// MPH" gives "47", "4.5" gives "4", and a minus sign is dropped. No digits gives the
        /// fallback.
        /// </summary>
        private static string ExtractLeadingNumber(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            string v = value.Trim();
            string number = string.Empty;
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                if (char.IsDigit(c)) number += c.ToString();
                else if (number.Length > 0) break;
            }
            return number.Length == 0 ? fallback : number;
        }

        /// <summary>
        /// Whole seconds since the read, rounded down and capped at 999. A time in the future shows
        /// 0. For example, 12500 ms ago shows "12 sec ago".
        /// </summary>
        private static string AgeText(uint time)
        {
            uint diff = Game.GameTime > time ? Game.GameTime - time : 0;
            return Math.Min(999, (int)(diff / 1000)) + " sec ago";
        }

        /// <summary>
        /// Blank and "Clear" in any case both mean no flag. Anything else, such as "Radar Read",
        /// counts as flagged.
        /// </summary>
        private static bool IsClearFlag(string flag)
        {
            return string.IsNullOrWhiteSpace(flag) || flag.Equals("Clear", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Asks the records provider for this vehicle. A known model or owner replaces the
        /// defaults, and the flag is built from the record. The hash-based mock flag is used only
        /// if the provider is not on the authoritative list and gave no flag. Provider exceptions
        /// are swallowed, which leads to the mock path.
        /// </summary>
        private AlprLookupResult BuildAlprLookupResult(Vehicle vehicle, string plate)
        {
            string vehicleName = SafeVehicleName(vehicle);
            string owner = "Unknown";
            string providerFlag = null;
            bool providerAuthoritative = false;

            try
            {
                if (_context != null && _context.Providers != null && _context.Providers.RecordsProvider != null && SafeEntity.Exists(vehicle))
                {
                    CompuProVehicleRecord record = _context.Providers.RecordsProvider.GetVehicleRecord(vehicle, plate, null);
                    if (record != null)
                    {
                        providerAuthoritative = IsProviderAuthoritative(record.ProviderName);
                        if (!string.IsNullOrWhiteSpace(record.Model) && !IsUnknownVehicleText(record.Model)) vehicleName = record.Model;
                        if (!string.IsNullOrWhiteSpace(record.OwnerName) && !IsUnknownOwnerText(record.OwnerName)) owner = record.OwnerName;
                        providerFlag = BuildAlprFlagFromProviderRecord(record, vehicle);
                    }
                }
            }
            catch { }

            // Optional developer fallback only: when no integrated plugin can answer,
            // keep using the old RoadWatch mock bank so the HUD can still be tested.
            if (!providerAuthoritative && IsClearFlag(providerFlag))
            {
                // With no record, or a non-authoritative record that came back clear, the plate
                // still gets a repeatable mock flag.
                providerFlag = BuildMockFlag(plate);
            }

            return new AlprLookupResult
            {
                Flag = NormalizeAlprFlag(providerFlag),
                VehicleName = CleanVehicleName(vehicleName, vehicle),
                OwnerName = string.IsNullOrWhiteSpace(owner) ? "Unknown" : owner
            };
        }

        /// <summary>
        /// Case-insensitive substring match on the three provider names listed below. A blank name
        /// never counts as authoritative.
        /// </summary>
        private static bool IsProviderAuthoritative(string providerName)
        {
            if (string.IsNullOrWhiteSpace(providerName)) return false;
            // Real dependency-backed providers must be checked even when the answer is clear.
            // Fallback locals are the only records that are allowed to use the old RoadWatch mock bank.
            // Policing Redefined and StopThePed do not expose a stable public plate->MDT registration API
            // in this install set. They are still authoritative for Person/live-scene context, so do not
            // let the old RoadWatch mock ALPR bank create fake vehicle wants/stolen/BOLO flags.
            if (providerName.IndexOf("Policing Redefined", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (providerName.IndexOf("StopThePed", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (providerName.IndexOf("CommonDataFramework", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// The game's own stolen flag is checked first. Then the record's flags, registration and
        /// insurance text are joined and matched in a fixed order, most serious first. "wanted
        /// vehicle" is tested before warrant terms, so "owner wanted" maps to "Owner Warrant",
        /// while a bare "wanted" maps to "Wanted Vehicle".
        /// </summary>
        private static string BuildAlprFlagFromProviderRecord(CompuProVehicleRecord record, Vehicle vehicle)
        {
            if (record == null) return "Clear";

            // Compatibility heuristic only. A real PR/StopThePed/CDF adapter should
            // return these specific text values through record.Flags.
            string text = (record.Flags ?? string.Empty) + " | " + (record.RegistrationStatus ?? string.Empty) + " | " + (record.InsuranceStatus ?? string.Empty);

            // The entity check runs first so a deleted vehicle cannot throw on the IsStolen read.
            // An exception there is ignored, and the text checks continue.
            if (SafeEntity.Exists(vehicle))
            {
                try { if (vehicle.IsStolen) return "Stolen Vehicle"; } catch { }
            }

            if (ContainsAny(text, "stolen")) return "Stolen Vehicle";
            if (ContainsAny(text, "wanted vehicle")) return "Wanted Vehicle";
            if (ContainsAny(text, "warrant", "owner wanted", "wanted owner")) return "Owner Warrant";
            if (ContainsAny(text, "wanted")) return "Wanted Vehicle";
            if (ContainsAny(text, "bolo", "be on lookout", "officer safety")) return "BOLO Vehicle";
            // Insurance and registration terms are first checked only in their own fields, so a
            // word such as "expired" in the insurance field is not reported as a registration
            // problem.
            if (ContainsAny(record.InsuranceStatus, "expired", "uninsured", "suspended", "revoked", "invalid")) return "Expired Insurance";
            if (ContainsAny(record.RegistrationStatus, "expired", "suspended", "revoked", "invalid")) return "Expired Registration";
            if (ContainsAny(text, "uninsured")) return "Expired Insurance";
            if (ContainsAny(text, "expired insurance")) return "Expired Insurance";
            if (ContainsAny(text, "expired registration")) return "Expired Registration";
            return "Clear";
        }

        /// <summary>
        /// Case-insensitive substring test that ignores blank needles. Null or blank text never
        /// matches.
        /// </summary>
        private static bool ContainsAny(string text, params string[] needles)
        {
            if (string.IsNullOrWhiteSpace(text) || needles == null) return false;
            for (int i = 0; i < needles.Length; i++)
            {
                string needle = needles[i];
                if (!string.IsNullOrWhiteSpace(needle) && text.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Maps the short forms "Stolen" and "Expired" (exact, ignoring case) and the
        /// wanted/warrant wording onto the standard labels. Any other text is returned trimmed, and
        /// blank becomes "Clear".
        /// </summary>
        private static string NormalizeAlprFlag(string flag)
        {
            if (string.IsNullOrWhiteSpace(flag)) return "Clear";
            string value = flag.Trim();
            if (value.Equals("Stolen", StringComparison.OrdinalIgnoreCase)) return "Stolen Vehicle";
            if (value.Equals("Expired", StringComparison.OrdinalIgnoreCase)) return "Expired Registration";
            if (ContainsAny(value, "wanted vehicle")) return "Wanted Vehicle";
            if (ContainsAny(value, "warrant", "owner wanted", "wanted owner")) return "Owner Warrant";
            if (ContainsAny(value, "wanted")) return "Wanted Vehicle";
            return value;
        }

        /// <summary>
        /// Provider names that are blank, generic placeholders or a raw type name are replaced by
        /// the game's own label for the vehicle.
        /// </summary>
        private static string CleanVehicleName(string value, Vehicle vehicle)
        {
            if (!string.IsNullOrWhiteSpace(value) && !IsUnknownVehicleText(value) && !value.Equals("Rage.Model", StringComparison.OrdinalIgnoreCase))
            {
                return value.Trim();
            }
            return SafeVehicleName(vehicle);
        }

        /// <summary>
        /// Treats blank text and a few fixed placeholder phrases as no real model name.
        /// </summary>
        private static bool IsUnknownVehicleText(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return true;
            string v = value.Trim();
            return v.Equals("Unknown", StringComparison.OrdinalIgnoreCase) ||
                   v.Equals("Unknown Vehicle", StringComparison.OrdinalIgnoreCase) ||
                   v.Equals("No live plate match", StringComparison.OrdinalIgnoreCase) ||
                   v.Equals("Rage.Model", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsUnknownOwnerText(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return true;
            string v = value.Trim();
            return v.Equals("Unknown", StringComparison.OrdinalIgnoreCase) ||
                   v.Equals("Unknown Owner", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a hash of the plate characters with a multiplier of 31, takes its absolute value,
        /// and tests divisors from most to least severe. A plate always gets the same flag, and a
        /// hash divisible by both 41 and 31 gets "Stolen Vehicle". The hash is case-sensitive, so
        /// "ab1" and "AB1" can get different flags.
        /// </summary>
        private static string BuildMockFlag(string plate)
        {
            int sum = 0;
            for (int i = 0; i < plate.Length; i++) sum = (sum * 31) + plate[i];
            sum = Math.Abs(sum);
            // Integration-ready ALPR bank. These remain fallback/demo flags until
            // a record plugin supplies live MDT/CAD/NCIC-style vehicle flags.
            if (sum % 41 == 0) return "Stolen Vehicle";
            // The order of these tests decides which flag a hash divisible by several of the
            // numbers gets.
            if (sum % 31 == 0) return "BOLO Vehicle";
            if (sum % 23 == 0) return "Expired Insurance";
            if (sum % 19 == 0) return "Expired Registration";
            return "Clear";
        }

        /// <summary>
        /// Straight-line distance in three dimensions, so height differences on bridges or ramps
        /// count too.
        /// </summary>
        private static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            float dz = a.Z - b.Z;
            return (float)Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        }

        /// <summary>
        /// Returns the trimmed plate, or "UNKNOWN" when the vehicle is gone, the plate is blank, or
        /// reading it throws. AddRead treats "UNKNOWN" as having no plate.
        /// </summary>
        internal static string SafePlate(Vehicle vehicle)
        {
            try
            {
                if (!SafeEntity.Exists(vehicle)) return "UNKNOWN";
                string p = vehicle.LicensePlate;
                return string.IsNullOrWhiteSpace(p) ? "UNKNOWN" : p.Trim();
            }
            catch { return "UNKNOWN"; }
        }

        /// <summary>
        /// Returns 3 when the vehicle is gone or the style cannot be read.
        /// </summary>
        private static int SafePlateStyle(Vehicle vehicle)
        {
            try
            {
                if (!SafeEntity.Exists(vehicle)) return 3;
                return (int)vehicle.LicensePlateStyle;
            }
            catch { return 3; }
        }

        /// <summary>
        /// Turns the model hash into a display code, then into localized label text. It returns the
        /// code when no label is found, and "Unknown Vehicle" when the model is unknown or anything
        /// throws.
        /// </summary>
        internal static string SafeVehicleName(Vehicle vehicle)
        {
            try
            {
                if (!SafeEntity.Exists(vehicle)) return "Unknown Vehicle";

                uint modelHash = vehicle.Model.Hash;
                string displayCode = NativeFunction.Natives.GET_DISPLAY_NAME_FROM_VEHICLE_MODEL<string>(modelHash);
                if (!string.IsNullOrWhiteSpace(displayCode) && !displayCode.Equals("CARNOTFOUND", StringComparison.OrdinalIgnoreCase))
                {
                    string labelText = NativeFunction.Natives.GET_LABEL_TEXT<string>(displayCode);
                    if (!string.IsNullOrWhiteSpace(labelText) && !labelText.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return labelText;
                    return displayCode;
                }
            }
            catch { }
            return "Unknown Vehicle";
        }

        /// <summary>
        /// Whitespace-only strings also count as missing.
        /// </summary>
        private static string Safe(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// A null delegate or one that throws reads as false, so a faulty radar callback cannot
        /// stop the tick.
        /// </summary>
        private static bool SafeBool(Func<bool> provider)
        {
            try { return provider != null && provider(); }
            catch { return false; }
        }

        /// <summary>
        /// Min is checked first, so if min exceeds max the result is min. The callers keep max at
        /// zero or above with Math.Max.
        /// </summary>
        internal static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Takes a top-left pixel box in virtual space and turns it into the centre and size
        /// fractions the renderer expects. For example, a box at 0 with width 1920 becomes centre
        /// 0.5 and width 1.0.
        /// </summary>
        internal static void Rect(float px, float py, float pw, float ph, int r, int g, int b, int a)
        {
            PatrolSuite.UI.TerminalRenderer.DrawRect((px + (pw / 2f)) / VirtualWidth, (py + (ph / 2f)) / VirtualHeight, pw / VirtualWidth, ph / VirtualHeight, r, g, b, a);
        }

        /// <summary>
        /// Draws four 2-pixel strips along the inside of the box, so the border never grows the
        /// box's outline.
        /// </summary>
        internal static void Border(float px, float py, float pw, float ph, int r, int g, int b, int a)
        {
            float t = 2f;
            Rect(px, py, pw, t, r, g, b, a);
            Rect(px, py + ph - t, pw, t, r, g, b, a);
            Rect(px, py, t, ph, r, g, b, a);
            Rect(px + pw - t, py, t, ph, r, g, b, a);
        }

        private static void Line(float px, float py, float pw, float ph, int r, int g, int b, int a)
        {
            Rect(px, py, pw, ph, r, g, b, a);
        }

        /// <summary>
        /// Blank text is replaced by a single space before drawing. Position is converted to screen
        /// fractions and alpha is always fully opaque.
        /// </summary>
        internal static void Txt(string text, float px, float py, float scale, int r, int g, int b, bool centered)
        {
            PatrolSuite.UI.TerminalRenderer.DrawText(Safe(text, " "), px / VirtualWidth, py / VirtualHeight, scale, r, g, b, 255, centered);
        }

        /// <summary>
        /// Mutable record shared by reference between the feed, the selection and pending copies.
        /// Time is game time in milliseconds and drives the age text.
        /// </summary>
        private sealed class RoadWatchRead
        {
            public string Plate;
            public string Camera;
            public string Flag;
            public string VehicleName;
            public string OwnerName;
            public uint Time;
            public Vehicle Vehicle;
            public bool FromRadar;
            public int PlateStyle;
        }

        /// <summary>
        /// One tracked hit: the map blip attached to a flagged vehicle, and the game time after
        /// which UpdateAlprHitBlips removes it.
        /// </summary>
        private sealed class RoadWatchAlprHitBlip
        {
            public string Plate;
            public string Flag;
            public Vehicle Vehicle;
            public Blip Blip;
            public uint UntilTime;
        }

        /// <summary>
        /// Result of a provider lookup. The flag is already normalized, and names fall back to the
        /// game label or "Unknown".
        /// </summary>
        private sealed class AlprLookupResult
        {
            public string Flag;
            public string VehicleName;
            public string OwnerName;
        }
    }
}
