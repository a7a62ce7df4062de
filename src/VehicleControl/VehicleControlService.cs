/*
 * Runs once per game tick to drive the local player's driver-seat features: Tick checks the config
 * and the player, then goes to the on-foot reset, the display placement editor, or the in-vehicle
 * handlers for seatbelt, exit control and automatic features. Per-vehicle state lives in fields,
 * and OnVehicleChanged clears it when the player's vehicle differs from the last one seen. Timing
 * compares Game.GameTime milliseconds against stored deadlines, where zero usually means no
 * deadline is pending. The seatbelt chime is driven through the winmm MCI string interface under
 * one fixed alias, so an open chime must be closed before it is reopened.
 */
#nullable disable
using System;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using PatrolSuite.Core;
using PatrolSuite.Utilities;
using Rage;
using Rage.Native;

namespace PatrolSuite.VehicleControl;

/// <summary>
/// Native driver-seat control suite: seatbelt, smart exit, window controls
/// and related per-vehicle features.
/// </summary>
public sealed partial class VehicleControlService
{
    /// <summary>
    /// In the game's native seat numbering the driver seat is -1 and the front passenger seat is 0.
    /// </summary>
    private const int DriverSeatIndex = -1;
    private const int FrontPassengerSeatIndex = 0;
    private const int DriverDoorIndex = 0;

    // Double-tap exits smartly; holding past HoldExitNormallyMs performs a
    // normal exit.
    private const uint ExitTapWindowMs = 450;
    /// <summary>
    /// The hold threshold is shorter than the tap window. A press released before 425 ms counts as
    /// a tap, and the next tap must be released within 450 ms of the previous tap's release to
    /// count as a double tap.
    /// </summary>
    private const uint HoldExitNormallyMs = 425;
    /// <summary>
    /// Input is ignored for 900 ms after any exit made by HandleSmartExit.
    /// </summary>
    private const uint ExitControlCooldownMs = 900;

    private const uint EngineHoldGraceMs = 4500;

    private const uint DoorCloseDelayMs = 850;

    private const float AutoCancelTurnDegrees   = 28f;
    private const float AutoCancelReturnSteer   = 7f;
    private const float AutoCancelMinimumSpeed  = 2f;
    private const uint  BrakeHeatUpdateMs       = 100;
    private const uint  DamageUpdateMs          = 250;
    private const int   BrakeHeatWarmThreshold  = 2500;
    private const int   BrakeHeatHotThreshold   = 5000;
    private const int   BrakeHeatCriticalThreshold = 9000;
    private const float RolloverRollThreshold   = 75f;
    private const float RolloverMaxSpeed        = 2f;
    private const float FriendlyHonkRadius      = 30f;
    private const uint  FriendlyHonkCooldownMs  = 1200;
    private const uint  EngineOffHoldMs         = 900;
    private const uint  SeatbeltChimeRetryMs    = 900;
    private const uint  SeatbeltChimePulseMs    = 1150;

    /// <summary>
    /// 1 mph is exactly 0.44704 m/s, and the next constant is its reciprocal. For example, a Speed
    /// of 10 m/s becomes about 22.4 mph.
    /// </summary>
    private const float MetersPerSecondPerMph = 0.44704f;
    private const float MphPerMeterPerSecond = 2.2369363f;
    /// <summary>
    /// Every MCI open, play, stop and close command names the device by this alias, so only one
    /// chime instance can be open at a time.
    /// </summary>
    private const string SeatbeltChimeAlias = "PatrolSuiteSeatbeltChime";

    private const uint SirenCutoutEnforceIntervalMs = 50;
    private const int ElsCutoutPulseCount = 4;
    private const int ElsCutoutPulseDownMs = 1;
    private const int ElsCutoutPulseUpMs = 1;
    private const uint ElsCutoutPulseCooldownMs = 650;
    private const int VirtualScreenWidth = 1920;
    private const int VirtualScreenHeight = 1080;

    /// <summary>
    /// These values match the Win32 INPUT_KEYBOARD type and the KEYEVENTF_EXTENDEDKEY,
    /// KEYEVENTF_KEYUP and KEYEVENTF_SCANCODE flags used with SendInput.
    /// </summary>
    private const int InputKeyboard = 1;
    private const int KeyEventExtendedKey = 0x0001;
    private const int KeyEventKeyUp = 0x0002;
    private const int KeyEventScancode = 0x0008;

