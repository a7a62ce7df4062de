/*
 * Owns the traffic-stop reposition controller, road equipment, and the weapon and gear services:
 * long weapon stow, sidearm holsters, smart taser, OC spray, lidar gun and melee weapons. It ticks
 * them all and exposes menu actions. Most actions flip a flag in Context.Config.PatrolTools, and
 * when a feature is switched off they shut its service down. Reposition, long-weapon stow and road
 * equipment keep ticking after their flag goes off while a move is running, a weapon is stowed or
 * equipment is still out. Numeric lidar settings are clamped on every adjustment.
 */
using System.Windows.Forms;
using PatrolSuite.Core;
using PatrolSuite.Tools;

namespace PatrolSuite.Modules
{
    public sealed class PatrolToolsModule : PatrolSuiteModuleBase
    {
        private TrafficStopRepositionController _trafficStopReposition;
        private RoadEquipmentController _roadEquipment;
        private LongWeaponStowService _longWeaponStow;
        private SidearmHolsterService _sidearmHolsters;
        private SmartTaserService _smartTaser;
        private OCSprayService _ocSpray;
        private LidarGunService _lidarGun;
        private MeleeWeaponsService _meleeWeapons;
        /// <summary>
        /// Deploy key state from the previous Tick, used for edge detection. It is cleared whenever
        /// road equipment is not ticked.
        /// </summary>
        private bool _spikeStripDeployKeyWasDown;

        public override string Id
        {
            get { return "PatrolTools"; }
        }

        public override string DisplayName
        {
            get { return "Patrol Tools"; }
        }

        public override bool IsEnabled
        {
            get { return Context.Config.PatrolTools.Enabled; }
        }

        /// <summary>
        /// Services are exposed as they are and are null before Initialize.
        /// </summary>
        public TrafficStopRepositionController TrafficStopReposition
        {
            get { return _trafficStopReposition; }
        }

        public LongWeaponStowService LongWeaponStow
        {
            get { return _longWeaponStow; }
        }

        public SidearmHolsterService SidearmHolsters
        {
            get { return _sidearmHolsters; }
        }

        public SmartTaserService SmartTaser
        {
            get { return _smartTaser; }
        }

        public bool IsSmartTaserDisplayPlacementActive
        {
            // The placement checks return false before Initialize rather than throwing.
            get { return _smartTaser != null && _smartTaser.IsDisplayPlacementActive; }
        }

        public OCSprayService OCSpray
        {
            get { return _ocSpray; }
        }

        public bool IsOCSprayDisplayPlacementActive
        {
            get { return _ocSpray != null && _ocSpray.IsDisplayPlacementActive; }
        }

        public LidarGunService LidarGun
        {
            get { return _lidarGun; }
        }

        public MeleeWeaponsService MeleeWeapons
        {
            get { return _meleeWeapons; }
        }

        public bool IsLidarDisplayPlacementActive
        {
            get { return _lidarGun != null && _lidarGun.IsDisplayPlacementActive; }
        }

        public RoadEquipmentController RoadEquipment
        {
            get { return _roadEquipment; }
        }

        public override void Initialize(PatrolSuiteContext context)
        {
            base.Initialize(context);
            _trafficStopReposition = new TrafficStopRepositionController();
            _roadEquipment = new RoadEquipmentController(context);
            _longWeaponStow = new LongWeaponStowService(context);
            _sidearmHolsters = new SidearmHolsterService(context);
            _smartTaser = new SmartTaserService(context);
            _ocSpray = new OCSprayService(context);
            _lidarGun = new LidarGunService(context);
            _meleeWeapons = new MeleeWeaponsService(context);
        }

