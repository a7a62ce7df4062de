/*
 * Holds default settings for eight separate feature areas: provider integration, the in-game
 * computer, patrol tools, vehicle control, HUD and radar, the downed-player flow, menu colours and
 * saving. Each area is a sealed class of public, mutable fields whose defaults come from their
 * initializers when an instance is created. Nothing here validates ranges, the order between
 * related values, or the text of string options. Key bindings use the System.Windows.Forms Keys
 * enum, which is the only reason that namespace is imported. The classes share no state and
 * contain no methods.
 */
using System.Windows.Forms;

namespace PatrolSuite.Config
{
    /// <summary>
    /// Of the five Enable flags, only EnableBackupProvider defaults to false, and
    /// AllowMixedProviders also starts off.
    /// </summary>
    public sealed class IntegrationSection
    {
        /// <summary>
        /// A plain string, so the type admits any text here, not only "Auto".
        /// </summary>
        public string PreferredProvider = "Auto";
        public bool EnableAdvancedPedProvider = true;
        public bool EnableTrafficStopPedProvider = true;
        public bool EnableBackupProvider = false;
        public bool EnableNativeFallback = true;
        public bool EnableCalloutBridge = true;
        public bool AllowMixedProviders = false;
    }

    /// <summary>
    /// Key fields pair a main key with a separate modifier field, so a binding is two values that
    /// must be changed together.
    /// </summary>
    public sealed class PatrolLinkCadSection
    {
        public bool Enabled = true;
        /// <summary>
        /// Shares Keys.Q with PatrolHudSection.OpenAlprKey; by default only the modifier differs,
        /// None here and LControlKey there.
        /// </summary>
        public Keys OpenCadKey = Keys.Q;
        /// <summary>
        /// Keys.None is the enum's zero value, meaning no key is assigned.
        /// </summary>
        public Keys OpenCadModifierKey = Keys.None;
        public int CadDisplayX = 960;
        public int CadDisplayY = 540;
        public int CadDisplayScale = 100;
        public bool CadCustomBackground = true;
        public int CadBackgroundOpacity = 35;
        public string CadColorPalette = "Classic Navy";
        public string OfficerBadgeNumber = "56842";
        public string OfficerRank = "Officer II";
        public string OfficerCallsign = "7-NORA-10";
        public string OfficerDepartment = "Los Santos Police";
        public string CadAgencyTitle = "San Andreas Government";
        public string CompuProDisplayMode = "Live";
        /// <summary>
        /// The access defaults allow the vehicle computer only: the on-foot tablet is off, and the
        /// duty, police-vehicle and emergency-vehicle requirements are all on.
        /// </summary>
        public bool AllowOnFootTablet = false;
        public bool AllowVehicleComputer = true;
        public bool RequireOnDuty = true;
        public bool RequirePoliceVehicleForComputer = true;
        public bool RequireEmergencyVehicle = true;
        public bool PauseGameWhenOpen = true;
        public bool ShowPedLookup = true;
        public bool ShowVehicleLookup = true;
        public bool ShowCitationWriter = true;
        public bool ShowArrestReports = true;
        public bool ShowCourtCases = true;
        public bool ShowSceneActions = true;
        public bool EnableServeCitationPrompt = true;
        /// <summary>
        /// Keys.J is also the default for VehicleControlSection.ELSLightStageKey; the two are
        /// independent fields.
        /// </summary>
        public Keys ServeCitationKey = Keys.J;
        public Keys ServeCitationModifierKey = Keys.None;
        /// <summary>
        /// A float distance whose unit is not fixed by the type.
        /// </summary>
        public float ServeCitationDistance = 3f;
    }