    /// <summary>
    /// mciSendString returns zero on success and an error code otherwise. Callers here only test
    /// for zero.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "mciSendString", CharSet = CharSet.Auto)]
    private static extern int mciSendString(string command, StringBuilder returnValue, int returnLength, IntPtr winHandle);

    [DllImport("user32.dll", EntryPoint = "SendInput", SetLastError = true)]
    private static extern int SendInput(int cInputs, ref Input pInputs, int cbSize);

    [DllImport("user32.dll", EntryPoint = "MapVirtualKey", SetLastError = true)]
    private static extern uint MapVirtualKey(uint uCode, MapVirtualKeyMapTypes uMapType);

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    private static extern bool GetCursorPos(out NativePoint lpPoint);

    [DllImport("user32.dll", EntryPoint = "ScreenToClient")]
    private static extern bool ScreenToClient(IntPtr hWnd, ref NativePoint lpPoint);

    [DllImport("user32.dll", EntryPoint = "GetClientRect")]
    private static extern bool GetClientRect(IntPtr hWnd, out NativeRect lpRect);

    /// <summary>
    /// The sequential layout matches the Win32 POINT struct, so it can be marshalled to
    /// GetCursorPos and ScreenToClient.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// The sequential layout matches the Win32 RECT struct filled by GetClientRect.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
    /// <summary>
    /// The context may be null. Each public entry point checks it and its Config before reading
    /// settings.
    /// </summary>
    private readonly PatrolSuiteContext _context;

    // Vehicle-status HUD canvas.
    private readonly VehicleHudCanvasRenderer _vehicleHudCanvas = new();

    /// <summary>
    /// These flags hold the previous tick's key state, so presses are detected on their rising and
    /// falling edges rather than on every held frame.
    /// </summary>
    private bool _exitWasDown;
    private bool _exitHoldActive;
    private uint _exitPressedAt;
    /// <summary>
    /// Zero means no first tap is pending. Every double-tap test checks for zero before the
    /// unsigned subtraction.
    /// </summary>
    private uint _lastExitTapAt;
    private uint _exitCooldownUntil;

    private Vehicle _engineHoldVehicle;
    private uint    _engineHoldUntil;

    private Vehicle _doorCloseVehicle;
    private uint    _doorCloseAt;

    private Vehicle _lastVehicle;

    private bool _seatbeltFastened;
    private bool _seatbeltKeyWasDown;
    private uint _nextSeatbeltToggleAllowedAt;
    /// <summary>
    /// Earliest GameTime for the next chime play. The ready time below is the later of the start
    /// delay and the entry grace.
    /// </summary>
    private uint _nextSeatbeltChimeAt;
    private uint _seatbeltChimeReadyAt;
    private uint _seatbeltChimeGraceUntil;
    private uint _seatbeltChimePulseUntil;
    private bool _seatbeltChimeOpen;
    /// <summary>
    /// Set once the vehicle first reaches the minimum chime speed. It stays set until speed falls
    /// below the stop speed, the engine stops or the timing is reset.
    /// </summary>
    private bool _seatbeltChimeSpeedArmed;
    private Vehicle _seatbeltChimeVehicle;
    private bool _brakingForward;
    private bool _brakingReverse;
    private float _rememberedSteeringAngle;
    private Vehicle _rememberedSteeringVehicle;

    private SignalMode _signalMode = SignalMode.Off;
    private Vehicle _signalVehicle;
    private bool _leftSignalWasDown;
    private bool _rightSignalWasDown;
    private bool _hazardsWasDown;
    private float _signalActivatedHeading;
    private bool _signalTurnSeen;

    private Vehicle _windowVehicle;
    /// <summary>
    /// One flag per window, indexed 0 to 3 in the same order as the Toggle methods: driver,
    /// passenger, rear left, rear right.
    /// </summary>
    private readonly bool[] _windowDown = new bool[4];
    private Vehicle _brakeHeatVehicle;
    private int _brakeHeat;
    private uint _lastBrakeHeatUpdate;
    private Vehicle _damageVehicle;
    private bool _damagePrimed;
    private float _lastEngineHealth = 1000f;
    private float _lastBodyHealth = 1000f;
    private float _lastPetrolTankHealth = 1000f;
    private uint _lastDamageUpdate;
    private Vehicle _dscVehicle;
    private float _lastDscSpeed;
    private uint _lastDscSampleAt;