        public override void Tick()
        {
            // A move already in progress keeps ticking after the repositioning flag is turned off.
            if (_trafficStopReposition != null &&
                (Context.Config.PatrolTools.EnableTrafficStopRepositioning || _trafficStopReposition.IsRunning))
            {
                _trafficStopReposition.Tick();
            }

            // Likewise, a stowed weapon keeps being ticked after stowing is disabled, for as long
            // as HasStowedWeapon is true.
            if (_longWeaponStow != null &&
                (Context.Config.PatrolTools.EnableLongWeaponStow || _longWeaponStow.HasStowedWeapon))
            {
                _longWeaponStow.Tick();
            }

            // These five services tick with no config check in this method.
            if (_sidearmHolsters != null)
            {
                _sidearmHolsters.Tick();
            }

            if (_smartTaser != null)
            {
                _smartTaser.Tick();
            }

            if (_ocSpray != null)
            {
                _ocSpray.Tick();
            }

            if (_lidarGun != null)
            {
                _lidarGun.Tick();
            }

            if (_meleeWeapons != null)
            {
                _meleeWeapons.Tick();
            }

            // Road equipment runs while spike strips are enabled or any equipment is still out.
            // The deploy key is handled before the equipment Tick.
            if (_roadEquipment != null && (_roadEquipment.HasActiveEquipment || Context.Config.PatrolTools.EnableSpikeStrips))
            {
                HandleSpikeStripDeployKey();
                _roadEquipment.Tick();
            }
            else
            {
                // Clearing the edge state means a deploy key that is held when equipment resumes
                // ticking counts as a new press.
                _spikeStripDeployKeyWasDown = false;
            }
        }

        /// <summary>
        /// Shuts down all eight owned services in the order they were created. SetEnabled(false)
        /// also calls this.
        /// </summary>
        public override void Shutdown()
        {
            if (_trafficStopReposition != null)
            {
                _trafficStopReposition.Shutdown();
            }

            if (_roadEquipment != null)
            {
                _roadEquipment.Shutdown();
            }

            if (_longWeaponStow != null)
            {
                _longWeaponStow.Shutdown();
            }

            if (_sidearmHolsters != null)
            {
                _sidearmHolsters.Shutdown();
            }

            if (_smartTaser != null)
            {
                _smartTaser.Shutdown();
            }

            if (_ocSpray != null)
            {
                _ocSpray.Shutdown();
            }

            if (_lidarGun != null)
            {
                _lidarGun.Shutdown();
            }

            if (_meleeWeapons != null)
            {
                _meleeWeapons.Shutdown();
            }
        }

        public override void SetEnabled(bool enabled)
        {
            // Both the module list flag and the section flag are set, and IsEnabled reads the
            // section flag.
            Context.Config.Modules.EnablePatrolTools = enabled;
            Context.Config.PatrolTools.Enabled = enabled;
            // A module that no longer ticks must not leave its gear, displays or strips behind.
            if (!enabled)
            {
                Shutdown();
            }
        }

        public override void OpenMenu()
        {
            // There is no menu specific to this module, so the request is only logged.
            Logger.Info("Patrol Tools menu open request ignored; use the main Patrol Suite menu.");
        }

        public void StartSelectedLocationMove()
        {
            // Starting a move or mimic mode requires both the module flag and the repositioning
            // flag. Finalizing and cancelling below have no such gate, so a move in progress can
            // still be ended after either flag is turned off.
            if (!CanUseTrafficStopRepositioning())
            {
                return;
            }

            _trafficStopReposition.StartLocationSelection();
        }

        public void ToggleMimicMove()
        {
            if (!CanUseTrafficStopRepositioning())
            {
                return;
            }

            _trafficStopReposition.ToggleMimicMode();
        }

        public void FinalizeTrafficStopMove()
        {
            if (_trafficStopReposition != null)
            {
                _trafficStopReposition.FinalizeMovement();
            }
        }

        public void CancelTrafficStopMove()
        {
            if (_trafficStopReposition != null)
            {
                _trafficStopReposition.CancelMovement();
            }
        }

        public void ToggleSpikeStrips()
        {
            // Disabling clears placed equipment with ClearAll(false), unlike RemoveRoadEquipment,
            // which calls ClearAll with no argument.
            Context.Config.PatrolTools.EnableSpikeStrips = !Context.Config.PatrolTools.EnableSpikeStrips;
            if (!Context.Config.PatrolTools.EnableSpikeStrips && _roadEquipment != null)
            {
                _roadEquipment.ClearAll(false);
            }
        }

        public void DeploySpikeStrip()
        {
            if (_roadEquipment != null)
            {
                // Deploys directly, with no EnableSpikeStrips check here, unlike the deploy key
                // path.
                _roadEquipment.DeploySpikeStrip();
            }
        }

        public void ToggleSpikeStripDeployment()
        {
            if (_roadEquipment != null)
            {
                _roadEquipment.ToggleSpikeStrip();
            }
        }

