/*
 * Runs the player's OC spray tool once per game frame. Tick first checks that the feature is
 * enabled and the player is alive. It then either hands the frame to the display placement editor
 * or refreshes weapon availability, affected-ped states, the debug flag, canister refill and the
 * self-contamination effect. Only after that does it decide whether this frame sprays. Spraying
 * needs the weapon equipped since an earlier frame, a readable trigger press and a canister above
 * zero units. EquipOCSpray builds the weapon asset on demand and gives it to the player, while
 * ResetRuntimeState and Shutdown clear per-session state. Timestamps are Game.GameTime
 * milliseconds held as uint and compared by unsigned subtraction.
 */
using System;
using System.Collections.Generic;
using System.Media;
using System.Reflection;
using PatrolSuite.Core;
using PatrolSuite.UI;
using PatrolSuite.Utilities;
using Rage;

namespace PatrolSuite.Tools
{
    /// <summary>
    /// DLC-backed OC spray response service.
    /// </summary>
    public sealed partial class OCSprayService
    {
        /// <summary>
        /// RefreshOCWeaponAssetIfNeeded passes this name to WeaponAsset when it builds the spray
        /// weapon.
        /// </summary>
        private const string WeaponName = "WEAPON_OCSPRAY";

        private const float SprayRange = 3.45f;
        private const float FaceSprayRange = 3.15f;
        private const float SprayConeDot = 0.58f;
        private const float FaceConeDot = 0.7f;
        private const float CacheRangePadding = 1.75f;
        /// <summary>
        /// Minimum gap between HAS_PED_GOT_WEAPON checks in RefreshOCWeaponAvailability. With the
        /// last attempt at 10000, a tick at 14000 skips (4000 &lt; 5000) and one at 15000 checks
        /// again.
        /// </summary>
        private const int GrantCooldownMs = 5000;
        /// <summary>
        /// Minimum gap between two notices from ShowMissingWeaponNotice, so the message is not
        /// repeated every frame.
        /// </summary>
        private const int MissingWeaponNoticeCooldownMs = 9000;
        private const int CandidateRefreshIntervalMs = 350;
        private const int SprayApplyIntervalMs = 165;
        private const int EquipGraceMs = 850;
        private const int StateHardLimit = 12;

        private const int SymptomFaceMinMs = 8500;
        private const int SymptomFaceMaxMs = 12500;
        private const int SymptomBodyMinMs = 4800;
        private const int SymptomBodyMaxMs = 7600;
        private const int RefreshBonusFaceMs = 3200;
        private const int RefreshBonusBodyMs = 1800;
        private const int MaxRefreshExtendMs = 15500;
        private const int SustainedFaceDropThresholdMs = 950;
        private const int SustainedTotalDropThresholdMs = 1650;
        private const int SustainedDropMinMs = 1350;
        private const int SustainedDropMaxMs = 2250;

        private const int RagdollGlobalCooldownMs = 700;
        private const int RagdollWindowMs = 3000;
        private const int MaxRagdollsPerWindow = 2;

        private const int FaceGuardPulseMinMs = 950;
        private const int FaceGuardPulseMaxMs = 1650;
        private const int HeavyIrritationPulseMinMs = 1450;
        private const int HeavyIrritationPulseMaxMs = 2400;
        private const int EyeGuardReapplyMinMs = 650;
        private const int EyeGuardReapplyMaxMs = 1150;
        private const int HeavyImpairmentMinExposureMs = 1650;
        private const int TaskOverrideGraceMs = 650;

        private const int CanisterMaxUnits = 10000;
        private const int CanisterLowUnits = 2300;
        private const int DrySprayNoticeCooldownMs = 850;
        private const int LowCanisterNoticeCooldownMs = 4500;
        private const int RefillNoticeCooldownMs = 4500;
        private const int SpraySoundCooldownMs = 320;
        private const int SprayMistFxIntervalMs = 85;
        private const float RefillVehicleRadius = 2.85f;
        private const int RefillVehicleScanIntervalMs = 500;
        private const int SelfContamExposureThresholdMs = 1250;
        private const int SelfContamCooldownMs = 9000;
        private const int DebugRefreshIntervalMs = 2500;

        private const string OCSprayAudioFolderName = "OCSpray";
        private const string OCSpacedAudioFolderName = "OC Spray";
        private const string SoundSprayBurst = "OCSpray_Burst.wav";
        private const string SoundDrySpray = "OCSpray_Dry.wav";
        private const string SoundRefill = "OCSpray_Refill.wav";