    private Vehicle _sirenCutoutVehicle;
    private bool _sirenCutoutDlsCompatibilityActive;
    private bool? _dlsPluginDetected;
    private uint _nextSirenCutoutEnforceAt;
    private uint _lastElsCutoutPulseAt;
    private Vehicle _lastElsCutoutPulseVehicle;
    private bool _elsBlackoutActive;
    private bool _elsBlackoutKeyWasDown;
    private Vehicle _elsBlackoutVehicle;
    private uint _nextElsBlackoutKeyProbeAt;
    private Keys _resolvedElsBlackoutKey = Keys.None;
    private DisplayPlacementTarget _displayPlacementTarget = DisplayPlacementTarget.None;
    private bool _displayPlacementDragging;
    private bool _leftMouseWasDown;
    private bool _enterWasDown;
    private bool _placementBackWasDown;
    private bool _escapeWasDown;
    private bool _virtualCursorReady;
    private int _virtualCursorX;
    private int _virtualCursorY;
    private int _dragOffsetX;
    private int _dragOffsetY;
    private uint _lastPlacementHelpTime;

    private bool _friendlyHonkWasDown;
    private uint _nextFriendlyHonkAllowedAt;
    private bool _engineOffKeyWasDown;
    private uint _engineOffKeyHeldSince;
    private bool _engineOffHoldTriggered;
    private Vehicle _manualEngineOffVehicle;

    private bool _cruiseControlKeyWasDown;
    private bool _cruiseControlActive;
    private Vehicle _cruiseControlVehicle;
    private float _cruiseControlTargetSpeed;
    private uint _cruiseControlStartedAt;
    private uint _lastCruiseControlImpactNoticeAt;

    public bool IsVehicleStatusDisplayPlacementActive => _displayPlacementTarget == DisplayPlacementTarget.VehicleStatus;
    public bool IsFuelDisplayPlacementActive => _displayPlacementTarget == DisplayPlacementTarget.Fuel;

    /// <summary>
    /// Opening needs the whole vehicle-control feature enabled. The fuel editor below only checks
    /// EnableFuelSystem, but Tick still finishes any open editor on the next tick when
    /// VehicleControl.Enabled is false.
    /// </summary>
    public void OpenVehicleStatusDisplayPlacementEditor()
    {
        if (_context is null || _context.Config is null || !_context.Config.VehicleControl.Enabled)
        {
            Logger.Info("Vehicle Control display placement requested while inactive.");
            return;
        }

        // The target is set first because Tick routes every later tick to the editor while the
        // target is not None.
        _displayPlacementTarget = DisplayPlacementTarget.VehicleStatus;
        StartDisplayPlacementEditor();
    }

    public void OpenFuelDisplayPlacementEditor()
    {
        if (_context is null || _context.Config is null || !_context.Config.VehicleControl.EnableFuelSystem)
        {
            Logger.Info("Fuel display placement requested while inactive.");
            return;
        }

        _displayPlacementTarget = DisplayPlacementTarget.Fuel;
        StartDisplayPlacementEditor();
    }

    public VehicleControlService(PatrolSuiteContext context)
    {
        _context = context;
    }

    public void Shutdown()
    {
        ReleaseAutomaticSirenCutout();
        ResetRuntimeState();
        // Dispose exceptions are swallowed so that Shutdown completes even if the HUD canvas fails
        // to release.
        try { _vehicleHudCanvas.Dispose(); } catch { }
    }

    public void Tick()
    {
        if (_context is null || _context.Config is null || !_context.Config.VehicleControl.Enabled)
        {
            FinishDisplayPlacementEditor(false);
            ResetRuntimeState();
            return;
        }

        // These run before the player check, so scheduled engine and door actions are maintained
        // on every enabled tick, even when the player ped is missing.
        MaintainEngineHold();
        MaintainScheduledDoorClose();

        Ped player = Game.LocalPlayer.Character;
        if (!SafeEntity.Exists(player))
        {
            FinishDisplayPlacementEditor(false);
            ResetRuntimeState();
            return;
        }

        MaintainAutomaticSirenCutout(player);

        // While the placement editor is open it takes the whole tick, and none of the seatbelt,
        // exit or vehicle feature handlers run.
        if (_displayPlacementTarget != DisplayPlacementTarget.None)
        {
            HandleDisplayPlacementEditor();
            return;
        }

        // Passing false to IsInAnyVehicle leaves out a ped that is still getting in, so the
        // handlers only run once the player is seated.
        Vehicle vehicle = player.IsInAnyVehicle(false) ? player.CurrentVehicle : null;
        if (!SafeEntity.Exists(vehicle))
        {
            HideVehicleHudCanvas();
            HandleOnFoot(player);
            PreventSeatShuffle(player, null);
            MaintainSteeringRetention(player, null);
            MaintainSignalState(null);
            return;
        }

        // The comparison happens before _lastVehicle is overwritten, so OnVehicleChanged runs on
        // the first tick in a vehicle that differs from the stored one.
        if (!SameVehicle(vehicle, _lastVehicle))
            OnVehicleChanged(vehicle);

        _lastVehicle = vehicle;

        // _lastVehicle is already updated at this point, so moving from an unsupported vehicle
        // back to a supported one still counts as a change.
        if (!IsVehicleSupported(vehicle))
        {
            HideVehicleHudCanvas();
            MaintainSignalState(null);
            return;
        }

        if (IsPlayerDriver(player, vehicle))
            ReleaseAutomaticSirenCutout(vehicle);

        // The seatbelt is handled before the exit, so HandleSmartExit sees this tick's
        // _seatbeltFastened value when it decides whether to block exiting.
        HandleSeatbelt(player, vehicle);
        HandleSmartExit(player, vehicle);
        HandleAutomaticVehicleFeatures(player, vehicle);
    }