        private void HandleSpikeStripDeployKey()
        {
            // Any exception while reading the configured key or querying its state is treated as
            // not pressed, so the Tick carries on.
            bool keyDown = false;
            try
            {
                Keys key = Context.Config.PatrolTools.SpikeStripDeployKey;
                // Keys.None means no key is bound. The key counts only while spike strips are
                // enabled, so equipment still out after disabling cannot be toggled by key.
                keyDown = Context.Config.PatrolTools.EnableSpikeStrips && key != Keys.None && Rage.Game.IsKeyDownRightNow(key);
            }
            catch
            {
                keyDown = false;
            }

            // Toggles once per press, on the change from up to down.
            if (keyDown && !_spikeStripDeployKeyWasDown && _roadEquipment != null)
            {
                _roadEquipment.ToggleSpikeStrip();
            }

            _spikeStripDeployKeyWasDown = keyDown;
        }

        public void RemoveRoadEquipment()
        {
            if (_roadEquipment != null)
            {
                _roadEquipment.ClearAll();
            }
        }

        public void ToggleSmartTaser()
        {
            Context.Config.PatrolTools.EnableSmartTaser = !Context.Config.PatrolTools.EnableSmartTaser;
            // This toggle and the similar feature toggles below flip their config flag. Only when
            // turning a feature off do they shut its service down; turning one on only sets the
            // flag.
            if (!Context.Config.PatrolTools.EnableSmartTaser && _smartTaser != null)
            {
                _smartTaser.Shutdown();
            }
        }

        public void ToggleOCSpray()
        {
            Context.Config.PatrolTools.EnableOCSpray = !Context.Config.PatrolTools.EnableOCSpray;
            if (!Context.Config.PatrolTools.EnableOCSpray && _ocSpray != null)
            {
                _ocSpray.Shutdown();
            }
        }

        /// <summary>
        /// The equip actions do not check EnableOCSpray or EnableLidarGun here.
        /// </summary>
        public void EquipOCSpray()
        {
            if (_ocSpray != null)
            {
                _ocSpray.EquipOCSpray();
            }
        }

        public void ToggleLidarGun()
        {
            Context.Config.PatrolTools.EnableLidarGun = !Context.Config.PatrolTools.EnableLidarGun;
            if (!Context.Config.PatrolTools.EnableLidarGun && _lidarGun != null)
            {
                _lidarGun.Shutdown();
            }
        }

        public void EquipLidarGun()
        {
            if (_lidarGun != null)
            {
                _lidarGun.EquipLidarGun();
            }
        }

        public void ResetLidarReading()
        {
            if (_lidarGun != null)
            {
                _lidarGun.ResetReading();
            }
        }

        public void ToggleLidarUnits()
        {
            Context.Config.PatrolTools.LidarUseMetric = !Context.Config.PatrolTools.LidarUseMetric;
        }

        public void OpenLidarDisplayPlacementEditor()
        {
            if (_lidarGun != null)
            {
                _lidarGun.OpenDisplayPlacementEditor();
            }
        }

        public void OpenOCSprayDisplayPlacementEditor()
        {
            if (_ocSpray != null)
            {
                _ocSpray.OpenDisplayPlacementEditor();
            }
        }

        public void ToggleLidarLockOn()
        {
            // The lock-on, auto-lock, debug, highlight, plate quality, tracking blip and units
            // toggles change config only; the lidar service is not called.
            Context.Config.PatrolTools.LidarLockOnEnabled = !Context.Config.PatrolTools.LidarLockOnEnabled;
        }

        public void ToggleLidarAutoLock()
        {
            Context.Config.PatrolTools.LidarAutoLockEnabled = !Context.Config.PatrolTools.LidarAutoLockEnabled;
        }

        public void AdjustLidarAutoLockSpeedLimit(int delta)
        {
            // Clamped to the range 5 to 200. For example, 198 with delta +5 gives 203, which is
            // stored as 200. The same pattern below clamps volume to 0 to 5, max distance to 35 to
            // 750 meters, and display scale to 70 to 150.
            int value = Context.Config.PatrolTools.LidarAutoLockSpeedLimit + delta;
            if (value < 5) value = 5;
            if (value > 200) value = 200;
            Context.Config.PatrolTools.LidarAutoLockSpeedLimit = value;
        }

        public void ToggleLidarDebug()
        {
            Context.Config.PatrolTools.LidarDebug = !Context.Config.PatrolTools.LidarDebug;
        }

        public void ToggleLidarOverLimitHighlight()
        {
            Context.Config.PatrolTools.LidarOverLimitHighlight = !Context.Config.PatrolTools.LidarOverLimitHighlight;
        }

        public void ToggleLidarPlateQuality()
        {
            Context.Config.PatrolTools.LidarPlateQuality = !Context.Config.PatrolTools.LidarPlateQuality;
        }