    public sealed class PatrolToolsSection
    {
        public bool Enabled = true;
        public bool EnableTrafficStopRepositioning = true;
        public bool DisableYieldDuringTrafficStops = true;
        public bool EnableLongWeaponStow = true;
        public bool HideLongWeaponInVehicle = true;
        public bool PreserveLongWeaponFlashlight = true;
        public bool EnableSidearmHolsters = false;
        /// <summary>
        /// One comma-separated string of 16 weapon names with no spaces, not an array. It includes
        /// WEAPON_VINTAGEPISTOL, which is also the LidarWeaponName default.
        /// </summary>
        public string SidearmAllowedPistols = "WEAPON_PISTOL,WEAPON_COMBATPISTOL,WEAPON_APPISTOL,WEAPON_PISTOL50,WEAPON_HEAVYPISTOL,WEAPON_VINTAGEPISTOL,WEAPON_SNSPISTOL,WEAPON_MARKSMANPISTOL,WEAPON_PISTOL_MK2,WEAPON_SNSPISTOL_MK2,WEAPON_REVOLVER,WEAPON_REVOLVER_MK2,WEAPON_DOUBLEACTION,WEAPON_CERAMICPISTOL,WEAPON_NAVYREVOLVER,WEAPON_GADGETPISTOL";
        public bool EnableSmartTaser = false;
        public bool EnableMeleeWeapons = true;
        public bool EnableBaton = false;
        public bool BatonShovePrompt = false;
        public bool EnableFlashlight = true;
        public Keys FlashlightToggleKey = Keys.O;
        public bool EnableSpikeStrips = true;
        public Keys SpikeStripDeployKey = Keys.N;
        public bool EnableOCSpray = false;
        public bool OCSprayShowCanisterDisplay = true;
        /// <summary>
        /// Capacity and recovery are whole seconds, but the face-exposure drop below is a float
        /// (1.75).
        /// </summary>
        public int OCSprayCapacitySeconds = 20;
        public float OCSprayFaceExposureDropSeconds = 1.75f;
        public int OCSprayRecoverySeconds = 10;
        public bool OCSpraySelfContamination = true;
        public bool OCSprayPlayerScreenEffect = true;
        public bool OCSprayDebug = false;
        public int OCSprayDisplayX = 1650;
        public int OCSprayDisplayY = 820;
        public int OCSprayDisplayScale = 100;
        public bool EnableLidarGun = false;
        public string LidarWeaponName = "WEAPON_VINTAGEPISTOL";
        public bool LidarUseMetric = false;
        public bool LidarLockOnEnabled = true;
        /// <summary>
        /// Keys.L is also the default for SmartTaserArcStunKey.
        /// </summary>
        public Keys LidarLockKey = Keys.L;
        public bool LidarAutoLockEnabled = false;
        /// <summary>
        /// Separate from PatrolHudSection.RadarAutoLockSpeedLimit (70), so lidar and radar
        /// auto-lock limits can differ.
        /// </summary>
        public int LidarAutoLockSpeedLimit = 55;
        public bool LidarOverLimitHighlight = true;
        public bool LidarPlateQuality = true;
        public bool LidarTrackingBlip = true;
        public int LidarVolume = 3;
        public int LidarMaxDistanceMeters = 305;
        public int LidarDisplayX = 1500;
        public int LidarDisplayY = 320;
        public int LidarDisplayScale = 100;
        public bool LidarDebug = false;
        /// <summary>
        /// Plain ints, so nothing here keeps the cartridge count positive or the success percent
        /// within 0 to 100.
        /// </summary>
        public int SmartTaserCartridges = 2;
        public int SmartTaserBaseSuccessPercent = 70;
        public bool SmartTaserShowCartridgeCount = true;
        public bool SmartTaserProbeWires = true;
        public Keys SmartTaserArcStunKey = Keys.L;
        public Keys SmartTaserReactivateBarbsKey = Keys.Z;
        public Keys SmartTaserRemoveBarbsKey = Keys.Back;
        public int SmartTaserDisplayX = 1660;
        public int SmartTaserDisplayY = 880;
        public int SmartTaserDisplayScale = 100;
        /// <summary>
        /// Position and handedness are free strings, so a misspelt value is not rejected at this
        /// level.
        /// </summary>
        public string LongWeaponStowPosition = "Back";
        public string LongWeaponStowHandedness = "Left";
        /// <summary>
        /// Back and front offsets default to opposite Y signs (-0.19 and 0.18). The unit is not
        /// stated here.
        /// </summary>
        public float LongWeaponStowBackOffsetX = 0f;
        public float LongWeaponStowBackOffsetY = -0.19f;
        public float LongWeaponStowBackOffsetZ = -0.02f;
        public float LongWeaponStowFrontOffsetX = 0f;
        public float LongWeaponStowFrontOffsetY = 0.18f;
        public float LongWeaponStowFrontOffsetZ = -0.04f;
        /// <summary>
        /// Minimum speed (7) defaults below maximum (18), but nothing enforces that order.
        /// </summary>
        public float TrafficStopFollowDistance = 8f;
        public float TrafficStopMinimumSpeed = 7f;
        public float TrafficStopMaximumSpeed = 18f;
        public int TrafficStopTaskRefreshMs = 650;
    }