    public void ToggleDriverWindow()
    {
        ToggleWindow(0);
    }

    public void TogglePassengerWindow()
    {
        ToggleWindow(1);
    }

    public void ToggleRearLeftWindow()
    {
        ToggleWindow(2);
    }

    public void ToggleRearRightWindow()
    {
        ToggleWindow(3);
    }

    /// <summary>
    /// EnsureWindowVehicle runs before the loop so that the _windowDown flags belong to this
    /// vehicle while all four indices are set.
    /// </summary>
    public void RollAllWindowsDown()
    {
        Vehicle vehicle = GetCurrentDriverVehicle();
        if (!CanUseWindowControls(vehicle)) return;

        EnsureWindowVehicle(vehicle);
        for (int i = 0; i < 4; i++)
            SetWindowDown(vehicle, i, true);
    }

    public void RollAllWindowsUp()
    {
        Vehicle vehicle = GetCurrentDriverVehicle();
        if (!CanUseWindowControls(vehicle)) return;

        EnsureWindowVehicle(vehicle);
        for (int i = 0; i < 4; i++)
            SetWindowDown(vehicle, i, false);
    }

    private void HandleOnFoot(Ped player)
    {
        // The edge flags are cleared here, so a key still held when the player next sits in a
        // vehicle counts as a fresh press.
        _exitWasDown = false;
        _exitHoldActive = false;
        _leftSignalWasDown = false;
        _rightSignalWasDown = false;
        _hazardsWasDown = false;
        _seatbeltKeyWasDown = false;
        _friendlyHonkWasDown = false;
        ResetEngineOffHoldState();
        _cruiseControlKeyWasDown = false;
        DisableCruiseControl(false);
        ResetSeatbeltChimeRuntime(true);

        // Without AutoUnbuckleOnVehicleExit, _seatbeltFastened stays true on foot.
        // OnVehicleChanged clears it silently if the next vehicle is a different one.
        if (_seatbeltFastened && _context.Config.VehicleControl.AutoUnbuckleOnVehicleExit)
            SetSeatbeltFastened(player, false, false);
    }

    private void OnVehicleChanged(Vehicle vehicle)
    {
        _seatbeltFastened = false;
        _seatbeltKeyWasDown = false;
        _nextSeatbeltToggleAllowedAt = 0;
        ResetSeatbeltChimeRuntime(true);
        // Because the chime vehicle was just cleared, MaintainSeatbeltChime recomputes this grace
        // from its own current time when it first sees the vehicle. For example, a grace of 5
        // seconds blocks the chime for 5000 ms from that point.
        _seatbeltChimeGraceUntil = Game.GameTime + SecondsToMilliseconds(_context.Config.VehicleControl.SeatbeltChimeEntryGraceSeconds);
        _brakingForward = false;
        _brakingReverse = false;
        _leftSignalWasDown = false;
        _rightSignalWasDown = false;
        _hazardsWasDown = false;
        _friendlyHonkWasDown = false;
        ResetEngineOffHoldState();
        _cruiseControlKeyWasDown = false;
        DisableCruiseControl(false);
        _manualEngineOffVehicle = null;
        _signalVehicle = null;
        _signalMode = SignalMode.Off;
        _signalTurnSeen = false;
        _windowVehicle = null;
        _brakeHeatVehicle = null;
        _brakeHeat = 0;
        _lastBrakeHeatUpdate = 0;
        ResetDamageState();
        _dscVehicle = null;
        _lastDscSpeed = 0f;
        _lastDscSampleAt = 0;
        ClearWindowState();
        HideVehicleHudCanvas();
    }