        private const int InputAttack = 24;
        private const int InputAttack2 = 257;
        private const int InputVehicleAttack = 69;
        private const int InputVehicleAttack2 = 70;
        private const int InputVehiclePassengerAttack = 92;
        private const int InputAim = 25;

        private const int InputMeleeAttackLight = 140;
        private const int InputMeleeAttackHeavy = 141;
        private const int InputMeleeAttackAlternate = 142;
        private const int InputReload = 45;
        private const int InputFrontendAccept = 201;
        private const int InputFrontendCancel = 202;
        private const int InputCursorAccept = 237;
        private const int InputCursorCancel = 238;
        private const int InputCursorX = 239;
        private const int InputCursorY = 240;
        private const int InputFrontendUp = 188;
        private const int InputFrontendDown = 187;
        private const int InputFrontendLeft = 189;
        private const int InputFrontendRight = 190;
        private const int InputPhoneUp = 172;
        private const int InputPhoneDown = 173;
        private const int InputPhoneLeft = 174;
        private const int InputPhoneRight = 175;
        private const int InputMouseWheelUp = 241;
        private const int InputMouseWheelDown = 242;
        private const int VirtualScreenWidth = 1920;
        private const int VirtualScreenHeight = 1080;
        private const float SprayStreamBodyRadius = 0.52f;
        private const float SprayStreamFaceRadius = 0.34f;
        private const float SprayStreamRadiusGrowth = 0.045f;
        private const int OcWeaponLoadedAmmo = 250;
        private const string SprayParticleDict = "core";
        private const string SprayParticleName = "exp_sht_extinguisher";
        private const float SprayParticleOffsetX = 0.10f;
        private const float SprayParticleOffsetY = 0.00f;
        private const float SprayParticleOffsetZ = 0.00f;
        private const float SprayParticleRotX = -80f;
        private const float SprayParticleRotY = 0.00f;
        private const float SprayParticleRotZ = -90f;
        private const float SprayParticleScale = 0.50f;

        private readonly PatrolSuiteContext _context;
        private readonly Random _random = new Random();
        /// <summary>
        /// Holds one record per ped under the spray's effect. ResetRuntimeState finishes each
        /// record before removing it.
        /// </summary>
        private readonly List<AffectedPedState> _affectedStates = new List<AffectedPedState>();
        private readonly List<Ped> _candidatePeds = new List<Ped>();
        /// <summary>
        /// OrdinalIgnoreCase makes dictionary names that differ only in letter case count as the
        /// same entry.
        /// </summary>
        private readonly HashSet<string> _loadedAnimDicts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Zero means the hash is not resolved yet. The constructor fills it, and
        /// RefreshOCWeaponAvailability asks GetWeaponHash again while it stays zero.
        /// </summary>
        private uint _weaponHash;
        private WeaponAsset _ocWeaponAsset;
        /// <summary>
        /// RefreshOCWeaponAssetIfNeeded skips the rebuild only when this flag is true and the asset
        /// is non-null.
        /// </summary>
        private bool _ocWeaponAssetReady;
        /// <summary>
        /// Starts at 0, so during the first 5000 ms of game time the availability check is skipped.
        /// At game time 3000, for example, 3000 - 0 &lt; 5000.
        /// </summary>
        private uint _lastGrantAttempt;
        private uint _lastMissingWeaponNotice;
        private uint _lastCandidateRefresh;
        private uint _lastSprayApply;
        /// <summary>
        /// Zero means the weapon was not held last frame. Tick uses that to spot the first equipped
        /// frame and clears it again whenever the weapon is put away or state is reset.
        /// </summary>
        private uint _equippedSince;
        private uint _lastRagdollAt;
        private uint _ragdollWindowStartedAt;
        private int _ragdollsThisWindow;
        private uint _lastDrySprayNotice;
        private uint _lastLowCanisterNotice;
        private uint _lastRefillNotice;
        private uint _lastSpraySoundAt;
        /// <summary>
        /// Static, so every instance of the service shares this one player and file name.
        /// </summary>
        private static SoundPlayer _activeLoopPlayer;
        private static string _activeLoopFile;
        private bool _sprayLoopActive;
        private bool _wasSpraying;
        /// <summary>
        /// Set from HAS_PED_GOT_WEAPON at most once per GrantCooldownMs, and also by EquipOCSpray.
        /// While false, StatusText reports the pack as missing.
        /// </summary>
        private bool _weaponPackAvailable;
        private Vehicle _cachedRefillVehicle;
        private uint _lastRefillVehicleScan;
        private int _selfContamExposureMs;
        private uint _lastSelfContamTickAt;
        private uint _lastSelfContamNoticeAt;
        private uint _selfScreenEffectUntil;
        private bool _selfScreenEffectActive;
        private bool _ocSprayDebug;
        private bool _displayPlacementMode;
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
        private uint _lastDebugRefreshAt;
        private float _lastSpraySignalQuality;
        private uint _lastSprayVisualUntil;
        private OCSprayCanvasRenderer _canvasRenderer;
        private bool _canvasFailed;
        private int _sprayParticleHandle;
        private int _lastParticleWeaponEntity;
        private bool _sprayParticleActive;
        private bool _sprayParticleAssetRequested;

