/*
 * Holds a braking vehicle from switching into reverse, or an accelerating one from switching into
 * forward, and blocks left/right and up/down input while a slow vehicle is heavily rolled. Both
 * return early when their config switch is off, the vehicle no longer exists or it is a boat; the
 * rollover check also skips aircraft. _brakingForward and _brakingReverse persist between calls,
 * so they latch on one call, act on later ones and clear once the pedal is released.
 */
using Rage;
using Rage.Native;
using PatrolSuite.Utilities;

namespace PatrolSuite.VehicleControl
{
    public sealed partial class VehicleControlService
    {
        private void PreventAutomaticReverse(Vehicle vehicle)
        {
            if (!_context.Config.VehicleControl.EnableNoAutoReverse ||
                !SafeEntity.Exists(vehicle) ||
                IsBoat(vehicle))
            {
                return;
            }

            try
            {
                dynamic v = NativeFunction.Natives;
                Vector3 velocity = v.GET_ENTITY_SPEED_VECTOR<Vector3>(vehicle, true);
                int brakeControl = v.GET_CONTROL_VALUE<int>(2, 72);
                int accelerateControl = v.GET_CONTROL_VALUE<int>(2, 71);

                // Latches only when forward speed on the vehicle's own Y axis is at least 1 and
                // the control read exceeds 127; the flag then stays set across calls until the
                // input is released.
                if (velocity.Y >= 1.0f && brakeControl > 127)
                {
                    _brakingForward = true;
                }

                if (velocity.Y <= -1.0f && accelerateControl > 127)
                {
                    _brakingReverse = true;
                }

                // Below speed 1, a latched flag disables the input and scales speed by 0.98 on
                // each call (0.5 becomes 0.49), so the vehicle slows to rest instead of changing
                // direction.
                if (vehicle.Speed < 1f)
                {
                    if (_brakingForward)
                    {
                        Game.DisableControlAction(2, GameControl.VehicleBrake, true);
                        v.SET_VEHICLE_FORWARD_SPEED(vehicle, vehicle.Speed * 0.98f);
                        v.SET_VEHICLE_BRAKE_LIGHTS(vehicle, true);
                    }

                    if (_brakingReverse)
                    {
                        Game.DisableControlAction(2, GameControl.VehicleAccelerate, true);
                        // Speed is never negative, so negating it keeps the decaying motion
                        // backward.
                        v.SET_VEHICLE_FORWARD_SPEED(vehicle, -vehicle.Speed * 0.98f);
                        v.SET_VEHICLE_BRAKE_LIGHTS(vehicle, true);
                    }
                }

                // Reads the disabled-control value because the input may have been disabled above.
                if (_brakingForward &&
                    v.GET_DISABLED_CONTROL_NORMAL<float>(2, 72) <= 0.01f)
                {
                    _brakingForward = false;
                }

                if (_brakingReverse &&
                    v.GET_DISABLED_CONTROL_NORMAL<float>(2, 71) <= 0.01f)
                {
                    _brakingReverse = false;
                }
            }
            catch
            {
                // A failed native call clears both latches, so no suppression carries over to
                // later calls.
                _brakingForward = false;
                _brakingReverse = false;
            }
        }

        private void PreventVehicleRolloverRecovery(Vehicle vehicle)
        {
            if (!_context.Config.VehicleControl.PreventVehicleRolloverRecovery ||
                !SafeEntity.Exists(vehicle) ||
                IsBoat(vehicle) ||
                IsAircraft(vehicle))
            {
                return;
            }

            try
            {
                float roll = NativeFunction.Natives.GET_ENTITY_ROLL<float>(vehicle);
                // A roll past the threshold in either direction counts, and the speed limit leaves
                // faster-moving vehicles' controls untouched.
                if ((roll > RolloverRollThreshold || roll < -RolloverRollThreshold) &&
                    vehicle.Speed < RolloverMaxSpeed)
                {
                    Game.DisableControlAction(2, GameControl.VehicleMoveLeftRight, true);
                    Game.DisableControlAction(2, GameControl.VehicleMoveUpDown, true);
                }
            }
            catch
            {
            }
        }
    }
}
