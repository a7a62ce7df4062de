/*
 * Runs a simulated two-probe stun weapon for the local player, driven by Tick being called once
 * per frame. Tick checks config and player state, reloads on entering a police vehicle, keeps
 * attached barbs alive or breaks them by distance, then handles keybinds, aiming, the cartridge
 * display and firing. A shot counts a cartridge, traces two probe paths from the muzzle with
 * random spread, fires visible projectiles to their end points and copies any attachment into the
 * barb fields that later frames read. Cooldowns compare unsigned game-time stamps, and key presses
 * are detected from stored previous-down flags.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PatrolSuite.Config;
using PatrolSuite.Core;
using PatrolSuite.UI;
using PatrolSuite.Utilities;
using Rage;
using Rage.Native;

namespace PatrolSuite.Tools
{
    public sealed partial class SmartTaserService
    {
        private const uint StunGunHash = 911657153u;
        private const int VirtualScreenWidth = 1920;
        private const int VirtualScreenHeight = 1080;
        private const int DefaultScaleFactor = 3;
        /// <summary>
        /// Cooldown lengths in milliseconds of game time, each compared against one of the uint
        /// timestamp fields below as now minus last stamp.
        /// </summary>
        private const int DryFireNoticeCooldownMs = 900;
        private const int VehicleReloadNoticeCooldownMs = 2500;
        private const int BarbNoticeCooldownMs = 900;
        private const int ExternalSafetyNoticeCooldownMs = 1100;
        private const int ReactivateCooldownMs = 1600;
        private const int ArcCooldownMs = 1800;
        /// <summary>
        /// One value drives a whole reactivation: it sets _reactivationVisualUntil and is passed as
        /// the duration for the ragdoll, ped control, visual pulse and sound.
        /// </summary>
        private const int ReactivateEffectMs = 5600;
        /// <summary>
        /// MonitorActiveBarbs removes the barbs with a "ripped out" notice once the farthest live
        /// probe is more than 7.8 m from the player.
        /// </summary>
        private const float BarbBreakDistance = 7.8f;
        /// <summary>
        /// Search radius in metres for FindClosestPed when a drive stun is attempted.
        /// </summary>
        private const float ArcRange = 1.65f;
        private const float FlashlightRange = 18f;
        private const int InputAttack = 24;
        private const int InputWeaponSpecial = 54;
        private const int FlashlightToggleCooldownMs = 350;
        private const int LaserToggleCooldownMs = 350;
        /// <summary>
        /// After each shot, firing stays disabled until 850 ms have passed, through
        /// _reloadBlockUntilTime.
        /// </summary>
        private const int ShotReloadBlockMs = 850;
        private const string ReloadAnimDict = "anim@weapons@pistol@flare_str";
        private const string ReloadAnimName = "reload_aim";
        private const string DriveStunAnimDict = "reaction@intimidation@cop@unarmed";
        private const string DriveStunAnimName = "intro";
        private const string SmartTaserAudioFolderName = "SmartTaser";
        private const string SmartTaserSpacedAudioFolderName = "Smart Taser";
        private const string SoundDryFire = "SmartTaser_DryFire.wav";
        private const string SoundDeploy = "SmartTaser_Deploy.wav";
        private const string SoundCycle = "SmartTaser_Cycle.wav";
        private const string SoundReactivate = "SmartTaser_Reactivate.wav";
        private const string SoundDriveStun = "SmartTaser_DriveStun.wav";
        private const string SoundReload = "SmartTaser_Reload.wav";
        private const string SoundBarbRemove = "SmartTaser_BarbRemove.wav";
        /// <summary>
        /// Distance in metres along the camera direction used to build the fallback aim point when
        /// no ped is aimed at.
        /// </summary>
        private const float ProbeMaxRange = 32f;
        private const float ProbeMinHitRadius = 0f;
        private const float ProbeMaxHitRadius = 0f;
        private const float ProbeDirectionSpread = 0.060f;
        private const float ProbeVerticalSpread = 0.085f;
        private const float ProbeCloseSpreadMeters = 0.020f;
        private const float ProbeDistanceSpreadMeters = 0.014f;
        private const float ProbeMaxSpreadMeters = 0.42f;
        private const float ProbeDartHitboxCloseRadius = 0.085f;
        private const float ProbeDartHitboxDistanceScale = 0.0056f;
        private const float ProbeDartHitboxMaxRadius = 0.215f;
        private const float ProbeBackfillAimRadius = 0f;
        private const float ProbeProjectileStepMeters = 0.085f;
        private const float ProbeTorsoCapsuleRadius = 0.285f;
        private const float ProbeLimbCapsuleRadius = 0.145f;
        private const float ProbeHeadCapsuleRadius = 0.170f;
        private const float ProbeHandFootCapsuleRadius = 0.105f;
        private const float ProbeSplitBaseRadius = 2.15f;
        private const float ProbeSplitDistanceScale = 0.24f;
        private const float ProbeSplitMaxRadius = 5.25f;
        private const float ProbeLaneBaseWindow = 1.30f;
        private const float ProbeLaneDistanceScale = 0.155f;
        private const float ProbeLaneMaxWindow = 4.65f;

        /// <summary>
        /// Source of all configuration; a null context or null Config makes Tick treat the weapon
        /// as disabled.
        /// </summary>
        private readonly PatrolSuiteContext _context;
        private readonly Random _random = new Random();
        private SmartTaserCanvasRenderer _cidCanvasRenderer;
        private bool _cidCanvasUnavailable;

        private Entity _trackedTarget;
        /// <summary>
        /// Read in HandleShot: when set, the tracked target is released after the shot instead of
        /// the aim state being reset.
        /// </summary>
        private bool _trackedTargetProtected;
        private bool _effectivenessEvaluated;
        /// <summary>
        /// Set at the end of each tick to whether the player aimed while pressing fire or shooting;
        /// cleared when the taser is unequipped or an external safety blocks fire.
        /// </summary>
        private bool _lastShotAttempt;
        private bool _firingBlockActive;
        /// <summary>
        /// Previous frame's police-vehicle state, so the reload happens on the frame of entry and
        /// not on every frame inside.
        /// </summary>
        private bool _wasInPoliceVehicle;
        /// <summary>
        /// Counts up once per shot and is reset by vehicle entry or ResetCartridges; ShotsRemaining
        /// is derived from it and the configured total.
        /// </summary>
        private int _shotsUsed;

        /// <summary>
        /// All stamps hold Game.GameTime milliseconds; uint subtraction keeps now minus last
        /// correct across wrap, e.g. last 4294967000 and now 200 give 496.
        /// </summary>
        private uint _lastDryFireNoticeTime;
        private uint _lastVehicleReloadNoticeTime;
        private uint _lastBarbNoticeTime;
        private uint _lastExternalSafetyNoticeTime;
        private uint _lastReactivateTime;
        private uint _lastArcTime;
        private uint _lastShotTime;
        /// <summary>
        /// Absolute game time until which IsReloadBlockActive is expected to hold firing off; set
        /// to shot time plus 850.
        /// </summary>
        private uint _reloadBlockUntilTime;

        /// <summary>
        /// Barb state: each side keeps its own target, flag, offset, bone id and bone offset,
        /// copied from a ProbeAttachment in AttachBarbs and all cleared together in RemoveBarbs.
        /// </summary>
        private Ped _barbedTarget;
        private Ped _leftBarbTarget;
        private Ped _rightBarbTarget;
        private bool _leftBarbAttached;
        private bool _rightBarbAttached;
        private bool _barbsAttached;
        private uint _barbsAttachedTime;
        private Vector3 _leftBarbOffset;
        private Vector3 _rightBarbOffset;
        private int _leftBarbBoneId;
        private int _rightBarbBoneId;
        private Vector3 _leftBarbBoneOffset;
        private Vector3 _rightBarbBoneOffset;
        private uint _lastVisualPulseTime;
        /// <summary>
        /// Absolute time until which the reactivation pulse is drawn; MonitorActiveBarbs also draws
        /// it for 850 ms after _lastVisualPulseTime.
        /// </summary>
        private uint _reactivationVisualUntil;
        private uint _driveStunVisualUntil;
        private bool _flashlightEnabled;
        /// <summary>
        /// Previous-down flags for edge detection in WasKeyPressed; ResetKeyEdges clears them when
        /// the taser is not equipped.
        /// </summary>
        private bool _lastArcKeyDown;
        private bool _lastReactivateKeyDown;
        private bool _lastRemoveBarbsKeyDown;
        private bool _lastFlashlightKeyboardDown;
        private uint _lastFlashlightToggleTime;
        private uint _lastRemoveBarbsHelpTime;

        /// <summary>
        /// Placement editor state; while _displayPlacementMode is set, Tick runs only the editor
        /// and the display.
        /// </summary>
        private bool _displayPlacementMode;
        private bool _displayPlacementDragging;
        private bool _leftMouseWasDown;
        private bool _enterWasDown;
        private bool _placementBackWasDown;
        private bool _escapeWasDown;
        private bool _virtualCursorReady;
        private int _dragOffsetX;
        private int _dragOffsetY;
        private int _virtualCursorX;
        private int _virtualCursorY;
        private uint _lastPlacementHelpTime;

        /// <summary>Where one probe of a shot landed; Target is null for a miss.</summary>
        private struct ProbeAttachment
        {
            public bool Attached;
            public Ped Target;
            public Vector3 WorldPoint;
            public Vector3 Offset;
            public int BoneId;
            public Vector3 BoneOffset;
        }

        /// <summary>
        /// Outcome of one shot; the default value has both probes unattached with zero world
        /// points, which FireSingleVisualProbe skips.
        /// </summary>
        private struct DualProbeShotResult
        {
            public ProbeAttachment Left;
            public ProbeAttachment Right;

            public int AttachedCount
            {
                // Ranges 0 to 2, one per attached probe.
                get { return (Left.Attached ? 1 : 0) + (Right.Attached ? 1 : 0); }
            }

            /// <summary>Distinct peds hit, so two probes on one ped count as 1.</summary>
            public int TargetCount
            {
                get
                {
                    if (Left.Attached && Right.Attached)
                    {
                        // Compares the two Ped references, so two probes count as one target only
                        // when both hold the same Ped object.
                        return ReferenceEquals(Left.Target, Right.Target) ? 1 : 2;
                    }

                    return AttachedCount;
                }
            }
        }

        /// <summary>
        /// Sequential layout matches the Win32 POINT structure so it can be passed by reference to
        /// the user32 calls below.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativePoint
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Sequential layout matches the Win32 RECT structure filled by GetClientRect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// GetCursorPos yields screen coordinates; ScreenToClient converts them in place to the
        /// client area of the given window.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
        private static extern bool GetCursorPos(out NativePoint point);

        [DllImport("user32.dll", EntryPoint = "ScreenToClient")]
        private static extern bool ScreenToClient(IntPtr hwnd, ref NativePoint point);

        [DllImport("user32.dll", EntryPoint = "GetClientRect")]
        private static extern bool GetClientRect(IntPtr hwnd, out NativeRect rect);

        public SmartTaserService(PatrolSuiteContext context)
        {
            _context = context;
        }

        public int ShotsUsed
        {
            get { return _shotsUsed; }
        }

        /// <summary>
        /// Recomputed on every read from the current config and clamped at zero, e.g. 2 configured
        /// with 3 used returns 0 rather than -1.
        /// </summary>
        public int ShotsRemaining
        {
            get
            {
                int configured = GetConfiguredCartridges();
                int remaining = configured - _shotsUsed;
                return remaining < 0 ? 0 : remaining;
            }
        }

        public bool FlashlightEnabled
        {
            get { return _flashlightEnabled; }
        }

        /// <summary>
        /// True when either side's probe passes IsProbeLive, so one surviving probe keeps the barbs
        /// active.
        /// </summary>
        public bool HasActiveBarbs
        {
            get
            {
                return IsProbeLive(_leftBarbAttached, _leftBarbTarget) ||
                    IsProbeLive(_rightBarbAttached, _rightBarbTarget);
            }
        }

        public bool IsDisplayPlacementActive
        {
            get { return _displayPlacementMode; }
        }

        /// <summary>
        /// E.g. 3 configured and 1 used gives "Ready 2/3"; with none left it shows "Barbs Active"
        /// or "Empty" by barb state.
        /// </summary>
        public string StatusText
        {
            get
            {
                if (_context == null || _context.Config == null || !_context.Config.PatrolTools.EnableSmartTaser)
                {
                    return "Inactive";
                }

                if (ShotsRemaining <= 0)
                {
                    return HasActiveBarbs ? "Barbs Active" : "Empty";
                }

                return "Ready " + ShotsRemaining + "/" + GetConfiguredCartridges();
            }
        }

        public string BarbStatusText
        {
            get
            {
                // Builds e.g. "2 probes / 1 target 3.4m" using the nearest barbed target's
                // distance, rounded to one decimal.
                int probeCount = ActiveProbeCount();
                if (probeCount <= 0)
                {
                    return "None";
                }

                int targetCount = ActiveBarbedTargetCount();
                // Any failure in the player or target lookup falls through to the shorter "N
                // probes attached" text.
                try
                {
                    Ped player = Game.LocalPlayer.Character;
                    Ped target = GetNearestBarbedTarget(player);
                    if (SafeEntity.Exists(player) && SafeEntity.Exists(target))
                    {
                        return probeCount + " probe" + (probeCount == 1 ? "" : "s") +
                            " / " + targetCount + " target" + (targetCount == 1 ? "" : "s") +
                            " " + Math.Round(player.DistanceTo(target), 1).ToString("0.0") + "m";
                    }
                }
                catch
                {
                }

                return probeCount + " probe" + (probeCount == 1 ? "" : "s") + " attached";
            }
        }

        /// <summary>
        /// Per-frame order: disabled check, placement editor, player alive, vehicle reload, barb
        /// upkeep, equip check, keybinds, input sampling, display, aim evaluation, firing gate and
        /// shot.
        /// </summary>
        public void Tick()
        {
            try
            {
                if (_context == null || _context.Config == null || !_context.Config.PatrolTools.EnableSmartTaser)
                {
                    // While disabled this runs on every tick, closing the editor, hiding the
                    // display, clearing all runtime state and restoring firing.
                    FinishDisplayPlacementEditor(false);
                    HideCidDisplay();
                    ResetRuntimeState(true, true);
                    RestorePlayerFiring();
                    return;
                }

                // Placement mode returns before any player or weapon handling, so no shots or barb
                // checks run while the display is positioned.
                if (_displayPlacementMode)
                {
                    HandleDisplayPlacementEditor();
                    DrawCidDisplay(true);
                    return;
                }

                Ped player = Game.LocalPlayer.Character;
                if (!SafeEntity.Exists(player) || player.IsDead)
                {
                    ResetRuntimeState(true, true);
                    HideCidDisplay();
                    RestorePlayerFiring();
                    return;
                }

                // Reload and barb upkeep run before the equip check, so barbs keep their wires and
                // break distance while another weapon is held.
                HandleVehicleReload(player);
                MonitorActiveBarbs(player);

                bool taserEquipped = IsTaserEquipped(player);
                if (!taserEquipped)
                {
                    // Unequipping clears aim, display, firing block and key edges so that no held
                    // key reads as a new press on re-equip.
                    ResetAimState(true);
                    HideCidDisplay();
                    RestorePlayerFiring();
                    TrySetNativeFlashlight(false);
                    _lastShotAttempt = false;
                    ResetKeyEdges();
                    return;
                }

                HandleSmartTaserKeybinds(player);

                // Input is sampled once and reused by every later check in this tick.
                bool isAiming = player.IsAiming;
                bool isShooting = player.IsShooting;
                bool enhancedWeaponControlLoaded = IsEnhancedWeaponControlLoaded();
                bool enhancedWeaponSafetyActive = enhancedWeaponControlLoaded &&
                    IsEnhancedWeaponControlSafetyActive();
                bool fireJustPressed = IsAttackJustPressed(enhancedWeaponControlLoaded);
                bool reloadBlocked = IsReloadBlockActive();

                // With the external safety on, firing is disabled for this frame and the method
                // returns below before any shot handling.
                if (enhancedWeaponSafetyActive)
                {
                    DisablePlayerFiringTransient();
                }

                if (isAiming)
                {
                    DrawSmartTaserAimingHelpers(player);
                }

                if (_context.Config.PatrolTools.SmartTaserShowCartridgeCount)
                {
                    DrawCidDisplay();
                }
                else
                {
                    HideCidDisplay();
                }

                // Aim evaluation only runs while cartridges remain; with none left the aimed
                // target is not tracked.
                if (isAiming && ShotsRemaining > 0)
                {
                    EvaluateAimedTarget(player);
                }
                else if (!isAiming && !isShooting)
                {
                    ResetAimState(true);
                }

                // Pressing or holding fire under the external safety only shows the rate-limited
                // notice, then returns, so HandleShot is never reached.
                if (enhancedWeaponSafetyActive)
                {
                    if (fireJustPressed || IsAttackPressedOrHeld(true))
                    {
                        ShowExternalWeaponSafetyNotice();
                    }

                    _lastShotAttempt = false;
                    return;
                }

                // Exactly one firing state is chosen per frame: blocked during the reload window,
                // blocked when aiming empty, otherwise restored.
                if (reloadBlocked)
                {
                    DisablePlayerFiring();
                }
                else if (isAiming && ShotsRemaining <= 0)
                {
                    DisablePlayerFiring();
                    // An empty trigger pull reactivates live barbs if there are any; otherwise it
                    // shows the dry-fire notice.
                    if (fireJustPressed || isShooting)
                    {
                        if (HasActiveBarbs)
                        {
                            ReactivateBarbs();
                        }
                        else
                        {
                            ShowDryFireNotice();
                        }
                    }
                }
                else
                {
                    RestorePlayerFiring();
                }

                // A shot needs a fresh press, not a held trigger, so holding fire after the reload
                // window does not fire again.
                if (fireJustPressed && isAiming && ShotsRemaining > 0 && !reloadBlocked)
                {
                    HandleShot(player);
                }

                if (!isAiming && !isShooting)
                {
                    ResetAimState(true);
                }

                _lastShotAttempt = isAiming && (fireJustPressed || isShooting);
            }
            catch (Exception ex)
            {
                Logger.Warn("Smart Taser tick failed: " + ex.Message);
                HideCidDisplay();
                RestorePlayerFiring();
                ResetAimState(true);
            }
        }

        /// <summary>
        /// Restores all cartridges and clears any firing block; barbs already attached are left in
        /// place.
        /// </summary>
        public void ResetCartridges()
        {
            _shotsUsed = 0;
            _lastShotAttempt = false;
            ResetAimState(true);
            RestorePlayerFiring();
        }

        /// <summary>Toggles the Smart Taser flashlight.</summary>
        public void ToggleFlashlight()
        {
            ToggleSmartTaserFlashlight();
        }

        private void ToggleFlashlight(bool fromGameControl)
        {
            ToggleSmartTaserFlashlight();
        }

        private void ToggleSmartTaserFlashlight()
        {
            // With the stamp at 0, a toggle within the first 350 ms of game time is ignored as
            // well; otherwise presses closer than 350 ms apart are dropped.
            uint now = Game.GameTime;
            if (now - _lastFlashlightToggleTime < FlashlightToggleCooldownMs)
            {
                return;
            }

            _lastFlashlightToggleTime = now;
            _flashlightEnabled = !_flashlightEnabled;

            // Only the service's own flag flips; the native flashlight is set to off here and on
            // each keybind pass.
            TrySetNativeFlashlight(false);
        }

        /// <summary>
        /// Needs a loaded config; the edge flags below start as held and the cursor is seeded
        /// before the first editor tick.
        /// </summary>
        public void OpenDisplayPlacementEditor()
        {
            if (_context == null || _context.Config == null)
            {
                return;
            }

            // Input edge flags start as held so that a click or Enter held while opening the editor
            // is not treated as a new action.
            _displayPlacementMode = true;
            _displayPlacementDragging = false;
            _leftMouseWasDown = true;
            _enterWasDown = true;
            _placementBackWasDown = true;
            _escapeWasDown = true;
            _lastPlacementHelpTime = 0;
            SeedDisplayPlacementCursor();
            ShowSmartTaserNotification("Display placement mode opened.");
        }

        public void RemoveActiveBarbs()
        {
            RemoveBarbs("~y~Smart Taser~s~ barbs removed.", false);
        }

        public void ReactivateBarbs()
        {
            // With nothing attached it only shows a notice and does not consume the cooldown.
            if (!HasActiveBarbs)
            {
                ShowBarbNotice("~y~Smart Taser~s~: no active barbs.");
                return;
            }

            uint now = Game.GameTime;
            // Reactivation is limited to one per 1600 ms; e.g. a press 1000 ms after the last is
            // ignored.
            if (now - _lastReactivateTime < ReactivateCooldownMs)
            {
                return;
            }

            _lastReactivateTime = now;
            _lastVisualPulseTime = now;
            // The pulse window runs 5600 ms from now, matching the duration passed to the effects
            // below.
            _reactivationVisualUntil = now + (uint)ReactivateEffectMs;

            ApplyTaserRagdollToBarbedTargets(ReactivateEffectMs);
            StartReactivationPedControl(ReactivateEffectMs);
            StartReactivationVisualPulse(ReactivateEffectMs);
            StartReactivateSoundFlow(ReactivateEffectMs);
        }

        public void TryArcStun()
        {
            // The cooldown stamp is set only after a player and a close target are found, so a
            // failed attempt can be retried at once.
            uint now = Game.GameTime;
            if (now - _lastArcTime < ArcCooldownMs)
            {
                return;
            }

            Ped player = Game.LocalPlayer.Character;
            if (!SafeEntity.Exists(player) || player.IsDead || !IsTaserEquipped(player))
            {
                ShowBarbNotice("~y~Smart Taser~s~: equip the taser first.");
                return;
            }

            Ped target = FindClosestPed(player, ArcRange);
            if (!SafeEntity.Exists(target))
            {
                ShowBarbNotice("~y~Smart Taser~s~: no close target for drive stun.");
                return;
            }

            _lastArcTime = now;
            // The drive-stun visual lasts 1250 ms while the target is ragdolled for 3200 ms.
            _driveStunVisualUntil = now + 1250;
            PlayDriveStunAnimation(player);
            ApplyTaserRagdoll(target, 3200);
            PlayTaserCycleSound(SoundDriveStun);
        }

        /// <summary>
        /// Clears runtime state and releases the display renderer; afterwards Tick recreates
        /// nothing unless its own paths do.
        /// </summary>
        public void Shutdown()
        {
            ResetRuntimeState(true, true);
            HideCidDisplay();
            DisposeCidRenderer();
            RestorePlayerFiring();
        }

        private void HandleSmartTaserKeybinds(Ped player)
        {
            // The flashlight toggles only while aiming; the press is still consumed from the edge
            // flags when not aiming only for the game control path.
            if (SafeEntity.Exists(player) && player.IsAiming && WasFlashlightTogglePressed())
            {
                ToggleSmartTaserFlashlight();
            }

            TrySetNativeFlashlight(false);

            Keys arcKey = _context.Config.PatrolTools.SmartTaserArcStunKey;
            if (WasKeyPressed(arcKey, ref _lastArcKeyDown))
            {
                TryArcStun();
            }

            Keys reactivateKey = _context.Config.PatrolTools.SmartTaserReactivateBarbsKey;
            if (WasKeyPressed(reactivateKey, ref _lastReactivateKeyDown))
            {
                ReactivateBarbs();
            }

            Keys removeKey = _context.Config.PatrolTools.SmartTaserRemoveBarbsKey;
            // Barb removal by key needs the player within 2.15 m of a barbed target; the edge flag
            // is still updated when farther away.
            if (WasKeyPressed(removeKey, ref _lastRemoveBarbsKeyDown) &&
                IsPlayerNearBarbedTarget(player, 2.15f))
            {
                RemoveBarbs("~y~Smart Taser~s~ barbs removed.", false);
            }
        }

        private void ResetKeyEdges()
        {
            _lastArcKeyDown = false;
            _lastReactivateKeyDown = false;
            _lastRemoveBarbsKeyDown = false;
            _lastFlashlightKeyboardDown = false;
        }

        /// <summary>
        /// Returns true only on the frame the key goes from up to down; e.g. down on frames 1 to 3
        /// yields true on frame 1 only. Keys.None or a failed read counts as up.
        /// </summary>
        private static bool WasKeyPressed(Keys key, ref bool lastDown)
        {
            bool down = false;
            try
            {
                if (key != Keys.None)
                {
                    down = Game.IsKeyDownRightNow(key);
                }
            }
            catch
            {
                down = false;
            }

            bool pressed = down && !lastDown;
            lastDown = down;
            return pressed;
        }

        private bool WasFlashlightTogglePressed()
        {
            // Either the game's flashlight control or a fresh E key press counts, so one physical
            // press can register through both paths in the same call.
            bool gamePressed = IsGameFlashlightJustPressed();
            bool rawKeyboardDown = false;
            try
            {
                rawKeyboardDown = Game.IsKeyDownRightNow(Keys.E);
            }
            catch
            {
                rawKeyboardDown = false;
            }

            bool rawPressed = rawKeyboardDown && !_lastFlashlightKeyboardDown;
            _lastFlashlightKeyboardDown = rawKeyboardDown;
            return gamePressed || rawPressed;
        }

        /// <summary>
        /// Cartridges refill on the frame the player enters any police vehicle; the notice shows
        /// only when at least one shot had been used.
        /// </summary>
        private void HandleVehicleReload(Ped player)
        {
            bool inVehicle = false;
            try
            {
                inVehicle = player.IsInAnyPoliceVehicle;
            }
            catch
            {
                inVehicle = false;
            }

            if (inVehicle && !_wasInPoliceVehicle)
            {
                if (_shotsUsed > 0)
                {
                    _shotsUsed = 0;
                    ShowVehicleReloadNotice();
                }
            }

            _wasInPoliceVehicle = inVehicle;
        }

        private void HandleShot(Ped player)
        {
            // Repeats Tick's checks so the method cannot fire with no cartridges or inside the
            // reload window if called from elsewhere.
            if (ShotsRemaining <= 0)
            {
                DisablePlayerFiring();
                ShowDryFireNotice();
                return;
            }

            if (IsReloadBlockActive())
            {
                DisablePlayerFiring();
                return;
            }

            // The count, shot stamp and reload block are set before the probes are simulated, so a
            // failure in the simulation still uses the cartridge.
            _shotsUsed++;
            _lastShotTime = Game.GameTime;
            _reloadBlockUntilTime = Game.GameTime + (uint)ShotReloadBlockMs;
            DisablePlayerFiring();

            // The reload animation plays only when another cartridge is left; the last shot leaves
            // the weapon empty.
            if (ShotsRemaining > 0)
            {
                PlayReloadAnimation(player);
            }

            // The probe result is computed first so the visible projectiles can be aimed at the
            // exact points chosen for attachment or miss.
            DualProbeShotResult probeResult = SimulateDualProbeShot(player);
            FireVisualProbeProjectiles(player, probeResult);

            if (probeResult.AttachedCount > 0)
            {
                AttachBarbs(player, probeResult);
            }
            else
            {
                ShowBarbNotice("~y~Smart Taser~s~: prongs missed.");
            }

            if (_trackedTargetProtected)
            {
                ReleaseTrackedTargetAfterShot();
            }
            else
            {
                ResetAimState(false);
            }
        }

        /// <summary>
        /// Each side fires from its own wire start point, with left and right taken from the shot
        /// result of the same side.
        /// </summary>
        private void FireVisualProbeProjectiles(Ped player, DualProbeShotResult result)
        {
            try
            {
                if (!SafeEntity.Exists(player))
                {
                    return;
                }

                Vector3 leftStart = GetTaserProbeWireStart(player, true);
                Vector3 rightStart = GetTaserProbeWireStart(player, false);

                FireSingleVisualProbe(player, leftStart, result.Left);
                FireSingleVisualProbe(player, rightStart, result.Right);
            }
            catch (Exception ex)
            {
                Logger.Warn("Smart Taser visual projectile shot failed: " + ex.Message);
            }
        }

        private void FireSingleVisualProbe(Ped player, Vector3 start, ProbeAttachment probe)
        {
            try
            {
                // A zero world point means no end was resolved for this probe, so no projectile is
                // fired for it.
                Vector3 end = probe.WorldPoint;
                if (IsNearlyZero(end))
                {
                    return;
                }

                // Use a normal firearm projectile for both attached and missed probes;
                // the native call creates the visible projectile/tracer.
                uint weaponHash = GetHash("WEAPON_PISTOL");
                if (weaponHash == 0)
                {
                    return;
                }

                // Damage is 0, so the projectile only marks the path from the wire start to the
                // probe end point; failures are ignored.
                NativeFunction.Natives.SHOOT_SINGLE_BULLET_BETWEEN_COORDS(
                    start.X, start.Y, start.Z,
                    end.X, end.Y, end.Z,
                    0,
                    false,
                    weaponHash,
                    player,
                    false,
                    true,
                    2500.0f);
            }
            catch
            {
            }
        }

        private void AttachBarbs(Ped player, DualProbeShotResult result)
        {
            // A shot with no attached probe leaves any existing barbs untouched.
            if (!SafeEntity.Exists(player) || result.AttachedCount <= 0)
            {
                return;
            }

            // Clears old barbs silently first, with no sound and no notice, so a new shot replaces
            // them.
            RemoveBarbs(null, true);

            _leftBarbAttached = result.Left.Attached;
            _leftBarbTarget = result.Left.Target;
            _leftBarbOffset = result.Left.Offset;
            _leftBarbBoneId = result.Left.BoneId;
            _leftBarbBoneOffset = result.Left.BoneOffset;

            _rightBarbAttached = result.Right.Attached;
            _rightBarbTarget = result.Right.Target;
            _rightBarbOffset = result.Right.Offset;
            _rightBarbBoneId = result.Right.BoneId;
            _rightBarbBoneOffset = result.Right.BoneOffset;

            // The left target is preferred; with only the right probe attached the right target is
            // used.
            _barbedTarget = SafeEntity.Exists(_leftBarbTarget) ? _leftBarbTarget : _rightBarbTarget;
            _barbsAttached = HasActiveBarbs;
            _barbsAttachedTime = Game.GameTime;

            ApplyInitialProbeEffects(result);
            PlayTaserDeploySound();

            _lastVisualPulseTime = Game.GameTime;
            // A short 900 ms pulse marks the first contact, using the same fields as a full
            // reactivation.
            _reactivationVisualUntil = Game.GameTime + 900;
            StartReactivationVisualPulse(900);

            // E.g. probes on two different peds report a split, one probe reports one prong, two
            // probes on one ped report both attached.
            if (result.TargetCount > 1)
            {
                ShowSmartTaserNotification("Prongs split across " + result.TargetCount + " targets.");
            }
            else if (result.AttachedCount == 1)
            {
                ShowSmartTaserNotification("One prong attached.");
            }
            else
            {
                ShowSmartTaserNotification("Prongs attached.");
            }
        }

        private void MonitorActiveBarbs(Ped player)
        {
            // Nothing runs until AttachBarbs has set the flag, so idle frames skip the pruning and
            // distance checks.
            if (!_barbsAttached)
            {
                return;
            }

            // Probes whose targets are gone are dropped first; if none stay live the remaining
            // state is cleared silently.
            PruneInvalidBarbs();
            if (!HasActiveBarbs)
            {
                RemoveBarbs(null, true);
                return;
            }

            if (!SafeEntity.Exists(player) || player.IsDead)
            {
                RemoveBarbs(null, true);
                return;
            }

            try
            {
                // The farthest probe decides breaking while the nearest decides whether the remove
                // prompt is shown.
                float distance = GetFarthestActiveProbeDistance(player);
                ShowRemoveBarbsPromptIfNeeded(player, GetNearestActiveProbeDistance(player));

                if (distance > BarbBreakDistance)
                {
                    RemoveBarbs("~y~Smart Taser~s~: barbs ripped out.", true);
                    return;
                }

                DrawBarbWires(player);
                // The pulse is drawn until the reactivation end time and for 850 ms after the last
                // pulse stamp, whichever lasts longer.
                if (Game.GameTime < _reactivationVisualUntil || Game.GameTime - _lastVisualPulseTime < 850)
                {
                    DrawReactivatePulse();
                }
            }
            catch
            {
                // Any failure while monitoring clears the barbs silently rather than leaving wires
                // drawn for state that could not be checked.
                RemoveBarbs(null, true);
            }
        }

        /// <summary>
        /// Safe to call with nothing attached; the removal sound plays only for a manual removal of
        /// something that was attached, while a non-empty message shows either way.
        /// </summary>
        private void RemoveBarbs(string message, bool automatic)
        {
            DeleteBarbRopes();

            bool hadAttachment = _barbsAttached || _leftBarbAttached || _rightBarbAttached;
            _barbsAttached = false;
            _barbedTarget = null;
            _leftBarbTarget = null;
            _rightBarbTarget = null;
            _leftBarbAttached = false;
            _rightBarbAttached = false;
            _barbsAttachedTime = 0;
            _lastVisualPulseTime = 0;
            _reactivationVisualUntil = 0;
            _leftBarbOffset = Vector3.Zero;
            _rightBarbOffset = Vector3.Zero;
            _leftBarbBoneId = 0;
            _rightBarbBoneId = 0;
            _leftBarbBoneOffset = Vector3.Zero;
            _rightBarbBoneOffset = Vector3.Zero;

            if (!automatic && hadAttachment)
            {
                PlayTaserBarbRemoveSound();
            }

            if (!string.IsNullOrEmpty(message))
            {
                ShowBarbNotice(message);
            }
        }

        /// <summary>
        /// Returns a default result, meaning two misses with no end points, if the player is gone
        /// or the simulation throws.
        /// </summary>
        private DualProbeShotResult SimulateDualProbeShot(Ped player)
        {
            DualProbeShotResult result = new DualProbeShotResult();
            if (!SafeEntity.Exists(player))
            {
                return result;
            }

            try
            {
                Vector3 muzzle = GetTaserMuzzleApprox(player);
                // The spread vectors are built perpendicular to the projectile direction so the
                // prongs fan out around the aim line.
                Vector3 cameraDirection = Normalize(GetGameplayCameraDirection());
                Vector3 projectileDirection = GetProjectileCenterDirection(player, muzzle, cameraDirection);
                Vector3 spreadRight = GetProjectileSpreadRightVector(projectileDirection);
                Vector3 spreadUp = GetProjectileSpreadUpVector(projectileDirection, spreadRight);

                // The spread angles are scaled from a reference distance along the aim line, so
                // they depend on how far the aimed surface is.
                float referenceDistance = GetProjectileReferenceDistance(player, muzzle, projectileDirection);
                float horizontalSpread = GetProbeAngularSpread(referenceDistance);
                float verticalSpread = GetProbeVerticalAngularSpread(referenceDistance);

                // Both prongs share the aim path with a random left/right offset;
                // the left prong goes up and the right prong goes down.
                float leftHorizontalOffset = horizontalSpread * RandomSignedSpreadScale(0.050f, 0.700f);
                float rightHorizontalOffset = horizontalSpread * RandomSignedSpreadScale(0.050f, 0.700f);

                float leftVerticalOffset = verticalSpread * RandomSpreadScale(0.82f, 1.30f);
                float rightVerticalOffset = verticalSpread * RandomSpreadScale(0.82f, 1.30f);

                // The left prong adds the vertical offset and the right subtracts it, so the
                // prongs always separate vertically.
                Vector3 leftDirection = Normalize(projectileDirection +
                    spreadRight * leftHorizontalOffset +
                    spreadUp * leftVerticalOffset);
                Vector3 rightDirection = Normalize(projectileDirection +
                    spreadRight * rightHorizontalOffset -
                    spreadUp * rightVerticalOffset);

                result.Left = TraceProbePath(player, muzzle, leftDirection);
                result.Right = TraceProbePath(player, muzzle, rightDirection);

                // The pair may be adjusted toward the aimed target after both free traces.
                ImproveAimedTargetProbePair(player, muzzle, projectileDirection, leftDirection, rightDirection, ref result);

                // Missed probes still get an impact point so their projectile and wire have
                // somewhere to go.
                if (!result.Left.Attached)
                {
                    result.Left.WorldPoint = ResolveProbeWorldPoint(player, muzzle, leftDirection);
                }

                if (!result.Right.Attached)
                {
                    result.Right.WorldPoint = ResolveProbeWorldPoint(player, muzzle, rightDirection);
                }

                // Out of effective range, both probes become misses that keep only their impact
                // points, so nothing is attached but the projectiles still fly.
                if (result.AttachedCount > 0 && !DualProbeShotPassesRangeEffectiveness(player, result))
                {
                    // Outside the effective range both probes count as misses,
                    // keeping only their impact points.
                    return new DualProbeShotResult
                    {
                        Left = new ProbeAttachment { WorldPoint = result.Left.WorldPoint },
                        Right = new ProbeAttachment { WorldPoint = result.Right.WorldPoint }
                    };
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Smart Taser projectile probe simulation failed: " + ex.Message);
            }

            return result;
        }


        /// <summary>
        /// Tries the aim-point direction, then the camera ray end point, then the raw camera
        /// direction; the 0.08 m check avoids normalizing a near-zero vector.
        /// </summary>
        private Vector3 GetProjectileCenterDirection(Ped player, Vector3 muzzle, Vector3 cameraDirection)
        {
            // Aim from the muzzle toward the aimed ped's hit point or the crosshair
            // point to avoid camera-vs-muzzle parallax; fall back to the camera direction.
            try
            {
                Vector3 aimPoint;
                if (TryGetTaserProjectileAimPoint(player, muzzle, cameraDirection, out aimPoint))
                {
                    Vector3 toAimPoint = aimPoint - muzzle;
                    if (Length(toAimPoint) > 0.08f)
                    {
                        return Normalize(toAimPoint);
                    }
                }
            }
            catch
            {
            }

            try
            {
                Vector3 cameraPosition = GetGameplayCameraPosition();
                Vector3 nativeAimPoint = cameraPosition + Normalize(cameraDirection) * ProbeMaxRange;
                Vector3 toNativeAimPoint = nativeAimPoint - muzzle;
                if (Length(toNativeAimPoint) > 0.08f)
                {
                    return Normalize(toNativeAimPoint);
                }
            }
            catch
            {
            }

            return Normalize(cameraDirection);
        }

        /// <summary>
        /// Returns true on every path, filling the point from the aimed ped, the camera ray end 32
        /// m out, or, if those throw, 32 m from the muzzle.
        /// </summary>
        private bool TryGetTaserProjectileAimPoint(Ped player, Vector3 muzzle, Vector3 cameraDirection, out Vector3 aimPoint)
        {
            aimPoint = Vector3.Zero;

            try
            {
                Ped aimedPed = GetCurrentAimedPed();
                // Peds inside vehicles are skipped, so aiming at a driver uses the crosshair point
                // rather than a body hit point.
                if (SafeEntity.Exists(aimedPed) && !aimedPed.IsDead && !IsPedInAnyVehicle(aimedPed))
                {
                    // Aim at the aimed ped's best hit point.
                    aimPoint = GetBestTaserHitPoint(player, aimedPed);
                    return true;
                }

                Vector3 cameraPosition = GetGameplayCameraPosition();
                aimPoint = cameraPosition + Normalize(cameraDirection) * ProbeMaxRange;
                return true;
            }
            catch
            {
                aimPoint = muzzle + Normalize(cameraDirection) * ProbeMaxRange;
                return true;
            }
        }

        /// <summary>
        /// Removes the part of the camera right vector along the projectile direction; e.g. right
        /// (1,0,0) and direction (0.6,0,0.8) give (0.64,0,-0.48), normalized to (0.8,0,-0.6).
        /// </summary>
        private static Vector3 GetProjectileSpreadRightVector(Vector3 projectileDirection)
        {
            try
            {
                Vector3 cameraRight = GetGameplayCameraRightVector();
                Vector3 projected = cameraRight - projectileDirection * Dot(cameraRight, projectileDirection);
                if (Length(projected) > 0.001f)
                {
                    return Normalize(projected);
                }

                // When the camera right vector is nearly parallel to the shot, world up crossed
                // with the direction gives a horizontal perpendicular instead.
                Vector3 worldUp = new Vector3(0f, 0f, 1f);
                Vector3 alt = Cross(worldUp, projectileDirection);
                if (Length(alt) > 0.001f)
                {
                    return Normalize(alt);
                }
            }
            catch
            {
            }

            // Reached when both candidates are near zero or a call throws; the raw camera right
            // vector may then not be perpendicular to the shot.
            return GetGameplayCameraRightVector();
        }

    }
}