        /// <summary>
        /// The canister starts full. Tick, StatusText and EquipOCSpray treat zero or fewer units as
        /// empty.
        /// </summary>
        private int _canisterUnits = CanisterMaxUnits;
        private string _debugLastHitText = "Idle";
        private string _debugLastExposureText = string.Empty;
        private string _lastSprayTargetName = "No target";
        private string _lastSprayModeText = "SAFE";

        public OCSprayService(PatrolSuiteContext context)
        {
            _context = context;
            _weaponHash = GetWeaponHash();
        }

        /// <summary>
        /// Checks run in a fixed order: feature off, pack missing, empty, spraying, affecting peds,
        /// ready. An earlier match hides every later one.
        /// </summary>
        public string StatusText
        {
            get
            {
                if (_context == null || _context.Config == null || !_context.Config.PatrolTools.EnableOCSpray)
                {
                    return "Inactive";
                }

                if (!_weaponPackAvailable)
                {
                    return "Weapon Pack Missing";
                }

                // This suffix is built before the empty check, but the "Empty" result does not use
                // it.
                string canister = " (" + GetCanisterPercent() + "%)";
                if (_canisterUnits <= 0)
                {
                    return "Empty";
                }

                if (_wasSpraying)
                {
                    return "Spraying" + canister;
                }

                int affected = CountLiveAffectedPeds();
                // With three live affected peds this yields "Affecting 3" followed by the canister
                // suffix. With none it yields "Ready" plus the suffix.
                return affected > 0 ? "Affecting " + affected + canister : "Ready" + canister;
            }
        }

        public int AffectedCount
        {
            get { return CountLiveAffectedPeds(); }
        }

        public bool WeaponPackAvailable
        {
            get { return _weaponPackAvailable; }
        }

        public bool IsDisplayPlacementActive
        {
            get { return _displayPlacementMode; }
        }

        public void Tick()
        {
            try
            {
                if (_context == null || _context.Config == null || !_context.Config.PatrolTools.EnableOCSpray)
                {
                    ResetRuntimeState();
                    return;
                }

                Ped player = Game.LocalPlayer.Character;
                if (!SafeEntity.Exists(player) || player.IsDead)
                {
                    ResetRuntimeState();
                    return;
                }

                // While the editor is open it takes the whole frame. Weapon checks, affected-ped
                // updates, refill and spraying all wait until placement mode is closed.
                if (_displayPlacementMode)
                {
                    HandleDisplayPlacementEditor();
                    return;
                }

                RefreshOCWeaponAvailability(player);
                UpdateSelfContaminationScreenEffect(Game.GameTime);
                ProcessAffectedStates();
                RefreshDebugFlag(Game.GameTime);
                HandleCanisterRefill(player);

                // Clearing _equippedSince here means the next time the weapon is drawn, Tick goes
                // through its first-frame branch again.
                if (!IsOCSprayEquipped(player))
                {
                    StopSprayLoopSound();
                    StopSprayParticleEffect();
                    HideOCCanvas();
                    _wasSpraying = false;
                    _equippedSince = 0;
                    return;
                }

                HideEquipmentWeaponHudThisFrame();
                SyncOCWeaponAmmo(player);
                uint now = Game.GameTime;
                // On the first equipped frame Tick only records the time and blocks controls, then
                // returns. Spraying can therefore start no earlier than the following frame.
                if (_equippedSince == 0)
                {
                    _equippedSince = now;
                    _wasSpraying = false;
                    BlockUnsafeOCSprayControlsThisFrame(player);
                    return;
                }

                DrawOCCanisterMiniDisplay(now);

                bool canSpray = CanReadOCSprayInput(player, now);
                bool triggerPressed = IsPrimarySprayTriggerPressed();
                bool empty = _canisterUnits <= 0;
                // A frame counts as a spray attempt only when input is readable and the trigger is
                // down. Idle frames therefore never reach the empty-canister branch.
                bool spraying = canSpray && triggerPressed;

                if (!spraying)
                {
                    SuppressOCWeaponFireControlsThisFrame(player);
                    SyncOCWeaponAmmo(player);
                    StopSprayLoopSound();
                    StopSprayParticleEffect();
                    _wasSpraying = false;
                    return;
                }

                // The dry notice appears only when the player actually tries to spray with an
                // empty canister. Sound and particles are stopped first so nothing keeps playing.
                if (empty)
                {
                    SuppressOCWeaponFireControlsThisFrame(player);
                    StopSprayLoopSound();
                    StopSprayParticleEffect();
                    ShowDryCanisterNotice(now);
                    SyncOCWeaponAmmo(player);
                    _wasSpraying = false;
                    return;
                }

                // Reached only with input readable, the trigger held and units left. _wasSpraying
                // is set last, after the spray steps for this frame have run.
                BlockUnsafeOCSprayControlsThisFrame(player);
                StartSprayLoopSound();
                DrawScriptSprayMist(player, now);
                ManualSprayFrame(player, now);
                _wasSpraying = true;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so one failing frame does not stop later
                // ticks. Any state changed before the failure is kept as it is.
                Logger.Warn("OC Spray tick failed: " + ex.Message);
            }
        }


