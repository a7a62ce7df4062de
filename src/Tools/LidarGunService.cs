/*
 * Runs the speed-measuring weapon feature once per game tick. When the configured weapon is
 * selected and the player aims, it picks the vehicle best aligned with the gameplay camera and
 * turns its speed, range, plate and heading into a reading. That reading can be held as a lock for
 * five seconds, either by a lock-key press edge or automatically above a speed limit. Tick drives
 * everything in a fixed order: feature and player checks, the optional display placement editor,
 * equip-edge detection, input stripping and occupant calming, a throttled live scan, drawing, blip
 * upkeep and finally lock handling. Live and locked readings, expiry times and key-edge flags are
 * shared fields written and read across those steps. Shutdown and the disabled or dead-player
 * paths undo the firing block, occupant changes and map blip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Rage;
using Rage.Native;
using PatrolSuite.Config;
using PatrolSuite.Core;
using PatrolSuite.UI;
using PatrolSuite.Utilities;

namespace PatrolSuite.Tools
{
    /// <summary>
    /// Each instance keeps all state for the local player and is advanced only by repeated Tick
    /// calls. Every timer is a uint of Game.GameTime milliseconds, so intervals are taken by
    /// subtraction such as now - _lastScanTime, and expiries by comparisons such as now &lt;=
    /// _readingUntil.
    /// </summary>
    public sealed class LidarGunService
    {
        // Control ids passed to the control natives.
        private const int InputAim = 25;
        private const int InputAttack = 24;
        private const int InputAttack2 = 257;
        private const int InputVehicleAim = 68;
        private const int InputVehicleAttack = 69;
        private const int InputVehicleAttack2 = 70;
        private const int InputVehiclePassengerAim = 91;
        private const int InputVehiclePassengerAttack = 92;
        private const int InputReload = 45;
        private const int InputMeleeAttackLight = 140;
        private const int InputMeleeAttackHeavy = 141;
        private const int InputMeleeAttackAlternate = 142;
        private const int InputMeleeAttack1 = 263;
        private const int InputMeleeAttack2 = 264;

        /// <summary>
        /// DisplayPlate holds the trimmed raw plate, a masked form or "UNKNOWN". Label is HIGH, MED
        /// or LOW, as chosen by BuildPlateQuality.
        /// </summary>
        private struct PlateQuality
        {
            public string DisplayPlate;
            public string Label;
        }

        /// <summary>
        /// A value type, so assigning it to _liveReading or _lockedReading copies every field.
        /// default(LidarReading) has Valid false, and that is how the code clears a reading. Speed
        /// and Distance are already converted to the display units named in SpeedUnit and
        /// DistanceUnit, and rounded to whole numbers.
        /// </summary>
        private struct LidarReading
        {
            public bool Valid;
            public Vehicle Target;
            public int Speed;
            public int Distance;
            public string SpeedUnit;
            public string DistanceUnit;
            public string Plate;
            public PlateQuality PlateQuality;
            public string Direction;
            public string AimQuality;
            public string SignalStrength;
            public bool IsOverLimit;
            public string Model;
            /// <summary>
            /// Game time at which TryBuildReading produced this reading; CaptureLock treats a live
            /// reading older than 340 ms as stale and measures again.
            /// </summary>
            public uint CapturedAt;

            public string SpeedText
            {
                // For example, Speed 56 with unit "MPH" gives "56 MPH"; LastReadingText joins this
                // with DistanceText.
                get { return Speed.ToString() + " " + SpeedUnit; }
            }

            public string DistanceText
            {
                get { return Distance.ToString() + " " + DistanceUnit; }
            }
        }

        /// <summary>
        /// Settings reads Config.PatrolTools through this on every access, so changed settings take
        /// effect on the next tick without any refresh call.
        /// </summary>
        private readonly PatrolSuiteContext _context;

        /// <summary>
        /// Name, hash and asset form a cache keyed by the normalized weapon name;
        /// RefreshWeaponAssetIfNeeded rebuilds all three when the configured name changes or the
        /// asset is missing.
        /// </summary>
        private string _cachedWeaponName;
        private uint _cachedWeaponHash;
        private WeaponAsset _cachedWeaponAsset;
        /// <summary>
        /// Equipped state from the previous tick; a false-to-true change restarts the equip grace
        /// timer in Tick.
        /// </summary>
        private bool _wasEquipped;
        private uint _equippedSince;
        /// <summary>
        /// Previous-tick key states used to detect press edges; Tick writes them back at the end of
        /// every path that gets past the equip check.
        /// </summary>
        private bool _lastTriggerDown;
        private bool _lastLockKeyDown;
        /// <summary>
        /// Set by BlockActualGunFire so RestorePlayerFiring re-enables player firing only after it
        /// was disabled.
        /// </summary>
        private bool _firingBlocked;

        private uint _lastScanTime;
        /// <summary>
        /// Expiry of the locked reading; a lock counts only while the current game time is at or
        /// before this value.
        /// </summary>
        private uint _readingUntil;
        /// <summary>
        /// End of the MISS state after a failed manual lock; it keeps the main display visible and
        /// tints it red until then.
        /// </summary>
        private uint _missUntil;
        /// <summary>
        /// Time of the last automatic lock, used to enforce AutoLockCooldownMs between automatic
        /// locks.
        /// </summary>
        private uint _lastAutoLockTime;
        private LidarReading _liveReading;
        private LidarReading _lockedReading;
        /// <summary>
        /// Vehicle of the last automatic lock; TryAutoLock refuses to lock it again until its speed
        /// drops below the limit or the lock is cleared.
        /// </summary>
        private Vehicle _lastAutoLockedVehicle;

        /// <summary>
        /// The blip is kept together with the vehicle it was attached to, so UpdateTrackingBlip can
        /// tell when the locked target has changed.
        /// </summary>
        private Blip _trackingBlip;
        private Vehicle _trackingBlipVehicle;
        /// <summary>
        /// Starts true and turns false when the weapon asset cannot be built or equipping throws;
        /// StatusText reports it.
        /// </summary>
        private bool _weaponAvailable = true;
        private string _lastDebug = "Idle";
        private SoundPlayer _lockPlayer;
        private SoundPlayer _missPlayer;
        /// <summary>
        /// Guards the lazy creation of the two sound players.
        /// </summary>
        private readonly object _soundLock = new object();

        private bool _passiveScanActive;
        private uint _lastTargetAcquiredTime;

        /// <summary>
        /// Peds whose targeting and event flags were changed by ProtectLidarOccupant; the list is
        /// what allows RestoreLidarOccupant to undo those changes later.
        /// </summary>
        private readonly List<Ped> _lidarProtectedOccupants = new List<Ped>();
        /// <summary>
        /// Earliest game time for the next occupant pass, which spaces passes
        /// OccupantCalmIntervalMs apart.
        /// </summary>
        private uint _nextOccupantCalmAt;

        /// <summary>
        /// For the first 350 ms after the weapon is selected, Tick neither blocks fire, scans nor
        /// handles lock keys.
        /// </summary>
        private const uint EquipGraceMs = 350;
        /// <summary>
        /// Live scans run at most once per 90 ms while scanning is allowed.
        /// </summary>
        private const uint LiveScanIntervalMs = 90;
        /// <summary>
        /// A lock, manual or automatic, lasts 5000 ms from CommitLock unless it is cleared earlier
        /// or its target stops existing.
        /// </summary>
        private const uint ReadingHoldMs = 5000;
        /// <summary>
        /// Length of the MISS display after a manual lock attempt finds no vehicle.
        /// </summary>
        private const uint MissHoldMs = 650;
        /// <summary>
        /// Minimum gap between two automatic locks, measured from _lastAutoLockTime.
        /// </summary>
        private const uint AutoLockCooldownMs = 1400;
        /// <summary>
        /// Spacing between passes of CalmLidarVehicleOccupants.
        /// </summary>
        private const uint OccupantCalmIntervalMs = 300;

        private const float AimConeDot = 0.985f;
        /// <summary>
        /// Used when the configured maximum range is zero or negative; GetMaxDistanceMeters then
        /// clamps every value to 35–750 m.
        /// </summary>
        private const float DefaultMaxDistanceMeters = 305f;

        /// <summary>
        /// Sound files are looked up under the plugin folder in Audio/LidarGun.
        /// </summary>
        private const string AudioFolderName = "LidarGun";
        private const string LockSoundName = "Lidar_Lock.wav";
        private const string MissSoundName = "Lidar_Miss.wav";

        /// <summary>
        /// Placement editor state: the mode flag takes over Tick, and the *WasDown flags give press
        /// edges for the mouse and the exit keys.
        /// </summary>
        private bool _displayPlacementMode;
        private bool _displayPlacementDragging;
        private bool _leftMouseWasDown;
        private bool _enterWasDown;
        private bool _placementBackWasDown;
        private bool _escapeWasDown;
        private bool _virtualCursorReady;
        /// <summary>
        /// Cursor position in the 1920×1080 virtual space. It is seeded from the display position
        /// and then moved by the absolute mouse position or by axis deltas.
        /// </summary>
        private int _virtualCursorX;
        private int _virtualCursorY;
        /// <summary>
        /// Offset between the grab point and the display centre at mouse-down, so the panel does
        /// not jump to centre itself under the cursor.
        /// </summary>
        private int _dragOffsetX;
        private int _dragOffsetY;
        private uint _lastPlacementHelpTime;

        /// <summary>
        /// Display position settings are stored in this fixed 1920×1080 space whatever the real
        /// window size. Drawing divides them by 1920 and 1080 to get normalized screen fractions.
        /// </summary>
        private const int VirtualScreenWidth = 1920;
        private const int VirtualScreenHeight = 1080;

        /// <summary>
        /// Sequential layout matches the Win32 POINT and RECT structures that the user32 calls fill
        /// in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativePoint
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// These user32 calls read the OS cursor and convert it into client coordinates of the
        /// foreground window, for TryGetWindowMousePosition.
        /// </summary>
        [DllImport("user32.dll", SetLastError = false)]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", SetLastError = false)]
        private static extern bool GetCursorPos(out NativePoint lpPoint);

        [DllImport("user32.dll", SetLastError = false)]
        private static extern bool ScreenToClient(IntPtr hWnd, ref NativePoint lpPoint);

        [DllImport("user32.dll", SetLastError = false)]
        private static extern bool GetClientRect(IntPtr hWnd, out NativeRect lpRect);

        /// <summary>
        /// No validation is done here; IsEnabled handles a null context or config on every call.
        /// </summary>
        public LidarGunService(PatrolSuiteContext context)
        {
            _context = context;
        }

        /// <summary>
        /// The checks run in priority order: feature off, then missing weapon, then equipped (with
        /// or without a held reading), otherwise "Active".
        /// </summary>
        public string StatusText
        {
            get
            {
                if (!IsEnabled()) return "Inactive";
                if (!_weaponAvailable) return "Weapon Missing";
                if (_wasEquipped) return HasReading ? "Ready / Locked" : "Ready";
                return "Active";
            }
        }

        public bool WeaponAvailable
        {
            get { return _weaponAvailable; }
        }

        /// <summary>
        /// Unlike HasActiveLock, this does not require the target vehicle to still exist, so it can
        /// report true for a despawned target until the hold time ends.
        /// </summary>
        public bool HasReading
        {
            get { return _lockedReading.Valid && Game.GameTime <= _readingUntil; }
        }

        public bool IsDisplayPlacementActive
        {
            get { return _displayPlacementMode; }
        }

        /// <summary>
        /// An unexpired lock takes precedence over the live reading, for example "62 MPH / 410 FT";
        /// "None" appears when neither reading is valid.
        /// </summary>
        public string LastReadingText
        {
            get
            {
                if (_lockedReading.Valid && Game.GameTime <= _readingUntil)
                {
                    return _lockedReading.SpeedText + " / " + _lockedReading.DistanceText;
                }

                if (_liveReading.Valid)
                {
                    return _liveReading.SpeedText + " / " + _liveReading.DistanceText;
                }

                return "None";
            }
        }

        public void Tick()
        {
            // Feature off: everything that changes game state is undone, and the placement editor
            // closes without saving.
            if (!IsEnabled())
            {
                RestorePlayerFiring();
                ReleaseLidarProtectedOccupants();
                DeleteTrackingBlip();
                _wasEquipped = false;
                _passiveScanActive = false;
                FinishDisplayPlacementEditor(false);
                return;
            }

            Ped player = Game.LocalPlayer.Character;
            // The same teardown runs when the player ped is gone or dead, so no peds stay
            // protected and firing does not stay disabled.
            if (!SafeEntity.Exists(player) || player.IsDead)
            {
                RestorePlayerFiring();
                ReleaseLidarProtectedOccupants();
                DeleteTrackingBlip();
                _wasEquipped = false;
                _passiveScanActive = false;
                FinishDisplayPlacementEditor(false);
                return;
            }

            // Draw the placement editor before weapon checks so callers can open it without equipping the gun.
            if (_displayPlacementMode)
            {
                HandleDisplayPlacementEditor();
                return;
            }

            // The cache is refreshed before the equip test, so a weapon name changed in settings
            // is compared by its new hash on this tick.
            RefreshWeaponAssetIfNeeded();
            bool equipped = IsLidarWeaponEquipped(player);
            uint now = Game.GameTime;

            // On the equip rising edge both key flags are marked as already held. A key held while
            // switching weapons therefore produces no press edge once the grace period ends.
            if (equipped && !_wasEquipped)
            {
                _equippedSince = now;
                _lastTriggerDown = true;
                _lastLockKeyDown = true;
                _passiveScanActive = false;
            }

            _wasEquipped = equipped;

            // While unequipped, the live state is dropped but UpdateTrackingBlip still runs, so
            // the blip for an unexpired lock stays until the lock expires or its target vanishes.
            if (!equipped)
            {
                RestorePlayerFiring();
                ReleaseLidarProtectedOccupants();
                _passiveScanActive = false;
                _lastTriggerDown = false;
                _lastLockKeyDown = false;
                UpdateTrackingBlip(now);
                return;
            }

            // Unsigned subtraction: equipped at 10000 and now 10300 gives 300, which is under 350,
            // so the grace period is not over yet.
            bool graceOver = now - _equippedSince >= EquipGraceMs;
            bool triggerDown = IsTriggerPressed();
            bool lockKeyDown = IsLockKeyDown();
            bool aiming = IsLidarScanInputPressed(player);
            bool hasLock = HasActiveLock(now);
            // Scanning is allowed while aiming or while a lock is held, so the live reading keeps
            // refreshing after aim is released during a lock.
            bool canScan = graceOver && (aiming || hasLock);
            _passiveScanActive = canScan;

            if (graceOver)
            {
                // Fire input is always stripped from the player; firing never creates a reading.
                BlockActualGunFire();
                // Both control blocks and the occupant pass run every tick once the grace period
                // is over, whether or not the player is aiming.
                ApplyLidarNonThreateningControlLock();
                CalmLidarVehicleOccupants(player, now);
            }
            else
            {
                RestorePlayerFiring();
            }

            // Throttle example: last scan at 5000 skips ticks at 5080 and runs at 5090.
            if (canScan && now - _lastScanTime >= LiveScanIntervalMs)
            {
                UpdateLiveReading(player, now);
            }
            else if (!canScan && !hasLock)
            {
                // With no scanning and no lock, the live reading is dropped so stale numbers are
                // not shown the next time scanning starts.
                _liveReading = default(LidarReading);
            }

            // The panel also stays visible through the MISS window, even after aim is released.
            bool showMainDisplay = canScan || hasLock || now <= _missUntil;
            if (showMainDisplay)
            {
                DrawLidarDisplay(canScan, now);
            }

            DrawLidarReticle(canScan, now);
            UpdateTrackingBlip(now);

            // During the grace period the key flags follow the current state. A key held through
            // the grace period therefore gives no press edge when it ends.
            if (!graceOver)
            {
                _lastTriggerDown = triggerDown;
                _lastLockKeyDown = lockKeyDown;
                return;
            }

            // triggerPressedEdge is computed but no branch below reads it. Only the lock key edge
            // acts.
            bool triggerPressedEdge = triggerDown && !_lastTriggerDown;
            bool lockKeyPressedEdge = lockKeyDown && !_lastLockKeyDown;

            // The lock key unlocks while a lock is active.
            if (lockKeyPressedEdge && hasLock)
            {
                // Returning here skips auto-lock for this tick. Clearing also forgets the last
                // auto-locked vehicle, so the same vehicle can auto-lock again once the cooldown
                // allows it.
                ClearCurrentLock("Unlock");
                _lastTriggerDown = triggerDown;
                _lastLockKeyDown = lockKeyDown;
                return;
            }

            // Without an active lock, the lock key captures a manual lock while scanning.
            bool manualLockEligible = Settings.LidarLockOnEnabled && graceOver && canScan && !hasLock && lockKeyPressedEdge;

            // With the lock key set to the right mouse button, the aim press both starts scanning
            // and supplies the press edge, so a manual lock is attempted on the first aiming tick
            // after the grace period.
            if (manualLockEligible)
            {
                CaptureLock(player, now, true);
            }
            else if (canScan && Settings.LidarAutoLockEnabled && !hasLock)
            {
                // Auto-lock is tried only on ticks where no manual lock attempt happened.
                TryAutoLock(player, now);
            }

            _lastTriggerDown = triggerDown;
            _lastLockKeyDown = lockKeyDown;
        }

        /// <summary>
        /// In addition to the disabled-path teardown, this stops any playing sound and clears the
        /// key-edge flags.
        /// </summary>
        public void Shutdown()
        {
            RestorePlayerFiring();
            ReleaseLidarProtectedOccupants();
            StopSounds();
            DeleteTrackingBlip();
            _wasEquipped = false;
            _passiveScanActive = false;
            _lastTriggerDown = false;
            _lastLockKeyDown = false;
            FinishDisplayPlacementEditor(false);
        }

        /// <summary>
        /// The weapon is given with zero ammo and equipped at once. _wasEquipped is left alone, so
        /// Tick still sees the equip edge and restarts the grace period.
        /// </summary>
        public void EquipLidarGun()
        {
            if (!IsEnabled())
            {
                Logger.Info("Lidar Gun request ignored because feature is inactive.");
                return;
            }

            Ped player = Game.LocalPlayer.Character;
            if (!SafeEntity.Exists(player) || player.IsDead)
            {
                return;
            }

            try
            {
                RefreshWeaponAssetIfNeeded();
                // The asset is null when its construction failed in RefreshWeaponAssetIfNeeded;
                // the refresh runs again on every call until construction succeeds.
                if (_cachedWeaponAsset == null)
                {
                    _weaponAvailable = false;
                    Game.DisplayNotification("~b~Patrol Suite~s~: Lidar weapon asset is not ready.");
                    return;
                }
                player.Inventory.GiveNewWeapon(_cachedWeaponAsset, 0, true);
                _weaponAvailable = true;
                _equippedSince = Game.GameTime;
                Logger.Info("Lidar Gun equipped.");
            }
            catch (Exception ex)
            {
                _weaponAvailable = false;
                Logger.Warn("Lidar Gun equip failed: " + ex.Message);
                Game.DisplayNotification("~b~Patrol Suite~s~: Lidar weapon could not be equipped. Check the configured weapon name.");
            }
        }

        /// <summary>
        /// Clears both readings, the miss window, the auto-lock memory and the blip. The auto-lock
        /// cooldown timestamp is left unchanged.
        /// </summary>
        public void ResetReading()
        {
            _liveReading = default(LidarReading);
            _lockedReading = default(LidarReading);
            _readingUntil = 0;
            _missUntil = 0;
            _lastAutoLockedVehicle = null;
            DeleteTrackingBlip();
        }

        /// <summary>
        /// Placement mode takes over Tick before any weapon checks. All edge flags start as "held"
        /// so keys already held do not exit the editor instantly.
        /// </summary>
        public void OpenDisplayPlacementEditor()
        {
            if (!IsEnabled())
            {
                Logger.Info("Lidar Gun request ignored because feature is inactive.");
                return;
            }

            _displayPlacementMode = true;
            _displayPlacementDragging = false;
            _leftMouseWasDown = true;
            _enterWasDown = true;
            _placementBackWasDown = true;
            _escapeWasDown = true;
            _lastPlacementHelpTime = 0;
            // The virtual cursor starts at the display's current centre, so the first click lands
            // on the panel without moving the mouse.
            SeedDisplayPlacementCursor();
        }

        /// <summary>
        /// Records the scan time even when no target is found, so the 90 ms throttle applies to
        /// misses too.
        /// </summary>
        private void UpdateLiveReading(Ped player, uint now)
        {
            _lastScanTime = now;

            LidarReading reading;
            if (TryBuildReading(player, out reading))
            {
                _liveReading = reading;
                // A successful scan ends any MISS display at once.
                _missUntil = 0;
                _lastDebug = "Track " + reading.SpeedText;
            }
            else
            {
                _liveReading = default(LidarReading);
                _lastDebug = "No target";
            }
        }

        /// <summary>
        /// Reuses the live reading only if it is valid, its vehicle still exists and it is at most
        /// 340 ms old. Otherwise it measures again, for example when captured at 12000 and now is
        /// 12400.
        /// </summary>
        private void CaptureLock(Ped player, uint now, bool notifyMiss)
        {
            LidarReading reading = _liveReading;
            if (!reading.Valid || !SafeEntity.Exists(reading.Target) || now - reading.CapturedAt > 340)
            {
                if (!TryBuildReading(player, out reading))
                {
                    _lastDebug = "Miss";
                    // A failed measurement starts the 650 ms MISS window that Tick and the drawing
                    // methods read.
                    _missUntil = now + MissHoldMs;

                    if (notifyMiss)
                    {
                        PlayBeep(false);
                    }
                    return;
                }
            }

            CommitLock(reading, now, "Lock");
        }

        /// <summary>
        /// Automatic locks require no current lock, at least 1400 ms since the last automatic lock,
        /// and a target at or above the speed limit that is not the vehicle last auto-locked.
        /// </summary>
        private void TryAutoLock(Ped player, uint now)
        {
            if (HasActiveLock(now))
            {
                return;
            }

            if (now - _lastAutoLockTime < AutoLockCooldownMs)
            {
                return;
            }

            LidarReading reading = _liveReading;
            if (!reading.Valid || !SafeEntity.Exists(reading.Target))
            {
                if (!TryBuildReading(player, out reading))
                {
                    return;
                }
            }

            // The limit is compared in the same units as reading.Speed, so the setting is read as
            // MPH or KPH according to LidarUseMetric.
            int limit = GetAutoLockSpeedLimit();
            if (reading.Speed < limit)
            {
                // Example with limit 70: the last auto-locked car reads 68, so it is forgotten
                // here and can auto-lock again if it later reaches 70 or more.
                if (SafeEntity.Exists(_lastAutoLockedVehicle)
                    && SafeEntity.Exists(reading.Target)
                    && _lastAutoLockedVehicle == reading.Target)
                {
                    _lastAutoLockedVehicle = null;
                }
                return;
            }

            // With a reading of 75, the vehicle is skipped only if it is still the one last
            // auto-locked.
            if (SafeEntity.Exists(_lastAutoLockedVehicle)
                && SafeEntity.Exists(reading.Target)
                && _lastAutoLockedVehicle == reading.Target)
            {
                return;
            }

            _lastAutoLockTime = now;
            _lastAutoLockedVehicle = reading.Target;
            CommitLock(reading, now, "Auto lock");
        }

        /// <summary>
        /// The reading is copied into the lock, held for 5000 ms from now, any MISS state is
        /// cancelled, and the lock sound plays.
        /// </summary>
        private void CommitLock(LidarReading reading, uint now, string reason)
        {
            _lockedReading = reading;
            _readingUntil = now + ReadingHoldMs;
            _missUntil = 0;
            _lastDebug = reason + " " + reading.SpeedText;
            PlayBeep(true);
        }

        /// <summary>
        /// The target vehicle must still exist, so a despawned vehicle ends the lock before its
        /// hold time runs out.
        /// </summary>
        private bool HasActiveLock(uint now)
        {
            return _lockedReading.Valid && now <= _readingUntil && SafeEntity.Exists(_lockedReading.Target);
        }

        /// <summary>
        /// Only the lock is cleared; the live reading stays and can be locked again.
        /// </summary>
        private void ClearCurrentLock(string reason)
        {
            _lockedReading = default(LidarReading);
            _readingUntil = 0;
            _lastAutoLockedVehicle = null;
            _lastDebug = reason;
            DeleteTrackingBlip();
        }

        /// <summary>
        /// The vehicle is chosen from the camera, but range is checked again from the player
        /// position here, so a vehicle accepted by the aim cone can still fail at the edge of
        /// range.
        /// </summary>
        private bool TryBuildReading(Ped player, out LidarReading reading)
        {
            reading = default(LidarReading);

            Vehicle vehicle = GetAimedVehicle(player);
            if (!SafeEntity.Exists(vehicle))
            {
                return false;
            }

            float meters = Distance(player.Position, vehicle.Position);
            float maxDistanceMeters = GetMaxDistanceMeters();
            if (meters > maxDistanceMeters)
            {
                return false;
            }

            // Speed is in metres per second; for example, 25 m/s gives 25 × 2.23694 = 55.9, shown
            // as 56 MPH, or 25 × 3.6 = 90 KPH.
            float metersPerSecond = Math.Abs(vehicle.Speed);
            int speed = Settings.LidarUseMetric ? ConvertSpeedToKph(metersPerSecond) : ConvertSpeedToMph(metersPerSecond);
            // Imperial distance converts metres to feet; for example, 100 m × 3.28084 = 328.08,
            // stored as 328 FT.
            int displayDistance = Settings.LidarUseMetric ? (int)Math.Round(meters) : (int)Math.Round(meters * 3.28084f);

            reading.Valid = true;
            reading.Target = vehicle;
            reading.Speed = speed;
            reading.Distance = displayDistance;
            reading.SpeedUnit = Settings.LidarUseMetric ? "KPH" : "MPH";
            reading.DistanceUnit = Settings.LidarUseMetric ? "M" : "FT";
            string rawPlate = SafePlate(vehicle);
            reading.Direction = EstimateTargetDirection(player, vehicle);
            // Plate confidence uses the true distance in metres, not the converted display
            // distance.
            reading.PlateQuality = BuildPlateQuality(player, vehicle, meters, rawPlate, Settings.LidarPlateQuality);
            reading.Plate = reading.PlateQuality.DisplayPlate;
            reading.Model = SafeModelName(vehicle);
            // The over-limit flag uses the same clamped limit as auto-lock; for example, 72
            // against a limit of 70 is flagged when highlighting is enabled.
            reading.IsOverLimit = Settings.LidarOverLimitHighlight && speed >= GetAutoLockSpeedLimit();
            reading.AimQuality = EstimateAimQuality(player, vehicle, meters);
            reading.SignalStrength = EstimateSignalStrength(player, vehicle, meters);
            reading.CapturedAt = Game.GameTime;
            _lastTargetAcquiredTime = reading.CapturedAt;

            return true;
        }

        /// <summary>
        /// All target selection goes through the aim-cone search.
        /// </summary>
        private Vehicle GetAimedVehicle(Ped player)
        {
            return FindBestVehicleInAimCone(player);
        }

        /// <summary>
        /// Excludes the vehicle the player is sitting in, so a scan from inside a car never returns
        /// that car. Any exception counts as "not the player's vehicle".
        /// </summary>
        private static bool IsPlayersCurrentVehicle(Ped player, Vehicle vehicle)
        {
            if (!SafeEntity.Exists(player) || !SafeEntity.Exists(vehicle))
            {
                return false;
            }

            try
            {
                return player.IsInAnyVehicle(false) && SafeEntity.Exists(player.CurrentVehicle) && player.CurrentVehicle == vehicle;
            }
            catch
            {
                return false;
            }
        }

        private Vehicle EntityToVehicle(Entity entity)
        {
            if (!SafeEntity.Exists(entity))
            {
                return null;
            }

            Vehicle vehicle = entity as Vehicle;
            if (SafeEntity.Exists(vehicle))
            {
                return vehicle;
            }

            Ped ped = entity as Ped;
            if (SafeEntity.Exists(ped))
            {
                try
                {
                    if (ped.IsInAnyVehicle(false) && SafeEntity.Exists(ped.CurrentVehicle))
                    {
                        return ped.CurrentVehicle;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Scans every vehicle in the world and keeps the one with the highest score among those
        /// inside both the angle limit and the beam radius. It returns null when none qualify or
        /// when enumeration throws.
        /// </summary>
        private Vehicle FindBestVehicleInAimCone(Ped player)
        {
            Vehicle best = null;
            float bestScore = 0f;
            Vector3 origin = GetGameplayCameraPosition();
            Vector3 forward = Normalize(GetGameplayCameraDirection());
            // The range limit here is measured from the camera to the raised aim point, unlike the
            // player-based check in TryBuildReading.
            float maxDistance = GetMaxDistanceMeters();

            try
            {
                Vehicle[] vehicles = World.GetAllVehicles();
                for (int i = 0; i < vehicles.Length; i++)
                {
                    Vehicle vehicle = vehicles[i];
                    if (!SafeEntity.Exists(vehicle) || vehicle.IsDead || IsPlayersCurrentVehicle(player, vehicle))
                    {
                        continue;
                    }

                    Vector3 aimPoint = GetVehicleLidarAimPoint(vehicle);
                    float distance = Distance(origin, aimPoint);
                    // Targets closer than 2 m from the camera are ignored, as well as those beyond
                    // the configured range.
                    if (distance < 2f || distance > maxDistance)
                    {
                        continue;
                    }

                    Vector3 toVehicle = Normalize(aimPoint - origin);
                    // A dot product of 0.955 between unit vectors is an angle of about 17 degrees
                    // from the camera axis; anything wider is rejected before the beam test.
                    float rawDot = Dot(forward, toVehicle);

                    // Accept targets that are roughly in the LIDAR beam; the best beam contact wins.
                    if (rawDot < 0.955f)
                    {
                        continue;
                    }

                    // The perpendicular distance from the aim point to the camera ray has to fit
                    // inside the beam radius for that vehicle and distance.
                    float missMeters = EstimateBeamMissMeters(origin, forward, aimPoint);
                    float beamRadius = EstimateVehicleBeamRadius(vehicle, distance);
                    if (missMeters > beamRadius)
                    {
                        continue;
                    }

                    // Prefer close vehicles near the center of the beam.
                    float score = (rawDot * 1350f) - distance - (missMeters * 42f);
                    // Score example: dot 0.99 at 50 m with a 0.5 m miss gives 1336.5 − 50 − 21 =
                    // 1265.5, which beats dot 0.97 at 20 m with a 1 m miss at 1309.5 − 20 − 42 =
                    // 1247.5.
                    if (best == null || score > bestScore)
                    {
                        best = vehicle;
                        bestScore = score;
                    }
                }
            }
            catch
            {
            }

            return best;
        }

        /// <summary>
        /// The aim point is the vehicle position raised by 0.65 m; on an exception the world origin
        /// is used.
        /// </summary>
        private static Vector3 GetVehicleLidarAimPoint(Vehicle vehicle)
        {
            try
            {
                Vector3 p = vehicle.Position;
                return new Vector3(p.X, p.Y, p.Z + 0.65f);
            }
            catch
            {
                return new Vector3(0f, 0f, 0f);
            }
        }

        /// <summary>
        /// Projects the point onto the camera ray and returns the distance between them. For
        /// example, a point 10 m ahead and 1 m to the side gives along = 10 and a miss of 1 m.
        /// Errors return 9999 so the beam test fails.
        /// </summary>
        private static float EstimateBeamMissMeters(Vector3 origin, Vector3 forward, Vector3 point)
        {
            try
            {
                Vector3 toPoint = point - origin;
                float along = Dot(toPoint, forward);
                Vector3 nearestPoint = origin + (forward * along);
                return Distance(nearestPoint, point);
            }
            catch
            {
                return 9999f;
            }
        }

        private static float EstimateVehicleBeamRadius(Vehicle vehicle, float distance)
        {
            // Beam tolerance grows for large models and long distances, and shrinks for bikes.
            float radius = 1.15f;

            // Matching is by substring of the lower-cased model name, so any name containing
            // "van", "bus" or "truck" gets the wider radius. A failed name lookup keeps the base
            // 1.15 m.
            try
            {
                string model = SafeModelName(vehicle).ToLowerInvariant();
                if (model.IndexOf("truck") >= 0 || model.IndexOf("bus") >= 0 || model.IndexOf("van") >= 0)
                {
                    radius = 1.85f;
                }
                else if (model.IndexOf("bike") >= 0 || model.IndexOf("cycle") >= 0)
                {
                    radius = 0.75f;
                }
            }
            catch
            {
            }

            // Distance bands add to the base; for example, a bike at 150 m gets 0.75 + 0.9 = 1.65
            // m.
            if (distance > 200f) radius += 1.4f;
            else if (distance > 135f) radius += 0.9f;
            else if (distance > 75f) radius += 0.45f;

            return radius;
        }

        private void DrawRecentReadingOnly(uint now)
        {
            if (_lockedReading.Valid && now <= _readingUntil)
            {
                DrawLidarDisplay(false, now);
            }
        }

        /// <summary>
        /// Position and size come from settings in the 1920×1080 space: X 960 becomes 0.5 of the
        /// screen width, and scale 100 gives a panel 0.178 of the screen wide. Colours follow a
        /// fixed precedence: over limit, then locked, then miss, then live, then idle.
        /// </summary>
        private void DrawLidarDisplay(bool scanning, uint now)
        {
            try
            {
                // The scale setting is clamped to 70–150 percent before use, matching the range
                // the wheel resize allows.
                float scale = Clamp(Settings.LidarDisplayScale, 70, 150) / 100f;
                float x = Clamp(Settings.LidarDisplayX, 0, VirtualScreenWidth) / 1920f;
                float y = Clamp(Settings.LidarDisplayY, 0, VirtualScreenHeight) / 1080f;
                float width = 0.178f * scale;
                float height = 0.185f * scale;

                bool locked = _lockedReading.Valid && now <= _readingUntil;
                bool live = _liveReading.Valid && scanning;
                bool miss = now <= _missUntil;
                // An unexpired lock is shown ahead of the live reading; valid is true only when
                // one of them actually applies.
                LidarReading reading = locked ? _lockedReading : _liveReading;
                bool valid = locked || live;
                bool overLimit = valid && reading.IsOverLimit;

                int accentR = overLimit ? 255 : (locked ? 88 : (miss ? 235 : (live ? 84 : 86)));
                int accentG = overLimit ? 174 : (locked ? 236 : (miss ? 72 : (live ? 226 : 170)));
                int accentB = overLimit ? 60 : (locked ? 138 : (miss ? 64 : (live ? 104 : 105)));

                // Status precedence: MOVE while the placement editor is open, then LOCKED, then
                // the scanning states, else STBY.
                string liveStatus = _displayPlacementMode ? "MOVE" : (locked ? "LOCKED" : (scanning ? (miss ? "MISS" : (live ? "LIVE" : "SCAN")) : "STBY"));
                string speedText = valid ? PadSpeed(reading.Speed) : "---";
                string speedUnit = Settings.LidarUseMetric ? "KPH" : "MPH";
                // Without a valid reading, dashes are shown with the unit from the current
                // setting, because the reading's own unit is empty.
                string distanceText = valid ? reading.Distance.ToString() + " " + reading.DistanceUnit.ToLowerInvariant() : "--- " + (Settings.LidarUseMetric ? "m" : "ft");
                string plateText = valid ? Shorten(reading.Plate, 10) : "NO LOCK";
                string modelText = valid ? Shorten(reading.Model, 12).ToUpperInvariant() : "NO TARGET";
                string dirText = valid ? Shorten(reading.Direction, 11) : (scanning ? "ACQUIRING" : "STANDBY");
                string qaText = valid ? reading.AimQuality : "READY";
                string sigText = valid ? reading.SignalStrength : (scanning ? "SEEK" : "IDLE");
                string plqText = valid && Settings.LidarPlateQuality ? reading.PlateQuality.Label : "--";

                // The settings give the panel centre, so the edges are derived from half the width
                // and height.
                float left = x - (width * 0.5f);
                float top = y - (height * 0.5f);
                float bottom = y + (height * 0.5f);

                DrawLidarDeviceShell(x, y, width, height, scale, accentR, accentG, accentB);

                TerminalRenderer.DrawText("LIDAR", left + (width * 0.135f), top + (height * 0.074f), 0.16f * scale, 205, 218, 224, 245, false);
                TerminalRenderer.DrawText("●", left + (width * 0.305f), top + (height * 0.071f), 0.118f * scale, accentR, accentG, accentB, 218, false);
                TerminalRenderer.DrawText(liveStatus, left + (width * 0.69f), top + (height * 0.074f), 0.145f * scale, accentR, accentG, accentB, 245, false);

                // The inner readout screen sits slightly left of centre in the upper part of the
                // panel, and its text is placed relative to that area.
                float screenX = x - (width * 0.035f);
                float screenY = top + (height * 0.345f);
                float screenWidth = width * 0.705f;
                float screenHeight = height * 0.315f;
                float screenLeft = screenX - (screenWidth * 0.5f);
                float screenTop = screenY - (screenHeight * 0.5f);

                TerminalRenderer.DrawRect(screenX, screenY, screenWidth, screenHeight + (0.006f * scale), 30, 35, 35, 235);
                TerminalRenderer.DrawRect(screenX, screenY, screenWidth - (0.006f * scale), screenHeight - (0.004f * scale), 0, 8, 5, 238);
                TerminalRenderer.DrawRect(screenX, screenY - (screenHeight * 0.41f), screenWidth * 0.92f, 0.0022f * scale, accentR, accentG, accentB, 170);
                TerminalRenderer.DrawRect(screenX, screenY + (screenHeight * 0.395f), screenWidth * 0.9f, 0.0022f * scale, 5, 42, 25, 160);

                int speedR = overLimit ? 255 : (valid ? 116 : 75);
                int speedG = overLimit ? 190 : (valid ? 255 : 145);
                int speedB = overLimit ? 82 : (valid ? 126 : 82);
                TerminalRenderer.DrawText(speedText, screenLeft + (screenWidth * 0.055f), screenTop + (screenHeight * 0.075f), 0.305f * scale, speedR, speedG, speedB, 255, false);
                TerminalRenderer.DrawText(speedUnit, screenLeft + (screenWidth * 0.355f), screenTop + (screenHeight * 0.185f), 0.115f * scale, 112, 210, 135, 232, false);
                TerminalRenderer.DrawText(distanceText, screenLeft + (screenWidth * 0.565f), screenTop + (screenHeight * 0.115f), 0.205f * scale, 120, 255, 135, 250, false);
                TerminalRenderer.DrawText(valid ? "RANGE" : "READY", screenLeft + (screenWidth * 0.575f), screenTop + (screenHeight * 0.5f), 0.105f * scale, 70, 145, 82, 215, false);

                if (overLimit)
                {
                    TerminalRenderer.DrawText("OVER", screenLeft + (screenWidth * 0.065f), screenTop + (screenHeight * 0.625f), 0.118f * scale, 255, 185, 70, 248, false);
                }
                else
                {
                    TerminalRenderer.DrawText(locked ? "HELD" : (live ? "LIVE" : (miss ? "MISS" : "IDLE")), screenLeft + (screenWidth * 0.065f), screenTop + (screenHeight * 0.625f), 0.118f * scale, accentR, accentG, accentB, 232, false);
                }

                float rowY = top + (height * 0.555f);
                float col1 = left + (width * 0.105f);
                float col2 = left + (width * 0.555f);
                TerminalRenderer.DrawText("PLATE", col1, rowY, 0.108f * scale, 122, 134, 137, 230, false);
                TerminalRenderer.DrawText(plateText, col1 + (width * 0.145f), rowY, 0.132f * scale, 218, 235, 230, 246, false);
                TerminalRenderer.DrawText("MODEL", col1, rowY + (height * 0.105f), 0.108f * scale, 122, 134, 137, 230, false);
                TerminalRenderer.DrawText(modelText, col1 + (width * 0.145f), rowY + (height * 0.105f), 0.118f * scale, 218, 235, 230, 238, false);
                TerminalRenderer.DrawText("DIR", col2, rowY, 0.108f * scale, 122, 134, 137, 230, false);
                TerminalRenderer.DrawText(dirText, col2 + (width * 0.092f), rowY, 0.118f * scale, 218, 235, 230, 238, false);
                TerminalRenderer.DrawText("SIG", col2, rowY + (height * 0.105f), 0.108f * scale, 122, 134, 137, 230, false);
                TerminalRenderer.DrawText(sigText + "  QA " + qaText, col2 + (width * 0.092f), rowY + (height * 0.105f), 0.113f * scale, accentR, accentG, accentB, 238, false);

                // The PLQ row appears only when plate quality is enabled; otherwise plqText would
                // be "--" anyway.
                if (Settings.LidarPlateQuality)
                {
                    TerminalRenderer.DrawText("PLQ " + plqText, col1, rowY + (height * 0.21f), 0.108f * scale, 156, 175, 177, 220, false);
                }

                // The auto-lock threshold row replaces the debug line whenever auto-lock is on.
                if (Settings.LidarAutoLockEnabled)
                {
                    string cfg = "AUTO > " + GetAutoLockSpeedLimit().ToString() + " " + speedUnit;
                    TerminalRenderer.DrawText(cfg, col2, rowY + (height * 0.21f), 0.108f * scale, 156, 175, 177, 220, false);
                }
                else if (Settings.LidarDebug)
                {
                    TerminalRenderer.DrawText(Shorten(_lastDebug, 18), col2, rowY + (height * 0.21f), 0.108f * scale, 230, 205, 120, 220, false);
                }

                float buttonY = bottom - (height * 0.125f);
                float buttonWidth = width * 0.135f;
                float buttonHeight = height * 0.118f;
                DrawLidarDeviceButton(left + (width * 0.195f), buttonY, buttonWidth, buttonHeight, "PWR", true, 178, 188, 188, scale);
                DrawLidarDeviceButton(left + (width * 0.37f), buttonY, buttonWidth, buttonHeight, "PLT", valid, 210, 218, 220, scale);
                DrawLidarDeviceButton(left + (width * 0.545f), buttonY, buttonWidth, buttonHeight, "SIG", scanning || locked, accentR, accentG, accentB, scale);
                // The last button shows OK with a green tint while locked and LOCK otherwise.
                DrawLidarDeviceButton(left + (width * 0.735f), buttonY, buttonWidth * 1.05f, buttonHeight, locked ? "OK" : "LOCK", locked, locked ? 82 : 130, locked ? 245 : 145, locked ? 94 : 150, scale);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the casing from rectangles centred on the panel centre, from the outer frame
        /// inward, with thin rule lines; only one rule uses the accent colour.
        /// </summary>
        private static void DrawLidarDeviceShell(float x, float y, float width, float height, float scale, int accentR, int accentG, int accentB)
        {
            float left = x - (width * 0.5f);
            float top = y - (height * 0.5f);
            TerminalRenderer.DrawRect(x, y, width, height, 18, 20, 21, 232);
            TerminalRenderer.DrawRect(x, y, width * 0.955f, height * 0.925f, 55, 58, 58, 240);
            TerminalRenderer.DrawRect(x, y, width * 0.9f, height * 0.835f, 17, 18, 19, 248);
            TerminalRenderer.DrawRect(x, top + (height * 0.1f), width * 0.765f, height * 0.08f, 42, 45, 46, 242);
            TerminalRenderer.DrawRect(x, y + (height * 0.382f), width * 0.76f, height * 0.17f, 38, 40, 40, 242);
            TerminalRenderer.DrawRect(left + (width * 0.11f), y + (height * 0.135f), width * 0.03f, height * 0.6f, 68, 70, 69, 170);
            TerminalRenderer.DrawRect(left + (width * 0.89f), y + (height * 0.135f), width * 0.03f, height * 0.6f, 68, 70, 69, 170);
            TerminalRenderer.DrawRect(x, top + (height * 0.06f), width * 0.83f, 0.0022f * scale, 150, 154, 152, 105);
            TerminalRenderer.DrawRect(x, y + (height * 0.48f), width * 0.73f, 0.002f * scale, accentR, accentG, accentB, 85);
            TerminalRenderer.DrawRect(x, top + (height * 0.465f), width * 0.82f, 0.002f * scale, 0, 0, 0, 160);
        }

        /// <summary>
        /// Inactive buttons get a darker face, a fainter top rule and lower text alpha.
        /// </summary>
        private static void DrawLidarDeviceButton(float x, float y, float width, float height, string label, bool active, int r, int g, int b, float scale)
        {
            TerminalRenderer.DrawRect(x, y, width, height, active ? 48 : 31, active ? 51 : 33, active ? 51 : 34, 238);
            TerminalRenderer.DrawRect(x, y - (height * 0.35f), width * 0.72f, 0.0018f * scale, 132, 136, 134, active ? 145 : 80);
            TerminalRenderer.DrawText(label, x, y - (height * 0.315f), 0.105f * scale, r, g, b, active ? 250 : 195, true);
        }

        /// <summary>
        /// Drawn at the fixed screen centre only while the weapon is equipped and scanning. The
        /// arms are longer when locked, and colour and label follow lock, live, miss, scan order.
        /// </summary>
        private void DrawLidarReticle(bool scanning, uint now)
        {
            try
            {
                if (!_wasEquipped || !scanning)
                {
                    return;
                }

                bool locked = _lockedReading.Valid && now <= _readingUntil;
                bool live = _liveReading.Valid && scanning;
                bool miss = now <= _missUntil;

                int r = locked ? 90 : (live ? 90 : (miss ? 235 : 120));
                int g = locked ? 235 : (live ? 220 : (miss ? 70 : 190));
                int b = locked ? 150 : (live ? 235 : (miss ? 70 : 230));
                int a = 215;
                float centerX = 0.5f;
                float centerY = 0.5f;
                float gap = 0.008f;
                float length = locked ? 0.020f : 0.015f;
                float thickness = 0.0016f;

                // Four crosshair pips around a center dot.
                TerminalRenderer.DrawRect(centerX - gap - (length * 0.5f), centerY, length, thickness, r, g, b, a);
                TerminalRenderer.DrawRect(centerX + gap + (length * 0.5f), centerY, length, thickness, r, g, b, a);
                TerminalRenderer.DrawRect(centerX, centerY - gap - (length * 0.5f), thickness, length, r, g, b, a);
                TerminalRenderer.DrawRect(centerX, centerY + gap + (length * 0.5f), thickness, length, r, g, b, a);
                TerminalRenderer.DrawRect(centerX, centerY, 0.0035f, 0.0035f, r, g, b, 175);

                string state = locked ? "LOCK" : (live ? "LIVE" : (miss ? "MISS" : "SCAN"));
                TerminalRenderer.DrawText(state, centerX + 0.017f, centerY + 0.020f, 0.18f, r, g, b, 230, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// At most every 300 ms, finds the vehicle of interest (live target first, then locked
        /// target, then a fresh aim search) and protects every non-player ped inside it. Any
        /// previously protected ped no longer in that vehicle is restored.
        /// </summary>
        private void CalmLidarVehicleOccupants(Ped player, uint now)
        {
            try
            {
                if (!SafeEntity.Exists(player) || now < _nextOccupantCalmAt)
                {
                    return;
                }

                _nextOccupantCalmAt = now + OccupantCalmIntervalMs;

                Vehicle targetVehicle = null;
                if (_liveReading.Valid && SafeEntity.Exists(_liveReading.Target))
                {
                    targetVehicle = _liveReading.Target;
                }
                else if (_lockedReading.Valid && SafeEntity.Exists(_lockedReading.Target))
                {
                    targetVehicle = _lockedReading.Target;
                }
                else
                {
                    targetVehicle = GetAimedVehicle(player);
                }

                // With no vehicle of interest, every protected ped is released at once.
                if (!SafeEntity.Exists(targetVehicle))
                {
                    ReleaseLidarProtectedOccupants();
                    return;
                }

                HashSet<Ped> current = new HashSet<Ped>();
                Ped[] peds = World.GetAllPeds();
                for (int i = 0; i < peds.Length; i++)
                {
                    Ped ped = peds[i];
                    if (!SafeEntity.Exists(ped) || ped == player || ped.IsDead || ped.IsPlayer)
                    {
                        continue;
                    }

                    bool inTargetVehicle = false;
                    try
                    {
                        inTargetVehicle = ped.IsInAnyVehicle(false) && SafeEntity.Exists(ped.CurrentVehicle) && ped.CurrentVehicle == targetVehicle;
                    }
                    catch
                    {
                    }

                    if (!inTargetVehicle)
                    {
                        continue;
                    }

                    current.Add(ped);
                    ProtectLidarOccupant(ped);
                }

                // Walking backwards keeps the indices valid while entries are removed.
                for (int i = _lidarProtectedOccupants.Count - 1; i >= 0; i--)
                {
                    Ped ped = _lidarProtectedOccupants[i];
                    if (!SafeEntity.Exists(ped) || !current.Contains(ped))
                    {
                        RestoreLidarOccupant(ped);
                        _lidarProtectedOccupants.RemoveAt(i);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called on every pass for each occupant, so the Contains check keeps the list free of
        /// duplicates. The native calls are repeated each time.
        /// </summary>
        private void ProtectLidarOccupant(Ped ped)
        {
            try
            {
                if (!SafeEntity.Exists(ped))
                {
                    return;
                }

                if (!_lidarProtectedOccupants.Contains(ped))
                {
                    _lidarProtectedOccupants.Add(ped);
                }

                NativeFunction.Natives.SET_PED_CAN_BE_TARGETTED(ped, false);
                try { NativeFunction.Natives.SET_PED_CAN_BE_TARGETTED_BY_PLAYER(ped, Game.LocalPlayer, false); } catch { }
                NativeFunction.Natives.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS(ped, true);
                try { ped.BlockPermanentEvents = true; } catch { }
                try { ped.KeepTasks = true; } catch { }
                try { NativeFunction.Natives.SET_PED_FLEE_ATTRIBUTES(ped, 0, false); } catch { }
                try { NativeFunction.Natives.SET_PED_COMBAT_ATTRIBUTES(ped, 17, true); } catch { }
                try { NativeFunction.Natives.SET_PED_COMBAT_ATTRIBUTES(ped, 46, true); } catch { }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Restores every listed ped that still exists, then empties the list, even if some
        /// restores failed.
        /// </summary>
        private void ReleaseLidarProtectedOccupants()
        {
            try
            {
                for (int i = _lidarProtectedOccupants.Count - 1; i >= 0; i--)
                {
                    RestoreLidarOccupant(_lidarProtectedOccupants[i]);
                }
                _lidarProtectedOccupants.Clear();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reverses the targeting and event-blocking changes; peds that no longer exist are
        /// skipped.
        /// </summary>
        private static void RestoreLidarOccupant(Ped ped)
        {
            try
            {
                if (!SafeEntity.Exists(ped))
                {
                    return;
                }

                NativeFunction.Natives.SET_PED_CAN_BE_TARGETTED(ped, true);
                try { NativeFunction.Natives.SET_PED_CAN_BE_TARGETTED_BY_PLAYER(ped, Game.LocalPlayer, true); } catch { }
                NativeFunction.Natives.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS(ped, false);
                try { ped.BlockPermanentEvents = false; } catch { }
                try { ped.KeepTasks = false; } catch { }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Disables player firing and the attack, reload and melee controls on pad 0. Tick repeats
        /// this on every tick after the grace period, then records the block for
        /// RestorePlayerFiring.
        /// </summary>
        private void BlockActualGunFire()
        {
            try
            {
                NativeFunction.Natives.DISABLE_PLAYER_FIRING(Game.LocalPlayer, true);
                DisableControl(InputAttack);
                DisableControl(InputAttack2);
                DisableControl(InputVehicleAttack);
                DisableControl(InputVehicleAttack2);
                DisableControl(InputVehiclePassengerAttack);
                DisableControl(InputReload);
                DisableControl(InputMeleeAttackLight);
                DisableControl(InputMeleeAttackHeavy);
                DisableControl(InputMeleeAttackAlternate);
                DisableControl(InputMeleeAttack1);
                DisableControl(InputMeleeAttack2);
                _firingBlocked = true;
            }
            catch
            {
            }
        }

        private void ApplyLidarNonThreateningControlLock()
        {
            // Keep this separate from BlockActualGunFire so it never disables the
            // normal ADS controls when the player is just aiming with the Lidar gun.
            try
            {
                DisableControl(InputAttack);
                DisableControl(InputAttack2);
                DisableControl(InputVehicleAttack);
                DisableControl(InputVehicleAttack2);
                DisableControl(InputVehiclePassengerAttack);
                DisableControl(InputReload);
                DisableControl(InputMeleeAttackLight);
                DisableControl(InputMeleeAttackHeavy);
                DisableControl(InputMeleeAttackAlternate);
                DisableControl(InputMeleeAttack1);
                DisableControl(InputMeleeAttack2);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The flag is cleared in finally, so a failing native call does not make every later
        /// restore attempt repeat.
        /// </summary>
        private void RestorePlayerFiring()
        {
            if (!_firingBlocked)
            {
                return;
            }

            try
            {
                NativeFunction.Natives.DISABLE_PLAYER_FIRING(Game.LocalPlayer, false);
            }
            catch
            {
            }
            finally
            {
                _firingBlocked = false;
            }
        }

        /// <summary>
        /// Because Tick disables these controls, their state is read through the disabled-aware
        /// helper.
        /// </summary>
        private bool IsTriggerPressed()
        {
            try
            {
                return IsControlPressedOrDisabled(InputAttack)
                    || IsControlPressedOrDisabled(InputAttack2)
                    || IsControlPressedOrDisabled(InputVehicleAttack)
                    || IsControlPressedOrDisabled(InputVehicleAttack2)
                    || IsControlPressedOrDisabled(InputVehiclePassengerAttack);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// When the player is not in a vehicle, or the vehicle check throws, only the on-foot aim
        /// control counts.
        /// </summary>
        private bool IsLidarScanInputPressed(Ped player)
        {
            // In a vehicle the aim input appears as INPUT_VEH_AIM instead of INPUT_AIM.
            // Accept both so foot and vehicle ADS both expose a Lidar reading.
            try
            {
                if (SafeEntity.Exists(player) && player.IsInAnyVehicle(false))
                {
                    return IsControlPressedOrDisabled(InputVehicleAim)
                        || IsControlPressedOrDisabled(InputVehiclePassengerAim)
                        || IsControlPressedOrDisabled(InputAim);
                }
            }
            catch
            {
            }

            return IsControlPressedOrDisabled(InputAim);
        }

        /// <summary>
        /// Checks the disabled-control state first, then the normal state, on pad 0; errors count
        /// as not pressed.
        /// </summary>
        private static bool IsControlPressedOrDisabled(int control)
        {
            try
            {
                if (NativeFunction.Natives.IS_DISABLED_CONTROL_PRESSED<bool>(0, control))
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                return (bool)NativeFunction.Natives.IS_CONTROL_PRESSED<bool>(0, control);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Mouse buttons are mapped to game controls, since the game disables their attack input.
        /// LButton follows the trigger controls and RButton the aim controls; other keys are read
        /// directly.
        /// </summary>
        private bool IsLockKeyDown()
        {
            try
            {
                Keys key = Settings.LidarLockKey;
                if (key == Keys.None)
                {
                    return false;
                }

                if (key == Keys.LButton)
                {
                    return IsTriggerPressed();
                }

                if (key == Keys.RButton)
                {
                    return IsControlPressedOrDisabled(InputAim) || IsControlPressedOrDisabled(InputVehicleAim) || IsControlPressedOrDisabled(InputVehiclePassengerAim);
                }

                return Game.IsKeyDownRightNow(key);
            }
            catch
            {
                return false;
            }
        }

        private bool IsAiming(Ped player)
        {
            try
            {
                if (SafeEntity.Exists(player) && player.IsInAnyVehicle(false))
                {
                    return IsControlPressedOrDisabled(InputVehicleAim) || IsControlPressedOrDisabled(InputVehiclePassengerAim) || IsControlPressedOrDisabled(InputAim);
                }
            }
            catch
            {
            }

            try
            {
                return IsControlPressedOrDisabled(InputAim);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compares the hash of the currently selected weapon with the cached hash of the
        /// configured weapon name.
        /// </summary>
        private bool IsLidarWeaponEquipped(Ped player)
        {
            if (!SafeEntity.Exists(player))
            {
                return false;
            }

            try
            {
                RefreshWeaponAssetIfNeeded();
                uint selected = (uint)NativeFunction.Natives.GET_SELECTED_PED_WEAPON<uint>(player);
                return selected == _cachedWeaponHash;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The name comparison ignores case, but a null asset forces a rebuild, so a bad weapon
        /// name is retried and logged on every call.
        /// </summary>
        private void RefreshWeaponAssetIfNeeded()
        {
            string normalized = NormalizeWeaponName(Settings.LidarWeaponName);
            if (string.Equals(normalized, _cachedWeaponName, StringComparison.OrdinalIgnoreCase) && _cachedWeaponAsset != null)
            {
                return;
            }

            _cachedWeaponName = normalized;
            _cachedWeaponHash = SafeWeaponHash(normalized);

            // Create the WeaponAsset directly from the configured weapon name.
            try
            {
                _cachedWeaponAsset = new WeaponAsset(normalized);
                _weaponAvailable = true;
            }
            catch (Exception ex)
            {
                _cachedWeaponAsset = null;
                _weaponAvailable = false;
                Logger.Warn("Lidar Gun weapon asset failed for " + normalized + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Tries the library hash first, then the hash native, and returns 0 if both throw.
        /// </summary>
        private uint SafeWeaponHash(string weaponName)
        {
            try
            {
                return Game.GetHashKey(weaponName);
            }
            catch
            {
                try
                {
                    return (uint)NativeFunction.Natives.GET_HASH_KEY<uint>(weaponName);
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// A blank setting falls back to a built-in weapon name; otherwise the name is trimmed and
        /// upper-cased, so " weapon_stungun " becomes "WEAPON_STUNGUN".
        /// </summary>
        private static string NormalizeWeaponName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "WEAPON_VINTAGEPISTOL";
            }

            return value.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Examples: 0 becomes 305, 20 becomes 35, and 1000 becomes 750.
        /// </summary>
        private float GetMaxDistanceMeters()
        {
            float value = Settings.LidarMaxDistanceMeters;
            if (value <= 0f) value = DefaultMaxDistanceMeters;
            if (value < 35f) value = 35f;
            if (value > 750f) value = 750f;
            return value;
        }

        /// <summary>
        /// The setting is clamped to 5–200 in display units; for example, 0 becomes 5.
        /// </summary>
        private int GetAutoLockSpeedLimit()
        {
            int value = Settings.LidarAutoLockSpeedLimit;
            if (value < 5) value = 5;
            if (value > 200) value = 200;
            return value;
        }

        /// <summary>
        /// Null-checks the whole path to the flag, so a missing context or config section reads as
        /// disabled.
        /// </summary>
        private bool IsEnabled()
        {
            return _context != null
                && _context.Config != null
                && _context.Config.PatrolTools != null
                && _context.Config.PatrolTools.EnableLidarGun;
        }

        /// <summary>
        /// No null checks of its own; the null checks are done in IsEnabled.
        /// </summary>
        private PatrolToolsSection Settings
        {
            get { return _context.Config.PatrolTools; }
        }

        /// <summary>
        /// A volume of 0 or less mutes; when the sound file cannot be found the player is null and
        /// nothing plays.
        /// </summary>
        private void PlayBeep(bool locked)
        {
            int volume = Clamp(Settings.LidarVolume, 0, 5);
            if (volume <= 0)
            {
                return;
            }

            try
            {
                SoundPlayer player = locked ? GetOrCreateLockPlayer() : GetOrCreateMissPlayer();
                if (player != null)
                {
                    player.Play();
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Lidar Gun beep failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Created on first use and preloaded asynchronously. If the file is missing the field
        /// stays null and the path is looked up again on the next call.
        /// </summary>
        private SoundPlayer GetOrCreateLockPlayer()
        {
            lock (_soundLock)
            {
                if (_lockPlayer == null)
                {
                    string path = ResolveSoundPath(LockSoundName);
                    if (!string.IsNullOrEmpty(path))
                    {
                        _lockPlayer = new SoundPlayer(path);
                        try { _lockPlayer.LoadAsync(); } catch { }
                    }
                }

                return _lockPlayer;
            }
        }

        private SoundPlayer GetOrCreateMissPlayer()
        {
            lock (_soundLock)
            {
                if (_missPlayer == null)
                {
                    string path = ResolveSoundPath(MissSoundName);
                    if (!string.IsNullOrEmpty(path))
                    {
                        _missPlayer = new SoundPlayer(path);
                        try { _missPlayer.LoadAsync(); } catch { }
                    }
                }

                return _missPlayer;
            }
        }

        /// <summary>
        /// Returns null when neither the current nor the fallback file exists, or when path work
        /// throws.
        /// </summary>
        private string ResolveSoundPath(string fileName)
        {
            try
            {
                string preferred = Path.Combine(PatrolSuitePaths.PluginFolderPath, "Audio", AudioFolderName, fileName);
                if (File.Exists(preferred))
                {
                    return preferred;
                }

                // Fall back to the older Laser_* file names.
                string legacyLock = Path.Combine(PatrolSuitePaths.PluginFolderPath, "Audio", AudioFolderName, "Laser_Lock.wav");
                // Each fallback name is only used for its matching request: lock for the lock
                // sound, miss for the miss sound.
                string legacyMiss = Path.Combine(PatrolSuitePaths.PluginFolderPath, "Audio", AudioFolderName, "Laser_Miss.wav");
                if (fileName == LockSoundName && File.Exists(legacyLock)) return legacyLock;
                if (fileName == MissSoundName && File.Exists(legacyMiss)) return legacyMiss;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Each player is stopped in its own try, so a failure on one does not skip the other.
        /// </summary>
        private void StopSounds()
        {
            try { if (_lockPlayer != null) _lockPlayer.Stop(); } catch { }
            try { if (_missPlayer != null) _missPlayer.Stop(); } catch { }
        }

        /// <summary>
        /// Runs instead of normal weapon handling every tick while the editor is open. It redraws
        /// the panel, reshows help every 1500 ms, handles dragging, nudging and resizing, and saves
        /// on an exit key press edge.
        /// </summary>
        private void HandleDisplayPlacementEditor()
        {
            ApplyDisplayPlacementControlLock();
            DrawLidarDisplay(false, Game.GameTime);

            if (Game.GameTime - _lastPlacementHelpTime > 1500)
            {
                _lastPlacementHelpTime = Game.GameTime;
                Game.DisplayHelp("Lidar Display~n~Place your mouse over the display and drag~n~Mouse wheel: resize | Arrow keys/numpad: nudge~n~ENTER / BACKSPACE / ESC: save", 1500);
            }

            int mouseX;
            int mouseY;
            UpdateDisplayPlacementCursor(out mouseX, out mouseY);
            bool leftDown = IsLeftMouseDown();

            int boundsLeft;
            int boundsTop;
            int boundsWidth;
            int boundsHeight;
            GetDisplayBoundsPixels(out boundsLeft, out boundsTop, out boundsWidth, out boundsHeight);
            bool overDisplay = IsPointInside(mouseX, mouseY, boundsLeft, boundsTop, boundsWidth, boundsHeight);

            // Drag example: display at X 960 and a click at 1000 gives an offset of 40; moving the
            // mouse to 1100 puts the display at 1060.
            if (leftDown && !_leftMouseWasDown)
            {
                if (overDisplay)
                {
                    _displayPlacementDragging = true;
                    _dragOffsetX = mouseX - Settings.LidarDisplayX;
                    _dragOffsetY = mouseY - Settings.LidarDisplayY;
                }
                else
                {
                    _displayPlacementDragging = false;
                }
            }

            if (!leftDown)
            {
                _displayPlacementDragging = false;
            }

            if (_displayPlacementDragging)
            {
                // The clamp keeps the whole hit box on screen; at scale 100 the box is 350 px
                // wide, so X stays between 175 and 1745.
                Settings.LidarDisplayX = Clamp(mouseX - _dragOffsetX, boundsWidth / 2, VirtualScreenWidth - (boundsWidth / 2));
                Settings.LidarDisplayY = Clamp(mouseY - _dragOffsetY, boundsHeight / 2, VirtualScreenHeight - (boundsHeight / 2));
            }

            ApplyDisplayKeyboardNudge();
            ApplyDisplayWheelResize();
            ApplyNativeCursorFrame();

            bool enterDown = Game.IsKeyDownRightNow(Keys.Enter);
            bool backDown = Game.IsKeyDownRightNow(Keys.Back);
            bool escapeDown = Game.IsKeyDownRightNow(Keys.Escape);
            // Any of the three keys exits on its press edge, and all three save.
            bool exitRequested = (enterDown && !_enterWasDown)
                || (backDown && !_placementBackWasDown)
                || (escapeDown && !_escapeWasDown);

            if (exitRequested)
            {
                FinishDisplayPlacementEditor(true);
            }

            _enterWasDown = enterDown;
            _placementBackWasDown = backDown;
            _escapeWasDown = escapeDown;
            _leftMouseWasDown = leftDown;
        }

        /// <summary>
        /// Does nothing if the editor is not open. Position and scale edits stay in the in-memory
        /// config either way; save only controls whether they are written out.
        /// </summary>
        private void FinishDisplayPlacementEditor(bool save)
        {
            if (!_displayPlacementMode)
            {
                return;
            }

            _displayPlacementMode = false;
            _displayPlacementDragging = false;

            if (save && _context != null && _context.ConfigManager != null)
            {
                _context.ConfigManager.Save(_context.Config);
                Logger.Info("Lidar display position saved.");
            }
        }

        /// <summary>
        /// The display centre is clamped into the virtual screen to give the starting cursor
        /// position.
        /// </summary>
        private void SeedDisplayPlacementCursor()
        {
            _virtualCursorX = Clamp(_context.Config.PatrolTools.LidarDisplayX, 0, VirtualScreenWidth - 1);
            _virtualCursorY = Clamp(_context.Config.PatrolTools.LidarDisplayY, 0, VirtualScreenHeight - 1);
            _virtualCursorReady = true;
        }

        /// <summary>
        /// An absolute mouse position is used when it falls inside the virtual screen and is not
        /// within 2 px of the top-left corner. Axis input on controls 1 and 2 then moves the cursor
        /// by 34 px per unit; for example, 0.1 moves it 3 px.
        /// </summary>
        private void UpdateDisplayPlacementCursor(out int x, out int y)
        {
            if (!_virtualCursorReady)
            {
                SeedDisplayPlacementCursor();
            }

            ApplyNativeCursorFrame();

            int mouseX;
            int mouseY;
            if (TryGetMousePosition(out mouseX, out mouseY)
                && IsPointInside(mouseX, mouseY, 0, 0, VirtualScreenWidth, VirtualScreenHeight)
                && (mouseX > 2 || mouseY > 2))
            {
                _virtualCursorX = mouseX;
                _virtualCursorY = mouseY;
            }

            float axisX = ReadDisabledAxis(1);
            float axisY = ReadDisabledAxis(2);
            if (Math.Abs(axisX) > 0.002f || Math.Abs(axisY) > 0.002f)
            {
                _virtualCursorX = Clamp(_virtualCursorX + (int)Math.Round(axisX * 34f), 0, VirtualScreenWidth - 1);
                _virtualCursorY = Clamp(_virtualCursorY + (int)Math.Round(axisY * 34f), 0, VirtualScreenHeight - 1);
            }

            x = _virtualCursorX;
            y = _virtualCursorY;
        }

        /// <summary>
        /// While an arrow or numpad key is held, the display moves 3 px per tick, or 12 px with
        /// Shift, and stays inside the virtual screen.
        /// </summary>
        private void ApplyDisplayKeyboardNudge()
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

            Settings.LidarDisplayX = Clamp(Settings.LidarDisplayX + dx, 0, VirtualScreenWidth - 1);
            Settings.LidarDisplayY = Clamp(Settings.LidarDisplayY + dy, 0, VirtualScreenHeight - 1);
        }

        /// <summary>
        /// Only the sign of the wheel delta is used, giving a 5-point scale step per tick within
        /// 70–150.
        /// </summary>
        private void ApplyDisplayWheelResize()
        {
            int wheelDelta;
            try
            {
                wheelDelta = Game.GetMouseWheelDelta();
            }
            catch
            {
                wheelDelta = 0;
            }

            if (wheelDelta > 0)
            {
                Settings.LidarDisplayScale = Clamp(Settings.LidarDisplayScale + 5, 70, 150);
            }
            else if (wheelDelta < 0)
            {
                Settings.LidarDisplayScale = Clamp(Settings.LidarDisplayScale - 5, 70, 150);
            }
        }

        /// <summary>
        /// The hit box is 350×205 virtual pixels at scale 100; at 150 it is 525×308, clamped so its
        /// top-left stays on screen.
        /// </summary>
        private void GetDisplayBoundsPixels(out int left, out int top, out int width, out int height)
        {
            float scale = Clamp(Settings.LidarDisplayScale, 70, 150) / 100f;
            width = (int)Math.Round(350f * scale);
            height = (int)Math.Round(205f * scale);
            left = Clamp(Settings.LidarDisplayX - (width / 2), 0, Math.Max(0, VirtualScreenWidth - width));
            top = Clamp(Settings.LidarDisplayY - (height / 2), 0, Math.Max(0, VirtualScreenHeight - height));
        }

        /// <summary>
        /// Disables controls 1 and 2 together with the aim and attack controls;
        /// UpdateDisplayPlacementCursor reads 1 and 2 back as disabled axes.
        /// </summary>
        private static void ApplyDisplayPlacementControlLock()
        {
            ApplyNativeCursorFrame();
            DisableControl(1);
            DisableControl(2);
            DisableControl(InputAttack);
            DisableControl(InputAim);
            DisableControl(InputVehicleAim);
            DisableControl(InputVehicleAttack);
            DisableControl(InputVehicleAttack2);
            DisableControl(InputVehiclePassengerAim);
            DisableControl(InputVehiclePassengerAttack);
        }

        /// <summary>
        /// The two pairs of cursor natives are tried separately, so a failure in one pair does not
        /// skip the other.
        /// </summary>
        private static void ApplyNativeCursorFrame()
        {
            try
            {
                NativeFunction.Natives.SET_MOUSE_CURSOR_THIS_FRAME();
                NativeFunction.Natives.SET_MOUSE_CURSOR_STYLE(1);
            }
            catch
            {
            }

            try
            {
                NativeFunction.Natives.SET_MOUSE_CURSOR_ACTIVE_THIS_FRAME();
                NativeFunction.Natives.SET_MOUSE_CURSOR_SPRITE(1);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Disables the control on pad 0; failures are ignored.
        /// </summary>
        private static void DisableControl(int control)
        {
            try
            {
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, control, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns 0 when the native fails, which leaves the cursor unmoved.
        /// </summary>
        private static float ReadDisabledAxis(int control)
        {
            try
            {
                return (float)NativeFunction.Natives.GET_DISABLED_CONTROL_NORMAL<float>(0, control);
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// The raw key state is checked first, then the disabled attack control, since the editor
        /// disables attack.
        /// </summary>
        private static bool IsLeftMouseDown()
        {
            try
            {
                if (Game.IsKeyDownRightNow(Keys.LButton))
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                return (bool)NativeFunction.Natives.IS_DISABLED_CONTROL_PRESSED<bool>(0, InputAttack);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The window-relative cursor is preferred; the game mouse state is used as a fallback and
        /// its coordinates are taken as they are.
        /// </summary>
        private bool TryGetMousePosition(out int x, out int y)
        {
            x = 0;
            y = 0;

            if (TryGetWindowMousePosition(out x, out y))
            {
                return true;
            }

            // Fall back to the mouse state reported by the game.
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
        /// Scales client coordinates into the virtual space; for example, a 2560×1440 client with
        /// the cursor at (1280, 720) gives (960, 540). Points outside the client area fail.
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
        /// Both edges are inclusive, so a point exactly on the right or bottom edge counts as
        /// inside.
        /// </summary>
        private static bool IsPointInside(int x, int y, int left, int top, int width, int height)
        {
            return x >= left && x <= left + width && y >= top && y <= top + height;
        }

        /// <summary>
        /// Shown only with the setting on and an unexpired lock whose vehicle exists. An existing
        /// blip on the same vehicle is kept, any other is replaced, and errors remove it.
        /// </summary>
        private void UpdateTrackingBlip(uint now)
        {
            bool shouldShow = Settings.LidarTrackingBlip && _lockedReading.Valid && now <= _readingUntil && SafeEntity.Exists(_lockedReading.Target);
            if (!shouldShow)
            {
                DeleteTrackingBlip();
                return;
            }

            try
            {
                if (_trackingBlip != null && _trackingBlip.Exists() && SafeEntity.Exists(_trackingBlipVehicle) && _trackingBlipVehicle == _lockedReading.Target)
                {
                    return;
                }

                DeleteTrackingBlip();
                _trackingBlipVehicle = _lockedReading.Target;
                _trackingBlip = _lockedReading.Target.AttachBlip();
                if (_trackingBlip != null && _trackingBlip.Exists())
                {
                    _trackingBlip.Color = Color.Yellow;
                    _trackingBlip.Scale = 0.72f;
                    _trackingBlip.Name = "Patrol Suite Lidar Target";
                }
            }
            catch
            {
                DeleteTrackingBlip();
            }
        }

        /// <summary>
        /// The fields are cleared even when deletion throws, so the next update always creates a
        /// fresh blip.
        /// </summary>
        private void DeleteTrackingBlip()
        {
            try
            {
                if (_trackingBlip != null && _trackingBlip.Exists())
                {
                    _trackingBlip.Delete();
                }
            }
            catch
            {
            }

            _trackingBlip = null;
            _trackingBlipVehicle = null;
        }

        /// <summary>
        /// Vehicles slower than 0.8 m/s read STATIONARY. Otherwise the vehicle's heading is
        /// compared with the direction to the player.
        /// </summary>
        private static string EstimateTargetDirection(Ped player, Vehicle vehicle)
        {
            try
            {
                if (!SafeEntity.Exists(player) || !SafeEntity.Exists(vehicle) || Math.Abs(vehicle.Speed) < 0.8f)
                {
                    return "STATIONARY";
                }

                // Positive dot means the vehicle is traveling toward the Lidar gun operator.
                // Negative dot means the target is moving away from the operator.
                Vector3 toPlayer = Normalize(player.Position - vehicle.Position);
                // An absolute dot below 0.35 means the heading is more than about 70 degrees off
                // the line to the player, so the vehicle is CROSSING; for example, a dot of 0.9
                // reads APPROACHING.
                Vector3 forward = Normalize(NativeFunction.Natives.GET_ENTITY_FORWARD_VECTOR<Vector3>(vehicle));
                float dot = Dot(forward, toPlayer);
                float alignment = Math.Abs(dot);
                if (alignment < 0.35f)
                {
                    return "CROSSING";
                }

                return dot > 0f ? "APPROACHING" : "RECEDING";
            }
            catch
            {
                return "UNKNOWN";
            }
        }

        /// <summary>
        /// Grades by beam miss and distance; for example, a 0.3 m miss at 150 m is too far for PIN
        /// and reads GOOD, while a 1.2 m miss reads FAIR at any distance.
        /// </summary>
        private static string EstimateAimQuality(Ped player, Vehicle vehicle, float distance)
        {
            try
            {
                if (!SafeEntity.Exists(player) || !SafeEntity.Exists(vehicle)) return "UNK";
                Vector3 origin = GetGameplayCameraPosition();
                Vector3 forward = Normalize(GetGameplayCameraDirection());
                float missMeters = EstimateBeamMissMeters(origin, forward, GetVehicleLidarAimPoint(vehicle));
                if (missMeters < 0.45f && distance < 120f) return "PIN";
                if (missMeters < 0.90f && distance < 190f) return "GOOD";
                if (missMeters < 1.65f) return "FAIR";
                return "WEAK";
            }
            catch
            {
                return "UNK";
            }
        }

        /// <summary>
        /// Starts from 100 and subtracts distance bands and 22 points per metre of beam miss; for
        /// example, 170 m with a 0.5 m miss gives 100 − 35 − 11 = 54, which is MED.
        /// </summary>
        private static string EstimateSignalStrength(Ped player, Vehicle vehicle, float distance)
        {
            try
            {
                int score = 100;
                if (distance > 220f) score -= 55;
                else if (distance > 155f) score -= 35;
                else if (distance > 95f) score -= 15;

                Vector3 origin = GetGameplayCameraPosition();
                Vector3 forward = Normalize(GetGameplayCameraDirection());
                float missMeters = EstimateBeamMissMeters(origin, forward, GetVehicleLidarAimPoint(vehicle));
                score -= (int)Math.Round(missMeters * 22f);
                if (score >= 78) return "HIGH";
                if (score >= 52) return "MED";
                if (score >= 26) return "LOW";
                return "POOR";
            }
            catch
            {
                return "UNK";
            }
        }

        /// <summary>
        /// With quality disabled, or with a missing ped or vehicle, the plate is shown as read and
        /// labelled HIGH. Otherwise a confidence score decides whether it is shown, masked or
        /// hidden.
        /// </summary>
        private static PlateQuality BuildPlateQuality(Ped player, Vehicle vehicle, float distance, string rawPlate, bool enabled)
        {
            PlateQuality quality = new PlateQuality();
            quality.DisplayPlate = string.IsNullOrWhiteSpace(rawPlate) ? "UNKNOWN" : rawPlate.Trim();
            quality.Label = "HIGH";

            if (!enabled || !SafeEntity.Exists(player) || !SafeEntity.Exists(vehicle))
            {
                return quality;
            }

            // This is an in-world readability estimate, not a GTA plate truth source.
            int confidence = 100;

            // Distance bands reduce confidence; for example, 150 m costs 35 points.
            if (distance > 190f) confidence -= 55;
            else if (distance > 135f) confidence -= 35;
            else if (distance > 85f) confidence -= 18;

            try
            {
                Vector3 toPlayer = Normalize(player.Position - vehicle.Position);
                Vector3 hood = Normalize(NativeFunction.Natives.GET_ENTITY_FORWARD_VECTOR<Vector3>(vehicle));
                // The absolute dot between the vehicle heading and the direction to the player is
                // low when the player sees the vehicle side-on. Example: 150 m plus a dot of 0.3
                // gives 100 − 35 − 25 = 40, so the plate is masked and labelled LOW.
                float dot = Math.Abs(Dot(hood, toPlayer));

                // Broad-side reads are deliberately bad.
                if (dot < 0.25f) confidence -= 45;
                else if (dot < 0.45f) confidence -= 25;
            }
            catch
            {
                confidence -= 10;
            }

            if (confidence < 25)
            {
                quality.DisplayPlate = "UNKNOWN";
                quality.Label = "LOW";
            }
            else if (confidence < 55)
            {
                quality.DisplayPlate = MaskPlate(quality.DisplayPlate);
                quality.Label = "LOW";
            }
            else if (confidence < 78)
            {
                quality.Label = "MED";
            }
            else
            {
                quality.Label = "HIGH";
            }

            return quality;
        }

        /// <summary>
        /// Keeps only the ends of the plate: "AB" becomes "A*", "AB12" becomes "A**2", and
        /// "ABC1234" becomes "AB**34".
        /// </summary>
        private static string MaskPlate(string plate)
        {
            if (string.IsNullOrWhiteSpace(plate) || plate.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase))
            {
                return "UNKNOWN";
            }

            plate = plate.Trim();
            if (plate.Length <= 2)
            {
                return plate.Substring(0, 1) + "*";
            }

            if (plate.Length <= 4)
            {
                return plate.Substring(0, 1) + "**" + plate.Substring(plate.Length - 1);
            }

            return plate.Substring(0, 2) + "**" + plate.Substring(plate.Length - 2);
        }

        /// <summary>
        /// A blank plate, or an exception while reading it, gives "UNKNOWN".
        /// </summary>
        private static string SafePlate(Vehicle vehicle)
        {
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
        /// An exception while reading the model gives "Vehicle".
        /// </summary>
        private static string SafeModelName(Vehicle vehicle)
        {
            try
            {
                Model model = vehicle.Model;
                return model.Name;
            }
            catch
            {
                return "Vehicle";
            }
        }

        private static int ConvertSpeedToMph(float speed)
        {
            return (int)Math.Round(speed * 2.23694f);
        }

        private static int ConvertSpeedToKph(float speed)
        {
            return (int)Math.Round(speed * 3.6f);
        }

        /// <summary>
        /// Clamped to 0–999 and zero-padded to three digits, so 7 shows as "007".
        /// </summary>
        private static string PadSpeed(int speed)
        {
            if (speed < 0) speed = 0;
            if (speed > 999) speed = 999;
            return speed.ToString("000");
        }

        /// <summary>
        /// Null or empty values show as "UNKNOWN"; longer values are cut to max characters with no
        /// ellipsis.
        /// </summary>
        private static string Shorten(string value, int max)
        {
            if (string.IsNullOrEmpty(value)) return "UNKNOWN";
            return value.Length <= max ? value : value.Substring(0, max);
        }

        /// <summary>
        /// Builds a unit vector from the camera's pitch (X) and yaw (Z) in degrees. Yaw 0 and pitch
        /// 0 give (0, 1, 0), and yaw 90 gives (−1, 0, 0). On failure it returns (0, 1, 0).
        /// </summary>
        private static Vector3 GetGameplayCameraDirection()
        {
            try
            {
                Vector3 rot = (Vector3)NativeFunction.Natives.GET_GAMEPLAY_CAM_ROT<Vector3>(2);
                float pitch = DegreesToRadians(rot.X);
                float yaw = DegreesToRadians(rot.Z);
                float cosPitch = (float)Math.Cos(pitch);

                return new Vector3(
                    (float)(-Math.Sin(yaw) * cosPitch),
                    (float)(Math.Cos(yaw) * cosPitch),
                    (float)Math.Sin(pitch));
            }
            catch
            {
                return new Vector3(0f, 1f, 0f);
            }
        }

        /// <summary>
        /// Falls back to the player position if the camera native fails.
        /// </summary>
        private static Vector3 GetGameplayCameraPosition()
        {
            try
            {
                return (Vector3)NativeFunction.Natives.GET_GAMEPLAY_CAM_COORD<Vector3>();
            }
            catch
            {
                return Game.LocalPlayer.Character.Position;
            }
        }

        private static float DegreesToRadians(float degrees)
        {
            return degrees * (float)Math.PI / 180.0f;
        }

        private static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            float dz = a.Z - b.Z;
            return (float)Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        }

        /// <summary>
        /// Vectors shorter than 0.001 return (0, 1, 0) instead of dividing by a near-zero length.
        /// </summary>
        private static Vector3 Normalize(Vector3 value)
        {
            float len = (float)Math.Sqrt((value.X * value.X) + (value.Y * value.Y) + (value.Z * value.Z));
            if (len < 0.001f)
            {
                return new Vector3(0f, 1f, 0f);
            }

            return new Vector3(value.X / len, value.Y / len, value.Z / len);
        }

        private static float Dot(Vector3 a, Vector3 b)
        {
            return (a.X * b.X) + (a.Y * b.Y) + (a.Z * b.Z);
        }

        /// <summary>
        /// Both bounds are inclusive; for example, Clamp(160, 70, 150) returns 150.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
