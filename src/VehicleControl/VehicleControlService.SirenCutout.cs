/*
 * Handles the player's manual exit from a vehicle and the automatic siren cutout that goes with
 * it. LeaveVehicle unbuckles if configured, runs the cutout, can keep the engine running and
 * schedule a driver door shut, then issues the leave task. MaintainEngineHold and
 * MaintainScheduledDoorClose are per-tick followers that read the fields LeaveVehicle sets and
 * clear them when done or when the vehicle is gone. The cutout picks one of two paths. If a loaded
 * assembly named DLS manages the vehicle, reflection finds its managed-vehicle object and the
 * audio is silenced through it; otherwise the ELS stage key is pulsed, with a per-vehicle
 * cooldown, and enforcement follows. Each path records its target in _sirenCutoutVehicle,
 * _sirenCutoutDlsCompatibilityActive and _nextSirenCutoutEnforceAt, and most native or reflection
 * failures are caught rather than thrown.
 */
using System;
using System.Reflection;
using System.Collections;
using Rage;
using Rage.Native;
using PatrolSuite.Core;
using PatrolSuite.Utilities;

namespace PatrolSuite.VehicleControl
{
    public sealed partial class VehicleControlService
    {
        // Leave-only behavior: only helps when the player manually leaves a vehicle.
        private static bool IsVehicleExitPressed()
        {
            // The native disabled-control check also counts a press while the regular control is
            // disabled. If that native call throws, only the regular control is consulted.
            try
            {
                return Game.IsControlPressed(0, GameControl.VehicleExit) || NativeFunction.Natives.IS_DISABLED_CONTROL_PRESSED<bool>(0, 75);
            }
            catch
            {
                return Game.IsControlPressed(0, GameControl.VehicleExit);
            }
        }

        /// <summary>
        /// Edge detection that records a time only on release, meaning down on the previous call
        /// and up on this one. For example, calls with true, true, false set _lastExitTapAt on the
        /// third call only.
        /// </summary>
        private void TrackExitReleaseOnly(bool exitDown, uint now)
        {
            if (!exitDown && _exitWasDown)
            {
                _lastExitTapAt = now;
            }

            // This must come after the comparison above, because it becomes the previous state for
            // the next call.
            _exitWasDown = exitDown;
        }