        /// <summary>
        /// The hide call only covers the current frame, so Tick calls this method on every equipped
        /// frame. Each listed component has to be hidden again each time.
        /// </summary>
        private void HideEquipmentWeaponHudThisFrame()
        {
            try
            {
                Rage.Native.NativeFunction.Natives.HIDE_HUD_COMPONENT_THIS_FRAME(1);
                Rage.Native.NativeFunction.Natives.HIDE_HUD_COMPONENT_THIS_FRAME(2);
                Rage.Native.NativeFunction.Natives.HIDE_HUD_COMPONENT_THIS_FRAME(14);
                Rage.Native.NativeFunction.Natives.HIDE_HUD_COMPONENT_THIS_FRAME(19);
                Rage.Native.NativeFunction.Natives.HIDE_HUD_COMPONENT_THIS_FRAME(20);
            }
            catch
            {
                // HUD cleanup is cosmetic. Never spam logs if the native wrapper differs in an environment.
            }
        }
        /// <summary>
        /// Gives the spray weapon to the player on request. It does nothing when the feature is off
        /// or the player is missing or dead. If the asset cannot be built, it reports the problem
        /// by notification instead of throwing.
        /// </summary>
        public void EquipOCSpray()
        {
            if (_context == null || _context.Config == null || !_context.Config.PatrolTools.EnableOCSpray)
            {
                Logger.Info("OC Spray equip request ignored because feature is inactive.");
                return;
            }

            Ped player = Game.LocalPlayer.Character;
            if (!SafeEntity.Exists(player) || player.IsDead)
            {
                return;
            }

            try
            {
                // Reuses the cached asset when one is ready. Otherwise it tries to build the asset
                // again, so a failed earlier attempt does not block later equips.
                RefreshOCWeaponAssetIfNeeded();

                if (!_ocWeaponAssetReady)
                {
                    _weaponPackAvailable = false;
                    Game.DisplayNotification("~b~Patrol Suite~s~: OC Spray asset is not ready. Check the OC Spray DLC/meta install.");
                    return;
                }

                // The second argument of GiveNewWeapon is the ammo count. A non-empty canister
                // gets OcWeaponLoadedAmmo (250) rounds and an empty one gets 0, so the game
                // weapon has nothing to fire when the canister is dry.
                int loadedAmmo = _canisterUnits > 0 ? OcWeaponLoadedAmmo : 0;
                player.Inventory.GiveNewWeapon(_ocWeaponAsset, (short)loadedAmmo, true);
                _weaponPackAvailable = true;
                // Setting the time here means Tick treats the weapon as already equipped. Its
                // first-frame branch is skipped after an explicit equip.
                _equippedSince = Game.GameTime;
                SyncOCWeaponAmmo(player);
                Logger.Info("OC Spray equipped.");
            }
            catch (Exception ex)
            {
                _weaponPackAvailable = false;
                // Clearing the ready flag makes the next equip attempt rebuild the weapon asset
                // from scratch.
                _ocWeaponAssetReady = false;
                Logger.Warn("OC Spray equip failed: " + ex.Message);
                Game.DisplayNotification("~b~Patrol Suite~s~: OC Spray could not be equipped. Check the OC Spray asset install.");
            }
        }

