/*
 * Runs the per-tick driver conveniences for the player's vehicle. It mutes sirens automatically,
 * including a reflection path that shuts off audio on DLS-managed vehicles, and it handles turn
 * signals and hazards, the horn-based friendly honk, and the hold-to-toggle engine-off key.
 * HandleAutomaticVehicleFeatures is the entry point and calls the other handlers in a fixed order
 * each tick. State lives in instance fields shared across ticks: the muted vehicle with its
 * enforcement deadline and DLS flag, the signal vehicle with its mode and activation heading, and
 * "WasDown" flags that turn held keys into single press events. Timers compare Game.GameTime
 * against stored deadlines, so work is throttled without blocking.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using PatrolSuite.Core;
using PatrolSuite.Utilities;
using Rage;

namespace PatrolSuite.VehicleControl
{
    /// <summary>
    /// Handles vehicle convenience systems:
    /// - Lights/siren controls are native PatrolSuite bindings.
    /// - Auto siren muting keeps the siren switch on while automatically silencing the siren sound in eligible ELS vehicles.
    /// - Seat shuffle prevention pushes the player back into the driver seat.
    /// - Friendly emergency horn handling adds short cooperative clearance and yield feedback near police traffic.
    /// - DLS-compatible vehicle siren-on blackout mirroring, engine-off key, cruise control, realistic brake light timing,
    ///   zero-speed reverse prevention, independent turn signals, rollover prevention,
    ///   long-driving brake overheating and optional visible/drivability damage.
    /// - A thin themed speed-readout overlay is drawn for player-controlled vehicles while PatrolSuite is active.
    /// </summary>
    public sealed partial class VehicleControlService
    {
        /// <summary>
        /// Scans a collection of DLS instances and returns true on the first whose Enabled
        /// property, Enabled field or EnabledByTrigger field holds boolean true, checked in that
        /// order. A missing member or a non-bool value falls through to the next check. A null or
        /// non-enumerable argument returns false. Any reflection exception is swallowed and also
        /// yields false, even if later entries would have matched.
        /// </summary>
        private static bool AnyDlsInstanceEnabled(object dictionaryLike)
        {
            System.Collections.IEnumerable values = dictionaryLike as System.Collections.IEnumerable;
            if (values == null)
                return false;

            try
            {
                foreach (object item in values)
                {
                    object instance = null;
                    // Entries of a non-generic dictionary expose Value directly, and generic
                    // KeyValuePair entries are read through their Value property. An element type
                    // with no Value property gives null and is skipped.
                    if (item is System.Collections.DictionaryEntry)
                        instance = ((System.Collections.DictionaryEntry)item).Value;
                    else
                    {
                        PropertyInfo valueProperty = item.GetType().GetProperty("Value");
                        instance = valueProperty != null ? valueProperty.GetValue(item, null) : null;
                    }

                    if (instance == null)
                        continue;

                    PropertyInfo enabledProperty = instance.GetType().GetProperty("Enabled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    object enabled = enabledProperty != null ? enabledProperty.GetValue(instance, null) : null;
                    if (enabled is bool && (bool)enabled)
                        return true;

                    FieldInfo enabledField = instance.GetType().GetField("Enabled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    object enabledByField = enabledField != null ? enabledField.GetValue(instance) : null;
                    if (enabledByField is bool && (bool)enabledByField)
                        return true;

                    FieldInfo triggerField = instance.GetType().GetField("EnabledByTrigger", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    object triggerEnabled = triggerField != null ? triggerField.GetValue(instance) : null;
                    if (triggerEnabled is bool && (bool)triggerEnabled)
                        return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Silences a DLS-managed vehicle in this order: disable every audio control group, clear
        /// EnabledByTrigger on every audio mode, call UpdateAudio, stop leftover sounds, turn
        /// SirenOn off, then set the game's own silent flag. The group and mode loops and
        /// UpdateAudio have no try block, so a reflection failure there reaches the caller and
        /// skips the later steps. A null managedVehicle does nothing.
        /// </summary>
        private static void DisableDlsManagedVehicleAudio(object managedVehicle, Vehicle vehicle)
        {
            if (managedVehicle == null)
                return;

            object audioControlGroups = GetDlsFieldValue(managedVehicle, "AudioControlGroups");
            System.Collections.IEnumerable groupValues = audioControlGroups as System.Collections.IEnumerable;
            if (groupValues != null)
            {
                foreach (object item in groupValues)
                {
                    object group = null;
                    if (item is System.Collections.DictionaryEntry)
                        group = ((System.Collections.DictionaryEntry)item).Value;
                    else
                    {
                        PropertyInfo valueProperty = item.GetType().GetProperty("Value");
                        group = valueProperty != null ? valueProperty.GetValue(item, null) : null;
                    }

                    if (group == null)
                        continue;

                    // Disable is invoked with no arguments, so it is only called correctly when
                    // the group type's Disable method takes no parameters.
                    MethodInfo disableMethod = group.GetType().GetMethod("Disable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (disableMethod != null)
                        disableMethod.Invoke(group, null);
                }
            }

            object audioModes = GetDlsFieldValue(managedVehicle, "AudioModes");
            System.Collections.IEnumerable modeValues = audioModes as System.Collections.IEnumerable;
            if (modeValues != null)
            {
                foreach (object item in modeValues)
                {
                    object tracker = null;
                    if (item is System.Collections.DictionaryEntry)
                        tracker = ((System.Collections.DictionaryEntry)item).Value;
                    else
                    {
                        PropertyInfo valueProperty = item.GetType().GetProperty("Value");
                        tracker = valueProperty != null ? valueProperty.GetValue(item, null) : null;
                    }

                    if (tracker == null)
                        continue;

                    // Clearing EnabledByTrigger matters because AnyDlsInstanceEnabled counts that
                    // field as enabled, so a mode left triggered would still be reported as
                    // active.
                    FieldInfo triggerField = tracker.GetType().GetField("EnabledByTrigger", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (triggerField != null)
                        triggerField.SetValue(tracker, false);
                }
            }

            // UpdateAudio runs after the groups and modes are switched off, so whatever it
            // computes sees the cleared state.
            MethodInfo updateAudio = managedVehicle.GetType().GetMethod("UpdateAudio", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (updateAudio != null)
                updateAudio.Invoke(managedVehicle, null);

            StopRemainingDlsSounds(managedVehicle);

            try
            {
                // SirenOn is written only when the property exists and has a setter. A failure
                // here is ignored so the game-level mute below still runs.
                PropertyInfo sirenOn = managedVehicle.GetType().GetProperty("SirenOn", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (sirenOn != null && sirenOn.CanWrite)
                    sirenOn.SetValue(managedVehicle, false, null);
            }
            catch { }

            try
            {
                if (SafeEntity.Exists(vehicle))
                    vehicle.IsSirenSilent = true;
            }
            catch { }
        }

        /// <summary>
        /// Calls StopMode once for each key in the vehicle's SoundIds dictionary, converting a null
        /// key to an empty string. It returns early if SoundIds is not an IDictionary or is empty.
        /// An exception stops the remaining keys silently.
        /// </summary>
        private static void StopRemainingDlsSounds(object managedVehicle)
        {
            if (managedVehicle == null)
                return;

            try
            {
                object soundIds = GetDlsFieldValue(managedVehicle, "SoundIds");
                System.Collections.IDictionary dictionary = soundIds as System.Collections.IDictionary;
                if (dictionary == null || dictionary.Count == 0)
                    return;

                // The keys are copied before any StopMode call, so the loop never enumerates the
                // dictionary while StopMode acts on the same vehicle; changing a dictionary during
                // enumeration throws.
                System.Collections.ArrayList names = new System.Collections.ArrayList();
                foreach (object key in dictionary.Keys)
                    names.Add(key);

                MethodInfo stopMode = managedVehicle.GetType().GetMethod("StopMode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                foreach (object key in names)
                {
                    if (stopMode != null)
                        stopMode.Invoke(managedVehicle, new object[] { key != null ? key.ToString() : string.Empty });
                }
            }
            catch { }
        }


        /// <summary>
        /// Removes every '~' and trims the ends, and returns an empty string for null or whitespace
        /// input. Example: "~r~Unit 5 " becomes "rUnit 5", because only the tildes are removed and
        /// the letter between them stays.
        /// </summary>
        private static string CleanVehicleLogText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            return value.Replace("~", string.Empty).Trim();
        }

        /// <summary>
        /// Simulates ElsCutoutPulseCount taps of the configured ELS stage key, each held for
        /// ElsCutoutPulseDownMs and then released for ElsCutoutPulseUpMs. GameFiber.Wait yields the
        /// calling fiber, so the caller is held up for the whole sequence. A missing vehicle
        /// returns immediately.
        /// </summary>
        private void PulseElsStageKeyForAutomaticSirenCutout(Vehicle vehicle)
        {
            if (!SafeEntity.Exists(vehicle))
                return;

            Keys key = Keys.J;
            try
            {
                // Falls back to J when the context or config is missing or reading the setting
                // throws; an explicit Keys.None disables pulsing.
                key = _context != null && _context.Config != null ? _context.Config.VehicleControl.ELSLightStageKey : Keys.J;
            }
            catch
            {
                key = Keys.J;
            }

            if (key == Keys.None)
                return;

            try
            {
                for (int i = 0; i < ElsCutoutPulseCount; i++)
                {
                    SendKeyboardKeyDown(key);
                    GameFiber.Wait(ElsCutoutPulseDownMs);
                    SendKeyboardKeyUp(key);
                    GameFiber.Wait(ElsCutoutPulseUpMs);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Automatic siren cutout ELS pulse failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Tick handler for the muted vehicle. Turning the feature off releases the mute. A vehicle
        /// that no longer exists is simply forgotten, since there is nothing left to unmute. If the
        /// player is back in that vehicle's driver seat, the mute is released, so muting applies
        /// only while the player is not driving it. Otherwise the mute is reapplied on a timer.
        /// </summary>
        private void MaintainAutomaticSirenCutout(Ped player)
        {
            bool enabled = IsAutomaticSirenCutoutEnabled();
            if (!enabled)
            {
                ReleaseAutomaticSirenCutout();
                return;
            }

            if (!SafeEntity.Exists(_sirenCutoutVehicle))
            {
                _sirenCutoutVehicle = null;
                _nextSirenCutoutEnforceAt = 0u;
                return;
            }

            if (SafeEntity.Exists(player))
            {
                try
                {
                    if (player.IsInAnyVehicle(false) && SameVehicle(player.CurrentVehicle, _sirenCutoutVehicle) && IsPlayerDriver(player, _sirenCutoutVehicle))
                    {
                        ReleaseAutomaticSirenCutout();
                        return;
                    }
                }
                catch { }
            }

            // Throttle: enforcing at game time 10000 sets the next deadline to 10000 plus
            // SirenCutoutEnforceIntervalMs, and calls before that deadline return at once.
            uint now = Game.GameTime;
            if (now < _nextSirenCutoutEnforceAt)
                return;

            _nextSirenCutoutEnforceAt = now + SirenCutoutEnforceIntervalMs;
            EnforceAutomaticSirenCutout(_sirenCutoutVehicle);
        }

        /// <summary>
        /// Reapplies the mute each interval rather than once. DLS-compatible vehicles go entirely
        /// through EnforceDlsCompatibleSirenMute. Other vehicles get both the IsSirenSilent flag
        /// and the native muted-sirens flag, each in its own try so one failure does not skip the
        /// other.
        /// </summary>
        private void EnforceAutomaticSirenCutout(Vehicle vehicle)
        {
            if (!SafeEntity.Exists(vehicle))
                return;

            if (_sirenCutoutDlsCompatibilityActive)
            {
                EnforceDlsCompatibleSirenMute(vehicle);
                return;
            }

            try { vehicle.IsSirenSilent = true; }
            catch { }

            try
            {
                Rage.Native.NativeFunction.Natives.SET_VEHICLE_HAS_MUTED_SIRENS(vehicle, true);
            }
            catch { }
        }

        /// <summary>
        /// Releases only when the given vehicle is the one being muted; other vehicles leave the
        /// current mute alone.
        /// </summary>
        private void ReleaseAutomaticSirenCutout(Vehicle vehicle)
        {
            if (!SameVehicle(_sirenCutoutVehicle, vehicle))
                return;

            ReleaseAutomaticSirenCutout();
        }

        /// <summary>
        /// Decides whether to unmute, then always clears the tracking state, even when the vehicle
        /// no longer exists. When the DLS compatibility flag is set, or DLS is loaded and managing
        /// the vehicle, the siren flags are left untouched. Example: flag false, DLS not loaded,
        /// vehicle present means both mute flags are set back to false.
        /// </summary>
        private void ReleaseAutomaticSirenCutout()
        {
            bool dispatcherManagesVehicle = false;
            try
            {
                dispatcherManagesVehicle = _sirenCutoutDlsCompatibilityActive ||
                    (IsDynamicLightingSystemLoaded() && IsDynamicLightingSystemManagingVehicle(_sirenCutoutVehicle));
            }
            catch
            {
                // If DLS detection throws, the decision rests on the compatibility flag alone.
                dispatcherManagesVehicle = _sirenCutoutDlsCompatibilityActive;
            }

            if (SafeEntity.Exists(_sirenCutoutVehicle) && !dispatcherManagesVehicle)
            {
                try { _sirenCutoutVehicle.IsSirenSilent = false; }
                catch { }

                try
                {
                    Rage.Native.NativeFunction.Natives.SET_VEHICLE_HAS_MUTED_SIRENS(_sirenCutoutVehicle, false);
                }
                catch { }
            }

            _sirenCutoutVehicle = null;
            _sirenCutoutDlsCompatibilityActive = false;
            _nextSirenCutoutEnforceAt = 0u;
        }

        /// <summary>
        /// True when the vehicle reports HasSiren. Otherwise, including when reading HasSiren
        /// throws, the result depends on GetVehicleClass returning 18. A missing vehicle gives
        /// false.
        /// </summary>
        private static bool IsEmergencySirenVehicle(Vehicle vehicle)
        {
            if (!SafeEntity.Exists(vehicle))
                return false;

            try
            {
                if (vehicle.HasSiren)
                    return true;
            }
            catch { }

            return GetVehicleClass(vehicle) == 18;
        }

        /// <summary>
        /// Reads only IsSirenOn and never consults IsSirenSilent, so a muted vehicle with its siren
        /// switched on still returns true; any read failure returns false.
        /// </summary>
        private static bool IsSirenAudible(Vehicle vehicle)
        {
            if (!SafeEntity.Exists(vehicle))
                return false;

            try
            {
                return vehicle.IsSirenOn;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// When the player is not the driver, only seat-shuffle prevention runs, and
        /// MaintainSignalState(null) switches off the signals of any previously tracked vehicle.
        /// When the player is driving, HandleSignalInputs runs before MaintainSignalState, so a
        /// toggle made this tick is applied and checked for auto-cancel in the same tick.
        /// PreventSeatShuffle runs in both branches.
        /// </summary>
        private void HandleAutomaticVehicleFeatures(Ped player, Vehicle vehicle)
        {
            if (!IsPlayerDriver(player, vehicle))
            {
                PreventSeatShuffle(player, vehicle);
                MaintainSignalState(null);
                return;
            }

            SuppressNativeHornWhenSignalKeysArePressed();
            HandleSignalInputs(vehicle);
            MaintainSignalState(vehicle);
            HandleFriendlyHonk(player, vehicle);
            HandleEngineOffKey(vehicle);
            HandleCruiseControl(vehicle);
            UpdateElsBlackoutMirror(vehicle);
            AutomaticBrakeLights(vehicle);
            PreventAutomaticReverse(vehicle);
            PreventVehicleRolloverRecovery(vehicle);
            ManageBrakeOverheating(vehicle);
            ManageVehicleDamage(vehicle);
            ReleaseExternalRepairLockIfHealthy(vehicle);
            ApplyCriticalStatusFailures(vehicle);
            DrawMiniSpeedIndicator(vehicle);
            DrawVehicleStatusIndicators(vehicle);
            PreventSeatShuffle(player, vehicle);
            MaintainSteeringRetention(player, vehicle);
        }

        /// <summary>
        /// Disables the horn control for the current frame, through both the RAGE wrapper and the
        /// native, whenever a signal or hazard key is held. Pressing those keys therefore does not
        /// also sound the horn. Any exception is swallowed.
        /// </summary>
        private void SuppressNativeHornWhenSignalKeysArePressed()
        {
            try
            {
                if (!IsSignalOrHazardKeyPressedForSuppression())
                    return;

                Game.DisableControlAction(0, GameControl.VehicleHorn, true);

                try { Rage.Native.NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, (int)GameControl.VehicleHorn, true); }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Returns false when the context or config is missing or reading the bindings throws.
        /// </summary>
        private bool IsSignalOrHazardKeyPressedForSuppression()
        {
            try
            {
                if (_context == null || _context.Config == null)
                    return false;

                Keys leftKey = _context.Config.VehicleControl.LeftSignalKey;
                Keys rightKey = _context.Config.VehicleControl.RightSignalKey;
                Keys hazardKey = _context.Config.VehicleControl.HazardKey;

                return IsKeyPressed(leftKey) || IsKeyPressed(rightKey) || IsHazardKeyPressed(hazardKey);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A vehicle change resets the mode to Off and clears that vehicle's indicators. Each key
        /// acts only on the tick it goes from up to down, using the stored WasDown flags. Pressing
        /// the key of the active mode turns it off; pressing another key switches modes. Example:
        /// Left is active, press Right to get Right, press Right again to get Off. If several keys
        /// go down on one tick, the later check wins, so Left and Hazards together end in Hazards.
        /// </summary>
        private void HandleSignalInputs(Vehicle vehicle)
        {
            if (!SafeEntity.Exists(vehicle))
                return;

            if (!SameVehicle(vehicle, _signalVehicle))
            {
                _signalVehicle = vehicle;
                _signalMode = SignalMode.Off;
                _signalTurnSeen = false;
                ApplySignalLights(vehicle, SignalMode.Off);
            }

            bool leftDown = IsKeyPressed(_context.Config.VehicleControl.LeftSignalKey);
            bool rightDown = IsKeyPressed(_context.Config.VehicleControl.RightSignalKey);
            bool hazardsDown = IsHazardKeyPressed(_context.Config.VehicleControl.HazardKey);

            if (leftDown && !_leftSignalWasDown)
                SetSignalMode(vehicle, _signalMode == SignalMode.Left ? SignalMode.Off : SignalMode.Left, false);

            if (rightDown && !_rightSignalWasDown)
                SetSignalMode(vehicle, _signalMode == SignalMode.Right ? SignalMode.Off : SignalMode.Right, false);

            if (hazardsDown && !_hazardsWasDown)
                SetSignalMode(vehicle, _signalMode == SignalMode.Hazards ? SignalMode.Off : SignalMode.Hazards, false);

            _leftSignalWasDown = leftDown;
            _rightSignalWasDown = rightDown;
            _hazardsWasDown = hazardsDown;
        }

        /// <summary>
        /// Stores the heading at activation as the reference for auto-cancel and clears the
        /// turn-seen flag, so each new mode starts a fresh turn check.
        /// </summary>
        private void SetSignalMode(Vehicle vehicle, SignalMode mode, bool notify)
        {
            _signalVehicle = vehicle;
            _signalMode = mode;
            _signalTurnSeen = false;
            _signalActivatedHeading = SafeEntity.Exists(vehicle) ? GetHeading(vehicle) : 0f;
            ApplySignalLights(vehicle, mode);
        }

        /// <summary>
        /// Three cases. If the tracked vehicle no longer exists, it is forgotten without touching
        /// any lights. If the player is in no vehicle or a different one, the old vehicle's
        /// indicators are turned off first. Otherwise an active mode is reapplied every tick and
        /// checked for auto-cancel; Off is not reapplied.
        /// </summary>
        private void MaintainSignalState(Vehicle currentVehicle)
        {
            if (!SafeEntity.Exists(_signalVehicle))
            {
                _signalVehicle = null;
                _signalMode = SignalMode.Off;
                _signalTurnSeen = false;
                return;
            }

            if (!SafeEntity.Exists(currentVehicle) || !SameVehicle(currentVehicle, _signalVehicle))
            {
                ApplySignalLights(_signalVehicle, SignalMode.Off);
                _signalVehicle = null;
                _signalMode = SignalMode.Off;
                _signalTurnSeen = false;
                return;
            }

            if (_signalMode != SignalMode.Off)
            {
                ApplySignalLights(_signalVehicle, _signalMode);
                HandleSignalAutoCancel(_signalVehicle);
            }
        }

        /// <summary>
        /// Auto-cancel works in two phases and applies only to Left or Right. First, a heading
        /// change of at least AutoCancelTurnDegrees from activation marks the turn as seen and
        /// returns without cancelling on that tick. Later, the signal turns off when the car is
        /// still turned at least AutoCancelTurnDegrees minus 10, the wheel is back within
        /// AutoCancelReturnSteer, and speed is at least AutoCancelMinimumSpeed.
        /// </summary>
        private void HandleSignalAutoCancel(Vehicle vehicle)
        {
            if (!_context.Config.VehicleControl.AutoCancelSignals || !SafeEntity.Exists(vehicle))
                return;

            if (_signalMode != SignalMode.Left && _signalMode != SignalMode.Right)
                return;

            try
            {
                float heading = GetHeading(vehicle);
                // The heading difference is passed through NormalizeHeading before taking its
                // absolute value, so turning left and turning right are measured alike.
                float turnedDegrees = Math.Abs(NormalizeHeading(heading - _signalActivatedHeading));

                if (!_signalTurnSeen && turnedDegrees >= AutoCancelTurnDegrees)
                {
                    _signalTurnSeen = true;
                    return;
                }

                float steeringAngle = Math.Abs(vehicle.SteeringAngle);
                // The 10-degree margin lets the car drift back slightly toward its original
                // heading while straightening without blocking the cancel.
                if (_signalTurnSeen && turnedDegrees >= AutoCancelTurnDegrees - 10f && steeringAngle <= AutoCancelReturnSteer && vehicle.Speed >= AutoCancelMinimumSpeed)
                    SetSignalMode(vehicle, SignalMode.Off, false);
            }
            catch { }
        }

        /// <summary>
        /// Maps each mode to the indicator status; any value other than Left, Right or Hazards
        /// switches the indicators off.
        /// </summary>
        private static void ApplySignalLights(Vehicle vehicle, SignalMode mode)
        {
            if (!SafeEntity.Exists(vehicle))
                return;

            try
            {
                switch (mode)
                {
                    case SignalMode.Left:
                        vehicle.IndicatorLightsStatus = VehicleIndicatorLightsStatus.LeftOnly;
                        break;
                    case SignalMode.Right:
                        vehicle.IndicatorLightsStatus = VehicleIndicatorLightsStatus.RightOnly;
                        break;
                    case SignalMode.Hazards:
                        vehicle.IndicatorLightsStatus = VehicleIndicatorLightsStatus.Both;
                        break;
                    default:
                        vehicle.IndicatorLightsStatus = VehicleIndicatorLightsStatus.Off;
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// An unbound key (Keys.None) and any exception from the key query both count as not
        /// pressed.
        /// </summary>
        private static bool IsKeyPressed(Keys key)
        {
            if (key == Keys.None)
                return false;

            try
            {
                return Game.IsKeyDownRightNow(key);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsEngineToggleKeyPressed(Keys key)
        {
            // Native keyboard handlers can report both number-row D0 and NumPad0 as a generic D0 key.
            // For the engine hotkey, reject that combined state so plain D0 can be distinguished from NumPad 0.
            if (key == Keys.D0)
                return IsKeyPressed(Keys.D0) && !IsKeyPressed(Keys.NumPad0);

            return IsKeyPressed(key);
        }

        /// <summary>
        /// The main key must be down. Keys.None as the modifier means no modifier is required;
        /// otherwise the modifier must be held too. Example: F with ControlKey needs both keys
        /// down.
        /// </summary>
        private static bool IsKeyComboPressed(Keys key, Keys modifier)
        {
            if (!IsKeyPressed(key))
                return false;

            if (modifier == Keys.None)
                return true;

            return IsKeyPressed(modifier);
        }

        /// <summary>
        /// True when the configured hazard key is down; an unbound key returns false.
        /// </summary>
        private static bool IsHazardKeyPressed(Keys key)
        {
            if (IsKeyPressed(key))
                return true;

            if (key == Keys.OemQuestion)
                return IsKeyPressed(Keys.OemQuestion);

            if (key == Keys.OemQuestion)
                return IsKeyPressed(Keys.OemQuestion);

            return false;
        }

        /// <summary>
        /// True when the configured seatbelt key is down; an unbound key returns false.
        /// </summary>
        private static bool IsSeatbeltKeyPressed(Keys key)
        {
            if (IsKeyPressed(key))
                return true;

            if (key == Keys.OemSemicolon)
                return IsKeyPressed(Keys.OemSemicolon);

            if (key == Keys.OemSemicolon)
                return IsKeyPressed(Keys.OemSemicolon);

            return false;
        }

        /// <summary>
        /// Reacts once per press of the honk or yelp input, and only while the feature is on, the
        /// player exists and the vehicle counts as an emergency vehicle. Otherwise the press flag
        /// is reset so the next press counts as new. Holding the input does not fire again after
        /// the cooldown, because the press flag follows the input every tick.
        /// </summary>
        private void HandleFriendlyHonk(Ped player, Vehicle vehicle)
        {
            if (!_context.Config.VehicleControl.EnableFriendlyHonk || !SafeEntity.Exists(player) || !IsEmergencySirenVehicle(vehicle))
            {
                _friendlyHonkWasDown = false;
                return;
            }

            bool normalHonkPressed = IsFriendlyHonkPressed();
            bool yelpPressed = IsFriendlyYelpPressed();
            bool pressed = normalHonkPressed || yelpPressed;
            uint now = Game.GameTime;
            if (pressed && !_friendlyHonkWasDown && now >= _nextFriendlyHonkAllowedAt)
            {
                Vehicle nearest = FindFriendlyHonkTarget(vehicle, player.Position);
                if (SafeEntity.Exists(nearest))
                {
                    // The yelp flag is passed through so the scheduled response can tell the two
                    // inputs apart. A found target starts the full FriendlyHonkCooldownMs.
                    ScheduleFriendlyHonkResponse(nearest, yelpPressed);
                    _nextFriendlyHonkAllowedAt = now + FriendlyHonkCooldownMs;
                }
                else
                {
                    // With no target, retries are held off for 350 ms. Example: a press at 5000
                    // with nothing nearby allows the next attempt at 5350.
                    _nextFriendlyHonkAllowedAt = now + 350u;
                }
            }

            _friendlyHonkWasDown = pressed;
        }

        /// <summary>
        /// Hold-to-toggle engine key. A release resets the hold state, and a fresh press records
        /// its start time. Once the key has been held for EngineOffHoldMs, it toggles exactly once
        /// per hold. If the vehicle does not exist at that moment, the trigger stays armed and
        /// fires once it does while the key is still held. MaintainManualEngineOff runs every tick
        /// on both paths.
        /// </summary>
        private void HandleEngineOffKey(Vehicle vehicle)
        {
            Keys key = _context.Config.VehicleControl.EngineOffKey;
            bool down = IsEngineToggleKeyPressed(key);
            uint now = Game.GameTime;

            if (!down)
            {
                ResetEngineOffHoldState();
                MaintainManualEngineOff(vehicle);
                return;
            }

            if (!_engineOffKeyWasDown)
            {
                _engineOffKeyHeldSince = now;
                _engineOffHoldTriggered = false;
            }

            if (!_engineOffHoldTriggered && _engineOffKeyHeldSince > 0u && now - _engineOffKeyHeldSince >= EngineOffHoldMs && SafeEntity.Exists(vehicle))
            {
                _engineOffHoldTriggered = true;
                // The engine is switched back on when this vehicle is already held off manually or
                // its engine is not actually running; otherwise it is switched off.
                if (SameVehicle(_manualEngineOffVehicle, vehicle) || !IsVehicleEngineActuallyOn(vehicle))
                {
                    SetManualEngineOff(vehicle, false, true);
                }
                else
                {
                    SetManualEngineOff(vehicle, true, true);
                }
            }

            _engineOffKeyWasDown = down;
            MaintainManualEngineOff(vehicle);
        }

        /// <summary>
        /// Returns true if either IsEngineOn or the native running check reports the engine on. A
        /// missing vehicle, or the native call throwing, gives false.
        /// </summary>
        private static bool IsVehicleEngineActuallyOn(Vehicle vehicle)
        {
            if (!SafeEntity.Exists(vehicle))
                return false;

            try
            {
                if (vehicle.IsEngineOn)
                    return true;
            }
            catch
            {
            }

            try { return Rage.Native.NativeFunction.Natives.GET_IS_VEHICLE_ENGINE_RUNNING<bool>(vehicle); }
            catch { return false; }
        }

        /// <summary>
        /// A held-since value of 0 means no press is in progress, and the hold check treats it as
        /// not started.
        /// </summary>
        private void ResetEngineOffHoldState()
        {
            _engineOffKeyWasDown = false;
            _engineOffKeyHeldSince = 0u;
            _engineOffHoldTriggered = false;
        }
    }
}