    /// <summary>
    /// The belt applies only to the driver. In another seat, or when vehicle safety blocks it, the
    /// belt is dropped without sound and the key and chime state are cleared.
    /// </summary>
    private void HandleSeatbelt(Ped player, Vehicle vehicle)
    {
        if (!IsPlayerDriver(player, vehicle) || IsSeatbeltBlockedByVehicleSafety(vehicle))
        {
            if (_seatbeltFastened)
                SetSeatbeltFastened(player, false, false);

            _seatbeltKeyWasDown = false;
            _nextSeatbeltToggleAllowedAt = 0;
            ResetSeatbeltChimeRuntime(true);
            return;
        }

        bool keyDown = IsSeatbeltKeyPressed(_context.Config.VehicleControl.SeatbeltKey);
        uint now = Game.GameTime;
        // The toggle fires only on the key's rising edge and not within 350 ms of the previous
        // change.
        if (keyDown && !_seatbeltKeyWasDown && now >= _nextSeatbeltToggleAllowedAt)
        {
            SetSeatbeltFastened(player, !_seatbeltFastened, true);
            _nextSeatbeltToggleAllowedAt = now + 350;
        }
        _seatbeltKeyWasDown = keyDown;

        // With auto-fasten enabled, an unfastened belt is fastened again as soon as the 350 ms
        // lockout ends. For example, unfastening at 1000 ms is undone at 1350 ms.
        if (_context.Config.VehicleControl.AutoFastenSeatbelt &&
            !_seatbeltFastened &&
            now >= _nextSeatbeltToggleAllowedAt)
        {
            SetSeatbeltFastened(player, true, true);
            _nextSeatbeltToggleAllowedAt = now + 350;
        }

        // The ped flag is reapplied on every tick, not only on changes, so the native flag keeps
        // matching _seatbeltFastened.
        ApplySeatbeltPedFlags(player);
        MaintainSeatbeltChime(vehicle, now);
    }

    private void SetSeatbeltFastened(Ped player, bool fastened, bool playSound)
    {
        // Even when nothing changes, the flag is reapplied so that the native state is brought
        // back in line.
        if (_seatbeltFastened == fastened)
        {
            ApplySeatbeltPedFlags(player);
            return;
        }

        _seatbeltFastened = fastened;
        ApplySeatbeltPedFlags(player);
        // Fastening stops any chime that is playing and clears its timing at once.
        if (fastened)
            ResetSeatbeltChimeRuntime(true);

        if (playSound)
            PlaySeatbeltSound(fastened);
    }

    private static void PlaySeatbeltSound(bool fastened)
    {
        // Plays the local WAV from the plugin folder; the frontend sound is
        // only a fallback when the local asset cannot be played.
        try
        {
            string fileName = fastened ? "Seatbelt_Fasten.wav" : "Seatbelt_Unfasten.wav";
            string localPath = Path.Combine(PatrolSuitePaths.PluginFolderPath, "Audio", "Seatbelt", fileName);
            // If the file is missing, execution falls through to the frontend sound. The same
            // happens if the local play throws.
            if (File.Exists(localPath))
            {
                using var player = new SoundPlayer(localPath);
                player.Play();
                return;
            }
        }
        catch { }

        try
        {
            // A sound id of -1 plays the frontend sound without reserving a sound id.
            NativeFunction.Natives.PLAY_SOUND_FRONTEND(-1,
                fastened ? "SELECT" : "BACK",
                "HUD_FRONTEND_DEFAULT_SOUNDSET",
                false);
        }
        catch { }
    }