    /// <summary>
    /// Holds key bindings, seatbelt chime timing, damage thresholds and fuel and status display
    /// settings for the player's vehicle.
    /// </summary>
    public sealed class VehicleControlSection
    {
        public bool Enabled = true;
        public bool LeaveEngineRunning = true;
        public bool DoubleTapExitKeepsEngineOn = true;
        public bool KeepDoorOpenWhenEngineLeftOn = false;
        public bool EnableSeatbelt = true;
        public bool DisableSeatbeltIfVehicleGodMode = true;
        public bool AutoUnbuckleOnVehicleExit = true;
        public bool AutoFastenSeatbelt = false;
        public bool SeatbeltChime = false;
        public int SeatbeltChimeMinSpeedMph = 20;
        /// <summary>
        /// The stop speed (15) sits 5 below the start speed (20), so the two form a band rather
        /// than one cut-off.
        /// </summary>
        public int SeatbeltChimeStopSpeedMph = 15;
        public int SeatbeltChimeStartDelaySeconds = 3;
        public int SeatbeltChimeRepeatSeconds = 6;
        public int SeatbeltChimeEntryGraceSeconds = 5;
        public bool SeatbeltChimeSuppressWithLightsOrSiren = false;
        public bool SeatbeltChimePulseStatus = true;
        public bool EnableHazards = true;
        public bool EnableTurnSignals = true;
        public bool AutoCancelSignals = true;
        /// <summary>
        /// OEM key codes name physical keys whose printed character can vary with keyboard layout.
        /// </summary>
        public Keys LeftSignalKey = Keys.Oemcomma;
        public Keys RightSignalKey = Keys.OemPeriod;
        public Keys HazardKey = Keys.OemQuestion;
        public Keys SeatbeltKey = Keys.OemSemicolon;
        /// <summary>
        /// Keys.D0 is the top-row 0, distinct from Keys.NumPad0 used by RadarTransmitKey.
        /// </summary>
        public Keys EngineOffKey = Keys.D0;
        public Keys CruiseControlKey = Keys.C;
        public Keys FuelInteractKey = Keys.E;
        public Keys FuelReturnKey = Keys.Y;
        /// <summary>
        /// Keys.LControlKey is the left Control key's own code, not the Keys.Control modifier flag.
        /// </summary>
        public Keys CruiseControlModifierKey = Keys.LControlKey;
        public bool EnableInteriorLight = true;
        public bool EnableWindowControls = true;
        public bool EnableDoorControls = true;
        public bool EnableNoAutoReverse = true;
        public bool PreventSeatShuffle = true;
        public bool EnableBrakeOverheating = true;
        public bool PreventVehicleRolloverRecovery = true;
        public bool EnableVehicleDamageSystem = true;
        public bool ShowMiniSpeedIndicator = false;
        public bool EnableFriendlyHonk = false;
        public bool AutomaticSirenCutout = true;
        public Keys ELSLightStageKey = Keys.J;
        public Keys FriendlyYelpKey = Keys.R;
        public Keys ELSBlackoutKey = Keys.None;
        public bool ELSBlackoutDisablesAutoBrakeLights = true;
        public float DamageFactorEngine = 0.95f;
        public float DamageFactorBody = 0.55f;
        public float DamageFactorPetrolTank = 0.6f;
        /// <summary>
        /// The defaults fall in order: degrading 725, cascading 425, safeguard 220. Changing one
        /// can break that order, since nothing checks it.
        /// </summary>
        public float DegradingFailureThreshold = 725f;
        public float CascadingFailureThreshold = 425f;
        public float EngineSafeGuard = 220f;
        public float DegradingHealthSpeedFactor = 1.25f;
        public float CascadingFailureSpeedFactor = 1.6f;
        public bool EnableFuelSystem = false;
        public int FuelRangeKm = 280;
        /// <summary>
        /// An int multiplier, distinct from the float FuelRefuelRate.
        /// </summary>
        public int FuelConsumptionMultiplier = 500;
        /// <summary>
        /// Low (18) defaults above critical (6), but the two are unrelated fields.
        /// </summary>
        public int FuelLowWarningPercent = 18;
        public int FuelCriticalWarningPercent = 6;
        public float FuelRefuelRate = 1f;
        public bool FuelShowPumpBlips = true;
        public float FuelMaxHoseDistance = 8f;
        public float FuelPumpInteractRadius = 2.35f;
        public float FuelTankInteractDistance = 1.8f;
        public bool ShowVehicleStatusIndicators = true;
        public bool ShowFuelBar = true;
        /// <summary>
        /// A string orientation. The generic, horizontal and vertical fuel positions below all
        /// default to 179, 853 and 100, so a change to one set alone does not move the others.
        /// </summary>
        public string FuelDisplayOrientation = "Horizontal";
        public int VehicleStatusDisplayX = 179;
        public int VehicleStatusDisplayY = 825;
        public int VehicleStatusDisplayScale = 100;
        public int FuelDisplayX = 179;
        public int FuelDisplayY = 853;
        public int FuelDisplayScale = 100;
        public int FuelHorizontalDisplayX = 179;
        public int FuelHorizontalDisplayY = 853;
        public int FuelHorizontalDisplayScale = 100;
        public int FuelVerticalDisplayX = 179;
        public int FuelVerticalDisplayY = 853;
        public int FuelVerticalDisplayScale = 100;
        /// <summary>
        /// Both offsets default to 0.
        /// </summary>
        public int VehicleStatusVerticalOffset = 0;
        public int VehicleStatusHorizontalOffset = 0;
    }