        public void ToggleLidarTrackingBlip()
        {
            Context.Config.PatrolTools.LidarTrackingBlip = !Context.Config.PatrolTools.LidarTrackingBlip;
        }

        public void ToggleLidarWeapon()
        {
            // A null name is treated as empty and so switches to the marksman pistol, as does any
            // name other than the marksman pistol, compared case-insensitively.
            string weapon = Context.Config.PatrolTools.LidarWeaponName ?? string.Empty;
            Context.Config.PatrolTools.LidarWeaponName = weapon.Equals("WEAPON_MARKSMANPISTOL", System.StringComparison.OrdinalIgnoreCase)
                ? "WEAPON_VINTAGEPISTOL"
                : "WEAPON_MARKSMANPISTOL";

            // Whenever the lidar weapon name changes, the melee service is shut down as well as
            // the lidar service.
            if (_lidarGun != null)
            {
                _lidarGun.Shutdown();
            }

            if (_meleeWeapons != null)
            {
                _meleeWeapons.Shutdown();
            }
        }

        public void AdjustLidarVolume(int delta)
        {
            int value = Context.Config.PatrolTools.LidarVolume + delta;
            if (value < 0) value = 0;
            // For example, delta -1 from 0 still stores 0.
            if (value > 5) value = 5;
            Context.Config.PatrolTools.LidarVolume = value;
        }

        public void AdjustLidarMaxDistance(int delta)
        {
            // For example, 40 with delta -10 gives 30, which is stored as 35.
            int value = Context.Config.PatrolTools.LidarMaxDistanceMeters + delta;
            if (value < 35) value = 35;
            if (value > 750) value = 750;
            Context.Config.PatrolTools.LidarMaxDistanceMeters = value;
        }

        public void AdjustLidarDisplayScale(int delta)
        {
            int value = Context.Config.PatrolTools.LidarDisplayScale + delta;
            if (value < 70) value = 70;
            if (value > 150) value = 150;
            // For example, scale 145 with delta +10 stores 150.
            Context.Config.PatrolTools.LidarDisplayScale = value;
        }

        public void ToggleMeleeWeapons()
        {
            Context.Config.PatrolTools.EnableMeleeWeapons = !Context.Config.PatrolTools.EnableMeleeWeapons;
            if (!Context.Config.PatrolTools.EnableMeleeWeapons && _meleeWeapons != null)
            {
                _meleeWeapons.Shutdown();
            }
        }

        public void ToggleBaton()
        {
            // Baton settings change config only, unlike ToggleMeleeWeapons, which shuts melee down
            // when turning it off.
            Context.Config.PatrolTools.EnableBaton = !Context.Config.PatrolTools.EnableBaton;
        }

        public void ToggleBatonShovePrompt()
        {
            Context.Config.PatrolTools.BatonShovePrompt = !Context.Config.PatrolTools.BatonShovePrompt;
        }

        public void ToggleFlashlight()
        {
            // When an external controller owns the flashlight, EnableFlashlight is left unchanged;
            // the method only shuts the melee service down and logs. A null Context.Compatibility
            // is treated as not suppressed.
            if (Context.Compatibility != null && Context.Compatibility.SuppressPatrolSuiteFlashlight)
            {
                if (_meleeWeapons != null)
                {
                    _meleeWeapons.Shutdown();
                }

                Logger.Info("Patrol Suite flashlight ignored because an external controller is handling flashlight behavior.");
                return;
            }

            Context.Config.PatrolTools.EnableFlashlight = !Context.Config.PatrolTools.EnableFlashlight;
            // The flashlight is driven through the melee service, so disabling it shuts that
            // service down.
            if (!Context.Config.PatrolTools.EnableFlashlight && _meleeWeapons != null)
            {
                _meleeWeapons.Shutdown();
            }
        }

        public void ToggleFlashlightNow()
        {
            if (Context.Compatibility != null && Context.Compatibility.SuppressPatrolSuiteFlashlight)
            {
                Logger.Info("Patrol Suite flashlight ignored because an external controller is handling flashlight behavior.");
                return;
            }

            // Toggles the light at once through the melee service, without touching
            // EnableFlashlight.
            if (_meleeWeapons != null)
            {
                _meleeWeapons.ToggleFlashlight();
            }
        }