    /// <summary>
    /// Seatbelt warning chime. Plays only while the chime is enabled, the
    /// seatbelt is unfastened and the engine is running, once the vehicle has
    /// reached the configured speed and the start delay/entry grace has passed.
    /// </summary>
    private void MaintainSeatbeltChime(Vehicle vehicle, uint now)
    {
        // Any exception ends this tick's chime check silently. The next tick starts again from the
        // stored state.
        try
        {
            if (_context is null || _context.Config is null || _context.Config.VehicleControl is null || !_context.Config.VehicleControl.SeatbeltChime) { ResetSeatbeltChimeRuntime(true); return; }
            if (_seatbeltFastened || !SafeEntity.Exists(vehicle))
            {
                ResetSeatbeltChimeRuntime(true);
                return;
            }

            // A different vehicle restarts the entry grace from the current time and clears any
            // armed timing.
            if (!SameVehicle(_seatbeltChimeVehicle, vehicle))
            {
                ResetSeatbeltChimeRuntime(true);
                _seatbeltChimeVehicle = vehicle;
                _seatbeltChimeGraceUntil = now + SecondsToMilliseconds(_context.Config.VehicleControl.SeatbeltChimeEntryGraceSeconds);
            }

            // With the engine off, or switched off by hand, the chime is stopped and disarmed. The
            // retry deadline means the earliest play is 900 ms after the last engine-off tick.
            if (!IsSeatbeltChimeEngineActive(vehicle))
            {
                StopSeatbeltChime();
                ResetSeatbeltChimeTiming();
                _nextSeatbeltChimeAt = now + SeatbeltChimeRetryMs;
                return;
            }

            // Stay quiet while the emergency response suppression applies.
            if (ShouldSuppressSeatbeltChimeForEmergencyResponse(vehicle))
            {
                StopSeatbeltChime();
                ResetSeatbeltChimeTiming();
                _nextSeatbeltChimeAt = now + SeatbeltChimeRetryMs;
                return;
            }

            // Abs makes reversing count as speed. For example, 13.4 m/s becomes about 30 mph.
            float speedMph = Math.Abs(vehicle.Speed * MphPerMeterPerSecond);
            // The minimum speed is clamped to 0–80 mph and the stop speed is capped at the
            // minimum, which gives hysteresis. With a minimum of 15 and a stop speed of 10, the
            // chime arms at 15 mph and keeps running down to 10 mph. A stop speed set above the
            // minimum becomes equal to it.
            float minSpeed = Clamp((float)_context.Config.VehicleControl.SeatbeltChimeMinSpeedMph, 0f, 80f);
            float stopSpeed = Clamp((float)_context.Config.VehicleControl.SeatbeltChimeStopSpeedMph, 0f, minSpeed);

            if (!_seatbeltChimeSpeedArmed)
            {
                // Keep the chime quiet until the vehicle reaches the minimum
                // speed, then wait the configured delay/grace before playing.
                if (speedMph < minSpeed)
                {
                    StopSeatbeltChime();
                    ResetSeatbeltChimeTiming();
                    _nextSeatbeltChimeAt = now + SeatbeltChimeRetryMs;
                    return;
                }

                _seatbeltChimeSpeedArmed = true;
                // For example, arming at 20000 ms with a 3 s delay and a grace ending at 21000 ms
                // gives a ready time of 23000 ms.
                uint speedReadyAt = now + SecondsToMilliseconds(_context.Config.VehicleControl.SeatbeltChimeStartDelaySeconds);
                _seatbeltChimeReadyAt = Math.Max(speedReadyAt, _seatbeltChimeGraceUntil);
            }
            else if (speedMph < stopSpeed)
            {
                // Slowing down below the stop speed silences the clip instead
                // of letting it finish.
                StopSeatbeltChime();
                ResetSeatbeltChimeTiming();
                _nextSeatbeltChimeAt = now + SeatbeltChimeRetryMs;
                return;
            }

            // A ready time of zero means the chime is not armed for a delay.
            if (_seatbeltChimeReadyAt > 0 && now < _seatbeltChimeReadyAt)
                return;

            if (now < _nextSeatbeltChimeAt)
                return;

            // PlaySeatbeltChime closes any open clip before reopening it, so each repeat starts
            // the sound from the beginning.
            PlaySeatbeltChime();
            if (_context.Config.VehicleControl.SeatbeltChimePulseStatus)
                _seatbeltChimePulseUntil = now + SeatbeltChimePulseMs;
            // A repeat setting of zero or less converts to 0, so the next deadline is now and the
            // chime is replayed on the next tick.
            _nextSeatbeltChimeAt = now + SecondsToMilliseconds(_context.Config.VehicleControl.SeatbeltChimeRepeatSeconds);
        }
        catch { }
    }

    /// <summary>
    /// An engine the player switched off by hand counts as off for this vehicle, whatever the
    /// native engine state is.
    /// </summary>
    private bool IsSeatbeltChimeEngineActive(Vehicle vehicle)
    {
        if (!SafeEntity.Exists(vehicle) || SameVehicle(_manualEngineOffVehicle, vehicle)) return false;
        return IsVehicleEngineActuallyOn(vehicle);
    }