    /// <summary>
    /// Holds HUD, speed-limit sign, RoadWatch, plate reader, ALPR and radar settings. Several
    /// panels have overlapping position sets.
    /// </summary>
    public sealed class PatrolHudSection
    {
        public bool Enabled = true;
        public bool ShowStreet = true;
        public bool ShowZone = true;
        public bool ShowCompass = true;
        public bool ShowTime = true;
        public bool ShowVehicleInfo = false;
        public bool ShowAgencyProfile = true;
        public bool ShowStatus = true;
        public bool ShowTravelDirection = true;
        public bool ShowSpeedLimitSign = true;
        public bool SpeedLimitSignOverLimitOutline = true;
        public string HudColorPalette = "Blue";
        public bool ShowCalloutStopContext = true;
        public string HudLayout = "Detailed";
        public bool HudUseSpeedLimitFile = true;
        /// <summary>
        /// Fallback limits rise by area: urban 35, county 45, freeway 65.
        /// </summary>
        public int SpeedLimitUrbanDefaultMph = 35;
        public int SpeedLimitCountyDefaultMph = 45;
        public int SpeedLimitFreewayDefaultMph = 65;
        /// <summary>
        /// With the default margin of 5, a 35 limit gives 40 as the boundary value.
        /// </summary>
        public int SpeedLimitWarningOverMph = 5;
        public int SpeedLimitSignX = 263;
        public int SpeedLimitSignY = 935;
        public int SpeedLimitSignScale = 90;
        public bool EnableRoadWatch = true;
        public int RoadWatchPanelX = 965;
        public int RoadWatchPanelY = 560;
        public int RoadWatchPanelScale = 65;
        /// <summary>
        /// Both a combined RoadWatch panel position and separate radar, plate reader and ALPR
        /// positions are defined, with RoadWatchSeparateDisplays defaulting to true.
        /// </summary>
        public string RoadWatchDisplayStyle = "Custom";
        public bool RoadWatchSeparateDisplays = true;
        public int RoadWatchRadarPanelX = 760;
        public int RoadWatchRadarPanelY = 610;
        public int RoadWatchRadarPanelScale = 65;
        public int RoadWatchPlateReaderPanelX = 760;
        public int RoadWatchPlateReaderPanelY = 430;
        public int RoadWatchPlateReaderPanelScale = 65;
        /// <summary>
        /// Distinct from AlprPanelX/Y/Scale below (1485, 145, 100); the two ALPR position sets
        /// default to different places.
        /// </summary>
        public int RoadWatchAlprPanelX = 1135;
        public int RoadWatchAlprPanelY = 430;
        public int RoadWatchAlprPanelScale = 65;
        public Keys PlateReaderActivationKey = Keys.NumPad7;
        /// <summary>
        /// Keys.NumPad4 is also the RadarStrongLockKey default.
        /// </summary>
        public Keys PlateReaderLockKey = Keys.NumPad4;
        public bool EnableAlpr = true;
        public bool AlprRequiresEmergencyVehicle = true;
        public bool AlprAutoScan = true;
        public int AlprScanRange = 45;
        public int AlprMaxHistory = 12;
        public int AlprPanelX = 1485;
        public int AlprPanelY = 145;
        public int AlprPanelScale = 100;
        public Keys OpenAlprKey = Keys.Q;
        public Keys OpenAlprModifierKey = Keys.LControlKey;
        public bool EnableRadarSystem = true;
        /// <summary>
        /// The radar system is enabled, but power and transmit both start off.
        /// </summary>
        public bool RadarPowerOn = false;
        public bool RadarTransmitOn = false;
        public bool RadarFrontAntenna = true;
        public bool RadarSameDirectionMode = false;
        /// <summary>
        /// A free string defaulting to "Moving".
        /// </summary>
        public string RadarPatrolMode = "Moving";
        public bool RadarAutoLockEnabled = false;
        public int RadarAutoLockSpeedLimit = 70;
        public bool RadarTrackingBlip = true;
        public bool RadarUseMetric = false;
        public Keys RadarPowerKey = Keys.NumPad9;
        public Keys RadarTransmitKey = Keys.NumPad0;
        public Keys RadarModeKey = Keys.NumPad1;
        public Keys RadarFastLockKey = Keys.NumPad5;
        public Keys RadarStrongLockKey = Keys.NumPad4;
        public Keys RadarAutoLockKey = Keys.NumPad2;
        /// <summary>
        /// No key is bound by default.
        /// </summary>
        public Keys RadarClosingAwayKey = Keys.None;
        public int RadarHoldIntervalMs = 500;
        public int RadarBeamWidth = 24;
        public int RadarSensitivity = 3;
        public int RadarMinTargetSpeed = 25;
        public int RadarDisplayX = 1520;
        public int RadarDisplayY = 790;
        public int RadarDisplayScale = 100;
        public int HudScale = 100;
        public int HudX = 20;
        public int HudY = 720;
    }

