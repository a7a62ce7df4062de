/*
 * Runs an in-game plate reader panel. While the panel is open, it picks the best vehicle ahead,
 * the best one behind and, when a lock provider exists, the radar-locked vehicle. Each becomes a
 * read with owner, registration, insurance and a flag, taken from the records provider or
 * generated from a hash of the plate. Flagged reads get a timed, coloured map blip and are passed
 * to the data store. A placement mode lets the panel be dragged, nudged and resized in a 1920×1080
 * virtual space, and saves the config on exit. Process must be called repeatedly, because all
 * press detection compares against state kept from the previous call.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PatrolSuite.Core;
using PatrolSuite.UI;
using PatrolSuite.Utilities;
using Rage;
using Rage.Native;

namespace PatrolSuite.HUD
{
    public sealed class AlprController
    {
        /// <summary>
        /// Panel positions and cursor coordinates live in this fixed 1920×1080 space and are
        /// divided by it when drawing, so stored values do not depend on the real resolution.
        /// </summary>
        private const int VirtualScreenWidth = 1920;
        private const int VirtualScreenHeight = 1080;
        /// <summary>
        /// The next four constants are milliseconds of game time. They set the auto-scan spacing,
        /// the window in which the same plate on the same camera is not added to history again, the
        /// age after which a live slot empties, and how long a hit blip lasts after its latest
        /// read.
        /// </summary>
        private const uint AutoScanIntervalMs = 900;
        private const uint DuplicateSuppressMs = 3000;
        private const uint ReadStaleMs = 18000;
        private const uint HitBlipDurationMs = 60000;
        /// <summary>
        /// Distances in meters: a front or rear candidate must lie at least this far along the
        /// facing axis and no more than the lane width sideways from it.
        /// </summary>
        private const float MinScanProjectionMeters = 2.75f;
        private const float FrontRearLaneWidthMeters = 8.75f;

        private readonly PatrolSuiteContext _context;
        /// <summary>
        /// Optional source of a radar-locked vehicle; when null, scans never produce RADAR reads.
        /// </summary>
        private readonly Func<Vehicle> _radarLockedVehicleProvider;

        /// <summary>
        /// Latest read per camera. These slots feed the panel rows, the alert line and
        /// HasActiveHit, and ClearStaleReads empties them after ReadStaleMs.
        /// </summary>
        private AlprRead _frontRead;
        private AlprRead _rearRead;
        private AlprRead _radarRead;
        private bool _isVisible;
        private bool _placementMode;
        /// <summary>
        /// Time of the last auto-scan, and the game time until which a new hit flashes the panel's
        /// bottom strip.
        /// </summary>
        private uint _lastAutoScanTime;
        private uint _flashUntilTime;
        private uint _lastPlacementHelpTime;
        /// <summary>
        /// Key and mouse states from the previous call, so a held key acts only on the call where
        /// it goes down.
        /// </summary>
        private bool _enterWasDown;
        private bool _spaceWasDown;
        private bool _backWasDown;
        private bool _escapeWasDown;
        private bool _leftMouseWasDown;
        /// <summary>
        /// While dragging, the offsets hold the cursor minus the panel corner at press time, so the
        /// panel keeps the point where it was grabbed.
        /// </summary>
        private bool _placementDragging;
        private int _dragOffsetX;
        private int _dragOffsetY;
        /// <summary>
        /// Cursor in virtual pixels; it persists between calls so stick input can keep moving it
        /// when no OS position is accepted.
        /// </summary>
        private int _virtualCursorX;
        private int _virtualCursorY;
        private bool _virtualCursorReady;

        /// <summary>
        /// Win32 calls used to read the OS cursor and map it into the foreground window's client
        /// area.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out NativePoint point);

        [DllImport("user32.dll")]
        private static extern bool ScreenToClient(IntPtr hwnd, ref NativePoint point);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hwnd, out NativeRect rect);

        /// <summary>
        /// Creates a controller with no radar link.
        /// </summary>
        public AlprController(PatrolSuiteContext context)
            : this(context, null)
        {
        }

        /// <summary>
        /// The radar provider may be null; when set it is called on every scan, and its exceptions
        /// are swallowed in TryGetRadarLinkedVehicle.
        /// </summary>
        public AlprController(PatrolSuiteContext context, Func<Vehicle> radarLockedVehicleProvider)
        {
            _context = context;
            _radarLockedVehicleProvider = radarLockedVehicleProvider;
        }

        /// <summary>
        /// Reads are kept newest first and capped at AlprMaxHistory, with a floor of 1, by
        /// TryAddScan; in this class they are consulted only for duplicate suppression.
        /// </summary>
        private readonly System.Collections.Generic.List<AlprRead> _history = new System.Collections.Generic.List<AlprRead>();
        /// <summary>
        /// Flagged vehicles with map blips and expiry times, added by MarkHitVehicle and pruned by
        /// UpdateHitBlip.
        /// </summary>
        private readonly System.Collections.Generic.List<ActiveAlprHit> _activeHits = new System.Collections.Generic.List<ActiveAlprHit>();
        private string _statusLine = "Monitoring front and rear cameras";

        public bool IsVisible
        {
            // True in placement mode too, since Process draws the panel there.
            get { return _isVisible || _placementMode; }
        }

        public bool IsPlacementMode
        {
            get { return _placementMode; }
        }

        /// <summary>
        /// Hides the panel and leaves placement without saving. It also drops reads, history, blips
        /// and the flash, so nothing from this session survives a reopen.
        /// </summary>
        public void ForceClose()
        {
            _isVisible = false;
            _placementMode = false;
            _placementDragging = false;
            ClearScanRuntimeState();
            _statusLine = "Monitoring front and rear cameras";
        }

        /// <summary>
        /// Checks the whole config chain for null before reading the two switches, which is why
        /// Process runs it before any other config access.
        /// </summary>
        private bool IsSystemEnabled()
        {
            return _context != null &&
                _context.Config != null &&
                _context.Config.PatrolHud != null &&
                _context.Config.PatrolHud.Enabled &&
                _context.Config.PatrolHud.EnableAlpr;
        }

        /// <summary>
        /// Scanning and blips are allowed only while the normal panel is shown; placement mode
        /// blocks them.
        /// </summary>
        private bool IsOpenForScanning()
        {
            return IsSystemEnabled() && _isVisible && !_placementMode;
        }

        /// <summary>
        /// Leaves placement mode without saving if it was on; does nothing when CanOpen refuses.
        /// </summary>
        public void Open()
        {
            if (!CanOpen())
            {
                return;
            }

            _placementMode = false;
            _isVisible = true;
            _statusLine = "Monitoring front and rear cameras";
        }

        /// <summary>
        /// Cycles between states: placement mode is saved and returns to the normal panel, a shown
        /// panel closes, and a hidden one opens.
        /// </summary>
        public void Toggle()
        {
            if (_placementMode)
            {
                FinishPlacementEditor(true);
                return;
            }

            if (_isVisible)
            {
                Close();
                return;
            }

            Open();
        }

        /// <summary>
        /// Enters placement without checking the ALPR switches; Process still leaves it through
        /// ForceClose when the system is disabled. Resetting _leftMouseWasDown makes a button
        /// already held count as a new press on the first editor call. The cursor starts at the
        /// panel centre.
        /// </summary>
        public void OpenPlacementEditor()
        {
            _placementMode = true;
            _isVisible = true;
            _placementDragging = false;
            _leftMouseWasDown = false;
            _statusLine = "Drag widget or use arrow keys";
            _lastPlacementHelpTime = 0;
            SeedVirtualCursorOnPanel();
        }

        /// <summary>
        /// Order matters here. A disabled system closes everything, placement mode only runs the
        /// editor and draws its preview, and a hidden panel clears runtime state. Otherwise the
        /// vehicle check, timed auto-scan, expiry, blip upkeep, input and drawing run in that
        /// order, so a read made in this call is drawn at once.
        /// </summary>
        public void Process()
        {
            if (!IsSystemEnabled())
            {
                ForceClose();
                return;
            }

            if (_placementMode)
            {
                HandlePlacementEditor();
                DrawMdtStylePanel(true);
                return;
            }

            if (!_isVisible)
            {
                ClearScanRuntimeState();
                return;
            }

            Vehicle patrolVehicle;
            // Leaving the required vehicle closes the panel completely, which also clears reads
            // and blips.
            if (_context.Config.PatrolHud.AlprRequiresEmergencyVehicle && !EmergencyVehicleGuard.IsPlayerInEmergencyVehicle(out patrolVehicle))
            {
                Close();
                return;
            }

            // Scans when more than AutoScanIntervalMs of game time has passed since the last
            // auto-scan, using unsigned time arithmetic.
            if (_context.Config.PatrolHud.AlprAutoScan && Game.GameTime - _lastAutoScanTime > AutoScanIntervalMs)
            {
                _lastAutoScanTime = Game.GameTime;
                ScanAllCameras(false);
            }

            // Expiry runs after the scan, so a fresh read is never dropped in the same call.
            ClearStaleReads();
            UpdateHitBlip();
            HandleInput();
            DrawMdtStylePanel(false);
        }

        /// <summary>
        /// Uses EnsurePlayerInEmergencyVehicle to decide whether opening is allowed, while Process
        /// uses IsPlayerInEmergencyVehicle to close an already open panel.
        /// </summary>
        private bool CanOpen()
        {
            if (!_context.Config.PatrolHud.Enabled || !_context.Config.PatrolHud.EnableAlpr)
            {
                return false;
            }

            if (_context.Config.PatrolHud.AlprRequiresEmergencyVehicle)
            {
                return EmergencyVehicleGuard.EnsurePlayerInEmergencyVehicle("ALPR");
            }

            return true;
        }

        /// <summary>
        /// A fresh Enter press runs a manual scan with notifyFailure set; a fresh Space press only
        /// sets the status line.
        /// </summary>
        private void HandleInput()
        {
            bool enterDown = Game.IsKeyDownRightNow(Keys.Enter);
            bool spaceDown = Game.IsKeyDownRightNow(Keys.Space);

            if (enterDown && !_enterWasDown)
            {
                ScanAllCameras(true);
            }

            if (spaceDown && !_spaceWasDown)
            {
                _statusLine = "ALPR auto-scan is active";
            }

            _enterWasDown = enterDown;
            _spaceWasDown = spaceDown;

            // Back and Escape are only recorded in this mode. That way the placement editor sees a
            // key still held from normal mode as held rather than as a fresh save press.
            _backWasDown = Game.IsKeyDownRightNow(Keys.Back);
            _escapeWasDown = Game.IsKeyDownRightNow(Keys.Escape);
        }

        /// <summary>
        /// Runs one editor step. It locks game controls, shows help at most every 1500 ms, moves
        /// the virtual cursor and handles drag, nudge and wheel. It then saves on a fresh Enter,
        /// Backspace or Escape press.
        /// </summary>
        private void HandlePlacementEditor()
        {
            ApplyPlacementControlLock();

            if (Game.GameTime - _lastPlacementHelpTime > 1500)
            {
                _lastPlacementHelpTime = Game.GameTime;
                Game.DisplayHelp("ALPR Display~n~Place your mouse over the display and drag~n~Mouse wheel: resize | Arrow keys/numpad: nudge~n~ENTER / BACKSPACE / ESC: save", 1500);
            }

            int cursorX;
            int cursorY;
            UpdatePlacementCursor(out cursorX, out cursorY);
            bool leftDown = IsLeftMouseDown();

            int panelLeft;
            int panelTop;
            int panelWidth;
            int panelHeight;
            GetPanelBoundsPixels(out panelLeft, out panelTop, out panelWidth, out panelHeight);

            bool cursorOverPanel = IsPointInside(cursorX, cursorY, panelLeft, panelTop, panelWidth, panelHeight);

            // Only a fresh press decides whether a drag starts; pressing outside the panel cancels
            // any drag.
            if (leftDown && !_leftMouseWasDown)
            {
                if (cursorOverPanel)
                {
                    _placementDragging = true;
                    // Example: a panel at (100, 200) pressed at (150, 230) gives an offset of (50,
                    // 30); moving the cursor to (400, 500) then places the panel at (350, 470).
                    _dragOffsetX = cursorX - panelLeft;
                    _dragOffsetY = cursorY - panelTop;
                }
                else
                {
                    _placementDragging = false;
                }
            }

            // Releasing the button always ends the drag, even if the cursor left the panel.
            if (!leftDown)
            {
                _placementDragging = false;
            }

            if (_placementDragging)
            {
                // The 8-pixel margin keeps the right and bottom edges off the border. At scale 100
                // the bounds are 364×142, so X stays in 0..1548 and Y in 0..930.
                int maxLeft = Math.Max(0, VirtualScreenWidth - panelWidth - 8);
                int maxTop = Math.Max(0, VirtualScreenHeight - panelHeight - 8);
                _context.Config.PatrolHud.AlprPanelX = Clamp(cursorX - _dragOffsetX, 0, maxLeft);
                _context.Config.PatrolHud.AlprPanelY = Clamp(cursorY - _dragOffsetY, 0, maxTop);
            }

            ApplyKeyboardPanelNudge(panelWidth, panelHeight);
            ApplyWheelResize();
            // Cursor natives last only for the current frame, so they are issued again after input
            // handling.
            ApplyNativeCursorFrame();

            bool enterDown = Game.IsKeyDownRightNow(Keys.Enter);
            bool backDown = Game.IsKeyDownRightNow(Keys.Back);
            bool escapeDown = Game.IsKeyDownRightNow(Keys.Escape);

            // All three exit keys save the config through FinishPlacementEditor(true).
            if ((enterDown && !_enterWasDown) || (backDown && !_backWasDown) || (escapeDown && !_escapeWasDown))
            {
                FinishPlacementEditor(true);
            }

            // States are stored after the exit check so a held key triggers only once. A
            // still-held Enter then also blocks a manual scan in HandleInput after returning to
            // normal mode.
            _enterWasDown = enterDown;
            _backWasDown = backDown;
            _escapeWasDown = escapeDown;
            _leftMouseWasDown = leftDown;
        }

        /// <summary>
        /// Always returns to the shown normal panel; the save happens only when a config manager
        /// exists.
        /// </summary>
        private void FinishPlacementEditor(bool save)
        {
            _placementMode = false;
            _isVisible = true;
            _placementDragging = false;
            _statusLine = "Monitoring front and rear cameras";

            if (save && _context.ConfigManager != null)
            {
                _context.ConfigManager.Save(_context.Config);
            }
        }

        /// <summary>
        /// Tries radar, front and rear in that order; each success overwrites the status line.
        /// Afterwards the status says whether any read was made; the default text comes back only
        /// after the hit flash ends.
        /// </summary>
        private void ScanAllCameras(bool notifyFailure)
        {
            if (!IsOpenForScanning())
            {
                return;
            }

            Vehicle patrolVehicle;
            // The guard hands out the player's vehicle even when it is no emergency vehicle.
            if ((!EmergencyVehicleGuard.IsPlayerInEmergencyVehicle(out patrolVehicle) && _context.Config.PatrolHud.AlprRequiresEmergencyVehicle) || !SafeEntity.Exists(patrolVehicle))
            {
                return;
            }

            bool foundAnyPlate = false;

            Vehicle radarTarget;
            if (TryGetRadarLinkedVehicle(patrolVehicle, out radarTarget))
            {
                // The call comes before the OR with foundAnyPlate, so later cameras are still
                // scanned after an earlier one succeeded.
                foundAnyPlate = TryAddScan("RADAR", radarTarget, true, notifyFailure) || foundAnyPlate;
            }

            Vehicle target;
            if (TryFindDirectionalTarget(patrolVehicle, true, out target))
            {
                foundAnyPlate = TryAddScan("FRONT", target, false, notifyFailure) || foundAnyPlate;
            }

            Vehicle rearTarget;
            if (TryFindDirectionalTarget(patrolVehicle, false, out rearTarget))
            {
                foundAnyPlate = TryAddScan("REAR", rearTarget, false, notifyFailure) || foundAnyPlate;
            }

            if (!foundAnyPlate)
            {
                _statusLine = "No plate in front/rear range";
            }
            else if (Game.GameTime >= _flashUntilTime)
            {
                _statusLine = "Monitoring front and rear cameras";
            }
        }

        /// <summary>
        /// Returns true whenever a read was built, flagged or clear, duplicate or not. A duplicate
        /// within DuplicateSuppressMs refreshes the live slot and, if flagged, the flash and blip,
        /// but is not inserted into history again.
        /// </summary>
        private bool TryAddScan(string camera, Vehicle target, bool radarLinked, bool notifyFailure)
        {
            if (!IsOpenForScanning())
            {
                return false;
            }

            if (!SafeEntity.Exists(target))
            {
                return false;
            }

            AlprRead read = BuildRead(camera, target, radarLinked);

            if (IsRecentDuplicate(read))
            {
                UpdateLiveSlot(read);
                if (read.Flags != "Clear")
                {
                    _statusLine = radarLinked ? "Radar-linked ALPR hit" : "ALPR hit detected";
                    _flashUntilTime = Game.GameTime + 1500;
                    MarkHitVehicle(read);
                }
                return true;
            }

            _history.Insert(0, read);
            // Trimming removes from the end, where the oldest reads sit; a configured maximum of 0
            // or less still keeps one.
            int max = Math.Max(1, _context.Config.PatrolHud.AlprMaxHistory);
            while (_history.Count > max)
            {
                _history.RemoveAt(_history.Count - 1);
            }

            UpdateLiveSlot(read);

            if (read.Flags == "Clear")
            {
                _statusLine = radarLinked ? "Radar-linked plate clear" : "Plate read clear";
            }
            else
            {
                _statusLine = radarLinked ? "Radar-linked ALPR hit" : "ALPR hit detected";
                _flashUntilTime = Game.GameTime + 1500;
                MarkHitVehicle(read);
            }

            return true;
        }

        /// <summary>
        /// Matches on plate and camera together, so the same plate seen by the front and rear
        /// cameras makes two history entries. A plate already trimmed out of history is no longer
        /// suppressed, even inside 3000 ms.
        /// </summary>
        private bool IsRecentDuplicate(AlprRead read)
        {
            uint now = Game.GameTime;
            int i = 0;
            while (i < _history.Count)
            {
                AlprRead old = _history[i];
                if (old == null)
                {
                    i++;
                    continue;
                }

                // Example: a read at 10000 blocks a repeat of the same plate and camera until
                // 12999; one at 13000 is added again.
                if (old.Plate == read.Plate && old.Camera == read.Camera && now - old.Time < DuplicateSuppressMs)
                {
                    return true;
                }

                i++;
            }

            return false;
        }

        /// <summary>
        /// A camera name other than the three known ones leaves every slot unchanged.
        /// </summary>
        private void UpdateLiveSlot(AlprRead read)
        {
            if (read == null)
            {
                return;
            }

            if (read.Camera == "FRONT")
            {
                _frontRead = read;
            }
            else if (read.Camera == "REAR")
            {
                _rearRead = read;
            }
            else if (read.Camera == "RADAR")
            {
                _radarRead = read;
            }
        }

        /// <summary>
        /// A slot empties once its read is more than 18000 ms old. A re-read renews it, because
        /// each scan builds a new read stamped with the current time.
        /// </summary>
        private void ClearStaleReads()
        {
            uint now = Game.GameTime;

            if (_frontRead != null && now - _frontRead.Time > ReadStaleMs)
                _frontRead = null;

            if (_rearRead != null && now - _rearRead.Time > ReadStaleMs)
                _rearRead = null;

            if (_radarRead != null && now - _radarRead.Time > ReadStaleMs)
                _radarRead = null;
        }

        /// <summary>
        /// Accepts the provider's vehicle only if it exists, is not the patrol car, is within scan
        /// range plus 25 m, and has line of sight. Example: AlprScanRange 40 allows 65 m; a range
        /// below 15 is raised to 15, allowing 40 m.
        /// </summary>
        private bool TryGetRadarLinkedVehicle(Vehicle patrolVehicle, out Vehicle target)
        {
            target = null;
            if (_radarLockedVehicleProvider == null)
            {
                return false;
            }

            try
            {
                target = _radarLockedVehicleProvider();
            }
            catch
            {
                target = null;
            }

            if (!SafeEntity.Exists(target) || !SafeEntity.Exists(patrolVehicle) || target == patrolVehicle)
            {
                target = null;
                return false;
            }

            float maxDistance = Math.Max(15, _context.Config.PatrolHud.AlprScanRange);
            if (Distance(patrolVehicle.Position, target.Position) > maxDistance + 25.0f)
            {
                target = null;
                return false;
            }

            if (!HasLineOfSight(patrolVehicle, target))
            {
                target = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks every world vehicle and keeps the best-scoring one inside a lane ahead of the
        /// patrol car, or behind it when front is false. Any exception during the loop discards the
        /// candidate found so far.
        /// </summary>
        private bool TryFindDirectionalTarget(Vehicle patrolVehicle, bool front, out Vehicle target)
        {
            target = null;
            if (!SafeEntity.Exists(patrolVehicle))
            {
                return false;
            }

            float maxDistance = Math.Max(15, _context.Config.PatrolHud.AlprScanRange);
            Vector3 origin = patrolVehicle.Position;
            Vector3 forward = patrolVehicle.ForwardVector;
            if (!front)
            {
                // Reversing the facing vector lets the same projection test pick vehicles behind.
                forward = new Vector3(-forward.X, -forward.Y, -forward.Z);
            }

            float bestScore = float.MaxValue;

            try
            {
                Vehicle[] vehicles = World.GetAllVehicles();
                int i = 0;
                while (i < vehicles.Length)
                {
                    Vehicle candidate = vehicles[i];
                    if (!SafeEntity.Exists(candidate) || candidate == patrolVehicle || candidate.IsDead)
                    {
                        i++;
                        continue;
                    }

                    Vector3 rel = candidate.Position - origin;
                    float distance = Length(rel);
                    if (distance < 2.0f || distance > maxDistance)
                    {
                        i++;
                        continue;
                    }

                    // Projection onto the facing direction; requiring at least 2.75 m excludes
                    // vehicles alongside or on the opposite side.
                    float along = Dot(rel, forward);
                    if (along < MinScanProjectionMeters || along > maxDistance)
                    {
                        i++;
                        continue;
                    }

                    // Sideways offset by Pythagoras: distance 10 and along 8 give 6 m. Math.Max
                    // keeps float rounding from producing a negative square root.
                    float sideDistance = (float)Math.Sqrt(Math.Max(0f, distance * distance - along * along));
                    if (sideDistance > FrontRearLaneWidthMeters)
                    {
                        i++;
                        continue;
                    }

                    if (!HasLineOfSight(patrolVehicle, candidate))
                    {
                        i++;
                        continue;
                    }

                    // Lower scores win. Lateral offset weighs most, distance ahead little, and
                    // moving vehicles lose up to 12 points. Example: side 3, along 20 at 10 m/s
                    // scores 7.05 + 7 − 3.5 = 10.55, beating a stopped car at side 0.5, along 40,
                    // which scores 15.175.
                    float speedPenalty = Math.Min(12f, Math.Abs(candidate.Speed) * 0.35f);
                    float score = (sideDistance * 2.35f) + (along * 0.35f) - speedPenalty;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        target = candidate;
                    }

                    i++;
                }
            }
            catch
            {
                target = null;
            }

            return SafeEntity.Exists(target);
        }

        /// <summary>
        /// Starts from fallback values derived from the plate hash and lets the records provider
        /// overwrite them. When the provider is not authoritative, flag, registration and insurance
        /// are replaced by generated ones, so such a provider only contributes model and owner
        /// text. The same plate always produces the same generated values.
        /// </summary>
        private AlprRead BuildRead(string camera, Vehicle vehicle, bool radarLinked)
        {
            string plate = SafePlate(vehicle);
            int hash = StableHash(plate);
            bool metric = _context.Config.PatrolHud.RadarUseMetric;
            float speed = ConvertSpeed(vehicle.Speed, metric);
            string model = SafeVehicleName(vehicle);

            string owner = BuildFallbackOwner(hash);
            string reg = "Valid";
            string ins = "Valid";
            string flag = "Clear";

            // The ref arguments carry the fallback values in, so any field the provider leaves
            // blank keeps its fallback.
            bool authoritative = TryApplyProviderVehicleRead(vehicle, plate, ref model, ref owner, ref reg, ref ins, ref flag);

            // Procedural ALPR classification. Expired flags are only generated when
            // a live provider did not return an authoritative record for the vehicle.
            if (!authoritative)
            {
                flag = BuildGeneratedAlprFlag(hash);
                // Registration and insurance follow the generated flag, so the fields shown agree
                // with the flag.
                reg = flag.IndexOf("Expired Registration", StringComparison.OrdinalIgnoreCase) >= 0 ? "Expired" : "Valid";
                ins = flag.IndexOf("Expired Insurance", StringComparison.OrdinalIgnoreCase) >= 0 ? "Expired" : "Valid";
            }

            // Time is stamped here and drives duplicate suppression, staleness and the tie-break
            // between equally severe alerts.
            return new AlprRead
            {
                Camera = camera,
                Plate = plate,
                VehicleName = CleanVehicleName(model, vehicle),
                OwnerName = string.IsNullOrWhiteSpace(owner) ? BuildFallbackOwner(hash) : owner,
                RegistrationStatus = reg,
                InsuranceStatus = ins,
                Flags = NormalizeAlprFlag(flag),
                Speed = speed,
                SpeedUnit = metric ? "KPH" : "MPH",
                Time = Game.GameTime,
                RadarLinked = radarLinked,
                TargetVehicle = vehicle
            };
        }

        /// <summary>
        /// Returns whether the record's provider is authoritative. Model and owner are taken only
        /// when they are not placeholder text, and statuses only when they are not blank. Any
        /// exception returns false, which makes BuildRead generate the status values.
        /// </summary>
        private bool TryApplyProviderVehicleRead(Vehicle vehicle, string plate, ref string vehicleName, ref string ownerName, ref string registrationStatus, ref string insuranceStatus, ref string flags)
        {
            try
            {
                if (_context == null || _context.Providers == null || _context.Providers.RecordsProvider == null || !SafeEntity.Exists(vehicle))
                {
                    return false;
                }

                PatrolSuite.Providers.Records.CompuProVehicleRecord record = _context.Providers.RecordsProvider.GetVehicleRecord(vehicle, plate, null);
                if (record == null)
                {
                    return false;
                }

                bool authoritative = IsProviderAuthoritative(record.ProviderName);

                if (!string.IsNullOrWhiteSpace(record.Model) && !IsUnknownVehicleText(record.Model))
                    vehicleName = record.Model;
                if (!string.IsNullOrWhiteSpace(record.OwnerName) && !IsUnknownOwnerText(record.OwnerName))
                    ownerName = record.OwnerName;
                if (!string.IsNullOrWhiteSpace(record.RegistrationStatus))
                    registrationStatus = record.RegistrationStatus;
                if (!string.IsNullOrWhiteSpace(record.InsuranceStatus))
                    insuranceStatus = record.InsuranceStatus;

                string providerFlag = BuildAlprFlagFromProviderRecord(record, vehicle);
                if (!string.IsNullOrWhiteSpace(providerFlag))
                {
                    flags = providerFlag;
                }
                else if (authoritative)
                {
                    // STPA/CDF/PR returned a record for a real live vehicle.
                    // Do not create fake Expired Registration/Insurance for
                    // players, vehicles, or records that are not in their APIs.
                    flags = "Clear";
                }

                return authoritative;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Authority is decided by a case-insensitive substring match of the provider name against
        /// three fixed names; a blank name is never authoritative.
        /// </summary>
        private static bool IsProviderAuthoritative(string providerName)
        {
            if (string.IsNullOrWhiteSpace(providerName)) return false;
            if (providerName.IndexOf("Policing Redefined", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (providerName.IndexOf("StopThePed", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (providerName.IndexOf("CommonDataFramework", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Returns the first matching label in severity order and never returns an empty string.
        /// The three record fields are joined, so a phrase in any of them counts. Example: blank
        /// flags with RegistrationStatus "Suspended" gives Expired Registration.
        /// </summary>
        private static string BuildAlprFlagFromProviderRecord(PatrolSuite.Providers.Records.CompuProVehicleRecord record, Vehicle vehicle)
        {
            if (record == null) return "Clear";

            string combined = (record.Flags ?? string.Empty) + " | " +
                              (record.RegistrationStatus ?? string.Empty) + " | " +
                              (record.InsuranceStatus ?? string.Empty);

            if (SafeEntity.Exists(vehicle))
            {
                // The live stolen state of the vehicle outranks any record text; a failed read of
                // it falls through to the text checks.
                try { if (vehicle.IsStolen) return "Stolen Vehicle"; } catch { }
            }

            if (ContainsAny(combined, "stolen")) return "Stolen Vehicle";
            // "wanted vehicle" is tested before the warrant phrases so it is not read as an owner
            // warrant; a bare "wanted" falls to Wanted Vehicle afterwards.
            if (ContainsAny(combined, "wanted vehicle")) return "Wanted Vehicle";
            if (ContainsAny(combined, "warrant", "owner wanted", "wanted owner")) return "Owner Warrant";
            if (ContainsAny(combined, "wanted")) return "Wanted Vehicle";
            if (ContainsAny(combined, "bolo", "be on lookout", "officer safety")) return "BOLO Vehicle";
            // Insurance status is checked before registration status, so a record with both
            // problems reports Expired Insurance.
            if (ContainsAny(record.InsuranceStatus, "expired", "uninsured", "suspended", "revoked", "invalid")) return "Expired Insurance";
            if (ContainsAny(record.RegistrationStatus, "expired", "suspended", "revoked", "invalid")) return "Expired Registration";
            if (ContainsAny(combined, "uninsured")) return "Expired Insurance";
            if (ContainsAny(combined, "expired registration")) return "Expired Registration";
            if (ContainsAny(combined, "expired insurance")) return "Expired Insurance";

            return "Clear";
        }

        /// <summary>
        /// Case-insensitive; blank text or blank needles never match.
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
        /// Tests divisors in a fixed order, and the first match wins: 161 is divisible by both 7
        /// and 23 and yields Stolen Vehicle. A hash divisible by none of them is Clear.
        /// </summary>
        private static string BuildGeneratedAlprFlag(int hash)
        {
            if (hash % 23 == 0) return "Stolen Vehicle";
            if (hash % 17 == 0) return "BOLO Vehicle";
            if (hash % 11 == 0) return "Expired Insurance";
            if (hash % 7 == 0) return "Expired Registration";
            return "Clear";
        }

        /// <summary>
        /// Maps a bare "Stolen" or "Expired" to the full labels, and any wanted or warrant wording
        /// to the two fixed labels. Other text is returned trimmed, and blank becomes Clear.
        /// </summary>
        private static string NormalizeAlprFlag(string flag)
        {
            if (string.IsNullOrWhiteSpace(flag)) return "Clear";
            string cleaned = flag.Trim();
            if (cleaned.Equals("Stolen", StringComparison.OrdinalIgnoreCase)) return "Stolen Vehicle";
            if (cleaned.Equals("Expired", StringComparison.OrdinalIgnoreCase)) return "Expired Registration";
            if (ContainsAny(cleaned, "wanted vehicle")) return "Wanted Vehicle";
            if (ContainsAny(cleaned, "warrant", "owner wanted", "wanted owner")) return "Owner Warrant";
            if (ContainsAny(cleaned, "wanted")) return "Wanted Vehicle";
            return cleaned;
        }

        /// <summary>
        /// A blank or placeholder name falls back to the live model name.
        /// </summary>
        private static string CleanVehicleName(string value, Vehicle vehicle)
        {
            if (!string.IsNullOrWhiteSpace(value) && !IsUnknownVehicleText(value) && !value.Equals("Rage.Model", StringComparison.OrdinalIgnoreCase))
            {
                return value.Trim();
            }

            return SafeVehicleName(vehicle);
        }

        private static bool IsUnknownVehicleText(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return true;
            string cleaned = value.Trim();
            return cleaned.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
                || cleaned.Equals("Unknown Vehicle", StringComparison.OrdinalIgnoreCase)
                || cleaned.Equals("No live plate match", StringComparison.OrdinalIgnoreCase)
                || cleaned.Equals("Rage.Model", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsUnknownOwnerText(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return true;
            string cleaned = value.Trim();
            return cleaned.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
                || cleaned.Equals("Unknown Owner", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Draws in screen fractions. Stored pixel positions are clamped so the panel fits, then
        /// divided by 1920 and 1080. All sizes scale with AlprPanelScale clamped to 60..150
        /// percent. Example at 100: the width is 0.178, so X is clamped to 0..1570 first. Placement
        /// mode draws amber colours, the scale percent and hints, and returns before any read rows.
        /// </summary>
        private void DrawMdtStylePanel(bool placementMode)
        {
            bool hasHit = HasActiveHit();
            bool flashing = Game.GameTime < _flashUntilTime;
            float panelScale = Clamp(_context.Config.PatrolHud.AlprPanelScale, 60, 150) / 100f;

            float panelWidth = 0.178f * panelScale;
            float panelHeight = 0.112f * panelScale;
            float titleHeight = 0.022f * panelScale;
            float maxLeft = VirtualScreenWidth - (panelWidth * VirtualScreenWidth) - 8f;
            float maxTop = VirtualScreenHeight - (panelHeight * VirtualScreenHeight) - 8f;
            float left = Clamp(_context.Config.PatrolHud.AlprPanelX, 0, (int)Math.Max(0, maxLeft)) / 1920f;
            float top = Clamp(_context.Config.PatrolHud.AlprPanelY, 0, (int)Math.Max(0, maxTop)) / 1080f;

            float centerX = left + panelWidth / 2;
            float titleCenterY = top + titleHeight / 2;

            // The border rectangle is drawn first and slightly larger, so the body drawn next
            // leaves a coloured outline.
            TerminalRenderer.DrawRect(centerX, top + panelHeight / 2, panelWidth + 0.004f * panelScale, panelHeight + 0.006f * panelScale,
                placementMode ? 235 : 0,
                placementMode ? 200 : 85,
                placementMode ? 80 : 145,
                220);

            TerminalRenderer.DrawRect(centerX, top + panelHeight / 2, panelWidth, panelHeight, 4, 10, 20, 226);
            TerminalRenderer.DrawRect(centerX, titleCenterY, panelWidth, titleHeight, placementMode ? 145 : 18, placementMode ? 100 : 116, placementMode ? 25 : 190, 238);

            // The thicker orange strip shows only while some slot holds a hit and the flash window
            // from the latest hit is still open.
            if (hasHit && flashing)
            {
                TerminalRenderer.DrawRect(centerX, top + panelHeight - 0.005f * panelScale, panelWidth, 0.01f * panelScale, 225, 95, 45, 230);
            }
            else
            {
                TerminalRenderer.DrawRect(centerX, top + panelHeight - 0.003f * panelScale, panelWidth, 0.006f * panelScale,
                    placementMode ? 240 : 0,
                    placementMode ? 185 : 130,
                    placementMode ? 75 : 210,
                    210);
            }

            string header = placementMode ? "ALPR PLACEMENT" : "ALPR SYSTEM";
            TerminalRenderer.DrawText(header, left + 0.007f * panelScale, top + 0.003f * panelScale, 0.225f * panelScale, 235, 245, 255, 255, false);
            TerminalRenderer.DrawRect(left + panelWidth - 0.029f * panelScale, titleCenterY, 0.045f * panelScale, 0.015f * panelScale, 10, 82, 135, 230);
            // The title badge shows the clamped scale in placement mode and AUTO otherwise.
            TerminalRenderer.DrawText(placementMode ? Clamp(_context.Config.PatrolHud.AlprPanelScale, 60, 150).ToString() + "%" : "AUTO", left + panelWidth - 0.047f * panelScale, top + 0.004f * panelScale, 0.175f * panelScale, 210, 230, 245, 245, false);

            if (placementMode)
            {
                TerminalRenderer.DrawText("Drag or use arrows", left + 0.010f * panelScale, top + 0.034f * panelScale, 0.165f * panelScale, 230, 235, 240, 245, false);
                TerminalRenderer.DrawText("Wheel resizes | Enter saves", left + 0.010f * panelScale, top + 0.052f * panelScale, 0.145f * panelScale, 185, 205, 220, 235, false);
                return;
            }

            TerminalRenderer.DrawText("CAM", left + 0.011f * panelScale, top + 0.032f * panelScale, 0.130f * panelScale, 120, 155, 185, 225, false);
            TerminalRenderer.DrawText("PLATE", left + 0.050f * panelScale, top + 0.032f * panelScale, 0.130f * panelScale, 120, 155, 185, 225, false);
            TerminalRenderer.DrawText("RETURN", left + 0.112f * panelScale, top + 0.032f * panelScale, 0.130f * panelScale, 120, 155, 185, 225, false);

            // Only front and rear get rows; a radar read appears only through the alert line
            // below.
            DrawCameraRead(left + 0.007f * panelScale, top + 0.046f * panelScale, panelWidth - 0.014f * panelScale, panelScale, "FRONT", _frontRead);
            DrawCameraRead(left + 0.007f * panelScale, top + 0.070f * panelScale, panelWidth - 0.014f * panelScale, panelScale, "REAR", _rearRead);

            AlprRead activeAlertRead = GetActiveAlertRead();
            bool isAlert = activeAlertRead != null;
            string alertLine = BuildAlertLine(activeAlertRead);
            // With no alert, the colour lookup uses Clear, but the text is drawn in fixed
            // blue-grey values instead.
            AlprUiColor alertColor = GetAlprUiColor(isAlert ? activeAlertRead.Flags : "Clear");
            float alertRowY = top + 0.095f * panelScale;
            TerminalRenderer.DrawText(isAlert ? "HIT" : "ALERT", left + 0.011f * panelScale, alertRowY, 0.128f * panelScale,
                isAlert ? alertColor.R : 135,
                isAlert ? alertColor.G : 175,
                isAlert ? alertColor.B : 205,
                230, false);
            TerminalRenderer.DrawText(Shorten(alertLine, 24), left + 0.050f * panelScale, alertRowY, 0.128f * panelScale,
                isAlert ? alertColor.R : 180,
                isAlert ? alertColor.G : 210,
                isAlert ? alertColor.B : 220,
                235, false);
        }

        /// <summary>
        /// The row background is the status colour darkened per channel with a floor of 8; red 255,
        /// 72, 72 becomes 51, 10, 9. Rows without a hit use fixed dark blue, and a missing read
        /// shows placeholder text.
        /// </summary>
        private void DrawCameraRead(float x, float y, float width, float scale, string label, AlprRead read)
        {
            bool isHit = read != null && read.Flags != "Clear";
            AlprUiColor statusColor = GetAlprUiColor(read != null ? read.Flags : "Clear");

            TerminalRenderer.DrawRect(x + width / 2, y + 0.008f * scale, width, 0.019f * scale,
                isHit ? Math.Max(8, statusColor.R / 5) : 8,
                isHit ? Math.Max(8, statusColor.G / 7) : 20,
                isHit ? Math.Max(8, statusColor.B / 8) : 34,
                145);

            int labelR = isHit ? statusColor.R : 184;
            int labelG = isHit ? statusColor.G : 225;
            int labelB = isHit ? statusColor.B : 205;

            TerminalRenderer.DrawText(label, x + 0.004f * scale, y + 0.001f * scale, 0.138f * scale,
                read != null ? labelR : 135,
                read != null ? labelG : 160,
                read != null ? labelB : 180,
                230,
                false);

            if (read == null)
            {
                TerminalRenderer.DrawText("--", x + 0.043f * scale, y + 0.001f * scale, 0.138f * scale, 135, 160, 180, 215, false);
                TerminalRenderer.DrawText("NO READ", x + 0.104f * scale, y + 0.001f * scale, 0.138f * scale, 135, 160, 180, 215, false);
                return;
            }

            // Plates are cut to 9 characters and flags to 16, both with Shorten.
            TerminalRenderer.DrawText(Shorten(read.Plate, 9), x + 0.043f * scale, y + 0.001f * scale, 0.148f * scale,
                labelR,
                labelG,
                labelB,
                250,
                false);

            TerminalRenderer.DrawText(Shorten(read.Flags == "Clear" ? "CLEAR" : read.Flags.ToUpperInvariant(), 16), x + 0.104f * scale, y + 0.001f * scale, 0.132f * scale,
                labelR,
                labelG,
                labelB,
                240,
                false);
        }

        private void DrawRecentHistory(float left, float top, float width, float scale)
        {
        }

        private string BuildAlertLine(AlprRead read)
        {
            if (read == null)
            {
                return "No flags";
            }

            return read.Plate + " " + read.Flags;
        }

        /// <summary>
        /// Considers only flagged live slots and keeps the one ChooseMoreSevereAlprRead prefers;
        /// null means there is no alert.
        /// </summary>
        private AlprRead GetActiveAlertRead()
        {
            AlprRead active = null;

            if (_frontRead != null && _frontRead.Flags != "Clear")
                active = ChooseMoreSevereAlprRead(active, _frontRead);

            if (_rearRead != null && _rearRead.Flags != "Clear")
                active = ChooseMoreSevereAlprRead(active, _rearRead);

            if (_radarRead != null && _radarRead.Flags != "Clear")
                active = ChooseMoreSevereAlprRead(active, _radarRead);

            return active;
        }

        /// <summary>
        /// A strictly higher severity wins; otherwise the read with the later Time is taken, and
        /// the candidate wins ties.
        /// </summary>
        private static AlprRead ChooseMoreSevereAlprRead(AlprRead current, AlprRead candidate)
        {
            if (candidate == null) return current;
            if (current == null) return candidate;

            int candidateSeverity = GetAlprSeverity(candidate.Flags);
            int currentSeverity = GetAlprSeverity(current.Flags);

            if (candidateSeverity > currentSeverity) return candidate;
            return candidate.Time >= current.Time ? candidate : current;
        }

        private bool HasActiveHit()
        {
            return (_frontRead != null && _frontRead.Flags != "Clear") ||
                (_rearRead != null && _rearRead.Flags != "Clear") ||
                (_radarRead != null && _radarRead.Flags != "Clear");
        }

        /// <summary>
        /// Severity 3 maps to red, 2 to orange, 1 to yellow and 0 to green; GetAlprBlipColor uses
        /// the same mapping for map blips.
        /// </summary>
        private static AlprUiColor GetAlprUiColor(string status)
        {
            int severity = GetAlprSeverity(status);

            if (severity >= 3)
                return new AlprUiColor(255, 72, 72);

            if (severity == 2)
                return new AlprUiColor(238, 142, 38);

            if (severity == 1)
                return new AlprUiColor(255, 226, 112);

            return new AlprUiColor(96, 225, 110);
        }

        private static Color GetAlprBlipColor(string status)
        {
            int severity = GetAlprSeverity(status);

            if (severity >= 3)
                return Color.Red;

            if (severity == 2)
                return Color.Orange;

            if (severity == 1)
                return Color.Yellow;

            return Color.Green;
        }

        /// <summary>
        /// Ranks by substring, highest level first. Stolen, wanted or warrant gives 3; the BOLO
        /// phrases give 2; expiry and status words give 1; anything else, including Clear, gives 0.
        /// Example: Owner Warrant gives 3, Expired Registration gives 1.
        /// </summary>
        private static int GetAlprSeverity(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
                return 0;

            string lower = status.ToLowerInvariant();

            if (lower.IndexOf("stolen") >= 0 || lower.IndexOf("wanted") >= 0 || lower.IndexOf("warrant") >= 0)
                return 3;

            if (lower.IndexOf("bolo") >= 0 || lower.IndexOf("be on lookout") >= 0 || lower.IndexOf("officer safety") >= 0)
                return 2;

            if (lower.IndexOf("expired") >= 0 || lower.IndexOf("insurance") >= 0 || lower.IndexOf("registration") >= 0 || lower.IndexOf("uninsured") >= 0 || lower.IndexOf("suspended") >= 0 || lower.IndexOf("revoked") >= 0 || lower.IndexOf("invalid") >= 0)
                return 1;

            return 0;
        }

        private void Close()
        {
            ForceClose();
        }

        /// <summary>
        /// Clears what a hidden or closed panel must not keep: live reads, history, all blips and
        /// the flash.
        /// </summary>
        private void ClearScanRuntimeState()
        {
            ClearReads();
            DeleteHitBlips();
            _flashUntilTime = 0;
        }

        private void ClearReads()
        {
            _frontRead = null;
            _rearRead = null;
            _radarRead = null;
            _history.Clear();
        }

        /// <summary>
        /// Creates or refreshes one tracked hit per vehicle or plate, extends it to 60000 ms from
        /// now and keeps its blip. The data store is called every time, including for repeat reads
        /// inside the duplicate window.
        /// </summary>
        private void MarkHitVehicle(AlprRead read)
        {
            if (!IsOpenForScanning())
            {
                return;
            }

            if (read == null || !SafeEntity.Exists(read.TargetVehicle) || read.Flags == "Clear")
            {
                return;
            }

            // An earlier hit on the same vehicle or plate is reused and overwritten, so one
            // vehicle never gets two blips from this list.
            ActiveAlprHit existing = FindActiveHit(read.TargetVehicle, read.Plate);
            if (existing == null)
            {
                existing = new ActiveAlprHit
                {
                    Plate = read.Plate,
                    Flags = read.Flags,
                    Vehicle = read.TargetVehicle
                };
                _activeHits.Add(existing);
            }
            else
            {
                existing.Plate = read.Plate;
                existing.Flags = read.Flags;
                existing.Vehicle = read.TargetVehicle;
            }

            existing.UntilTime = Game.GameTime + HitBlipDurationMs;
            EnsureHitBlip(existing);
            RecordCadAlprHit(read);
        }

        private void RecordCadAlprHit(AlprRead read)
        {
            if (read == null || read.Flags == "Clear")
            {
                return;
            }

            try
            {
                if (_context != null && _context.DataStore != null)
                {
                    // The source argument is "Radar Link" for radar reads and the camera name
                    // otherwise; failures are ignored so a scan never stops here.
                    _context.DataStore.RecordAlprHit(read.Plate, read.Flags, read.Camera, read.VehicleName, read.OwnerName, read.RadarLinked ? "Radar Link" : read.Camera, read.TargetVehicle, read.RadarLinked, Game.GameTime);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A live vehicle match is tried first, then an equal non-empty plate, so a hit can also be
        /// found by plate alone.
        /// </summary>
        private ActiveAlprHit FindActiveHit(Vehicle vehicle, string plate)
        {
            int i = 0;
            while (i < _activeHits.Count)
            {
                ActiveAlprHit hit = _activeHits[i];
                if (hit == null)
                {
                    i++;
                    continue;
                }

                if (SafeEntity.Exists(vehicle) && SafeEntity.Exists(hit.Vehicle) && hit.Vehicle == vehicle)
                {
                    return hit;
                }

                if (!string.IsNullOrEmpty(plate) && !string.IsNullOrEmpty(hit.Plate) && hit.Plate == plate)
                {
                    return hit;
                }

                i++;
            }

            return null;
        }

        /// <summary>
        /// Makes the vehicle persistent so it stays while tracked; DeleteHitBlip undoes this. The
        /// blip is attached when missing and configured once, tracked by BlipConfigured. On any
        /// failure the blip is deleted and reset so the next call tries again.
        /// </summary>
        private void EnsureHitBlip(ActiveAlprHit hit)
        {
            if (!IsOpenForScanning())
            {
                return;
            }

            if (hit == null || !SafeEntity.Exists(hit.Vehicle))
            {
                return;
            }

            try
            {
                hit.Vehicle.IsPersistent = true;
            }
            catch
            {
            }

            try
            {
                if (hit.Blip == null || !hit.Blip.Exists())
                {
                    hit.Blip = hit.Vehicle.AttachBlip();
                    hit.BlipConfigured = false;
                }

                if (hit.Blip != null && hit.Blip.Exists() && !hit.BlipConfigured)
                {
                    hit.Blip.Color = GetAlprBlipColor(hit.Flags);
                    hit.Blip.Scale = 0.95f;
                    hit.Blip.Name = "Patrol Suite ALPR Hit: " + hit.Plate + " - " + hit.Flags;
                    hit.BlipConfigured = true;
                }
            }
            catch
            {
                try
                {
                    if (hit.Blip != null && hit.Blip.Exists())
                    {
                        hit.Blip.Delete();
                    }
                }
                catch
                {
                }

                hit.Blip = null;
                hit.BlipConfigured = false;
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries. A hit is dropped once its time has
        /// passed or its vehicle is gone; otherwise its blip is checked again.
        /// </summary>
        private void UpdateHitBlip()
        {
            if (!IsOpenForScanning())
            {
                DeleteHitBlips();
                return;
            }

            uint now = Game.GameTime;
            int i = _activeHits.Count - 1;
            while (i >= 0)
            {
                ActiveAlprHit hit = _activeHits[i];
                if (hit == null || now > hit.UntilTime || !SafeEntity.Exists(hit.Vehicle))
                {
                    DeleteHitBlip(hit);
                    _activeHits.RemoveAt(i);
                }
                else
                {
                    EnsureHitBlip(hit);
                }

                i--;
            }
        }

        /// <summary>
        /// Deletes every blip and releases every vehicle before clearing the list.
        /// </summary>
        private void DeleteHitBlips()
        {
            for (int i = _activeHits.Count - 1; i >= 0; i--)
            {
                DeleteHitBlip(_activeHits[i]);
            }

            _activeHits.Clear();
        }

        /// <summary>
        /// Each step has its own try, so a failed blip deletion still releases the vehicle; the
        /// references are cleared last.
        /// </summary>
        private static void DeleteHitBlip(ActiveAlprHit hit)
        {
            if (hit == null)
            {
                return;
            }

            try
            {
                if (hit.Blip != null && hit.Blip.Exists())
                {
                    hit.Blip.Delete();
                }
            }
            catch
            {
            }

            try
            {
                if (SafeEntity.Exists(hit.Vehicle))
                {
                    hit.Vehicle.IsPersistent = false;
                }
            }
            catch
            {
            }

            hit.Blip = null;
            hit.Vehicle = null;
        }

        // ---------------------------------------------------------
        // Placement editor

        private void SeedVirtualCursorOnPanel()
        {
            int panelLeft;
            int panelTop;
            int panelWidth;
            int panelHeight;
            GetPanelBoundsPixels(out panelLeft, out panelTop, out panelWidth, out panelHeight);
            // Starts the cursor at the panel centre, kept inside the virtual screen.
            _virtualCursorX = Clamp(panelLeft + panelWidth / 2, 0, VirtualScreenWidth - 1);
            _virtualCursorY = Clamp(panelTop + panelHeight / 2, 0, VirtualScreenHeight - 1);
            _virtualCursorReady = true;
        }

        /// <summary>
        /// Seeds the cursor if needed. The OS cursor, scaled to the virtual screen, wins when it is
        /// inside it and not within 2 pixels of the top-left corner on both axes. Then the disabled
        /// axes 1 and 2 move the cursor up to 34 pixels per call; an axis value of 0.5 moves 17
        /// pixels.
        /// </summary>
        private void UpdatePlacementCursor(out int x, out int y)
        {
            if (!_virtualCursorReady)
            {
                SeedVirtualCursorOnPanel();
            }

            ApplyNativeCursorFrame();

            int nativeX;
            int nativeY;
            if (TryGetMousePosition(out nativeX, out nativeY))
            {
                if (IsPointInside(nativeX, nativeY, 0, 0, VirtualScreenWidth, VirtualScreenHeight) && (nativeX > 2 || nativeY > 2))
                {
                    _virtualCursorX = nativeX;
                    _virtualCursorY = nativeY;
                }
            }

            float stickX = ReadDisabledAxis(1);
            float stickY = ReadDisabledAxis(2);
            if (Math.Abs(stickX) > 0.002f || Math.Abs(stickY) > 0.002f)
            {
                _virtualCursorX = Clamp(_virtualCursorX + (int)Math.Round(stickX * 34f), 0, VirtualScreenWidth - 1);
                _virtualCursorY = Clamp(_virtualCursorY + (int)Math.Round(stickY * 34f), 0, VirtualScreenHeight - 1);
            }

            x = _virtualCursorX;
            y = _virtualCursorY;
        }

        /// <summary>
        /// Moves 3 pixels per call, or 12 with either Shift, for every held arrow or numpad key,
        /// and opposite keys cancel. The result is clamped with the same 8-pixel margin used for
        /// dragging.
        /// </summary>
        private void ApplyKeyboardPanelNudge(int panelWidth, int panelHeight)
        {
            int step = Game.IsKeyDownRightNow(Keys.LShiftKey) || Game.IsKeyDownRightNow(Keys.RShiftKey) ? 12 : 3;
            int dx = 0;
            int dy = 0;

            if (Game.IsKeyDownRightNow(Keys.Left) || Game.IsKeyDownRightNow(Keys.NumPad4)) dx -= step;
            if (Game.IsKeyDownRightNow(Keys.Right) || Game.IsKeyDownRightNow(Keys.NumPad6)) dx += step;
            if (Game.IsKeyDownRightNow(Keys.Up) || Game.IsKeyDownRightNow(Keys.NumPad8)) dy -= step;
            if (Game.IsKeyDownRightNow(Keys.Down) || Game.IsKeyDownRightNow(Keys.NumPad2)) dy += step;

            if (dx == 0 && dy == 0)
            {
                return;
            }

            int maxLeft = Math.Max(0, VirtualScreenWidth - panelWidth - 8);
            int maxTop = Math.Max(0, VirtualScreenHeight - panelHeight - 8);
            _context.Config.PatrolHud.AlprPanelX = Clamp(_context.Config.PatrolHud.AlprPanelX + dx, 0, maxLeft);
            _context.Config.PatrolHud.AlprPanelY = Clamp(_context.Config.PatrolHud.AlprPanelY + dy, 0, maxTop);
        }

        /// <summary>
        /// Each wheel direction changes the scale by 5 within 60..150; 145 goes to 150 and stays
        /// there. The position is then re-clamped so the resized panel still fits.
        /// </summary>
        private void ApplyWheelResize()
        {
            int wheel = 0;
            try { wheel = Game.GetMouseWheelDelta(); } catch { wheel = 0; }

            if (wheel > 0)
            {
                _context.Config.PatrolHud.AlprPanelScale = Clamp(_context.Config.PatrolHud.AlprPanelScale + 5, 60, 150);
                ClampPanelToScreen();
            }
            else if (wheel < 0)
            {
                _context.Config.PatrolHud.AlprPanelScale = Clamp(_context.Config.PatrolHud.AlprPanelScale - 5, 60, 150);
                ClampPanelToScreen();
            }
        }

        /// <summary>
        /// Tries the Windows key state first. The fallback reads control 24 in its disabled state,
        /// because ApplyPlacementControlLock disables that same id. Errors count as not pressed.
        /// </summary>
        private static bool IsLeftMouseDown()
        {
            try
            {
                if (Game.IsKeyDownRightNow(Keys.LButton)) return true;
            }
            catch
            {
            }

            try
            {
                dynamic native = Rage.Native.NativeFunction.Natives;
                return native.IS_DISABLED_CONTROL_PRESSED<bool>(0, 24);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Falls back from the disabled reading to the normal control reading, then to 0.
        /// </summary>
        private static float ReadDisabledAxis(int control)
        {
            try
            {
                dynamic native = Rage.Native.NativeFunction.Natives;
                return native.GET_DISABLED_CONTROL_NORMAL<float>(0, control);
            }
            catch
            {
                try
                {
                    dynamic native = Rage.Native.NativeFunction.Natives;
                    return native.GET_CONTROL_NORMAL<float>(0, control);
                }
                catch
                {
                    return 0f;
                }
            }
        }

        /// <summary>
        /// Two separate try blocks, so one failing native pair does not stop the other. These
        /// settings last one frame and must be issued on every editor call.
        /// </summary>
        private static void ApplyNativeCursorFrame()
        {
            try
            {
                dynamic native = Rage.Native.NativeFunction.Natives;
                native.SET_MOUSE_CURSOR_THIS_FRAME();
                native.SET_MOUSE_CURSOR_STYLE(1);
            }
            catch
            {
            }

            try
            {
                dynamic native = Rage.Native.NativeFunction.Natives;
                native.SET_MOUSE_CURSOR_ACTIVE_THIS_FRAME();
                native.SET_MOUSE_CURSOR_SPRITE(1);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows the cursor and disables the listed control ids for the current frame; it must run
        /// on every editor step to stay in effect.
        /// </summary>
        internal static void ApplyPlacementControlLock()
        {
            ApplyNativeCursorFrame();
            DisableControl(1);
            DisableControl(2);
            DisableControl(24);
            DisableControl(25);
            DisableControl(68);
            DisableControl(69);
            DisableControl(70);
            DisableControl(91);
            DisableControl(92);
        }

        private static void DisableControl(int control)
        {
            try
            {
                dynamic native = Rage.Native.NativeFunction.Natives;
                native.DISABLE_CONTROL_ACTION(0, control, true);
            }
            catch
            {
            }
        }

        // ---------------------------------------------------------
        // Placement/MDT helpers

        private static string SafePlate(Vehicle vehicle)
        {
            // A blank or unreadable plate becomes UNKNOWN, so all such vehicles share one hash and
            // one duplicate key.
            try
            {
                string plate = vehicle.LicensePlate;
                return string.IsNullOrWhiteSpace(plate) ? "UNKNOWN" : plate.Trim();
            }
            catch
            {
                return "UNKNOWN";
            }
        }

        /// <summary>
        /// Resolves the model's display label through game natives and then its text. If the text
        /// is missing, the raw label is formatted instead. A missing vehicle, an unknown model or
        /// any failure gives Unknown Vehicle.
        /// </summary>
        private static string SafeVehicleName(Vehicle vehicle)
        {
            try
            {
                if (!SafeEntity.Exists(vehicle))
                {
                    return "Unknown Vehicle";
                }

                uint modelHash = vehicle.Model.Hash;
                string labelName = NativeFunction.Natives.GET_DISPLAY_NAME_FROM_VEHICLE_MODEL<string>(modelHash);
                if (!string.IsNullOrWhiteSpace(labelName) && !labelName.Equals("CARNOTFOUND", StringComparison.OrdinalIgnoreCase))
                {
                    string friendly = NativeFunction.Natives.GET_LABEL_TEXT<string>(labelName);
                    if (!string.IsNullOrWhiteSpace(friendly) && !friendly.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                    {
                        return friendly;
                    }

                    return FormatModelName(labelName);
                }
            }
            catch
            {
            }

            return "Unknown Vehicle";
        }

        /// <summary>
        /// Lowercases the text, then capitalises each word split by spaces, underscores or hyphens;
        /// "my_car-x" becomes "My Car-X".
        /// </summary>
        private static string FormatModelName(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "Unknown Vehicle";
            }

            text = text.Trim().Replace('_', ' ').ToLowerInvariant();
            char[] chars = text.ToCharArray();
            bool upperNext = true;
            int i;
            for (i = 0; i < chars.Length; i++)
            {
                if (char.IsWhiteSpace(chars[i]) || chars[i] == '-')
                {
                    upperNext = true;
                    continue;
                }

                if (upperNext)
                {
                    chars[i] = char.ToUpperInvariant(chars[i]);
                    upperNext = false;
                }
            }

            return new string(chars);
        }

        /// <summary>
        /// Picks both name indexes from the hash, so a plate always gets the same owner. Hash 18418
        /// uses first-name index 8 and last-name index 6139 % 10 = 9.
        /// </summary>
        private static string BuildFallbackOwner(int hash)
        {
            string[] firstNames = { "James", "Michael", "Robert", "David", "John", "William", "Daniel", "Marcus", "Anthony", "Joseph" };
            string[] lastNames = { "Miller", "Johnson", "Davis", "Brown", "Wilson", "Moore", "Taylor", "Anderson", "Thomas", "Martin" };
            return firstNames[hash % firstNames.Length] + " " + lastNames[(hash / 3) % lastNames.Length];
        }

        /// <summary>
        /// Case-insensitive because each character is upper-cased first. Example: "AB" gives
        /// 17·31+65 = 592, then 592·31+66 = 18418. Arithmetic wraps in the default unchecked
        /// context, a negative result is negated, and 0 becomes 1.
        /// </summary>
        private static int StableHash(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 1;
            }

            int h = 17;
            int i;
            for (i = 0; i < text.Length; i++)
            {
                h = (h * 31) + char.ToUpperInvariant(text[i]);
            }

            if (h < 0) h = -h;
            return h == 0 ? 1 : h;
        }

        /// <summary>
        /// Prefers the Win32 window mapping and falls back to the game's mouse state, whose X and Y
        /// are taken as they are.
        /// </summary>
        private bool TryGetMousePosition(out int x, out int y)
        {
            x = 0;
            y = 0;

            if (TryGetWindowMousePosition(out x, out y))
            {
                return true;
            }

            try
            {
                MouseState state = Game.GetMouseState();
                if (state == null)
                {
                    return false;
                }

                x = state.X;
                y = state.Y;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Converts the OS cursor to client coordinates of the foreground window and scales them to
        /// the virtual screen. Points outside the client area fail. Example: in a 1280×720 client
        /// area, (640, 360) maps to (960, 540).
        /// </summary>
        private static bool TryGetWindowMousePosition(out int x, out int y)
        {
            x = 0;
            y = 0;

            try
            {
                IntPtr hwnd = GetForegroundWindow();
                if (hwnd == IntPtr.Zero)
                {
                    return false;
                }

                NativePoint point;
                if (!GetCursorPos(out point))
                {
                    return false;
                }

                if (!ScreenToClient(hwnd, ref point))
                {
                    return false;
                }

                NativeRect rect;
                if (!GetClientRect(hwnd, out rect))
                {
                    return false;
                }

                // The floor of 1 prevents dividing by zero for an empty client rectangle.
                int clientWidth = Math.Max(1, rect.Right - rect.Left);
                int clientHeight = Math.Max(1, rect.Bottom - rect.Top);

                if (point.X < 0 || point.Y < 0 || point.X > clientWidth || point.Y > clientHeight)
                {
                    return false;
                }

                x = Clamp((int)Math.Round((point.X / (float)clientWidth) * VirtualScreenWidth), 0, VirtualScreenWidth - 1);
                y = Clamp((int)Math.Round((point.Y / (float)clientHeight) * VirtualScreenHeight), 0, VirtualScreenHeight - 1);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Hit box for the editor in virtual pixels: 0.19 by 0.132 of the screen times the scale,
        /// so 364×142 at 100 percent. The stored position is clamped with the same 8-pixel margin.
        /// </summary>
        private void GetPanelBoundsPixels(out int left, out int top, out int width, out int height)
        {
            float scale = Clamp(_context.Config.PatrolHud.AlprPanelScale, 60, 150) / 100f;
            width = (int)(0.19f * scale * VirtualScreenWidth);
            height = (int)(0.132f * scale * VirtualScreenHeight);
            int maxLeft = Math.Max(0, VirtualScreenWidth - width - 8);
            int maxTop = Math.Max(0, VirtualScreenHeight - height - 8);
            left = Clamp(_context.Config.PatrolHud.AlprPanelX, 0, maxLeft);
            top = Clamp(_context.Config.PatrolHud.AlprPanelY, 0, maxTop);
        }

        /// <summary>
        /// Writes the clamped position back to config so the stored values fit the current size.
        /// </summary>
        private void ClampPanelToScreen()
        {
            int left;
            int top;
            int width;
            int height;
            GetPanelBoundsPixels(out left, out top, out width, out height);
            _context.Config.PatrolHud.AlprPanelX = left;
            _context.Config.PatrolHud.AlprPanelY = top;
        }

        /// <summary>
        /// Edges are inclusive on all four sides.
        /// </summary>
        private static bool IsPointInside(int x, int y, int left, int top, int width, int height)
        {
            return x >= left && x <= left + width && y >= top && y <= top + height;
        }

        /// <summary>
        /// A failed native call counts as visible, so scanning goes on instead of finding nothing.
        /// </summary>
        private static bool HasLineOfSight(Vehicle source, Vehicle target)
        {
            try
            {
                dynamic native = Rage.Native.NativeFunction.Natives;
                return native.HAS_ENTITY_CLEAR_LOS_TO_ENTITY<bool>(source, target, 15);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Returns a magnitude: 10 m/s becomes 36 KPH or about 22.4 MPH.
        /// </summary>
        internal static float ConvertSpeed(float metersPerSecond, bool metric)
        {
            return Math.Abs(metersPerSecond) * (metric ? 3.6f : 2.23694f);
        }

        private static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            float dz = a.Z - b.Z;
            return (float)Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        }

        private static float Length(Vector3 value)
        {
            return (float)Math.Sqrt((value.X * value.X) + (value.Y * value.Y) + (value.Z * value.Z));
        }

        private static float Dot(Vector3 a, Vector3 b)
        {
            return (a.X * b.X) + (a.Y * b.Y) + (a.Z * b.Z);
        }

        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Cuts to maxLength including a three-dot suffix, so 10 characters at limit 9 keep 6 plus
        /// "..."; null or empty shows Unknown.
        /// </summary>
        private static string Shorten(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "Unknown";
            }

            return text.Length <= maxLength ? text : text.Substring(0, maxLength - 3) + "...";
        }

        /// <summary>
        /// One plate reading. Flags is normalized in BuildRead and is "Clear" when nothing was
        /// found.
        /// </summary>
        private sealed class AlprRead
        {
            public string Camera;
            public string Plate;
            public string VehicleName;
            public string OwnerName;
            public string RegistrationStatus;
            public string InsuranceStatus;
            public string Flags;
            public float Speed;
            public string SpeedUnit;
            public uint Time;
            public bool RadarLinked;
            public Vehicle TargetVehicle;
        }

        /// <summary>
        /// Tracked hit: its blip, the vehicle made persistent for it, and the game time after which
        /// UpdateHitBlip removes it.
        /// </summary>
        private sealed class ActiveAlprHit
        {
            public string Plate;
            public string Flags;
            public Vehicle Vehicle;
            public Blip Blip;
            public uint UntilTime;
            public bool BlipConfigured;
        }

        private struct AlprUiColor
        {
            public readonly int R;
            public readonly int G;
            public readonly int B;

            public AlprUiColor(int r, int g, int b)
            {
                R = r;
                G = g;
                B = b;
            }
        }

        /// <summary>
        /// Sequential int fields matching the Win32 POINT layout that GetCursorPos and
        /// ScreenToClient fill.
        /// </summary>
        private struct NativePoint
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Sequential int fields matching the Win32 RECT layout that GetClientRect fills.
        /// </summary>
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