    /// <summary>
    /// Suppression needs the config option, an emergency siren vehicle and the cutout condition all
    /// at once. An exception counts as no suppression.
    /// </summary>
    private bool ShouldSuppressSeatbeltChimeForEmergencyResponse(Vehicle vehicle)
    {
        try
        {
            return _context.Config.VehicleControl.SeatbeltChimeSuppressWithLightsOrSiren &&
                   IsEmergencySirenVehicle(vehicle) &&
                   ShouldAttemptAutomaticSirenCutout(vehicle);
        }
        catch { return false; }
    }

    /// <summary>
    /// Passing false leaves an open clip playing while all timing and the tracked vehicle are still
    /// cleared.
    /// </summary>
    private void ResetSeatbeltChimeRuntime(bool stopAudio)
    {
        if (stopAudio) StopSeatbeltChime();
        ResetSeatbeltChimeTiming();
        _seatbeltChimeVehicle = null;
        _seatbeltChimePulseUntil = 0;
    }

    private void ResetSeatbeltChimeTiming()
    {
        _nextSeatbeltChimeAt = 0;
        _seatbeltChimeReadyAt = 0;
        _seatbeltChimeSpeedArmed = false;
    }

    /// <summary>
    /// Values are clamped to 1–60 seconds before the conversion. For example, 90 gives 60000 and -5
    /// gives 0.
    /// </summary>
    private static uint SecondsToMilliseconds(int seconds)
    {
        if (seconds <= 0) return 0;
        if (seconds > 60) seconds = 60; // Prevent accidental int overflow from bad config.
        return (uint)seconds * 1000u;
    }

    /// <summary>
    /// When no chime file is found, nothing is played and the open flag is left unchanged.
    /// </summary>
    private void PlaySeatbeltChime()
    {
        try
        {
            string chimePath = ResolveSeatbeltChimePath();
            if (string.IsNullOrEmpty(chimePath)) return;

            // An MCI alias can be open only once, so the previous instance is closed before the
            // new open.
            StopSeatbeltChime();

            int openResult = OpenSeatbeltChime(chimePath);
            // A failed open leaves the flag false, so StopSeatbeltChime sends no commands for a
            // device that does not exist.
            if (openResult != 0)
            {
                _seatbeltChimeOpen = false;
                return;
            }

            // The flag is set before play so that a failed play can close the device through
            // StopSeatbeltChime.
            _seatbeltChimeOpen = true;
            int playResult = mciSendString("play " + SeatbeltChimeAlias, null, 0, IntPtr.Zero);
            if (playResult != 0) StopSeatbeltChime();
        }
        catch
        {
            _seatbeltChimeOpen = false;
        }
    }

    /// <summary>
    /// The MP3 file is preferred over the WAV file. Null is returned when neither exists or when
    /// path building throws.
    /// </summary>
    private static string ResolveSeatbeltChimePath()
    {
        try
        {
            // Only the local chime beside the other seatbelt sounds is used;
            // if it is missing, the chime is skipped.
            string localFolder = Path.Combine(PatrolSuitePaths.PluginFolderPath, "Audio", "Seatbelt");
            string mp3 = Path.Combine(localFolder, "Seatbelt_Chime.mp3");
            if (File.Exists(mp3)) return mp3;

            string wav = Path.Combine(localFolder, "Seatbelt_Chime.wav");
            if (File.Exists(wav)) return wav;
        }
        catch { }

        return null;
    }

    private static int OpenSeatbeltChime(string path)
    {
        // If reading the extension fails, it stays empty and the open uses the mpegvideo device
        // type.
        string extension = string.Empty;
        try { extension = Path.GetExtension(path); } catch { }

        // mciSendString wants the device type, not the file extension.
        string deviceType = string.Equals(extension, ".wav", StringComparison.OrdinalIgnoreCase)
            ? "waveaudio"
            : "mpegvideo";

        // The path is quoted so that folder names with spaces survive the MCI command parsing.
        int result = mciSendString("open \"" + path + "\" type " + deviceType + " alias " + SeatbeltChimeAlias, null, 0, IntPtr.Zero);
        if (result == 0) return 0;

        // If the explicit type fails, fall back to the driver's own type
        // detection before giving up.
        return mciSendString("open \"" + path + "\" alias " + SeatbeltChimeAlias, null, 0, IntPtr.Zero);
    }

