/*
 * The patrol car's traffic radar, run by a per-frame Tick with a fixed order. When disabled it
 * drops all state; in placement mode it runs only the display editor. Otherwise it handles keys,
 * measures the vehicles in the antenna's beam into the strong and fast target fields, then applies
 * auto lock, drops a dead lock and keeps the lock blip in step. The status and readout properties
 * format those fields for this display and for road watch. Toggles write straight into the
 * PatrolHud config section, and only the placement editor saves the config.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PatrolSuite.Config;
using PatrolSuite.Core;
using PatrolSuite.Utilities;
using Rage;

namespace PatrolSuite.HUD
{
    /// <summary>
    /// The traffic radar of the patrol car, run from the Radar* settings of [PatrolHud]. While
    /// powered and transmitting it measures the patrol speed and the vehicles in the antenna's
    /// beam, keeps the strongest (nearest) and the fastest target, and locks one by key, menu or
    /// auto lock. Power and transmit live in the config, where road watch reads them too.
    /// </summary>
    public sealed class RadarSystemController
    {
        /// <summary>
        /// Display positions are in a 1920 by 1080 virtual screen, and a 300 by 140 display at 100
        /// percent scale; for example, a scale of 150 gives 450 by 210.
        /// </summary>
        private const int VirtualScreenWidth = 1920;
        private const int VirtualScreenHeight = 1080;
        private const float DisplayBaseWidth = 300f;
        private const float DisplayBaseHeight = 140f;

        private readonly PatrolSuiteContext _context;
        /// <summary>
        /// Holds the GameTime when each key went down; a key being present marks it as held for
        /// HandleKey's edge detection.
        /// </summary>
        private readonly Dictionary<Keys, uint> _keyDownSince = new Dictionary<Keys, uint>();
        /// <summary>
        /// Keys whose hold action already ran during the current press, so releasing them does not
        /// also run the tap.
        /// </summary>
        private readonly HashSet<Keys> _keyHoldFired = new HashSet<Keys>();

        /// <summary>
        /// Rebuilt by every MeasureTargets call; speeds are kept in metres per second as
        /// Vehicle.Speed gives them and are converted only for display and comparison.
        /// </summary>
        private Vehicle _strongTarget;
        private float _strongSpeed;
        private Vehicle _fastTarget;
        private float _fastSpeed;
        private float _patrolSpeed;
        private bool _hasPatrolVehicle;
        private Vehicle _lockedTarget;
        /// <summary>
        /// Fixed when the lock is taken and never updated, so the lock window shows the speed at
        /// lock time.
        /// </summary>
        private float _lockedSpeed;
        private bool _lockIsFast;
        private bool _lockIsAuto;
        /// <summary>
        /// Owned here: created by UpdateTrackingBlip and deleted by DeleteLockBlip whenever the
        /// lock goes or changes vehicle.
        /// </summary>
        private Blip _lockBlip;
        private bool _placementMode;
        private readonly PlacementEditorInput _placementInput = new PlacementEditorInput();

        public RadarSystemController(PatrolSuiteContext context)
        {
            _context = context;
        }

        private PatrolHudSection Settings
        {
            get { return _context.Config.PatrolHud; }
        }

        public bool IsPlacementMode
        {
            get { return _placementMode; }
        }

        public bool HasLockedTarget
        {
            // Tests entity existence rather than null, so a vehicle the game has removed reads as
            // unlocked before Tick clears the field.
            get { return SafeEntity.Exists(_lockedTarget); }
        }

        public bool HasFastTarget
        {
            get { return SafeEntity.Exists(_fastTarget); }
        }

        public bool IsFastLock
        {
            get { return HasLockedTarget && _lockIsFast; }
        }

        /// <summary>
        /// Road watch counts any status holding "lock" as locked, so only the locked states say so.
        /// </summary>
        public string StatusText
        {
            get
            {
                if (!Settings.EnableRadarSystem) return "Disabled";
                if (!Settings.RadarPowerOn) return "Off";
                if (!_hasPatrolVehicle) return "No patrol vehicle";
                // The lock is checked before transmit, so a held lock still shows while the radar
                // is on hold.
                if (HasLockedTarget) return (_lockIsAuto ? "Auto-locked " : "Locked ") + (_lockIsFast ? "fast " : "strongest ") + RoadWatchController.SafePlate(_lockedTarget);
                if (!Settings.RadarTransmitOn) return "Hold";
                return "Transmitting " + (Settings.RadarFrontAntenna ? "front" : "rear");
            }
        }

        /// <summary>The strongest target's speed, e.g. "045 MPH"; no digits without a target.</summary>
        public string ReadoutText
        {
            get { return FormatSpeed(_strongTarget, _strongSpeed); }
        }

        /// <summary>The strongest target's speed and whether it closes on or moves away from the antenna.</summary>
        public string TargetReadoutText
        {
            get
            {
                // Without a target there is no direction word, only the dashed readout.
                if (!SafeEntity.Exists(_strongTarget)) return ReadoutText;
                return ReadoutText + (IsMovingAway(_strongTarget) ? " AWAY" : " CLOSING");
            }
        }

        public string FastReadoutText
        {
            get { return FormatSpeed(_fastTarget, _fastSpeed); }
        }

        /// <summary>The speed the locked target had when it was locked.</summary>
        public string LockReadoutText
        {
            get { return FormatSpeed(_lockedTarget, _lockedSpeed); }
        }

        public Vehicle GetLockedTargetVehicle()
        {
            // Returns null rather than a handle to a vehicle that no longer exists.
            return HasLockedTarget ? _lockedTarget : null;
        }

        public void Tick()
        {
            if (!Settings.Enabled || !Settings.EnableRadarSystem)
            {
                // Placement mode is dropped too, so the editor does not reappear when the radar is
                // enabled again.
                _placementMode = false;
                ClearTargets();
                ClearLock();
                return;
            }

            Vehicle patrolVehicle;
            // Set before the placement branch, so StatusText stays current while the editor runs.
            _hasPatrolVehicle = EmergencyVehicleGuard.IsPlayerInEmergencyVehicle(out patrolVehicle) && SafeEntity.Exists(patrolVehicle);

            // Placement mode returns before keys and measuring: no radar key acts while editing,
            // and the targets keep their last values.
            if (_placementMode)
            {
                HandlePlacementEditor();
                DrawDisplay(true);
                return;
            }

            if (_hasPatrolVehicle)
            {
                HandleKeys();
            }

            // Leaving the patrol vehicle drops the targets but keeps a lock; only power off also
            // clears the lock.
            if (!Settings.RadarPowerOn || !_hasPatrolVehicle)
            {
                ClearTargets();
                if (!Settings.RadarPowerOn) ClearLock();
                return;
            }

            // The patrol speed is refreshed only on this path, so the patrol window keeps its last
            // value otherwise.
            _patrolSpeed = patrolVehicle.Speed;
            if (Settings.RadarTransmitOn)
            {
                // Must run before ApplyAutoLock, which reads the strong and fast fields this call
                // has just rebuilt.
                MeasureTargets(patrolVehicle);
                ApplyAutoLock();
            }
            else
            {
                ClearTargets();
            }

            // Tests the raw field, so a lock on a vehicle that has vanished or died is cleared,
            // and its blip deleted, rather than left stale.
            if (_lockedTarget != null && (!SafeEntity.Exists(_lockedTarget) || _lockedTarget.IsDead))
            {
                ClearLock();
            }

            // Runs every frame, so it recreates a blip the game removed and deletes the blip once
            // the setting is off.
            UpdateTrackingBlip();

            // Road watch shows the radar itself while it is on, as it does the plate reader.
            if (!Settings.EnableRoadWatch)
            {
                DrawDisplay(false);
            }
        }

        public void TogglePower()
        {
            Settings.RadarPowerOn = !Settings.RadarPowerOn;
            // Only switching off clears; switching on starts with no targets until the next
            // measure.
            if (!Settings.RadarPowerOn)
            {
                ClearTargets();
                ClearLock();
            }
        }

        public void ToggleTransmit()
        {
            Settings.RadarTransmitOn = !Settings.RadarTransmitOn;
        }

        public void ToggleAntenna()
        {
            Settings.RadarFrontAntenna = !Settings.RadarFrontAntenna;
            // The old targets were measured along the other beam, so they are dropped; a held lock
            // stays.
            ClearTargets();
        }

        /// <summary>Moving, then the stationary modes road watch knows: closing, away, both ways.</summary>
        public void CyclePatrolMode()
        {
            string[] modes = { "Moving", "StationaryClosing", "StationaryAway", "StationaryBidirectional" };
            // An unknown or null mode gives index -1, so the next mode is "Moving";
            // "StationaryBidirectional" at index 3 wraps to index 0 the same way.
            int index = Array.FindIndex(modes, m => string.Equals(m, Settings.RadarPatrolMode, StringComparison.OrdinalIgnoreCase));
            Settings.RadarPatrolMode = modes[(index + 1) % modes.Length];
            ClearTargets();
        }

        public void ToggleSameDirectionMode()
        {
            Settings.RadarSameDirectionMode = !Settings.RadarSameDirectionMode;
            ClearTargets();
        }

        public void ToggleAutoLock()
        {
            Settings.RadarAutoLockEnabled = !Settings.RadarAutoLockEnabled;
        }

        public void ToggleTrackingBlip()
        {
            Settings.RadarTrackingBlip = !Settings.RadarTrackingBlip;
            UpdateTrackingBlip();
        }

        public void LockStrongestTarget()
        {
            // Lock reports there is no target when the strongest target is null.
            Lock(_strongTarget, _strongSpeed, false, false);
        }

        /// <summary>Without a fast target the strongest target is also the fastest.</summary>
        public void LockFastestTarget()
        {
            if (HasFastTarget) Lock(_fastTarget, _fastSpeed, true, false);
            else Lock(_strongTarget, _strongSpeed, false, false);
        }

        public void ClearLock()
        {
            // Settings are left as they are, so with auto lock on a still-qualifying target can be
            // locked again on the next frame.
            _lockedTarget = null;
            _lockedSpeed = 0f;
            _lockIsFast = false;
            _lockIsAuto = false;
            DeleteLockBlip();
        }

        public void OpenDisplayPlacementEditor()
        {
            _placementMode = true;
            // A mouse button already held when the editor opens does not start a drag.
            _placementInput.Reset();
            Game.DisplaySubtitle("Move radar display: drag it, mouse wheel resizes, arrow keys nudge, Enter/Backspace/Esc saves.", 4200);
        }

        public void Shutdown()
        {
            _placementMode = false;
            _placementInput.Reset();
            ClearTargets();
            ClearLock();
        }

        private void Lock(Vehicle target, float speed, bool fast, bool auto)
        {
            // A lock needs power and transmit both on; otherwise only the subtitle is shown and
            // the current lock is kept.
            if (!Settings.RadarPowerOn || !Settings.RadarTransmitOn || !SafeEntity.Exists(target))
            {
                Game.DisplaySubtitle("Radar: no target to lock.", 1200);
                return;
            }

            // The blip is deleted only when the target changes, so relocking the same vehicle
            // keeps its blip and the name it had.
            if (_lockedTarget != target) DeleteLockBlip();
            _lockedTarget = target;
            _lockedSpeed = speed;
            _lockIsFast = fast;
            _lockIsAuto = auto;
            UpdateTrackingBlip();
            Game.DisplaySubtitle("Radar " + (auto ? "auto lock: " : "lock: ") + RoadWatchController.SafePlate(target) + " " + LockReadoutText, 1500);
        }

        /// <summary>
        /// Locks the fastest target once it is over RadarAutoLockSpeedLimit (in the display unit).
        /// A lock already held stays until it is cleared.
        /// </summary>
        private void ApplyAutoLock()
        {
            // Auto lock never replaces a lock that is already held, whether it was taken by key,
            // menu or auto lock.
            if (!Settings.RadarAutoLockEnabled || HasLockedTarget) return;

            bool fast = HasFastTarget;
            Vehicle candidate = fast ? _fastTarget : _strongTarget;
            float speed = fast ? _fastSpeed : _strongSpeed;
            // The comparison is in the display unit and strictly greater, so a target exactly at
            // the limit is not locked.
            if (SafeEntity.Exists(candidate) && ToDisplayUnit(speed) > Settings.RadarAutoLockSpeedLimit)
            {
                Lock(candidate, speed, fast, true);
            }
        }

        /// <summary>
        /// The beam is a cone of RadarBeamWidth degrees along the antenna, RadarSensitivity x 75 m
        /// long (35 to 300 m, as road watch's radar plate reader). Targets slower than
        /// RadarMinTargetSpeed or moving the wrong way for the patrol mode are not heard. The
        /// fast target is kept only when it is faster than the strongest.
        /// </summary>
        private void MeasureTargets(Vehicle patrolVehicle)
        {
            // Cleared first, so a frame in which no vehicle is heard leaves no target at all.
            ClearTargets();
            Vector3 beam = Settings.RadarFrontAntenna ? patrolVehicle.ForwardVector : -patrolVehicle.ForwardVector;
            // Sensitivity 2 gives 150 m; 0 gives the 35 m floor; 5 would give 375 m and is capped
            // at 300 m.
            float range = Math.Max(35f, Math.Min(300f, Settings.RadarSensitivity * 75f));
            // A beam width below 1 counts as 1 degree; a width of 20 hears vehicles within 10
            // degrees of the antenna axis.
            double halfWidth = Math.Max(1, Settings.RadarBeamWidth) / 2.0;
            float strongestDistance = float.MaxValue;

            foreach (Vehicle vehicle in World.GetAllVehicles())
            {
                if (!SafeEntity.Exists(vehicle) || vehicle == patrolVehicle || vehicle.IsDead) continue;

                Vector3 offset = vehicle.Position - patrolVehicle.Position;
                float distance = offset.Length();
                // The 1 m floor also keeps the division by distance in the next step away from
                // zero.
                if (distance < 1f || distance > range) continue;

                // The dot product with the beam direction over the distance gives the cosine of
                // the angle to the beam axis; the clamp keeps rounding from pushing Acos outside
                // its domain.
                double cosine = (offset.X * beam.X + offset.Y * beam.Y + offset.Z * beam.Z) / distance;
                if (Math.Acos(Math.Max(-1.0, Math.Min(1.0, cosine))) * 180.0 / Math.PI > halfWidth) continue;

                float speed = vehicle.Speed;
                // Both filters run before ranking, so a slow or wrong-way vehicle can be neither
                // the strongest nor the fastest target.
                if (ToDisplayUnit(speed) < Settings.RadarMinTargetSpeed || !IsDirectionHeard(patrolVehicle, vehicle)) continue;

                // The strongest target is simply the nearest heard vehicle.
                if (distance < strongestDistance)
                {
                    strongestDistance = distance;
                    _strongTarget = vehicle;
                    _strongSpeed = speed;
                }

                // The fastest is tracked on its own, from the 0 speed ClearTargets left.
                if (speed > _fastSpeed)
                {
                    _fastTarget = vehicle;
                    _fastSpeed = speed;
                }
            }

            // The fast slot is emptied when it holds the strongest vehicle or is not strictly
            // faster; two vehicles at the same speed leave only the strongest.
            if (_fastTarget == _strongTarget || _fastSpeed <= _strongSpeed)
            {
                _fastTarget = null;
                _fastSpeed = 0f;
            }
        }

        /// <summary>
        /// The same heading rule as road watch's radar plate reader: the target's heading against
        /// the antenna's (the rear antenna looks back), same direction within 45 degrees, opposite
        /// from 135 degrees.
        /// </summary>
        private bool IsDirectionHeard(Vehicle patrolVehicle, Vehicle target)
        {
            // For example, a heading of 270 with the rear antenna gives 450, which wraps to 90.
            float antennaHeading = patrolVehicle.Heading + (Settings.RadarFrontAntenna ? 0f : 180f);
            if (antennaHeading >= 360f) antennaHeading -= 360f;
            double difference = RoadWatchController.HeadingOffset(antennaHeading, target.Heading);
            string mode = Settings.RadarPatrolMode ?? string.Empty;
            // In moving mode only one band is heard; headings between 45 and 135 degrees are never
            // heard in the moving or single-direction stationary modes, while bidirectional and
            // unknown modes hear every heading.
            if (string.Equals(mode, "Moving", StringComparison.OrdinalIgnoreCase)) return Settings.RadarSameDirectionMode ? difference <= 45d : difference >= 135d;
            if (string.Equals(mode, "StationaryAway", StringComparison.OrdinalIgnoreCase)) return difference <= 45d;
            if (string.Equals(mode, "StationaryClosing", StringComparison.OrdinalIgnoreCase)) return difference >= 135d;
            return true;
        }

        private bool IsMovingAway(Vehicle target)
        {
            // Direction is measured from the player's position, not the antenna; a positive dot
            // product of offset and velocity means the target's motion points away from the
            // player.
            Ped player = Game.LocalPlayer.Character;
            if (!SafeEntity.Exists(player) || !SafeEntity.Exists(target)) return false;
            Vector3 offset = target.Position - player.Position;
            Vector3 velocity = target.Velocity;
            return offset.X * velocity.X + offset.Y * velocity.Y + offset.Z * velocity.Z > 0f;
        }

        private void ClearTargets()
        {
            _strongTarget = null;
            _strongSpeed = 0f;
            _fastTarget = null;
            _fastSpeed = 0f;
        }

        private float ToDisplayUnit(float metersPerSecond)
        {
            // The conversion is picked by RadarUseMetric, the same flag that picks the unit text
            // in FormatSpeed.
            return AlprController.ConvertSpeed(metersPerSecond, Settings.RadarUseMetric);
        }

        private string FormatSpeed(Vehicle target, float metersPerSecond)
        {
            string unit = Settings.RadarUseMetric ? " KPH" : " MPH";
            if (!SafeEntity.Exists(target)) return "---" + unit;
            // The "000" format pads to three digits; for example, 44.6 in the display unit rounds
            // to "045 MPH".
            return ((int)Math.Round(ToDisplayUnit(metersPerSecond))).ToString("000") + unit;
        }

        private void UpdateTrackingBlip()
        {
            if (!HasLockedTarget || !Settings.RadarTrackingBlip)
            {
                DeleteLockBlip();
                return;
            }

            try
            {
                // A blip is created only when missing, so its name keeps the plate read at
                // creation.
                if (_lockBlip == null || !_lockBlip.Exists())
                {
                    _lockBlip = _lockedTarget.AttachBlip();
                    _lockBlip.Color = Color.Orange;
                    _lockBlip.Scale = 0.9f;
                    _lockBlip.Name = "Patrol Suite Radar Lock: " + RoadWatchController.SafePlate(_lockedTarget);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Radar tracking blip failed.", ex);
                // A failed creation is logged, and any partly made blip is deleted so the next
                // frame tries again.
                DeleteLockBlip();
            }
        }

        private void DeleteLockBlip()
        {
            try
            {
                // Errors while deleting are ignored, and the field is nulled regardless, so the
                // next UpdateTrackingBlip starts afresh.
                if (_lockBlip != null && _lockBlip.Exists()) _lockBlip.Delete();
            }
            catch
            {
            }

            _lockBlip = null;
        }

        /// <summary>
        /// A tap acts when the key goes down, or on release for keys that also have a hold action;
        /// holding such a key for RadarHoldIntervalMs runs the hold action instead. Mode: tap cycles
        /// the patrol mode, hold switches the antenna. Auto lock: tap toggles it, hold toggles the
        /// tracking blip. A lock key clears a held lock. Only the power key acts while the radar is
        /// off, so the plate reader's lock key (NumPad4 as the strong lock) stays quiet then.
        /// </summary>
        private void HandleKeys()
        {
            HandleKey(Settings.RadarPowerKey, TogglePower, null);
            HandleKey(Settings.RadarTransmitKey, ToggleTransmit, null);
            HandleKey(Settings.RadarModeKey, CyclePatrolMode, ToggleAntenna);
            // Each lock key toggles: it clears any held lock, strong or fast, and otherwise takes
            // its own kind of lock.
            HandleKey(Settings.RadarStrongLockKey, delegate { if (HasLockedTarget) ClearLock(); else LockStrongestTarget(); }, null);
            HandleKey(Settings.RadarFastLockKey, delegate { if (HasLockedTarget) ClearLock(); else LockFastestTarget(); }, null);
            HandleKey(Settings.RadarAutoLockKey, ToggleAutoLock, ToggleTrackingBlip);
            HandleKey(Settings.RadarClosingAwayKey, ToggleClosingAway, null);
        }

        private void HandleKey(Keys key, Action tap, Action hold)
        {
            // Keys.None means the key is unbound, and it never acts.
            if (key == Keys.None) return;

            bool down = InputManager.IsKeyComboDown(key, Keys.None);
            uint since;
            bool wasDown = _keyDownSince.TryGetValue(key, out since);
            // Key state is still tracked while the radar is off; only the actions are withheld.
            bool acts = key == Settings.RadarPowerKey || Settings.RadarPowerOn;
            // Press edge: the time is recorded and the hold flag reset; a key without a hold
            // action runs its tap here.
            if (down && !wasDown)
            {
                _keyDownSince[key] = Game.GameTime;
                _keyHoldFired.Remove(key);
                if (hold == null && acts) tap();
            }
            else if (!down && wasDown)
            {
                _keyDownSince.Remove(key);
                // Release edge: keys with a hold action tap on release only if their hold did not
                // fire during this press.
                if (hold != null && !_keyHoldFired.Contains(key) && acts) tap();
            }
            else if (down && hold != null && !_keyHoldFired.Contains(key) && Game.GameTime - since >= (uint)Math.Max(0, Settings.RadarHoldIntervalMs))
            {
                _keyHoldFired.Add(key);
                if (acts) hold();
            }
        }

        /// <summary>Moving: same or opposite direction; stationary: closing or away.</summary>
        private void ToggleClosingAway()
        {
            // In moving mode this flips same or opposite direction; any other mode, bidirectional
            // and unknown included, becomes StationaryAway only from StationaryClosing and
            // StationaryClosing otherwise.
            if (string.Equals(Settings.RadarPatrolMode, "Moving", StringComparison.OrdinalIgnoreCase))
            {
                ToggleSameDirectionMode();
                return;
            }

            Settings.RadarPatrolMode = string.Equals(Settings.RadarPatrolMode, "StationaryClosing", StringComparison.OrdinalIgnoreCase) ? "StationaryAway" : "StationaryClosing";
            ClearTargets();
        }

        private string ShortModeText()
        {
            string mode = Settings.RadarPatrolMode ?? string.Empty;
            if (string.Equals(mode, "StationaryClosing", StringComparison.OrdinalIgnoreCase)) return "STAT CLOSE";
            if (string.Equals(mode, "StationaryAway", StringComparison.OrdinalIgnoreCase)) return "STAT AWAY";
            if (string.Equals(mode, "StationaryBidirectional", StringComparison.OrdinalIgnoreCase)) return "STAT BOTH";
            // "Moving" and any unknown mode are shown as moving.
            return Settings.RadarSameDirectionMode ? "MOV SAME" : "MOV OPP";
        }

        private void GetDisplayBounds(out int left, out int top, out int width, out int height)
        {
            // Scale 120 gives a 360 by 168 display whose left edge is clamped to 0 through 1552,
            // which is 1920 minus 360 minus the 8 px margin.
            float scale = RoadWatchController.Clamp(Settings.RadarDisplayScale, 50, 150) / 100f;
            width = (int)(DisplayBaseWidth * scale);
            height = (int)(DisplayBaseHeight * scale);
            left = RoadWatchController.Clamp(Settings.RadarDisplayX, 0, Math.Max(0, VirtualScreenWidth - width - 8));
            top = RoadWatchController.Clamp(Settings.RadarDisplayY, 0, Math.Max(0, VirtualScreenHeight - height - 8));
        }

        /// <summary>Three windows as on a radar head: target, fast or lock, patrol.</summary>
        private void DrawDisplay(bool placementMode)
        {
            int left, top, width, height;
            GetDisplayBounds(out left, out top, out width, out height);
            // Text offsets and sizes are multiplied by s so that everything grows and shrinks with
            // the display scale.
            float s = width / DisplayBaseWidth;

            RoadWatchController.Rect(left, top, width, height, 6, 8, 10, 228);
            RoadWatchController.Border(left, top, width, height, placementMode ? 240 : 40, placementMode ? 200 : 90, placementMode ? 80 : 130, 220);
            RoadWatchController.Txt(placementMode ? "RADAR PLACEMENT" : "RADAR", left + 10 * s, top + 6 * s, 0.26f * s, 235, 245, 255, false);
            if (placementMode)
            {
                RoadWatchController.Txt(RoadWatchController.Clamp(Settings.RadarDisplayScale, 50, 150) + "%", left + width - 60 * s, top + 6 * s, 0.24f * s, 240, 215, 130, false);
                RoadWatchController.Txt("Drag or use arrows", left + 10 * s, top + 50 * s, 0.26f * s, 230, 235, 240, false);
                RoadWatchController.Txt("Wheel resizes | Enter saves", left + 10 * s, top + 80 * s, 0.24f * s, 185, 205, 220, false);
                return;
            }

            RoadWatchController.Txt(StatusText.ToUpperInvariant(), left + 70 * s, top + 8 * s, 0.22f * s, 140, 220, 140, false);
            bool locked = HasLockedTarget;
            DrawWindow(left + 10 * s, top + 34 * s, s, "TARGET", ReadoutText, 255, 150, 40);
            DrawWindow(left + 105 * s, top + 34 * s, s, locked ? (IsFastLock ? "FAST LOCK" : "LOCK") : "FAST", locked ? LockReadoutText : FastReadoutText, 255, 70, 60);
            // The player's current vehicle only decides whether digits or dashes show; the speed
            // is the patrol speed stored by Tick.
            DrawWindow(left + 200 * s, top + 34 * s, s, "PATROL", FormatSpeed(Game.LocalPlayer.Character.CurrentVehicle, _patrolSpeed), 90, 225, 100);

            string flags = (Settings.RadarFrontAntenna ? "FRONT" : "REAR") + "  " + ShortModeText() + "  " + (Settings.RadarTransmitOn ? "XMIT" : "HOLD") + (Settings.RadarAutoLockEnabled ? "  AUTO" : string.Empty);
            RoadWatchController.Txt(flags, left + 10 * s, top + 112 * s, 0.22f * s, 170, 200, 225, false);
        }

        private static void DrawWindow(float x, float y, float s, string label, string readout, int r, int g, int b)
        {
            RoadWatchController.Rect(x, y, 90 * s, 70 * s, 2, 3, 4, 240);
            RoadWatchController.Txt(label, x + 45 * s, y + 4 * s, 0.20f * s, 150, 172, 195, true);
            // Only the first three characters are drawn, which drops the unit suffix and leaves
            // the digits or "---".
            string digits = readout.Length > 3 ? readout.Substring(0, 3) : readout;
            RoadWatchController.Txt(digits, x + 45 * s, y + 24 * s, 0.62f * s, r, g, b, true);
        }

        private void HandlePlacementEditor()
        {
            int left, top, width, height;
            GetDisplayBounds(out left, out top, out width, out height);
            int dx, dy, resize;
            bool done = _placementInput.Read(left, top, width, height, out dx, out dy, out resize);

            // Each wheel notch changes the scale by 5 points, kept within 50 to 150.
            if (resize != 0) Settings.RadarDisplayScale = RoadWatchController.Clamp(Settings.RadarDisplayScale + resize, 50, 150);
            // The move is applied to the clamped position, not to the raw setting, so an
            // off-screen stored value moves from the visible edge.
            Settings.RadarDisplayX = left + dx;
            Settings.RadarDisplayY = top + dy;
            // Re-clamped against the size at the new scale, so the display stays on screen.
            GetDisplayBounds(out left, out top, out width, out height);
            Settings.RadarDisplayX = left;
            Settings.RadarDisplayY = top;

            if (done)
            {
                _placementMode = false;
                // The config is saved only when the editor ends; without a ConfigManager the
                // editor still closes, and the edits stay only in memory.
                if (_context.ConfigManager != null) _context.ConfigManager.Save(_context.Config);
                Game.DisplaySubtitle("Radar display placement saved.", 1200);
            }
        }
    }
}
