/*
 * Provides a key-held manual engine shutoff and a cruise control for the player's vehicle, both
 * kept as per-instance state. The held-off vehicle lives in `_manualEngineOffVehicle`, and the
 * cruise state lives in `_cruiseControlActive`, `_cruiseControlVehicle`,
 * `_cruiseControlTargetSpeed` and `_cruiseControlStartedAt`. `HandleCruiseControl` toggles cruise
 * on a key press, then calls `MaintainCruiseControl` on every call to hold the target speed.
 * Cruise stops on braking, on an engine-off hold, on a change of vehicle, on impact or on a sharp
 * slowdown. Turning the engine off through the hold first cancels cruise, and
 * `TryEnableCruiseControl` refuses a vehicle that is held off.
 */
using System;
using PatrolSuite.Core;
using PatrolSuite.Utilities;
using Rage;
using Rage.Native;

namespace PatrolSuite.VehicleControl
{
    public sealed partial class VehicleControlService
    {
        #region Methods

        private void SetManualEngineOff(Vehicle vehicle, bool off, bool notify)
        {
            if (!SafeEntity.Exists(vehicle))
            {
                return;
            }

            try
            {
                if (off)
                {
                    // Cancel cruise first so that its max-speed cap is lifted before the engine is
                    // cut.
                    DisableCruiseControl(false);
                    _manualEngineOffVehicle = vehicle;
                    vehicle.IsEngineOn = false;
                    NativeFunction.Natives.SET_VEHICLE_ENGINE_ON(vehicle, false, true, true);
                    NativeFunction.Natives.SET_VEHICLE_ENGINE_TORQUE_MULTIPLIER(vehicle, 0.0f);
                    if (notify)
                    {
                        Logger.Info("Engine off by Patrol Suite hold key.");
                    }
                    Logger.Info("Vehicle Control engine toggled OFF by Patrol Suite engine hold key.");
                }
                else
                {
                    // The hold is cleared only if it belongs to this vehicle, but the engine is
                    // restored on the given vehicle either way.
                    if (SameVehicle(_manualEngineOffVehicle, vehicle))
                    {
                        _manualEngineOffVehicle = null;
                    }
                    vehicle.IsDriveable = true;
                    vehicle.IsEngineOn = true;
                    NativeFunction.Natives.SET_VEHICLE_UNDRIVEABLE(vehicle, false);
                    // Torque goes back to 1.0 to undo the 0.0 multiplier set when the engine was
                    // turned off.
                    NativeFunction.Natives.SET_VEHICLE_ENGINE_TORQUE_MULTIPLIER(vehicle, 1.0f);
                    NativeFunction.Natives.SET_VEHICLE_ENGINE_ON(vehicle, true, true, false);
                    if (notify)
                    {
                        Logger.Info("Engine on by Patrol Suite hold key.");
                    }
                    Logger.Info("Vehicle Control engine toggled ON by Patrol Suite engine hold key.");
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Re-applies engine off and zero torque on every call while the player stays in the held
        /// vehicle. The hold is dropped as soon as that vehicle is gone or the player is in a
        /// different one.
        /// </summary>
        private void MaintainManualEngineOff(Vehicle currentVehicle)
        {
            if (!SafeEntity.Exists(_manualEngineOffVehicle))
            {
                _manualEngineOffVehicle = null;
                return;
            }

            if (!SafeEntity.Exists(currentVehicle) || !SameVehicle(currentVehicle, _manualEngineOffVehicle))
            {
                _manualEngineOffVehicle = null;
                return;
            }

            try
            {
                _manualEngineOffVehicle.IsEngineOn = false;
                NativeFunction.Natives.SET_VEHICLE_ENGINE_ON(_manualEngineOffVehicle, false, true, true);
                NativeFunction.Natives.SET_VEHICLE_ENGINE_TORQUE_MULTIPLIER(_manualEngineOffVehicle, 0.0f);
            }
            catch
            {
            }
        }

        private void HandleCruiseControl(Vehicle vehicle)
        {
            bool cruiseComboDown = IsKeyComboPressed(_context.Config.VehicleControl.CruiseControlKey, _context.Config.VehicleControl.CruiseControlModifierKey);
            // Acts only on the rising edge of the combo, so holding the keys toggles once rather
            // than on every call.
            if (cruiseComboDown && !_cruiseControlKeyWasDown)
            {
                if (_cruiseControlActive && SameVehicle(_cruiseControlVehicle, vehicle))
                {
                    DisableCruiseControl(true);
                }
                else
                {
                    TryEnableCruiseControl(vehicle);
                }
            }
            // Must be updated on every call, even without a toggle, or the next press would not be
            // seen as new.
            _cruiseControlKeyWasDown = cruiseComboDown;
            MaintainCruiseControl(vehicle);
        }

        private void TryEnableCruiseControl(Vehicle vehicle)
        {
            // A vehicle held off by the engine key cannot start cruise.
            if (!SafeEntity.Exists(vehicle) || SameVehicle(_manualEngineOffVehicle, vehicle))
            {
                return;
            }

            try
            {
                if (!vehicle.IsEngineOn)
                {
                    Game.DisplayNotification("~b~Patrol Suite~s~: Cruise control unavailable while the engine is off.");
                    return;
                }

                float speed = vehicle.Speed;
                // Requires at least 5, which matches the floor of the clamp used while maintaining
                // speed.
                if (speed < 5f)
                {
                    Game.DisplayNotification("~b~Patrol Suite~s~: Cruise control requires movement.");
                    return;
                }

                _cruiseControlVehicle = vehicle;
                _cruiseControlTargetSpeed = speed;
                _cruiseControlStartedAt = Game.GameTime;
                _cruiseControlActive = true;

                int mph = (int)Math.Round(speed * MphPerMeterPerSecond);
                Logger.Info("Cruise control set at " + mph.ToString() + " MPH.");
            }
            catch
            {
            }
        }

        private void MaintainCruiseControl(Vehicle currentVehicle)
        {
            if (!_cruiseControlActive)
            {
                return;
            }

            // Leaving the cruise vehicle or holding its engine off ends cruise silently, without
            // the log line.
            if (!SafeEntity.Exists(currentVehicle) || !SameVehicle(currentVehicle, _cruiseControlVehicle) || SameVehicle(_manualEngineOffVehicle, currentVehicle))
            {
                DisableCruiseControl(false);
                return;
            }

            try
            {
                // Braking or a stalled engine is a deliberate cancel, so it logs with notify set
                // to true.
                if (!currentVehicle.IsEngineOn || IsBrakeOrHandbrakePressed())
                {
                    DisableCruiseControl(true);
                    return;
                }

                // A stored speed above 75 is enforced as 75.
                float target = Clamp(_cruiseControlTargetSpeed, 5f, 75f);
                float speed = Math.Abs(currentVehicle.Speed);
                if (ShouldCancelCruiseForImpactOrObstruction(currentVehicle, speed, target))
                {
                    DisableCruiseControl(false);
                    ShowCruiseControlImpactNotice();
                    return;
                }

                // Caps speed just above the target, for example 20.45 for a target of 20, so the
                // vehicle cannot run past it.
                NativeFunction.Natives.SET_ENTITY_MAX_SPEED(currentVehicle, target + 0.45f);
                // Gently nudges the vehicle back up when it sags slightly. For a target of 20, a
                // speed between 16.8 and 19.05 is set to speed plus 0.28, for example 18 becomes
                // 18.28, never above 20. Speeds below 16.8 are left to the driver.
                if (speed > target * 0.84f && speed < (target - 0.95f) && !HasVehicleCollided(currentVehicle))
                {
                    NativeFunction.Natives.SET_VEHICLE_FORWARD_SPEED(currentVehicle, Math.Min(target, speed + 0.28f));
                }
            }
            catch
            {
                // Any native failure ends cruise rather than leaving the speed cap in place.
                DisableCruiseControl(false);
            }
        }

        private bool ShouldCancelCruiseForImpactOrObstruction(Vehicle vehicle, float speed, float target)
        {
            try
            {
                if (!SafeEntity.Exists(vehicle))
                {
                    return true;
                }
                uint now = Game.GameTime;
                // For the first 950 ms after enabling, collisions and slowdowns are ignored so
                // that contact present at the start does not cancel at once.
                bool inImpactGracePeriod = now - _cruiseControlStartedAt < 950;
                if (!inImpactGracePeriod && HasVehicleCollided(vehicle))
                {
                    return true;
                }
                // A sudden drop counts as an obstruction only for targets of 9 or more. For a
                // target of 20 the threshold is max(2.2, 6) = 6, and for a target of 9 it is
                // max(2.2, 2.7) = 2.7.
                if (!inImpactGracePeriod && target >= 9f && speed < Math.Max(2.2f, target * 0.30f))
                {
                    return true;
                }
            }
            catch
            {
                // A failed check cancels cruise.
                return true;
            }
            return false;
        }

        private static bool HasVehicleCollided(Vehicle vehicle)
        {
            try
            {
                return SafeEntity.Exists(vehicle) && NativeFunction.Natives.HAS_ENTITY_COLLIDED_WITH_ANYTHING<bool>(vehicle);
            }
            catch
            {
                // A failed native call is treated as no collision.
                return false;
            }
        }

        private void ShowCruiseControlImpactNotice()
        {
            try
            {
                // This notice appears at most once every 1200 ms.
                if (Game.GameTime - _lastCruiseControlImpactNoticeAt < 1200u)
                {
                    return;
                }
                _lastCruiseControlImpactNoticeAt = Game.GameTime;
                Game.DisplayNotification("~b~Patrol Suite~s~: Cruise control ~r~cancelled~s~ due to impact/obstruction.");
            }
            catch
            {
            }
        }

        private void DisableCruiseControl(bool notify)
        {
            // Returns early only when cruise is inactive and no cruise vehicle is still recorded.
            if (!_cruiseControlActive && !SafeEntity.Exists(_cruiseControlVehicle))
            {
                return;
            }

            try
            {
                if (SafeEntity.Exists(_cruiseControlVehicle))
                {
                    // A large max speed lifts the cap set while maintaining cruise.
                    NativeFunction.Natives.SET_ENTITY_MAX_SPEED(_cruiseControlVehicle, 999f);
                }
            }
            catch
            {
            }

            // The state is reset even if lifting the cap failed, so cruise never stays
            // half-active.
            _cruiseControlActive = false;
            _cruiseControlVehicle = null;
            _cruiseControlTargetSpeed = 0f;
            _cruiseControlStartedAt = 0;
            if (notify)
            {
                Logger.Info("Cruise control off.");
            }
        }
        #endregion
    }
}