    /// <summary>
    /// The whole section defaults to disabled, even though most of its feature flags default to
    /// true.
    /// </summary>
    public sealed class AftermathSection
    {
        public bool Enabled = false;
        public bool EnableRevive = true;
        public bool EnableRespawn = true;
        public bool EnableSlowMotion = false;
        public bool ShowHelpText = true;
        public bool ShowDamageSummary = false;
        public bool EnableCriticalWatch = true;
        public bool HideHudWhileDowned = true;
        public bool KeepPlayerInvincibleWhileDowned = true;
        public bool DisableWantedLevelWhileDowned = true;
        public bool AllowInVehicleAftermath = true;
        public bool StabilizeDownedPose = true;
        public bool DisengageAttackersWhileDowned = true;
        public bool UseBufferedHealth = true;
        public bool RestoreNormalHealthOnShutdown = true;
        public bool RequireDamageTrackingFramework = true;
        public bool StartDamageTrackerService = true;
        public bool DamageTrackingDebugLogging = false;
        public bool TriggerOnDamageTrackingCriticalDamage = true;
        public bool TriggerOnDamageTrackingFatalDamage = true;
        public bool TriggerOnPlayerDeath = true;
        public bool FallbackToNativeHealth = true;
        public bool HeadDamageAlwaysCritical = true;
        public bool TorsoDamageCanBeCritical = true;
        /// <summary>
        /// The threshold (115) defaults below DownedHealth (125) and NormalMaxHealth (200).
        /// </summary>
        public int CriticalHealthThreshold = 115;
        public int CriticalDamageAmount = 35;
        public int TorsoCriticalDamageAmount = 25;
        public int DamageEventWindowMs = 1800;
        /// <summary>
        /// The pose freeze delay below (1400) is shorter than this minimum downed time (1500).
        /// </summary>
        public int MinimumDownedDurationMs = 1500;
        public int DownedPoseFreezeDelayMs = 1400;
        public int AggressorDisengageDelayMs = 2500;
        public int AggressorDisengageRadius = 300;
        public int PostRecoveryCleanupMs = 3500;
        /// <summary>
        /// Normal health values: max 200, downed 125, revive 200, so revive restores the full
        /// normal maximum.
        /// </summary>
        public int NormalMaxHealth = 200;
        /// <summary>
        /// Buffered values: max 5000, critical 4900 (100 below max), downed 1000, revive 5000
        /// (equal to max).
        /// </summary>
        public int BufferedMaxHealth = 5000;
        public int BufferedCriticalHealth = 4900;
        public int BufferedDownedHealth = 1000;
        public int BufferedReviveHealth = 5000;
        public int DownedHealth = 125;
        public int ReviveHealth = 200;
        /// <summary>
        /// A float scale defaulting to 0.4.
        /// </summary>
        public float SlowMotionScale = 0.4f;
        /// <summary>
        /// Revive (E) and respawn (R) both default to LControlKey as the modifier. E is also
        /// FuelInteractKey and R is also FriendlyYelpKey.
        /// </summary>
        public Keys ReviveKey = Keys.E;
        public Keys ReviveModifierKey = Keys.LControlKey;
        public Keys RespawnKey = Keys.R;
        public Keys RespawnModifierKey = Keys.LControlKey;
    }

    /// <summary>
    /// Colours are stored as separate ARGB components rather than a single colour value.
    /// </summary>
    public sealed class MenuSection
    {
        public bool UseDarkTheme = true;
        /// <summary>
        /// The components are ints, so nothing here limits them to 0–255. The defaults are opaque
        /// greys, 32 for the primary colour and 16 for the secondary.
        /// </summary>
        public int PrimaryColorA = 255;
        public int PrimaryColorR = 32;
        public int PrimaryColorG = 32;
        public int PrimaryColorB = 32;
        public int SecondaryColorA = 255;
        public int SecondaryColorR = 16;
        public int SecondaryColorG = 16;
        public int SecondaryColorB = 16;
        public bool ShowProviderStatus = true;
        public bool ShowModuleStatus = true;
    }

    /// <summary>
    /// All three saving flags default to true.
    /// </summary>
    public sealed class SavingSection
    {
        public bool AutoSaveReports = true;
        public bool AutoSaveCourtCases = true;
        public bool SaveMenuChangesToIni = true;
    }
}