        /// <summary>
        /// Opens the display placement editor, which then owns each frame through Tick until it is
        /// closed.
        /// </summary>
        public void OpenDisplayPlacementEditor()
        {
            if (!IsCanisterDisplayEnabled() && !_ocSprayDebug)
            {
                // This changes the loaded config in memory so the canister display is visible to
                // place. When debug mode is on, the config is left as it is.
                _context.Config.PatrolTools.OCSprayShowCanisterDisplay = true;
            }

            _displayPlacementMode = true;
            _displayPlacementDragging = false;
            // All four input flags start as already down. A key or button held while the editor
            // opens is recorded as held from the start.
            _leftMouseWasDown = true;
            _enterWasDown = true;
            _placementBackWasDown = true;
            _escapeWasDown = true;
            SeedDisplayPlacementCursor();
            _lastPlacementHelpTime = 0;
            Logger.Info("OC Spray display placement opened.");
        }

        /// <summary>
        /// Clears runtime state first and then disposes the canvas renderer. ResetRuntimeState
        /// itself only hides the canvas.
        /// </summary>
        public void Shutdown()
        {
            ResetRuntimeState();
            DisposeOCCanvas();
        }

        /// <summary>
        /// Tick calls this on every frame while the feature is off or the player is missing or
        /// dead, so repeated calls must leave nothing behind. Canister units, the weapon hash and
        /// the pack flag are kept.
        /// </summary>
        public void ResetRuntimeState()
        {
            StopSprayLoopSound();
            StopSprayParticleEffect();
            HideOCCanvas();
            _wasSpraying = false;
            _equippedSince = 0;
            _lastRagdollAt = 0;
            _ragdollWindowStartedAt = 0;
            _ragdollsThisWindow = 0;
            _candidatePeds.Clear();
            _cachedRefillVehicle = null;
            _selfContamExposureMs = 0;
            _lastSelfContamTickAt = 0;
            _displayPlacementMode = false;
            _displayPlacementDragging = false;
            _virtualCursorReady = false;
            ClearSelfContaminationScreenEffect();
            // The list is walked from the end so RemoveAt never shifts an entry that has not been
            // visited yet. Each record is finished before it is removed.
            for (int i = _affectedStates.Count - 1; i >= 0; i--)
            {
                FinishState(_affectedStates[i], false);
                _affectedStates.RemoveAt(i);
            }
        }

        /// <summary>
        /// Builds the WeaponAsset at most once while it succeeds. On failure it leaves the asset
        /// null and logs, so the next caller tries again.
        /// </summary>
        private void RefreshOCWeaponAssetIfNeeded()
        {
            if (_ocWeaponAssetReady && _ocWeaponAsset != null)
            {
                return;
            }

            try
            {
                _ocWeaponAsset = new WeaponAsset(WeaponName);
                _ocWeaponAssetReady = true;
            }
            catch (Exception ex)
            {
                _ocWeaponAsset = null;
                _ocWeaponAssetReady = false;
                Logger.Warn("OC Spray weapon asset failed for WEAPON_OCSPRAY: " + ex.Message);
            }
        }

        /// <summary>
        /// Updates _weaponPackAvailable. A missing player sets it false at once, without waiting
        /// for the throttle.
        /// </summary>
        private void RefreshOCWeaponAvailability(Ped player)
        {
            if (!SafeEntity.Exists(player))
            {
                _weaponPackAvailable = false;
                return;
            }

            uint now = Game.GameTime;
            // The subtraction is unsigned, so it still gives the elapsed time across a wrap of the
            // game timer.
            if (now - _lastGrantAttempt < GrantCooldownMs)
            {
                return;
            }

            // The attempt time is stored before the native call. A call that throws still waits
            // the full cooldown before it is retried.
            _lastGrantAttempt = now;
            try
            {
                if (_weaponHash == 0)
                {
                    _weaponHash = GetWeaponHash();
                }

                // The flag reflects whether the player currently holds the weapon, with its hash
                // resolved from the name. A thrown call counts as not available.
                _weaponPackAvailable = Rage.Native.NativeFunction.Natives.HAS_PED_GOT_WEAPON<bool>(player, _weaponHash, false);
            }
            catch
            {
                _weaponPackAvailable = false;
            }
        }

        private void ShowMissingWeaponNotice()
        {
            uint now = Game.GameTime;
            // The notice shows at most once every 9000 ms. A call 5000 ms after the last one
            // returns silently.
            if (now - _lastMissingWeaponNotice < MissingWeaponNoticeCooldownMs)
            {
                return;
            }

            _lastMissingWeaponNotice = now;
            Game.DisplayNotification("~b~Patrol Suite~s~: OC Spray weapon pack is not detected. Install the Patrol Suite OC Spray assets before testing.");
        }

    }
}