    private void StopSeatbeltChime()
    {
        if (!_seatbeltChimeOpen) return;

        try
        {
            mciSendString("stop " + SeatbeltChimeAlias, null, 0, IntPtr.Zero);
            mciSendString("close " + SeatbeltChimeAlias, null, 0, IntPtr.Zero);
        }
        catch { }
        finally
        {
            // The flag is cleared in finally, so even after a failed stop or close the next play
            // attempts a fresh open.
            _seatbeltChimeOpen = false;
        }
    }

    /// <summary>
    /// The native flag lets the ped fly through the windscreen. It is set to true only while the
    /// belt is unfastened.
    /// </summary>
    private void ApplySeatbeltPedFlags(Ped player)
    {
        if (!SafeEntity.Exists(player)) return;
        try
        {
            // PED_FLAG_CAN_FLY_THRU_WINDSCREEN / native config flag 32.
            NativeFunction.Natives.SET_PED_CONFIG_FLAG(player, 32, !_seatbeltFastened);
        }
        catch { }
    }

    /// <summary>
    /// Custom exit logic.
    ///
    /// • A quick second tap within ExitTapWindowMs: smart exit.
    /// • Holding past HoldExitNormallyMs: normal exit.
    /// • While the seatbelt is fastened the exit control is blocked.
    /// </summary>
    private void HandleSmartExit(Ped player, Vehicle vehicle)
    {
        // A passenger's exit is not intercepted, and the game handles it normally.
        if (!IsPlayerDriver(player, vehicle)) return;

        // Only intercept when the player could actually leave the vehicle.
        if (!CanInterceptVehicleExit(vehicle)) return;

        bool down = IsVehicleExitPressed();
        uint now = Game.GameTime;

        // If the seatbelt is fastened, the exit control does nothing.
        if (_seatbeltFastened)
        {
            // The native exit is disabled on every belted tick, and the tap state is cleared so
            // that a tap before buckling cannot pair with one after.
            Game.DisableControlAction(0, GameControl.VehicleExit, true);
            _exitHoldActive = false;
            _lastExitTapAt = 0;
            _exitWasDown = down;
            return;
        }

        // Short cooldown so one completed exit cannot immediately trigger a
        // second one from residual key state.
        if (now < _exitCooldownUntil)
        {
            // During the cooldown the native exit control is not disabled, so the game's own exit
            // input passes through.
            _exitWasDown = down;
            return;
        }

        // Swallow the native exit action so GTA does not also receive a
        // competing VehicleExit input.
        Game.DisableControlAction(0, GameControl.VehicleExit, true);

        // Start of a key press.
        if (down && !_exitWasDown)
        {
            _exitPressedAt = now;
            _exitHoldActive = true;

            // The cutout attempt runs when the second press goes down. The smart exit itself
            // happens only on that press's release.
            if (_lastExitTapAt > 0 && now - _lastExitTapAt <= ExitTapWindowMs)
            {
                TryRichsStyleAutomaticSirenCutout(vehicle, now, "double-tap exit");
            }
        }

        // While held long enough, perform a normal exit.
        if (down && _exitHoldActive && now - _exitPressedAt >= HoldExitNormallyMs)
        {
            TryRichsStyleAutomaticSirenCutout(vehicle, now, "hold exit");
            // The hold check fires while the key is still held, at 425 ms. Clearing
            // _exitHoldActive stops the later release from being read as a tap.
            LeaveVehicle(player, vehicle, false);
            _exitHoldActive = false;
            _lastExitTapAt = 0;
            _exitCooldownUntil = now + ExitControlCooldownMs;
            _exitWasDown = down;
            return;
        }

        // On release of a short press, decide between a first tap and a
        // second tap (smart exit).
        if (!down && _exitWasDown)
        {
            // For example, a press at 1000 ms released at 1200 ms is a tap, so _lastExitTapAt
            // becomes 1200. A second tap released at 1600 ms is 400 ms later, within 450, and
            // triggers a smart exit. A release at 1700 ms instead becomes a new first tap.
            bool wasTap = _exitHoldActive && (now - _exitPressedAt < HoldExitNormallyMs);
            _exitHoldActive = false;

            if (wasTap)
            {
                bool isSecondTap = _lastExitTapAt > 0 && now - _lastExitTapAt <= ExitTapWindowMs;

                if (isSecondTap)
                {
                    LeaveVehicle(player, vehicle, true);
                    _lastExitTapAt = 0;
                    _exitCooldownUntil = now + ExitControlCooldownMs;
                }
                else
                {
                    _lastExitTapAt = now;
                }
            }
        }

        // The key state is stored on this path and on every early return, so the next tick's edge
        // checks compare against this tick.
        _exitWasDown = down;
    }
}