        /// <summary>
        /// Smart taser actions forward directly and do nothing before Initialize; none of them
        /// checks EnableSmartTaser here.
        /// </summary>
        public void ResetSmartTaserCartridges()
        {
            if (_smartTaser != null)
            {
                _smartTaser.ResetCartridges();
            }
        }

        public void ToggleSmartTaserFlashlight()
        {
            if (_smartTaser != null)
            {
                _smartTaser.ToggleFlashlight();
            }
        }

        public void ReactivateSmartTaserBarbs()
        {
            if (_smartTaser != null)
            {
                _smartTaser.ReactivateBarbs();
            }
        }

        public void RemoveSmartTaserBarbs()
        {
            if (_smartTaser != null)
            {
                _smartTaser.RemoveActiveBarbs();
            }
        }

        public void OpenSmartTaserDisplayPlacementEditor()
        {
            if (_smartTaser != null)
            {
                _smartTaser.OpenDisplayPlacementEditor();
            }
        }

        public void SmartTaserArcStun()
        {
            if (_smartTaser != null)
            {
                _smartTaser.TryArcStun();
            }
        }

        public void ToggleSidearmHolsters()
        {
            Context.Config.PatrolTools.EnableSidearmHolsters = !Context.Config.PatrolTools.EnableSidearmHolsters;
            // Disabling clears holster state; enabling refreshes the appearance right away.
            if (!Context.Config.PatrolTools.EnableSidearmHolsters && _sidearmHolsters != null)
            {
                _sidearmHolsters.ClearHolsterState();
            }
            else if (_sidearmHolsters != null)
            {
                _sidearmHolsters.RefreshAppearance();
            }
        }

        public void RefreshSidearmHolsters()
        {
            if (_sidearmHolsters != null)
            {
                _sidearmHolsters.RefreshAppearance();
            }
        }

        public void ToggleLongWeaponStow()
        {
            Context.Config.PatrolTools.EnableLongWeaponStow = !Context.Config.PatrolTools.EnableLongWeaponStow;
            // This clear pairs with Tick, which keeps ticking the stow service while
            // HasStowedWeapon is true even with the flag off.
            if (!Context.Config.PatrolTools.EnableLongWeaponStow && _longWeaponStow != null)
            {
                _longWeaponStow.ClearStowedWeapon();
            }
        }

        public void ToggleLongWeaponHideInVehicle()
        {
            Context.Config.PatrolTools.HideLongWeaponInVehicle = !Context.Config.PatrolTools.HideLongWeaponInVehicle;
            RefreshLongWeaponAttachment();
        }

        public void ToggleLongWeaponStowPosition()
        {
            // Any value other than Front, including null or an unknown string, is treated as Back,
            // so the toggle sets Front. Front in any letter case becomes Back.
            Context.Config.PatrolTools.LongWeaponStowPosition = IsLongWeaponFrontStow() ? "Back" : "Front";
            RefreshLongWeaponAttachment();
        }

        public void ToggleLongWeaponStowHandedness()
        {
            // Anything other than Right, compared case-insensitively and including null, counts as
            // left-handed and becomes Right.
            Context.Config.PatrolTools.LongWeaponStowHandedness = IsLongWeaponRightHanded() ? "Left" : "Right";
            RefreshLongWeaponAttachment();
        }

        public void RefreshLongWeaponAttachment()
        {
            if (_longWeaponStow != null)
            {
                _longWeaponStow.RefreshAttachment();
                _longWeaponStow.RefreshVisibility();
            }
        }

        private bool IsLongWeaponFrontStow()
        {
            return string.Equals(Context.Config.PatrolTools.LongWeaponStowPosition, "Front", System.StringComparison.OrdinalIgnoreCase);
        }

        private bool IsLongWeaponRightHanded()
        {
            return string.Equals(Context.Config.PatrolTools.LongWeaponStowHandedness, "Right", System.StringComparison.OrdinalIgnoreCase);
        }

        private bool CanUseTrafficStopRepositioning()
        {
            // Also checks the module flag, unlike the finalize and cancel paths. Each refusal is
            // logged, not thrown.
            if (!Context.Config.PatrolTools.Enabled || !Context.Config.PatrolTools.EnableTrafficStopRepositioning)
            {
                Logger.Info("Traffic stop movement request ignored because the feature is disabled.");
                return false;
            }

            // Null before Initialize.
            if (_trafficStopReposition == null)
            {
                Logger.Info("Traffic stop movement request ignored because traffic stop tools are not ready.");
                return false;
            }

            return true;
        }
    }
}