        private void LeaveVehicle(Ped player, Vehicle vehicle, bool keepEngineOn)
        {
            // If either entity is gone, nothing runs and no hold or door-close fields are touched.
            if (!SafeEntity.Exists(player) || !SafeEntity.Exists(vehicle)) return;

            try
            {
                // Unbuckle before leaving if configured.
                if (_context.Config.VehicleControl.AutoUnbuckleOnVehicleExit)
                {
                    SetSeatbeltFastened(player, false, false);
                }

                // The cutout runs before the exit task is issued, while the player is still in the
                // vehicle.
                ApplyAutomaticSirenCutout(vehicle);

                if (keepEngineOn)
                {
                    // Forcing the engine on and opening a hold window lets MaintainEngineHold keep
                    // re-asserting it until GameTime passes _engineHoldUntil.
                    vehicle.IsEngineOn = true;
                    _engineHoldVehicle = vehicle;
                    _engineHoldUntil = Game.GameTime + EngineHoldGraceMs;
                }

                // The door is left open only when the engine is kept on and the config asks for
                // it; every other case uses no flags.
                LeaveVehicleFlags flags = keepEngineOn && _context.Config.VehicleControl.KeepDoorOpenWhenEngineLeftOn
                    ? LeaveVehicleFlags.LeaveDoorOpen
                    : LeaveVehicleFlags.None;

                player.Tasks.LeaveVehicle(flags);

                // A door shut is scheduled only for an engine-on exit without the open-door
                // option. A plain exit never schedules one.
                if (keepEngineOn && !_context.Config.VehicleControl.KeepDoorOpenWhenEngineLeftOn)
                {
                    _doorCloseVehicle = vehicle;
                    _doorCloseAt = Game.GameTime + DoorCloseDelayMs;
                }

            }
            catch (Exception ex)
            {
                // An exception aborts the remaining steps. If the leave task throws, for instance,
                // no door shut is scheduled.
                Logger.Warn("Vehicle exit handling failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The hold ends when the vehicle no longer exists or GameTime is strictly past
        /// _engineHoldUntil, so the engine is still forced on at exactly the deadline.
        /// </summary>
        private void MaintainEngineHold()
        {
            if (!SafeEntity.Exists(_engineHoldVehicle))
            {
                _engineHoldVehicle = null;
                return;
            }

            if (Game.GameTime > _engineHoldUntil)
            {
                _engineHoldVehicle = null;
                return;
            }

            try
            {
                _engineHoldVehicle.IsEngineOn = true;
            }
            catch
            {
                // A failed write drops the hold, so it is not retried on later ticks.
                _engineHoldVehicle = null;
            }
        }

        /// <summary>
        /// Fires once. On the first call with GameTime at or past _doorCloseAt, the door is shut
        /// and the field is cleared, even if the shut native failed.
        /// </summary>
        private void MaintainScheduledDoorClose()
        {
            if (!SafeEntity.Exists(_doorCloseVehicle))
            {
                _doorCloseVehicle = null;
                return;
            }

            if (Game.GameTime < _doorCloseAt) return;

            try
            {
                NativeFunction.Natives.SET_VEHICLE_DOOR_SHUT(_doorCloseVehicle, DriverDoorIndex, false);
            }
            catch
            {
                // Ignore native/door alignment issues.
            }

            _doorCloseVehicle = null;
        }

        /// <summary>
        /// Passes a fixed reason string that only appears in log text. The callee repeats both
        /// guard checks.
        /// </summary>
        private void ApplyAutomaticSirenCutout(Vehicle vehicle)
        {
            if (!IsAutomaticSirenCutoutEnabled()) return;
            if (!IsEmergencySirenVehicle(vehicle)) return;

            TryRichsStyleAutomaticSirenCutout(vehicle, Game.GameTime, "leave vehicle fallback");
        }

        private void TryRichsStyleAutomaticSirenCutout(Vehicle vehicle, uint now, string reason)
        {
            if (!IsAutomaticSirenCutoutEnabled()) return;
            if (!IsEmergencySirenVehicle(vehicle)) return;

            // A vehicle managed by the DLS assembly always takes the reflection path and never
            // reaches the stage-key pulse.
            if (IsDynamicLightingSystemLoaded() && IsDynamicLightingSystemManagingVehicle(vehicle))
            {
                TryDlsManagedAutomaticSirenCutout(vehicle, reason);
                return;
            }

            if (ShouldUseDlsCompatibleSirenCutout(vehicle))
            {
                TryDlsCompatibleAutomaticSirenCutout(vehicle, reason);
                return;
            }

            // Skipped unless the siren property, the siren native or the horn native reports
            // activity.
            if (!ShouldAttemptAutomaticSirenCutout(vehicle))
            {
                Logger.Info("Vehicle Control automatic siren cutout skipped; siren/lights already idle (" + CleanVehicleLogText(reason) + ").");
                return;
            }

            try
            {
                // Within the cooldown for the same vehicle, the pulse is skipped and only
                // enforcement runs. The subtraction is unsigned, so if now is below the stored
                // time it wraps to a huge value and the cooldown counts as expired.
                if (SameVehicle(_lastElsCutoutPulseVehicle, vehicle) && now - _lastElsCutoutPulseAt < ElsCutoutPulseCooldownMs)
                {
                    _sirenCutoutVehicle = vehicle;
                    _sirenCutoutDlsCompatibilityActive = false;
                    _nextSirenCutoutEnforceAt = 0;
                    EnforceAutomaticSirenCutout(vehicle);
                    return;
                }

                // The pulse time is stored before pulsing, so a pulse that throws still starts the
                // cooldown for this vehicle.
                _lastElsCutoutPulseVehicle = vehicle;
                _lastElsCutoutPulseAt = now;
                _sirenCutoutVehicle = vehicle;
                _sirenCutoutDlsCompatibilityActive = false;
                // The enforcement time is reset to 0 here. The DLS-managed path instead sets it to
                // a future time.
                _nextSirenCutoutEnforceAt = 0;

                PulseElsStageKeyForAutomaticSirenCutout(vehicle);
                EnforceAutomaticSirenCutout(vehicle);
                Logger.Info("Vehicle Control automatic siren cutout pulsed ELS stage key (" + CleanVehicleLogText(reason) + ").");
            }
            catch (Exception ex)
            {
                Logger.Warn("Vehicle Control automatic siren cutout failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The lights-on-but-silent case is checked before the idle check, so it logs its own skip
        /// reason.
        /// </summary>
        private void TryAudioOnlyAutomaticSirenCutout(Vehicle vehicle, string reason, string mode)
        {
            if (!SafeEntity.Exists(vehicle)) return;

            if (IsSirenLightsOnButAudioSilent(vehicle))
            {
                Logger.Info("Vehicle Control audio-only siren cutout skipped; lights are active but siren audio is already silent (" + CleanVehicleLogText(reason) + ").");
                return;
            }

            if (!ShouldAttemptAutomaticSirenCutout(vehicle))
            {
                Logger.Info("Vehicle Control audio-only siren cutout skipped; siren/lights already idle (" + CleanVehicleLogText(reason) + ").");
                return;
            }

            try
            {
                _sirenCutoutVehicle = vehicle;
                _sirenCutoutDlsCompatibilityActive = false;
                _nextSirenCutoutEnforceAt = 0;
                EnforceAutomaticSirenCutout(vehicle);
                Logger.Info("Vehicle Control used audio-only siren cutout (" + CleanVehicleLogText(mode) + "; " + CleanVehicleLogText(reason) + ").");
            }
            catch (Exception ex)
            {
                Logger.Warn("Vehicle Control audio-only siren cutout failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Three independent probes are tried in order, and each one that throws is ignored. The
        /// result is true on the first positive, and an active horn counts as siren activity.
        /// </summary>
        private static bool ShouldAttemptAutomaticSirenCutout(Vehicle vehicle)
        {
            if (!SafeEntity.Exists(vehicle)) return false;

            try
            {
                if (vehicle.IsSirenOn) return true;
            }
            catch
            {
            }

            try
            {
                if (NativeFunction.Natives.IS_VEHICLE_SIREN_ON<bool>(vehicle)) return true;
            }
            catch
            {
            }

            try
            {
                if (NativeFunction.Natives.IS_HORN_ACTIVE<bool>(vehicle)) return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Enabled only when the whole context, config and section chain is non-null and the flag
        /// is set.
        /// </summary>
        private bool IsAutomaticSirenCutoutEnabled()
        {
            try
            {
                return _context != null && _context.Config != null && _context.Config.VehicleControl != null && _context.Config.VehicleControl.AutomaticSirenCutout;
            }
            catch
            {
                return true;
            }
        }

        private bool ShouldUseDlsCompatibleSirenCutout(Vehicle vehicle)
        {
            return false;
        }

        private void TryDlsCompatibleAutomaticSirenCutout(Vehicle vehicle, string reason)
        {
            if (!ShouldAttemptAutomaticSirenCutout(vehicle))
            {
                Logger.Info("Vehicle Control DLS siren cutout skipped; vehicle appears idle (" + CleanVehicleLogText(reason) + ").");
                return;
            }

            if (IsSirenLightsOnButAudioSilent(vehicle))
            {
                Logger.Info("Vehicle Control DLS siren cutout skipped; lights are active but siren audio is already silent (" + CleanVehicleLogText(reason) + ").");
                return;
            }

            if (!SirenAudioAppearsActive(vehicle))
            {
                Logger.Info("Vehicle Control DLS siren cutout skipped; no active siren audio detected (" + CleanVehicleLogText(reason) + ").");
                return;
            }

            try
            {
                _sirenCutoutVehicle = vehicle;
                _sirenCutoutDlsCompatibilityActive = true;
                _nextSirenCutoutEnforceAt = 0;

                EnforceDlsCompatibleSirenMute(vehicle);
                Logger.Info("Vehicle Control used DLS-compatible siren mute (" + CleanVehicleLogText(reason) + ").");
            }
            catch (Exception ex)
            {
                Logger.Warn("Vehicle Control DLS-compatible siren cutout failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Both reads must succeed and be true; a read that throws counts as false.
        /// </summary>
        private static bool IsSirenLightsOnButAudioSilent(Vehicle vehicle)
        {
            if (!SafeEntity.Exists(vehicle)) return false;

            bool sirenOn = false;
            bool silent = false;

            try { sirenOn = vehicle.IsSirenOn; } catch { }
            try { silent = vehicle.IsSirenSilent; } catch { }

            return sirenOn && silent;
        }

        /// <summary>
        /// Audio counts as active if the siren is not flagged silent or the horn native reports
        /// active. A failed silent read does not count as active.
        /// </summary>
        private static bool SirenAudioAppearsActive(Vehicle vehicle)
        {
            if (!SafeEntity.Exists(vehicle)) return false;

            try
            {
                if (!vehicle.IsSirenSilent) return true;
            }
            catch
            {
            }

            try
            {
                if (NativeFunction.Natives.IS_HORN_ACTIVE<bool>(vehicle)) return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Only the silent flag is set, so emergency lights keep running.
        /// </summary>
        private void EnforceDlsCompatibleSirenMute(Vehicle vehicle)
        {
            if (!SafeEntity.Exists(vehicle)) return;

            try
            {
                // Audio-only mode; lights are left alone.
                vehicle.IsSirenSilent = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only a positive result is cached, so while the assembly is absent every call rescans the
        /// loaded assemblies and will find one that loads later.
        /// </summary>
        private bool IsDynamicLightingSystemLoaded()
        {
            if (_dlsPluginDetected.HasValue && _dlsPluginDetected.Value) return true;

            try
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    AssemblyName name = asm.GetName();
                    // Matches the assembly's simple name case-insensitively, ignoring version and
                    // culture.
                    if (name != null && string.Equals(name.Name, "DLS", StringComparison.OrdinalIgnoreCase))
                    {
                        _dlsPluginDetected = true;
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Audio state is read before the siren is silenced because the last fallback in
        /// IsDlsManagedVehicleAudioActive reads IsSirenSilent, which would otherwise already report
        /// silent.
        /// </summary>
        private void TryDlsManagedAutomaticSirenCutout(Vehicle vehicle, string reason)
        {
            if (!SafeEntity.Exists(vehicle)) return;

            object managed = GetDlsManagedVehicleForVehicle(vehicle);
            if (managed == null)
            {
                Logger.Info("Vehicle Control DLS managed cutout skipped; no active DLS vehicle context (" + CleanVehicleLogText(reason) + ").");
                return;
            }

            bool audioActive = IsDlsManagedVehicleAudioActive(managed, vehicle);

            // Silence the emergency siren audio without stopping lights and without touching DLS horn state.
            try { vehicle.IsSirenSilent = true; } catch { }

            // Clearing the cutout fields here leaves no target for later enforcement.
            if (!audioActive)
            {
                _sirenCutoutVehicle = null;
                _sirenCutoutDlsCompatibilityActive = false;
                _nextSirenCutoutEnforceAt = 0;
                Logger.Info("Vehicle Control DLS cutout skipped; DLS lights active but audio already silent (" + CleanVehicleLogText(reason) + ").");
                return;
            }

            try
            {
                DisableDlsManagedVehicleAudio(managed, vehicle);

                _sirenCutoutVehicle = vehicle;
                _sirenCutoutDlsCompatibilityActive = true;
                // Unlike the pulse path, the next enforcement is scheduled one interval ahead
                // rather than reset to 0.
                _nextSirenCutoutEnforceAt = Game.GameTime + SirenCutoutEnforceIntervalMs;
                Logger.Info("Vehicle Control used direct DLS audio-group cutout (" + CleanVehicleLogText(reason) + ").");
            }
            catch (Exception ex)
            {
                Logger.Warn("Vehicle Control direct DLS audio-group cutout failed: " + ex.Message);
            }
        }

        private static bool IsDynamicLightingSystemManagingVehicle(Vehicle vehicle)
        {
            return GetDlsManagedVehicleForVehicle(vehicle) != null;
        }

        /// <summary>
        /// The search first checks the static ActivePlayerVehicle property, then falls back to
        /// scanning the static ManagedVehicles table. Any reflection exception ends the whole
        /// search and returns null.
        /// </summary>
        private static object GetDlsManagedVehicleForVehicle(Vehicle vehicle)
        {
            if (!SafeEntity.Exists(vehicle)) return null;

            try
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    AssemblyName name = asm.GetName();
                    if (name == null || !string.Equals(name.Name, "DLS", StringComparison.OrdinalIgnoreCase)) continue;

                    Type managedType = asm.GetType("DLSv2.Core.ManagedVehicle", false);
                    if (managedType != null)
                    {
                        // Only a public static property is accepted here, whereas the table field
                        // below may be non-public.
                        PropertyInfo active = managedType.GetProperty("ActivePlayerVehicle", BindingFlags.Public | BindingFlags.Static);
                        object activeVehicle = active != null ? active.GetValue(null, null) : null;
                        if (DlsManagedVehicleMatches(activeVehicle, vehicle)) return activeVehicle;
                    }

                    Type entryType = asm.GetType("DLSv2.Entrypoint", false);
                    if (entryType == null) continue;

                    FieldInfo field = entryType.GetField("ManagedVehicles", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    object table = field != null ? field.GetValue(null) : null;
                    IEnumerable enumerable = table as IEnumerable;
                    if (enumerable == null) continue;

                    foreach (object row in enumerable)
                    {
                        object managed = null;
                        // Non-generic dictionaries enumerate boxed DictionaryEntry rows. Generic
                        // ones yield KeyValuePair rows, whose Value is read by reflection.
                        if (row is DictionaryEntry)
                        {
                            managed = ((DictionaryEntry)row).Value;
                        }
                        else
                        {
                            Type rowType = row.GetType();
                            PropertyInfo value = rowType.GetProperty("Value");
                            managed = value != null ? value.GetValue(row, null) : null;
                        }

                        if (DlsManagedVehicleMatches(managed, vehicle)) return managed;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Matching compares game entities through SameVehicle, not the managed objects themselves.
        /// </summary>
        private static bool DlsManagedVehicleMatches(object managedVehicle, Vehicle vehicle)
        {
            if (managedVehicle == null || !SafeEntity.Exists(vehicle)) return false;

            try
            {
                Vehicle managedEntity = GetVehicleFromDlsManagedVehicle(managedVehicle);
                return SameVehicle(vehicle, managedEntity);
            }
            catch
            {
                return false;
            }
        }

        private static Vehicle GetVehicleFromDlsManagedVehicle(object managedVehicle)
        {
            if (managedVehicle == null) return null;

            try
            {
                // Reads a property named Vehicle of any visibility. A value that is not a Vehicle
                // becomes null through the as cast.
                PropertyInfo prop = managedVehicle.GetType().GetProperty("Vehicle", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                object entity = prop != null ? prop.GetValue(managedVehicle, null) : null;
                return entity as Vehicle;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Active if any one of these holds, checked in order: SirenOn is true, any audio control
        /// group or audio mode instance is enabled, the SoundIds dictionary is non-empty, or the
        /// fallback vehicle's siren is not silent. Each failing check counts as inactive.
        /// </summary>
        private static bool IsDlsManagedVehicleAudioActive(object managedVehicle, Vehicle fallbackVehicle)
        {
            if (managedVehicle == null) return false;

            try
            {
                PropertyInfo sirenOn = managedVehicle.GetType().GetProperty("SirenOn", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                object value = sirenOn != null ? sirenOn.GetValue(managedVehicle, null) : null;
                if (value is bool && ((bool)value)) return true;
            }
            catch
            {
            }

            // If DLS is still managing the vehicle but its siren audio groups are already disabled,
            // do not issue more cutoffs.
            if (AnyDlsInstanceEnabled(GetDlsFieldValue(managedVehicle, "AudioControlGroups"))) return true;
            if (AnyDlsInstanceEnabled(GetDlsFieldValue(managedVehicle, "AudioModes"))) return true;
            try
            {
                object sounds = GetDlsFieldValue(managedVehicle, "SoundIds");
                IDictionary dict = sounds as IDictionary;
                if (dict != null && dict.Count > 0) return true;
            }
            catch
            {
            }

            try
            {
                if (SafeEntity.Exists(fallbackVehicle) && !fallbackVehicle.IsSirenSilent) return true;
            }
            catch
            {
            }

            return false;
        }


        /// <summary>
        /// Accepts public or non-public, instance or static fields. Returns null when the field is
        /// missing or the read throws.
        /// </summary>
        private static object GetDlsFieldValue(object instance, string fieldName)
        {
            if (instance == null) return null;

            try
            {
                FieldInfo field = instance.GetType().GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                return field != null ? field.GetValue(instance) : null;
            }
            catch
            {
                return null;
            }
        }

    }
}
